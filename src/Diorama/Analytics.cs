/*
 * Gates analytics reports behind a stored consent choice and sends them through Unity Analytics.
 * The answer lives in PlayerPrefs as 1 or 0. OnEnable loads it into instance fields, and the
 * static Responded and Consent properties read those fields back through the instance held by
 * CrossSceneState. Most public statics return early without consent, either directly or through
 * SendCustomEvent. Editing and browsing sessions keep static state: StartedEditing and
 * StartedBrowseScreen record a start time and reset flags or counters, button handlers set flags,
 * and FinishedEditing, PublishedScene and FinishedUsingBrowseScreen report elapsed time and the
 * collected values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Analytics;

namespace Diorama
{
    // https://docs.unity3d.com/Manual/UnityAnalytics.html
    public class Analytics : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the consent answer: 1 means consent, 0 means refusal, and no key
        /// means the player has not answered yet.
        /// </summary>
        private static string prefsKey = "contentCreatorSimulator.consent";

        private bool _responded;
        /// <summary>
        /// True once an answer is stored or given in this session; like Consent, it resolves
        /// through Instance, so CrossSceneState must already hold an Analytics component.
        /// </summary>
        public static bool Responded
        {
            get {
                return Instance._responded;
            }
        }

        private bool _consent;
        public static bool Consent {
            get
            {
                return Instance._consent;
            }
        }
        /// <summary>
        /// Writes the answer to disk at once with PlayerPrefs.Save, then updates the in-memory
        /// fields so later consent checks see the new value without reading prefs again.
        /// </summary>
        public static void SetConsent(bool bValue)
        {
            PlayerPrefs.SetInt(prefsKey, bValue ? 1 : 0);
            PlayerPrefs.Save();
            Instance._responded = true;
            Instance._consent = bValue;
            Debug.Log("Setting consent to " + Instance._consent);
        }
        /// <summary>
        /// Removes only the stored answer; the in-memory _responded and _consent keep their values
        /// until OnEnable runs again and re-reads PlayerPrefs.
        /// </summary>
        public static void Clear()
        {
            if (PlayerPrefs.HasKey(prefsKey))
            {
                PlayerPrefs.DeleteKey(prefsKey);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Scratch dictionary shared by every event sender; each sender clears it before filling
        /// it, so its contents hold only for the call in progress.
        /// </summary>
        static Dictionary<string, object> _dict = new Dictionary<string, object>();

        public static Analytics Instance {
            get
            {
                return CrossSceneState.Instance.Analytics;
            }
        }
        private void OnEnable()
        {
            // Three cases: no stored key gives responded and consent both false, a stored 0 gives
            // responded true and consent false, and a stored 1 gives both true.
            _responded = PlayerPrefs.HasKey(prefsKey);
            _consent = PlayerPrefs.HasKey(prefsKey) && PlayerPrefs.GetInt(prefsKey) == 1;
        }

        // Use this for initialization, since I can't call `Instance` OnEnable
        public void OnStart()
        {
            if (!Consent)
                return;

            AnalyticsEvent.GameStart();
        }

        /// <summary>
        /// Every custom event ends up here, so the consent check is repeated for callers that have
        /// none of their own. An empty dictionary is sent as null, so events without parameters
        /// carry none. Exceptions from the send are logged, not rethrown.
        /// </summary>
        static void SendCustomEvent(string id, Dictionary<string, object> dict)
        {
            if (!Consent)
                return;

            try
            {
                AnalyticsEvent.Custom(id, dict.Keys.Count > 0 ? dict : null);
            }
            catch (Exception e)
            {
                Debug.LogError("Error sending analytics " + e);
            }
        }
        /// <summary>
        /// Copies up to four key/value pairs into the shared dictionary, skipping any pair whose
        /// key is null or empty, so SendCustomEvent("x") sends no parameters. Passing the same key
        /// twice makes Dictionary.Add throw here, before the try block in the other overload is
        /// reached.
        /// </summary>
        static void SendCustomEvent(string id, string key1 = null, object obj1 = null, string key2 = null, object obj2 = null, string key3 = null, object obj3 = null, string key4 = null, object obj4 = null)
        {
            if (!Consent)
                return;

            _dict.Clear();
            if (!string.IsNullOrEmpty(key1))
                _dict.Add(key1, obj1);
            if (!string.IsNullOrEmpty(key2))
                _dict.Add(key2, obj2);
            if (!string.IsNullOrEmpty(key3))
                _dict.Add(key3, obj3);
            if (!string.IsNullOrEmpty(key4))
                _dict.Add(key4, obj4);

            SendCustomEvent(id, _dict);
        }

        // https://unity3d.com/legal/privacy-policy/management
        public void OpenUnityDataManagementURL()
        {
            // The privacy URL is fetched asynchronously; the browser opens only in the success
            // callback, and a failure is only logged.
            DataPrivacy.FetchPrivacyUrl(
                url => {
                    Application.OpenURL(url);
                },
                err => {
                    Debug.LogError("Error fetching privacy url: " + err);
                }
            );
        }

        public static void FirstInteraction()
        {
            if (!Consent)
                return;

            AnalyticsEvent.FirstInteraction();
        }
        public static void TutorialComplete()
        {
            if (!Consent)
                return;

            AnalyticsEvent.TutorialComplete();
        }
        public static void TutorialStart()
        {
            if (!Consent)
                return;

            AnalyticsEvent.TutorialStart();
        }

        // Logic
        public static void SharedOwnCreation()
        {
            // Like the other parameterless events below, this relies on SendCustomEvent for the
            // consent check.
            SendCustomEvent("shared_own_creation");
        }

        // UI
        public static void UsedButtonAddKeyframe()
        {
            SendCustomEvent("ui_used_button_add_keyframe");
        }
        public static void UsedButtonChangeKeyframe()
        {
            SendCustomEvent("ui_used_button_change_keyframe");
        }

        public static void UsedButtonTitleAutoplay()
        {
            SendCustomEvent("ui_used_button_titlescreen_autoplay");
        }
        public static void UsedButtonTitleCredits()
        {
            SendCustomEvent("ui_used_button_titlescreen_credits");
        }


        public static void UsedButtonBrowseAutoplay()
        {
            SendCustomEvent("ui_used_button_browse_autoplay");
        }
        public static void UsedButtonBrowseRemixScene()
        {
            SendCustomEvent("ui_used_button_browse_remix");
        }
        public static void UsedButtonBrowseFullscreen()
        {
            SendCustomEvent("ui_used_button_browse_fullscreen");
        }

        public static void UsedButtonBrowseLocalFolders()
        {
            SendCustomEvent("ui_used_button_browse_openlocalfolders");
        }
        public static void UsedButtonEditBrowseLocalFolders()
        {
            SendCustomEvent("ui_used_button_edit_openlocalfolders");
        }

        public static void UsedButtonEditSearch(string mode)
        {
            // Only the key is checked for emptiness, so a null mode is still sent under the "mode"
            // key.
            SendCustomEvent("ui_used_button_edit_search", "mode", mode);
        }
        public static void UsedButtonEditSearchRandom(string mode)
        {
            SendCustomEvent("ui_used_button_edit_randomize", "mode", mode);
        }

        public static void UsedButtonBrowseReport(string guid)
        {
            SendCustomEvent("ui_used_button_browse_report", "guid", guid);
        }
        public static void UsedButtonBrowseCredits()
        {
            SendCustomEvent("ui_used_button_browse_credits");
        }

        /// <summary>
        /// These flags only record what was used during the current editing session; nothing is
        /// sent until FinishedEditing reports them, and StartedEditing clears them.
        /// </summary>
        private static bool usedLightingButton = false;
        public static void UsedButtonLighting()
        {
            usedLightingButton = true;
        }
        private static bool usedBackdropButton = false;
        public static void UsedButtonBackdrop()
        {
            usedBackdropButton = true;
        }
        private static bool usedFilterButton = false;
        public static void UsedButtonFilter()
        {
            usedFilterButton = true;
        }
        private static bool usedFlipButton = false;
        public static void UsedButtonFlip()
        {
            usedFlipButton = true;
        }
        private static bool lockedObject = false;
        public static void UsedButtonLock()
        {
            lockedObject = true;
        }
        private static bool unlockedObject = false;
        public static void UsedButtonUnlock()
        {
            unlockedObject = true;
        }

        private static bool usedDeleteButton = false;
        public static void UsedButtonDelete()
        {
            usedDeleteButton = true;
        }

        // Data
        private static float editing_startTime = 0f;
        /// <summary>
        /// Marks the start of an editing session. The stored time feeds FinishedEditing,
        /// PublishedScene and FinishedPostTutorialScene, and every button flag goes back to false.
        /// If this is never called, the start time stays 0 and elapsed time counts from game start.
        /// </summary>
        public static void StartedEditing()
        {
            editing_startTime = Time.time;

            usedLightingButton = false;
            usedBackdropButton = false;
            usedFilterButton = false;
            usedFlipButton = false;
            lockedObject = false;
            unlockedObject = false;
            usedDeleteButton = false;
        }
        /// <summary>
        /// Sends one event summarising the session: seconds since StartedEditing, whether the
        /// player quit, each button flag, and whether local files were used. Example: a session
        /// started at Time.time 40 and finished at 160 reports time_spent 120.
        /// </summary>
        public static void FinishedEditing(bool quit, bool usedLocalFiles=false)
        {
            if (!Consent)
                return;

            _dict.Clear();

            _dict.Add("time_spent", Time.time - editing_startTime);
            _dict.Add("quit", quit);

            _dict.Add("used_lighting", usedLightingButton);
            _dict.Add("used_backdrop", usedBackdropButton);
            _dict.Add("used_filter", usedFilterButton);
            _dict.Add("used_flip", usedFlipButton);
            _dict.Add("used_lockbutton", lockedObject);
            _dict.Add("used_unlockbutton", unlockedObject);
            _dict.Add("used_deletebutton", usedDeleteButton);

            _dict.Add("_used_local_files", usedLocalFiles);

            SendCustomEvent("finished_editing", _dict);
        }
        public static void PublishedScene(Timeline timeline)
        {
            if (!Consent)
                return;

            _dict.Clear();
            _dict.Add("time_spent_editing", Time.time - editing_startTime);
            // Counts keyframes holding at least one prop state. Prop counts 3, 0 and 2 give a
            // count of 2 and so true, while 3, 0 and 0 give 1 and false.
            _dict.Add("used_more_than_one_keyframe", timeline.keyframes.Count((kf)=>kf.propStates.Count > 0) > 1);
            SendCustomEvent("published_scene", _dict);
        }
        public static void PublishFailed(string err)
        {
            SendCustomEvent("publish_failed", "error", err);
        }

        /// <summary>
        /// Holds the Time.time at which browsing began; FinishedUsingBrowseScreen subtracts it from
        /// the current time to get the duration.
        /// </summary>
        private static float browse_screen_timeSpent = 0f;
        private static int browse_screen_scenesSeen = 0;
        public static void StartedBrowseScreen()
        {
            browse_screen_timeSpent = Time.time;
            browse_screen_scenesSeen = 0;
        }
        public static void SawBrowseScene()
        {
            // Counts the scenes viewed since the last StartedBrowseScreen, which is the only place
            // it is reset.
            browse_screen_scenesSeen++;
        }
        public static void FinishedUsingBrowseScreen()
        {
            // Example: browsing starts at 10 s and ends at 70 s after three SawBrowseScene calls,
            // which sends time_spent_browsing 60 and scenes_seen 3.
            SendCustomEvent("used_browse_screen", "time_spent_browsing", Time.time - browse_screen_timeSpent, "scenes_seen", browse_screen_scenesSeen);
        }

        public static void UsedButtonBrowseGetLink()
        {
            SendCustomEvent("browse_used_get_url_button");
        }

        public static void UsedButtonBrowseEnterCode()
        {
            SendCustomEvent("browse_used_enter_code_button");
        }

        public static void EnteredSceneURLManually()
        {
            SendCustomEvent("browse_loaded_scene_by_url");
        }

        public static void OpenedBrowseURL()
        {
            SendCustomEvent("browse_opened_scene_url");
        }
        public static void OpenedOwnURLAfterPublish()
        {
            SendCustomEvent("browse_opened_own_scene_url_after_publishing");
        }
        public static void OpenedSceneFromGallery(string guid)
        {
            SendCustomEvent("opened_scene_from_gallery", "guid", guid);
        }

        public static void LogException(Exception e)
        {
            // The exception reaches the Unity log whether or not consent is given; only the
            // analytics event is gated.
            Debug.LogException(e);
            ErrorHappened(e.ToString());
        }
        public static void ErrorHappened(string err)
        {
            SendCustomEvent("error_happened", "error", err);
        }
        public static void FinishedPostTutorialScene(bool published)
        {
            // Measures from the same editing start time as FinishedEditing, so the duration covers
            // the example scene only if StartedEditing ran when it opened.
            SendCustomEvent("tutorial_finished_editing_example", "published_it", published, "time_spent", Time.time - editing_startTime);
        }
        public static void ChoseTemplate(string templateid)
        {
            SendCustomEvent("edit_used_template", "templateId", templateid);
        }

        public static void AddedWordart(bool dragged)
        {
            SendCustomEvent("edit_added_wordart", "dragged", dragged);
        }
        public static void AddedBackground()
        {
            SendCustomEvent("edit_changed_background");
        }
        public static void AddedProp(bool dragged)
        {
            SendCustomEvent("edit_added_prop", "dragged", dragged);
        }
        public static void LoadedLocalFileByDrag(string type)
        {
            SendCustomEvent("dragged_local_file_as_prop", "type", type);
        }

        public static void RemixedSceneAndPublished(bool hadChanges)
        {
            SendCustomEvent("remixed_scene_and_published", "had_changes", hadChanges);
        }
    }
}

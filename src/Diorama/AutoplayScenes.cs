/*
 * Cycles through a list of timeline results, showing each scene for a while before moving on.
 * OnEnable looks up the stage and timeline player, picks a starting index, blanks the author
 * labels and starts the Play coroutine, which OnDisable stops. Each pass calls LoadCurrentScene,
 * waits up to 15 seconds for its callback and, if enabled, for the image cache. It then holds the
 * scene for a time based on its keyframes and advances the index in order or at random.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using TMPro;
using System;

namespace Diorama
{
    public class AutoplayScenes : MonoBehaviour
    {
        public float timePerScene = 5f;
        public SceneBrowser.Mode mode = SceneBrowser.Mode.Recent;

        public bool waitForLoad = true;
        public float loadTimeout = 8f;

        public TMP_Text[] authorTexts = new TMP_Text[0];

        List<TimelineResult> timelineResults = new List<TimelineResult>();

        public bool randomizeOrder = false;
        int currentIndex = 0;

        TimelineStage stage;
        TimelinePlayer timelinePlayer;

        void OnEnable()
        {
            var uistate = UnityEngine.Object.FindObjectOfType<UIState>();
            stage = uistate.stage;
            timelinePlayer = UnityEngine.Object.FindObjectOfType<TimelinePlayer>();

            if (randomizeOrder)
                currentIndex = UnityEngine.Random.Range(0, timelineResults.Count);

            foreach (var t in authorTexts)
            {
                t.text = "";
            }

            coro = StartCoroutine(Play());
        }
        private void OnDisable()
        {
            if (coro != null)
            {
                StopCoroutine(coro);
                coro = null;
            }
        }
        string LoadCurrentScene(Action<string> cb = null)
        {
            if (!isActiveAndEnabled)
                return null;

            return null;
        }

        Coroutine coro;
        System.Collections.IEnumerator Play()
        {
            string waitingForGUID = null;

            while (true)
            {
                // While the index is out of range, for example when the list is empty, the
                // coroutine waits a frame and checks again instead of indexing into the list.
                if (currentIndex >= timelineResults.Count)
                {
                    yield return null;
                    continue;
                }

                // The callback clears the wait only when its GUID matches the one awaited. It sets
                // every author label to "by" plus the author, to "by me" for the local user, or to
                // an empty string when no author is set.
                waitingForGUID = LoadCurrentScene((guid) =>
                {
                    if (waitingForGUID == guid)
                        waitingForGUID = null;

                    string author = stage.timeline.userId;
                    if (author == User.GetID())
                        author = "me";

                    foreach (var t in authorTexts)
                    {
                        t.text = !string.IsNullOrEmpty(author) ? "by " + author : "";
                    }
                });

                var start = Time.unscaledTime;
                // Unscaled time keeps this 15-second limit running even when Time.timeScale is 0;
                // loadTimeout is separate and applies only to the image cache wait.
                yield return new WaitUntil(() => waitingForGUID == null || Time.unscaledTime - start > 15f);

                if (waitForLoad)
                {
                    yield return ImageCache.WaitUntilAllReady(loadTimeout);
                }

                var time = timePerScene;
                // Scenes with several keyframes get time to play through them: timePerScene 5,
                // TimePerKeyframe 2 and 3 keyframes give 5 + 6 = 11 seconds, while a single
                // keyframe keeps 5.
                if (stage.GetNumKeyframes() > 1)
                    time += (timelinePlayer.TimePerKeyframe * stage.GetNumKeyframes());

                Debug.Log("waiting for " + time + " seconds");
                yield return new WaitForSeconds(time);

                if (randomizeOrder)
                {
                    currentIndex = UnityEngine.Random.Range(0, timelineResults.Count);
                }
                else
                {
                    // Mathf.Repeat wraps the index back to the start: at index 4 of 5 results,
                    // Repeat(5, 5) gives 0.
                    currentIndex = (int)Mathf.Repeat(currentIndex + 1, timelineResults.Count);
                }
            }
        }
    }
}

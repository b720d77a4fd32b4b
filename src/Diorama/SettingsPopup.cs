/*
 * Binds the settings controls to Prefs. Each time the popup is enabled, it loads the current
 * values into the controls and subscribes handlers that write changes back, save to disk and
 * announce PrefsDidChange through UIState. OnDisable removes all listeners so the next OnEnable
 * does not stack duplicates. Holding either Shift key reveals the developer section, whose button
 * requests verbose logging.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Diorama
{
    public class SettingsPopup : MonoBehaviour
    {
        [Header("Controls")]
        public Toggle removeMeshEdgesToggle;
        public Toggle lowQualityGraphicsTogggle;
        public TMP_InputField videoDurationInput;
        public RectTransform developerSettings;
        public Button enableVerboseLogging;

        void SavePrefsChangesToApp()
        {
            Prefs.Instance.Save();
            UIState.Do(UIState.Op.PrefsDidChange, new UIState.Ops.PrefsDidChange());
        }

        void OnEnable()
        {
            // Values are pushed into each control before its listener is attached, so loading them
            // never writes back or saves.
            removeMeshEdgesToggle.SetIsOnWithoutNotify(Prefs.Instance.remove_mesh_edges != 0);
            removeMeshEdgesToggle.onValueChanged.AddListener((val) =>
                {
                    Prefs.Instance.remove_mesh_edges = val ? 1 : 0;
                    SavePrefsChangesToApp();
                }
            );

            lowQualityGraphicsTogggle.SetIsOnWithoutNotify(Prefs.Instance.low_quality_graphics != 0);
            lowQualityGraphicsTogggle.onValueChanged.AddListener((val) =>
                {
                    Prefs.Instance.low_quality_graphics = val ? 1 : 0;
                    SavePrefsChangesToApp();
                }
            );

            videoDurationInput.text = Prefs.Instance.video_duration_secs.ToString();
            videoDurationInput.onValueChanged.AddListener((s) =>
                {
                    // Empty, whitespace-only or unparsable text is ignored and the stored value
                    // stays as it was. Parsed values are clamped, so 0 becomes 1 and 5000000
                    // becomes 999999.
                    int val = -1;
                    if (!string.IsNullOrWhiteSpace(s) && int.TryParse(s, out val))
                    {
                        val = Mathf.Clamp(val, 1, 999999);
                        Prefs.Instance.video_duration_secs = val;
                        SavePrefsChangesToApp();
                    }
                }
            );

            if (enableVerboseLogging)
            {
                enableVerboseLogging.onClick.AddListener(() =>
                    {
                        // Disabling the button keeps the request from being sent again by further
                        // clicks.
                        enableVerboseLogging.interactable = false;
                        Debug.Log("sending verbose logging to the main display app");
                        UIState.Do(UIState.Op.DeveloperSettings, new UIState.Ops.DeveloperSettings { VerboseLogging = true });
                    }
                );
            }
        }

        void Update()
        {
            // disclose developer settings on shift key
            if (developerSettings)
            {
                developerSettings.gameObject.SetActive(Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            }
        }

        void OnDisable()
        {
            // RemoveAllListeners also drops any listeners added elsewhere on these controls, not
            // only the ones that OnEnable added.
            removeMeshEdgesToggle.onValueChanged.RemoveAllListeners();
            lowQualityGraphicsTogggle.onValueChanged.RemoveAllListeners();
            videoDurationInput.onValueChanged.RemoveAllListeners();
            if (enableVerboseLogging)
                enableVerboseLogging.onClick.RemoveAllListeners();
        }
    }
}

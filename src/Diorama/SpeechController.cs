/*
 * Runs continuous Windows dictation and turns spoken phrases into editor commands. While the stage
 * is editing, "search …" runs a prop search and "add a …" fetches one sticker search result and
 * places it at a random position. Other results are only logged. Update restarts the recognizer
 * when it stops, and OnDestroy stops and disposes it.
 */
using System;
using UnityEngine;
using UnityEngine.Windows.Speech;

namespace Diorama
{
    public class SpeechController : MonoBehaviour
    {
        internal DictationRecognizer dictationRecognizer;
        private UIState uiState;

        public bool AutoRestart = true;
        float lastRestart = Single.NegativeInfinity;

        /// <summary>
        /// Only the first matching prefix is stripped, so longer phrases must be listed before
        /// their shorter forms, "search for" before "search". A prefix matches whole words only.
        /// </summary>
        static bool StripPrefixes(ref string text, params string[] args)
        {
            foreach (var arg in args)
            {
                // Matching is case-sensitive. A phrase equal to the prefix leaves an empty string,
                // and the surrounding spaces are trimmed. For example, "add a random cat" matches
                // "add a random" first and leaves "cat".
                if (text == arg || text.StartsWith(arg + " "))
                {
                    text = text.Substring(arg.Length).Trim();
                    return true;
                }
            }
            return false;
        }

        bool IsEditing()
        {
            // Checks each link for null first, so a missing UIState or stage simply counts as not
            // editing.
            return uiState && uiState.stage && uiState.stage.IsEditing;
        }

        private void Start()
        {
            dictationRecognizer = new DictationRecognizer();
            uiState = FindObjectOfType<UIState>();
            dictationRecognizer.DictationResult += (text, confidence) =>
            {
                if (IsEditing())
                {
                    if (StripPrefixes(ref text, "search for", "search"))
                    {
                        // A bare "search" passes null to SearchProps.
                        var search = text.Length>0 ? text : null;
                        uiState.SearchProps(search);
                    }
                    else if (StripPrefixes(ref text, "add a random", "add random", "add an", "add a") && !string.IsNullOrEmpty(text))
                    {
                        uiState.searchManager.GetOneSearchResult(text, GIFYSearch.SearchType.Stickers, (token, res) =>
                        {
                            // Only the first result's WebP URL is used.
                            if (res.data.Length > 0)
                            {
                                var url = res.data[0].images.original.webp;
                                uiState.placer.AddGIFYStickerInRandomPosition(url);
                            }
                            else
                            {
                                Debug.Log("no results");
                            }
                        });
                    }
                }

                // Logs the text after any prefix was stripped, because StripPrefixes rewrote it.
                Debug.LogFormat("Dictation result (confidence={0}): {1}", confidence, text);
            };

            dictationRecognizer.DictationHypothesis += (text) =>
            {
                Debug.LogFormat("Dictation hypothesis: {0}", text);
            };

            dictationRecognizer.DictationComplete += (completionCause) =>
            {
                if (completionCause != DictationCompletionCause.Complete)
                    Debug.LogErrorFormat("Dictation completed unsuccessfully: {0}.", completionCause);
            };

            dictationRecognizer.DictationError += (error, hresult) =>
            {
                Debug.LogErrorFormat("Dictation error: {0}; HResult = {1}.", error, hresult);
            };

            dictationRecognizer.Start();
        }

        void Update() {
            // With AutoRestart, a stopped recognizer is restarted at most once every 2 seconds of
            // unscaled time, so a zero timeScale does not stall it. Because lastRestart starts at
            // negative infinity, the first restart is immediate.
            if (AutoRestart && dictationRecognizer.Status == SpeechSystemStatus.Stopped && (Time.unscaledTime - lastRestart) > 2) {
                lastRestart = Time.unscaledTime;
                dictationRecognizer.Start();
            }  
        }

        /// <summary>
        /// Starts the recognizer directly, without the AutoRestart timer.
        /// </summary>
        internal void StartRecognizing() {
            dictationRecognizer.Start();
        }

        /// <summary>
        /// Clearing the field after disposal keeps a second call from touching the disposed
        /// recognizer.
        /// </summary>
        void OnDestroy() {
            if (dictationRecognizer != null)
            {
                dictationRecognizer.Stop();
                dictationRecognizer.Dispose();
                dictationRecognizer = null;
            }
        }
    }
}

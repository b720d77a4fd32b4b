using System;
using System.Collections;
using System.IO;
using UnityEngine;
using FFmpegOut;
using LookingGlass;

namespace Diorama
{
    /// Actually records a video to a file...
    public class QuiltVideoRecorder : MonoBehaviour
    {
        /// Set to 300,300 for really fast encoding when testing, set to a higher value to
        /// get a nice looking output...
        [System.Serializable]
        public class VideoExportSettings
        {
            public int fps = 30;
            public int total_width = 4096;
            public int total_height = 4096;
            public string video_codec = "libvpx"; // this is to be used whenever we got alpha enabled, otherwise it doesnt support a bunch of stuff
            public string bitrate = "22M"; // doesnt seem to make a difference on android (too) and also seems the same quality on x11. for reference mine was 700k
            public int swivel_count = 0;
            public float swivel_amount = 0;
        }

        /// What state of video recording we're in..
        public enum Progress
        {
            Recording,
            Encoding
        };

        private HoloplayRecorder recorder;
        private CameraManager camManager;
        private UIState uiState;
        internal Coroutine  recordCoro = null;
        bool cancelled = false;

        private void OnEnable()
        {
            recorder = GetComponent<HoloplayRecorder>();
        }

        private void Start()
        {
            // Don't destroy on load, and persist causes
            // crashes for some reason.
            uiState = FindObjectOfType<UIState>();
            camManager = FindObjectOfType<CameraManager>();

            // DontDestroyOnLoad keeps the recorder alive, and an ongoing recording going, across
            // scene loads.
            DontDestroyOnLoad(this);
        }

        /// Useful when externally triggered (eg by a script).
        internal bool RecordCurrentSceneAndEncode(Action<bool> cb = null, Action<Progress, float> progressUpdate = null)
        {
            // Only one recording may run at once; recordCoro is cleared in CoroWrap's finally
            // block.
            if (recordCoro != null)
            {
                Debug.LogError("Already recording!");
                return false;
            }
            cancelled = false;
            recordCoro = StartCoroutine(CoroWrap(cb, progressUpdate));
            return true;
        }

        IEnumerator CoroWrap(Action<bool> cb = null, Action<Progress, float> progressUpdate = null)
        {
            string outputFile = null;
            try
            {
                // A null or empty output path at the end is reported as an encoding error.
                yield return RecordCurrentSceneCoro(progressUpdate, (f) => outputFile = f);
            }
            finally
            {
                bool success = false;
                if (cancelled)
                {
                    TooltipManager.Instance.ShowTooltipFor("Recording cancelled", 5f);
                }
                else
                {
                    if (string.IsNullOrEmpty(outputFile))
                    {
                        TooltipManager.Instance.ShowTooltipFor("Error encoding video", 5f);
                    }
                    else
                    {
                        success = true;
                        TooltipManager.Instance.ShowTooltipFor("Recording finished", 5f);
                        UIState.OpenFolder(outputFile, false, true);
                    }
                }
                // The callback is always called once, on success, error or cancel, and the state
                // is reset so a new recording can start.
                cb?.Invoke(!cancelled && success);
                cancelled = false;
                recordCoro = null;
            }
        }

        /// <summary>
        /// Only files matching the pattern are removed, and any delete failure is logged rather
        /// than thrown.
        /// </summary>
        static void EnsureDirectoryIsCreatedAndEmpty(string folder, string searchPattern = "*.png")
        {
            if (Directory.Exists(folder))
            {
                try
                {
                    // Clear the inside out...
                    foreach (var file in Directory.GetFiles(folder, searchPattern))
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                    // Only used to delete local files.
                    Debug.LogError("Couldn't delete temp files " + folder);
                }
            }
            else
            {
                Directory.CreateDirectory(folder);
            }
        }

        VideoExportSettings LoadJSONSettings()
        {
            VideoExportSettings settings = new VideoExportSettings();
            string json_path = Path.Combine(Startup.streamingAssetsPathOfDeviceApp(), "video_config.json");
            if(!File.Exists(json_path))
            {
                Debug.Log("LoadJSONSettings - config json not exist: " + json_path);
                return settings;
            }
            try
            {
                string json_string = File.ReadAllText(json_path);
                // Fields missing from the JSON keep their defaults; if parsing fails, whatever was
                // read before the failure is kept.
                JsonUtility.FromJsonOverwrite(json_string, settings);
                Debug.Log(" >>> h=" + settings.total_height + " " + settings.fps + "fps");
            }
            catch(Exception e)
            {
                Debug.LogException(e);
            }
            
            return settings;
        }

        /// Only lets plain bitrate values (like "22M" or "1.5M") reach the ffmpeg command line.
        static string SafeBitrate(string bitrate)
        {
            if (string.IsNullOrEmpty(bitrate))
                return bitrate;
            foreach (char ch in bitrate)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '.')
                {
                    Debug.LogError("Invalid bitrate in video config, using default");
                    return new VideoExportSettings().bitrate;
                }
            }
            return bitrate;
        }

        public void Cancel()
        {
            cancelled = true;
            recorder.Cancel();
        }

        /// Records an entire video, calls the callback with the path when it has finished.
        IEnumerator RecordCurrentSceneCoro(Action<Progress, float> progressUpdate = null, Action<string> finishedCallback = null)
        {
            VideoExportSettings settings = LoadJSONSettings();

            // Waits one frame before changing settings and UI.
            yield return null;

            string path = GetVideoOutputFolder();
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            FFmpegPipe.ExecutablePath = Startup.GetPathToNativeTool("ffmpeg");
            settings.bitrate = SafeBitrate(settings.bitrate);
            recorder.extraFfmpegOptions = "-b:v \"" + settings.bitrate + "\" -maxrate \"" + settings.bitrate + "\" -minrate \"" + settings.bitrate + "\" -an";
            recorder.extraFfmpegOptions += " -cpu-used -5 -deadline realtime";
            recorder.VideoFilenamePrefix = Path.Combine(path, "Recording");
            recorder.width = settings.total_width;
            recorder.height = settings.total_height;
            recorder.preset = FFmpegPreset.VP9Fastest;

            var oldUIState = uiState.state;

            var foui = FindObjectOfType<FadeOutUI>();
            var bWasFullscreen = foui.fullscreen;

            // Zero means unset and falls back to 10 seconds, e.g. 30 fps gives 300 frames.
            int recording_secs = Prefs.Instance.video_duration_secs;
            if(recording_secs == 0)
                recording_secs = 10;
            int frames = settings.fps * recording_secs;

            bool was_low_quality_graphics = CapturePrefs.LowQualityIsEnabled();

            try
            {
                // This improves the framerate for recording...
                CapturePrefs.SetLowQualityGraphics(false);

                // captureFramerate steps game time by exactly 1/fps per rendered frame, so the
                // video plays at the right speed however slowly each frame renders.
                Time.captureFramerate = settings.fps;

                uiState.ChangeState(UIState.State.Publishing, false);
                foui.SetFullscreen(true, true);

                camManager.enabled = false;
                recorder.enabled = true;

                // The loop runs one extra frame at i = -1, which reports progress 0 like frame 0,
                // and it ends early when cancelled.
                for (int i = -1; i < frames && !cancelled; i++)
                {
                    // Start slightly before zero so it starts with left right, left right etc.
                    float progress = (float)(i == -1 ? 0 : i) / (float)(frames);
                    progressUpdate?.Invoke(Progress.Recording, progress);
                    if (settings.swivel_amount > 0 && settings.swivel_count > 0)
                    {
                        // The swivel runs from 0 to swivel_count over the recording, following
                        // progress.
                        camManager.Force(settings.swivel_amount, Mathf.Lerp(0, 1f, progress) * settings.swivel_count, 1);
                    }
                    yield return null;
                }
            }
            finally
            {
                // We're done recording...
                progressUpdate?.Invoke(Progress.Encoding, 1f);
                recorder.enabled = false;

                camManager.enabled = true;

                // Zero gives back normal real-time stepping.
                Time.captureFramerate = 0;

                // Restore the UI and fullscreen to how they were..
                uiState.ChangeState(oldUIState, false);
                foui.SetFullscreen(bWasFullscreen, false);

                CapturePrefs.SetLowQualityGraphics(was_low_quality_graphics);
            }

            // Not reached if an exception escapes the loop, so outputFile stays null and CoroWrap
            // reports an error.
            finishedCallback?.Invoke(recorder.outputPath);
        }

        static string GetVideoOutputFolder()
        {
            const bool useDesktopFolder = true;
            // Save it in the same place as images by default...
            string path = null;
            // If the desktop path cannot be resolved, the app's persistent data folder is used
            // instead.
            if(useDesktopFolder)
            {
                try
                {
                    var pathToDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    // Even if the desktop folder fails to exist (we're on oculus, mate!), this will 
                    // have the same effect as using an invalid path.
                    path = Path.Combine(pathToDesktop, Startup.PrimaryUIName);
                }
                catch(Exception e)
                {
                    Debug.LogException(e);
                }
            }

            if(string.IsNullOrEmpty(path))
            {
                path = Application.persistentDataPath;
            }

            return Path.Combine(path, "VideoRecordings");
        }
    }
}

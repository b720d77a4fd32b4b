/*
 * Records a scripted trailer as numbered PNG frames and encodes them into an MP4 with ffmpeg. Each
 * Take names a file to load into the TimelineStage, a length in seconds and an object to show
 * while it records. RecordTakeCoro steps game time at a fixed frame rate and swivels the camera
 * through that take's slice of a total rotation. It writes one image per frame, either a 2D
 * screenshot or the Looking Glass quilt. RecordAllCoro runs the takes in order, EncodeMP4Coro
 * turns the PNGs into a timestamped MP4, and RecordAllAndEncode chains both. With
 * skipAlreadyRendered, frames already on disk are skipped, so a repeated run writes only the
 * missing ones.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using System.IO;
using UnityEngine.UI;
using UnityEngine.EventSystems;


namespace Diorama
{
    public class TrailerRecorder : MonoBehaviour
    {
        [Serializable]
        public class Take
        {
            public string name = "Take";
            public GameObject activateObject;
            public string url;
            public bool isStreamingAssetsPath;
            public float length = 3;            
            [Range(0, 3)]
            public int keyframe = 0;

            string guid => url.Split('=')[1];

            /// <summary>
            /// A relative url is resolved under StreamingAssets when isStreamingAssetsPath is set;
            /// otherwise it is used as given.
            /// </summary>
            internal string FullPath
            {
                get
                {
                    if (isStreamingAssetsPath)
                        return Path.Combine(Application.streamingAssetsPath, url);
                    else
                        return url;
                }
            }

            /// <summary>
            /// Only takes with isStreamingAssetsPath set are handed to the stage here; any other
            /// take has nothing to wait for.
            /// </summary>
            internal IEnumerator Load(TimelineStage stage, bool waitForLoad)
            {
                bool loaded = !isStreamingAssetsPath;
                if (isStreamingAssetsPath)
                {
                    stage.LoadFile(FullPath);
                    loaded = true;
                }

                if (waitForLoad)
                    yield return new WaitUntil(() => loaded);
            }

            /// <summary>
            /// Yields the stage's preload coroutine, so the caller resumes only once it has
            /// finished. A take without isStreamingAssetsPath has nothing to preload.
            /// </summary>
            internal IEnumerator Preload(TimelineStage stage)
            {
                bool loaded = !isStreamingAssetsPath;
                if (isStreamingAssetsPath)
                {
                    yield return stage.PreloadFile(FullPath);
                    loaded = true;
                }
                yield return new WaitUntil(() => loaded);
            }
        }

        /// <summary>
        /// Starts with a single default take.
        /// </summary>
        public List<Take> takes = new List<Take>() { new Take() };

        [Header("Settings")]
        public bool skipAlreadyRendered = true;
        public bool preloadAll = true;
        public bool waitForLoad = true;
        public int framesPerSecond = 30;
        public int resultWidth = 1920;
        public int resultHeight = 1080;

        [Header("Output")]
        public string outputFolderName = "Output";
        public string mp4OutputFolder = "";
        public bool captureQuilt = false;
        [Range(0, 51)]
        public int compression = 25;

        [Header("Swivel")]
        public int totalSwivels = 2;
        public float swivelAmount = 1.5f;

        TimelineStage stage;
        FFMPEGRunner ffmpeg;
        CameraManager camManager;
        LookingGlass.Holoplay holoplay;
        Quilt2DMode quilt2D;

        void Start()
        {
            stage = FindObjectOfType<TimelineStage>();
            ffmpeg = gameObject.AddComponent<FFMPEGRunner>();
            camManager = FindObjectOfType<CameraManager>();
            holoplay = FindObjectOfType<LookingGlass.Holoplay>();
            quilt2D = FindObjectOfType<Quilt2DMode>();

            // Keeps the recorder alive across scene loads.
            DontDestroyOnLoad(this);

            // An odd height is rounded down to even: 1081 becomes floor(540.5) * 2 = 1080.
            if (resultHeight / 2f % 1 != 0)
            {
                Debug.LogError("Recording height must be divisible by two, correcting.");
                resultHeight = Mathf.FloorToInt(resultHeight / 2f) * 2;
            }
        }

        /// <summary>
        /// Quilt captures get a "_3D" suffix, so 2D and quilt frames land in separate folders.
        /// </summary>
        string outputFolder => outputFolderName + (captureQuilt ? "_3D" : "");

        string GetTakeFolder(int i)
        {
            // Every take shares one folder; the take number in each file name keeps their frames
            // apart.
            return outputFolder;
        }

        /// <summary>
        /// Take 2, frame 45 becomes "take002_0045.png". The zero padding makes alphabetical order
        /// match take and frame order, which the encoder's glob relies on.
        /// </summary>
        string GetRenderPath(int takeI, int frameI)
        {
            var takeName = takeI.ToString("000");
            var frameString = frameI.ToString("0000");
            return Path.Combine(GetTakeFolder(takeI), "take" + takeName + "_" + frameString + ".png");
        }

        internal bool IsTakeRendered(int takeI)
        {
            return IsTakeRendered(takeI, out _);
        }

        internal bool IsTakeRendered(int takeI, out int rendered)
        {
            // The frame count is fps times seconds, for example 30 * 3 = 90. A take counts as
            // rendered only when every one of those files exists, and a zero-length take never
            // does.
            var frames = framesPerSecond * takes[takeI].length;
            rendered = 0;
            for (var i = 0; i < frames; i++)
            {
                if (File.Exists(GetRenderPath(takeI, i)))
                    rendered += 1;
            }
            return frames > 0 && rendered == frames;
        }

        /// <summary>
        /// These handles are set while a run is in progress and cleared to null by the coroutine
        /// when it finishes.
        /// </summary>
        internal Coroutine recordAllCoro = null;
        internal void RecordAll(Action cb = null)
        {
            recordAllCoro = StartCoroutine(RecordAllCoro(cb));
        }

        internal Coroutine takeCoro = null;
        internal void RecordTake(int i, Action cb = null)
        {
            takeCoro = StartCoroutine(RecordTakeCoro(i, cb, true, waitForLoad));
        }

        internal Coroutine ffmpegCoro = null;
        internal void EncodeMP4(Action cb = null)
        {
            // A running encode coroutine is stopped first, so its callback never fires.
            if (ffmpegCoro != null)
                StopCoroutine(ffmpegCoro);

            ffmpegCoro = StartCoroutine(EncodeMP4Coro(cb));
        }

        IEnumerator RecordTakeCoro(int takeI, Action cb = null, bool saveToFile = true, bool waitForLoad = true)
        {
            // A skipped take still invokes the callback, so chained recording carries on. A
            // preview saves nothing, so it skips nothing.
            if (skipAlreadyRendered && saveToFile && IsTakeRendered(takeI))
            {
                cb?.Invoke();
                yield break;
            }

            // The current 2D setting is saved so it can be restored after the take.
            var prev2Dmode = quilt2D.force2D;

            if (captureQuilt)
                quilt2D.Set3DMode();
            else
                quilt2D.Set2DMode();

            var takeFolder = GetTakeFolder(takeI);
            if (!Directory.Exists(takeFolder))
                Directory.CreateDirectory(takeFolder);

            var take = takes[takeI];
            if (take.activateObject)
                take.activateObject.SetActive(true);

            FindObjectOfType<UIState>().ChangeState(UIState.State.Publishing, false);

            // Waits one frame after enabling the take object and changing the UI state before
            // loading the take.
            yield return null;

            yield return take.Load(stage, waitForLoad);

            // With captureFramerate set, game time advances by exactly 1/fps per rendered frame,
            // however slowly each frame is captured.
            Time.captureFramerate = framesPerSecond;
            try
            {
                camManager.enabled = false;
                var frames = framesPerSecond * takes[takeI].length;

                // Preload
                while (waitForLoad && !ImageCache.allReady)
                    yield return null;
                WebPAnimator.ForceCreateAllTextures();


                // Each take covers an equal slice of the full swivel. With 4 takes, take 1 runs
                // from 0.25 to 0.5, which is 0.5 to 1.0 after multiplying by totalSwivels 2.
                // Across all takes the camera turns continuously from 0 to totalSwivels.
                var swivelStart = (float)takeI / (float)takes.Count;
                var swivelEnd = swivelStart + 1f / takes.Count;
                for (var i = 0; i < frames; i++)
                {
                    var filename = GetRenderPath(takeI, i);
                    // A file already on disk moves the loop on without forcing the camera or
                    // yielding, so no frame of game time passes for it.
                    if (skipAlreadyRendered && saveToFile && File.Exists(filename))
                        continue;

                    // Because frames is a float, this is float division. t ends at
                    // (frames-1)/frames, just short of swivelEnd, where the next take's first
                    // frame begins.
                    var t = i / frames;
                    camManager.Force(swivelAmount, Mathf.Lerp(swivelStart, swivelEnd, t) * totalSwivels, 1);
                    if (saveToFile)
                    {
                        if (captureQuilt)
                        {
                            // The quilt path hands the file name to Holoplay, which writes the
                            // image itself.
                            holoplay.TakeScreenShot(holoplay.quiltRT, filename, true);
                        }
                        else
                        {
                            stage.CaptureScreenshot(out var screenshot, resultWidth, resultHeight);
                            File.WriteAllBytes(filename, screenshot.EncodeToPNG());
                            // The screenshot texture is destroyed after encoding so that each
                            // frame does not leave a texture behind.
                            Destroy(screenshot);
                        }
                    }
                    yield return null;
                }
                Time.captureFramerate = 0;
            }
            finally
            {
                // The finally block restores camera control and real-time pacing and hides the
                // take object, even if capture throws.
                camManager.enabled = true;
                Time.captureFramerate = 0;
                if (take.activateObject)
                    take.activateObject.SetActive(false);
            }

            // Starts a new timeline on the stage before returning to the Editing state.
            stage.StartNewTimeline(false);

            FindObjectOfType<UIState>().ChangeState(UIState.State.Editing, false);

            if (prev2Dmode)
                quilt2D.Set2DMode();
            else
                quilt2D.Set3DMode();

            // Cleared even when this coroutine ran nested inside RecordAllCoro or
            // PreviewTrailerCoro.
            takeCoro = null;
            cb?.Invoke();
        }

        IEnumerator EncodeMP4Coro(Action cb = null)
        {
            bool ffmpegDone = false;
            // "-pattern_type glob" makes ffmpeg expand "*.png" itself. The output is named from
            // the local time as yyyy-MM-dd_HH-mm-ss.mp4, and compression is passed as the constant
            // rate factor, whose 0 to 51 range matches the field's slider.
            yield return ffmpeg.Convert(Path.Combine(outputFolder, "*.png"), new FFMPEGRunner.Options()
            {
                additionalArgs = "-pattern_type glob",
                framerate = framesPerSecond,
                outputDir = mp4OutputFolder,
                outputFilename = DateTime.Now.ToString("yyyy'-'MM'-'dd'_'HH'-'mm'-'ss") + ".mp4",
                constantRateFactor = compression,
                qualityPreset = "veryslow",
                cb = (outputFile) =>
                {
                    if (File.Exists(outputFile))
                        Debug.Log("SUCESS: " + outputFile);
                    ffmpegDone = true;
                }
            });
            // Waits for ffmpeg's own callback as well, in case Convert returns before the output
            // file is written.
            yield return new WaitUntil(() => ffmpegDone);
            ffmpegCoro = null;
            cb?.Invoke();
        }

        IEnumerator RecordAllCoro(Action cb = null)
        {
            // Preload
            if (preloadAll)
                foreach (var take in takes)
                    yield return take.Preload(stage);

            // cb is for the whole run, so the takes get none.
            foreach (var take in takes)
                yield return RecordTakeCoro(takes.IndexOf(take), null, true, waitForLoad);

            recordAllCoro = null;
            cb?.Invoke();
        }

        internal void RecordAllAndEncode(Action cb = null)
        {
            StartCoroutine(RecordAllAndEncodeCoro(cb));
        }

        IEnumerator RecordAllAndEncodeCoro(Action cb = null)
        {
            // Runs nested, so encoding starts only after the last take has finished recording.
            yield return RecordAllCoro();
            yield return EncodeMP4Coro();
            cb?.Invoke();
        }

        internal void PreviewTrailer()
        {
            StartCoroutine(PreviewTrailerCoro());
        }

        IEnumerator PreviewTrailerCoro()
        {
            Debug.Log("Preloading scenes");
            var prevDecodeTime = WebPAnimator.maximumDecodeTime;

            // The decode time limit is lifted for the preview and put back in finally.
            WebPAnimator.maximumDecodeTime = Mathf.Infinity;
            try
            {
                foreach (var take in takes)
                {
                    yield return take.Preload(stage);
                    Debug.Log(" > Take " + take.name + " preloaded.");
                }

                Debug.Log("Done preloading.");

                // The preview passes saveToFile false, so nothing is written or skipped, and
                // passes waitForLoad false, so frames do not wait on the image cache.
                foreach (var take in takes)
                    yield return RecordTakeCoro(takes.IndexOf(take), null, false, false);
            }
            finally
            {
                WebPAnimator.maximumDecodeTime = prevDecodeTime;
            }
        }

        internal void RecordCurrentScene()
        {
            StartCoroutine(RecordCurrentSceneCoro());
        }

        /// <summary>
        /// Records five seconds of whatever is on the stage, with no take loaded and no UI state
        /// change. The camera makes one pass from 0 to totalSwivels, and frames are named as take
        /// 999, such as "take999_0000.png".
        /// </summary>
        IEnumerator RecordCurrentSceneCoro()
        {
            var prev2Dmode = quilt2D.force2D;

            if (captureQuilt)
                quilt2D.Set3DMode();
            else
                quilt2D.Set2DMode();

            var takeFolder = outputFolder;
            if (!Directory.Exists(takeFolder))
                Directory.CreateDirectory(takeFolder);

            Time.captureFramerate = framesPerSecond;
            try
            {
                camManager.enabled = false;
                var frames = framesPerSecond * 5;
                for (var i = 0; i < frames; i++)
                {
                    var filename = GetRenderPath(999, i);
                    if (skipAlreadyRendered && File.Exists(filename))
                        continue;

                    // The explicit casts are needed here because frames is an int: at 30 fps, 150
                    // frames give t from 0 to 149/150.
                    var t = (float)i / (float)frames;
                    camManager.Force(swivelAmount, Mathf.Lerp(0, 1, t) * totalSwivels, 1);
                    if (captureQuilt)
                    {
                        holoplay.TakeScreenShot(holoplay.quiltRT, filename, true);
                    }
                    else
                    {
                        stage.CaptureScreenshot(out var screenshot, resultWidth, resultHeight);
                        File.WriteAllBytes(filename, screenshot.EncodeToPNG());
                        Destroy(screenshot);
                    }
                    yield return null;
                }
                Time.captureFramerate = 0;
            }
            finally
            {
                camManager.enabled = true;
                Time.captureFramerate = 0;
            }

            if (prev2Dmode)
                quilt2D.Set2DMode();
            else
                quilt2D.Set3DMode();
        }
    }
}

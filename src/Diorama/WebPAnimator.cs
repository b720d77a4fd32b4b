/*
 * Plays animated WebP images on renderers, raw images and a projector material, loading the bytes
 * from a URL, a local file or a streaming-asset path. A load first calls ImageCache.Get; only when
 * that returns true does this animator start a coroutine that downloads or reads the bytes and
 * passes them to a background decoder, which posts each decoded frame to a static native queue.
 * Every Update drains that queue once per frame into a shared decode queue and turns frames into
 * textures within a small time budget. The finished keyframe array reaches _OnKeyframes, after
 * which Update steps through frames by their timestamps and pushes the current texture to every
 * target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Diorama
{
    /// <summary>
    /// All instances share the static decode queues; whichever animator's Update runs first in a
    /// frame decodes queued frames for every animator.
    /// </summary>
    public class WebPAnimator : MonoBehaviour
    {
        /// <summary>
        /// Chooses what OnEnable loads: URLAtAwake passes urlToLoadOnAwake to LoadURL,
        /// StreamingAsset passes it to LoadFile as a path, and Script loads nothing by itself.
        /// </summary>
        [Serializable]
        public enum Mode
        {
            Script,
            URLAtAwake,
            StreamingAsset,
        }

        /// <summary>
        /// Decodes an image held in memory into RGBA32 pixels, four bytes each, and reports its
        /// size; a zero result means failure, and a non-zero result is released with free_gif once
        /// the texture has loaded it.
        /// </summary>
        [DllImport("gif_load")]
        private static extern IntPtr load_gif_from_memory(
        IntPtr gif_data,
        long gif_data_size,
        out int width, out int height);

        [DllImport("gif_load")]
        private static extern void free_gif(IntPtr pixel_data);


        /// <summary>
        /// Decoded frames of the current image; null while nothing is loaded, which makes Update
        /// skip playback.
        /// </summary>
        private WebPNative.Keyframe[] keyframes;
        /// <summary>
        /// Set when the shown frame changes, so Update pushes a texture to the targets only once
        /// per change.
        /// </summary>
        private bool textureNeedsSet = true;
        /// <summary>
        /// Main target; SetTextureOn handles a Renderer or RawImage here and only logs a warning
        /// for other components.
        /// </summary>
        public Component _targetComponent;
        public Mode mode;

        /// <summary>
        /// Read in OnEnable, so the load repeats each time the component is enabled, according to
        /// mode.
        /// </summary>
        public string urlToLoadOnAwake;

        /// <summary>
        /// Called with the animator and the request's error text when the animation download fails
        /// with a network error; thumbnail failures only log.
        /// </summary>
        internal static Action<WebPAnimator, string> OnDownloadError = null;

        public static bool IsDataDownloading
        {
            get
            {
                return !ImageCache.allReady;
            }
        }

        /// <summary>
        /// Playback clock in milliseconds, compared with frame timestamps and restarted at 0
        /// whenever playback wraps to frame 0.
        /// </summary>
        private float milliseconds;
        private int currentKeyframe;
        /// <summary>
        /// The load coroutine of this animator, stopped by Reset and before a new load starts.
        /// </summary>
        private IEnumerator coro;

        /// <summary>
        /// Aspect-ratio callback (first-frame width over height) for the current load; both
        /// DecodeTask.Process and CallbackLater clear it after calling it.
        /// </summary>
        public System.Action<float> cb;

        /// <summary>
        /// When set, renderer targets also get each frame as _EmissionMap.
        /// </summary>
        public bool setEmissionTexture;
        /// <summary>
        /// Extra targets; OnEnable replaces Transform entries with a Renderer, RawImage or
        /// SpriteRenderer found on the same object.
        /// </summary>
        public Component[] targets;
        /// <summary>
        /// Per-target _MainTex_ST values indexed like targets; a missing or zero entry falls back
        /// to the default tiling in SetTextureOn.
        /// </summary>
        public Vector4[] customUVs;
        [HideInInspector] internal Material projectorMaterial;

        /// <summary>
        /// True once _OnKeyframes has applied frames for the current load; GetIfNotCached clears
        /// it.
        /// </summary>
        public bool LoadedFirstFrame { get { return firstFrameLoaded; } }
        bool firstFrameLoaded;

        /// <summary>
        /// Shared by all animators: every decoded frame is compressed in NativeDataToTexture while
        /// this is set, and the next flag picks the high-quality mode.
        /// </summary>
        public static bool UseTextureCompression = true;
        public static bool TextureCompressionHighQuality = true;

        public bool Verbose;

        /// <summary>
        /// When false, CallbackLater waits one frame before calling the aspect callback.
        /// </summary>
        bool thisFrameOk;

        /// <summary>
        /// URL of a still image shown while the animation downloads; compared again after that
        /// download so a thumbnail from an earlier load is not shown.
        /// </summary>
        string _still_thumb;
        /// <summary>
        /// Texture built from the current thumbnail; owned here and destroyed when a newer
        /// thumbnail replaces it.
        /// </summary>
        Texture2D _thumbTexture;
        StringBuilder sb = new StringBuilder();

        // This gets set before loading a new URL, so that, if before the bg thread sends a keyframe,
        // OnDestroy() or LoadURL() gets called, via cancel flags or something complicated,
        // we avoid hooking that up to a possibly new item.
        string _loadedUrl;

        // this gets set when OnDestroy() is called, and halts processing in URL loading coroutines
        internal bool _loadCancelled;  
        
        /// <summary>
        /// One property block reused for every renderer target; SetTextureOn reads each renderer's
        /// block into it before changing it.
        /// </summary>
        MaterialPropertyBlock mpr;

        // I'm copying this approach to WebPLightAnimator. It's a bit awkward.
        internal struct DecodeTask
        {
            internal string url;
            internal WebPNative.KeyframeBytes rawKeyframe;
            internal WebPNative.Keyframe[] keyframes;
            /// <summary>
            /// Index of this frame; the keyframes array is shared by all tasks of one decode, each
            /// filling its own slot.
            /// </summary>
            internal int k;
            internal Vector2Int imageSize;
            /// <summary>
            /// Only the frame-0 task carries a callback, copied from the animator when the task
            /// leaves the native queue.
            /// </summary>
            internal System.Action<float> cb;
            internal WebPAnimator animator;

            /// <summary>
            /// Creates the texture for one frame, stores it in its slot and reports to ImageCache;
            /// returns false only when ImageCache.SetFirstFrame refuses the first frame, which also
            /// cancels the URL in the cache.
            /// </summary>
            internal bool Process()
            {

                // With compression enabled this step can be slow for large frames, which is why
                // the queue is drained under a time budget.
                var tex = NativeDataToTexture(imageSize, rawKeyframe.textureBytes);

                keyframes[k] = new WebPNative.Keyframe
                {
                    timestamp = rawKeyframe.timestamp,
                    texture = tex
                };


                // Send the first-frame event immediately upon decode, else some things that want to do animations get angry.
                if (k == 0)
                {
                    if (keyframes.Length > 1)  // no point setting it if it's the only frame
                    {
                        // Hands waiting listeners the first frame before the rest decode; on
                        // refusal the task stops before the callback can fire.
                        if (!ImageCache.SetFirstFrame(url, new WebPNative.Keyframe[] { keyframes[0] }))
                        {
                            ImageCache.Cancel(url);
                            return false;
                        }
                    }

                    // Fires only while the loading animator still holds this callback, and clears
                    // it there, so its cache listener does not call it a second time.
                    if (cb != null && cb == animator.cb)
                    {
                        // Example: a 512x256 first frame passes 2.0.
                        cb((float)tex.width / (float)tex.height);
                        animator.cb = null;
                    }
                }
                if (k == keyframes.Length - 1)  // last frame done, done with all frames: cache and emit
                {
                    // Stores the complete array in ImageCache under the URL, which completes the
                    // load there.
                    ImageCache.Set(url, keyframes);
                }
                return true;
            }
        }

        /// <summary>
        /// Reused buffer for rebuilding decodeQueue in CancelLoad, so no new list is made per
        /// cancel.
        /// </summary>
        static List<DecodeTask> scratchList = new List<DecodeTask>();

        /// <summary>
        /// Frame number of the last drain; the shared queues are processed once per frame however
        /// many animators call Update.
        /// </summary>
        static int lastQueueUpdateFrame = -1;
        /// <summary>
        /// Main-thread queue of frames waiting for texture creation, shared by every animator.
        /// </summary>
        static List<DecodeTask> decodeQueue = new List<DecodeTask>();
        /// <summary>
        /// Example: at 0.01 no new frame is started once 10 ms have passed in the drain, though a
        /// frame already under way can run past it.
        /// </summary>
        internal static float maximumDecodeTime = 0.01f;  // seconds (soft limit)

        // The native thread needs to post to this, so it can't use our usual round-robin queue;
        // instead it posts these native tasks to this queue (which can only hold a certain number
        // of items and during overruns might result in new decoded frames getting dropped,
        // but they'll be back). Then that task gets moved into the regular round-robin thread,
        // either right away (for 0-index keyframes) or once they get processed (for the rest)
        static LockFreeQueue<WebPNative.NativeDecodeTask> nativeDecodeQueue = new LockFreeQueue<WebPNative.NativeDecodeTask>();

        /// <summary>
        /// Resets to frame 0 and starts the configured load, then swaps Transform targets for a
        /// component SetTextureOn or ResetRenderer can work with.
        /// </summary>
        private void OnEnable()
        {
            currentKeyframe = 0;

            // Load on enable
            if (mode == Mode.URLAtAwake && urlToLoadOnAwake != null && urlToLoadOnAwake != "")
            {
                LoadURL(urlToLoadOnAwake);
            }
            else if (mode == Mode.StreamingAsset && urlToLoadOnAwake != null && urlToLoadOnAwake != "")
            {
                LoadFile(urlToLoadOnAwake);
            }

            // Check targets, lightweight version of OnBeforeSerialize, for inspector use.
            if (targets != null)
            {
                // A Transform without any of the three components stays as it is, and SetTextureOn
                // later logs a warning for it.
                for (int i = 0; i < targets.Length; i++)
                {
                    if (targets[i] is Transform)
                    {
                        var cRenderer = targets[i].GetComponent<Renderer>();
                        if (cRenderer != null)
                        {
                            targets[i] = cRenderer;
                            continue;
                        }

                        var cRawImage = targets[i].GetComponent<UnityEngine.UI.RawImage>();
                        if (cRawImage != null)
                        {
                            targets[i] = cRawImage;
                            continue;
                        }

                        var cSpriteRenderer = targets[i].GetComponent<SpriteRenderer>();
                        if (cSpriteRenderer != null)
                        {
                            targets[i] = cSpriteRenderer;
                            continue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears what the targets show and stops the load coroutine; the decoded keyframes are
        /// kept.
        /// </summary>
        private void OnDisable()
        {
            Reset();
        }

        /// <summary>
        /// Gives the clock value in ms after which Update moves past this frame; a timestamp of
        /// zero or less falls back to 135 ms per frame, so index 2 gives 405.
        /// </summary>
        static int TimestampForKeyframe(WebPNative.Keyframe kf, int index)
        {
            if (kf.timestamp <= 0)
            {
                return 135 * (index + 1);
            }

            return kf.timestamp;
        }
        /// <summary>
        /// With cb null, CallbackLater has nothing to call and the frame-0 task no longer matches
        /// animator.cb, so neither fires for this load.
        /// </summary>
        internal void ClearCallbacks() {
            cb = null;
        }

        /// <summary>
        /// Drains the shared decode queues, then advances playback: the clock gains real
        /// milliseconds and the index steps forward while the clock is past the current frame's
        /// time, possibly several frames in one call after a long frame.
        /// </summary>
        void Update()
        {
            // Runs even with nothing loaded, since this instance may be the one decoding for
            // others.
            UpdateDecodeQueue();

            if (this.keyframes == null)
            {
                return;
            }

            milliseconds += Time.deltaTime * 1000.0f;

            // Keeps the index in range if a shorter keyframe array arrived since the last Update.
            currentKeyframe = (int)Mathf.Repeat(currentKeyframe, keyframes.Length);

            var keyframe = this.keyframes[currentKeyframe];

            // Example with three untimed frames ending at 135, 270 and 405: at 300 ms from frame 0
            // the loop stops on frame 2; at 410 it wraps to frame 0 and the clock restarts.
            while (milliseconds > TimestampForKeyframe(keyframe, currentKeyframe))
            {
                currentKeyframe = (int)Mathf.Repeat(currentKeyframe + 1, keyframes.Length);
                if (currentKeyframe == 0)
                {
                    // Resetting on wrap drops any time past the last frame and ends the loop,
                    // because every frame time is positive and 0 cannot exceed it.
                    milliseconds = 0;
                }
                keyframe = this.keyframes[currentKeyframe];
                textureNeedsSet = true;
            }

            if (this.textureNeedsSet)
            {
                textureNeedsSet = false;
                SetTexture();
            }
        }

        /// <summary>
        /// Listener registered through ImageCache.Get; results for a URL this animator no longer
        /// wants, after a newer LoadURL or CancelLoad changed _loadedUrl, are ignored.
        /// </summary>
        void _OnKeyframes(string url, WebPNative.Keyframe[] keyframes)
        {
            if (url != _loadedUrl)
            {
                return;
            }

            this.keyframes = keyframes;

            // The array must hold at least one frame; only the first frame's size sets the aspect
            // ratio.
            var tex = keyframes[0].texture;
            float aspect = (float)tex.width / (float)tex.height;

            
            // Deferred through CallbackLater, which waits a frame unless thisFrameOk was passed to
            // the load.
            CoroutineStarter.StartCoro(CallbackLater(aspect));

            // Just for fail-safety sake, in case the previous frame
            // hadn't set it appropriately inside the callback
            this.SetTexture();
            // The texture was just applied, so Update does not apply it again.
            this.textureNeedsSet = false;
            this.firstFrameLoaded = true;

            // Start animating randomly through the image
            if (keyframes.Length > 1)
            {
                // The int overload of Random.Range excludes its maximum, so the last frame is
                // never chosen; with two frames the pick is always frame 0.
                var which = UnityEngine.Random.Range(0, keyframes.Length - 1);
                // Setting the clock to that frame's end time makes the next Update move past it at
                // once, so playback effectively starts on the following frame.
                milliseconds = TimestampForKeyframe(keyframes[which], which);
                currentKeyframe = which;
            }
        }


        // start a url load, optionally clearing the old image and replacing it with a still thumbnail and aspect ratio
        public bool LoadURLIfDifferent(string url, System.Action<float> cb = null, bool thisFrameOk = false, string still_thumb = null)
        {
            if (_loadedUrl != url)
            {
                LoadURL(url, cb, thisFrameOk, still_thumb);
                return true;
            }
            return false;
        }

        public void LoadURL(string url, System.Action<float> cb = null, bool thisFrameOk = false, string still_thumb = null)
        {
            // take a look at the url -- actually it's a relative path to a file.
            _still_thumb = still_thumb;
            if (url.StartsWith("streamingassets://"))
            {
                string localFile = Startup.streamingAssetsPath + "/" + url.Substring("streamingassets://".Length);
                LoadFile(localFile, cb, thisFrameOk);
            }
            else if (url.StartsWith("file://"))
            {
                // could be absolute path
                string localFile = url.Substring(7);
                LoadFile(localFile, cb, thisFrameOk);
                return;
            }
            else
            {
                // Set before the load so _OnKeyframes accepts the results for this URL.
                _loadedUrl = url;
                // _LoadFromWeb(url) only builds the iterator here; nothing runs until
                // GetIfNotCached starts it.
                GetIfNotCached(url, _LoadFromWeb(url), cb, thisFrameOk);
            }
        }

        /// <summary>
        /// A missing file only logs, leaving the previous image, keyframes and _loadedUrl as they
        /// were.
        /// </summary>
        public void LoadFile(string filename, System.Action<float> cb = null, bool thisFrameOk = false)
        {
            if (!File.Exists(filename))
            {
                Debug.LogError("does not exist: " + filename);
                return;
            }

            _loadedUrl = filename;
            GetIfNotCached(filename, _LoadFile(filename), cb, thisFrameOk);
        }

        /// <summary>
        /// Resets the per-load state before asking the cache, so whatever reaches _OnKeyframes
        /// lands on a fresh load; when ImageCache.Get returns false no coroutine starts and frames
        /// come, if at all, through the listener.
        /// </summary>
        void GetIfNotCached(string cacheUrl, IEnumerator GetCoro, System.Action<float> cb, bool thisFrameOk)
        {
            _loadCancelled = false;
            this.thisFrameOk = thisFrameOk;
            firstFrameLoaded = false;
            this.keyframes = null;
            this.cb = cb;

            if (ImageCache.Get(cacheUrl, _OnKeyframes))
            {
                _StartLoadCoroutine(GetCoro);
            }
        }

        /// <summary>
        /// Stops any running load coroutine and starts the given one in its place.
        /// </summary>
        void _StartLoadCoroutine(IEnumerator coroEnumerator)
        {
            // reset them if we're already running
            if (this.coro != null)
            {
                StopCoroutine(this.coro);
            }

            // Start the load coroutine
            // The target must be active for the coroutine to run.
            gameObject.SetActive(true);
            // Kept so Reset and a later load can stop it; _DecodeWebPBytes clears it when decoding
            // ends.
            this.coro = coroEnumerator;
            CoroutineStarter.StartCoro(this.coro);
        }

        /// <summary>
        /// Reads cb when it fires rather than when scheduled, and clears it so it runs once.
        /// </summary>
        IEnumerator CallbackLater(float aspect)
        {
            // at less-life-and-safety-critical sites like ModelCache, we
            // don't mind doing an unnecessary wait frame before passing on the callback.
            if (!thisFrameOk)
            {
                yield return null;
            }
            cb?.Invoke(aspect);
            cb = null;
        }

        /// <summary>
        /// Decodes thumbnail bytes natively into an RGBA32 texture and shows it on every target,
        /// unless full-resolution frames already arrived.
        /// </summary>
        unsafe void LoadAndShowThumb(byte[] gif_data)
        {
            // Unity's overloaded check makes a destroyed object compare as false here.
            if (!gameObject)
            {
                // destroyed while we were waiting
                return;
            }
            if (keyframes != null && keyframes.Length > 0)
            {
                if (keyframes[0].texture != null)
                {
                    // already loaded full-resolution frames here
                    return;
                }
            }
            int width, height;
            IntPtr pixel_data = IntPtr.Zero;

            // fixed pins the array so the garbage collector cannot move it while native code reads
            // through the pointer, which is only valid inside this block.
            fixed (byte* gif_strip = gif_data)
            {
                pixel_data = load_gif_from_memory(
                    (IntPtr)gif_strip,
                    gif_data.LongLength,
                    out width,
                    out height);
            }

            if (pixel_data != IntPtr.Zero)
            {
                var tex = new Texture2D(width, height, TextureFormat.RGBA32, 1, false);
                // Byte count is width*height*4 for RGBA32; a 200x100 thumbnail gives 80,000 bytes.
                tex.LoadRawTextureData(pixel_data, (width * height * 4));
                tex.Apply();

                SetTexture(tex);
                // The thumbnail this one replaces is no longer shown.
                if (_thumbTexture)
                    Destroy(_thumbTexture);
                _thumbTexture = tex;
                // Freed only after the texture has loaded the pixels.
                free_gif(pixel_data);
            }
        }

        /// <summary>
        /// Downloads the optional thumbnail and shows it, then downloads the animation and decodes
        /// it; each wait loop checks _loadCancelled every frame and, when set, cancels the URL in
        /// ImageCache and ends the coroutine.
        /// </summary>
        IEnumerator _LoadFromWeb(string url)
        {
            // One 10 KB buffer serves both downloads; the thumbnail request is finished before the
            // animation request starts.
            byte[] scratch = new byte[1024 * 10];


            // Captured so the later check can tell whether LoadURL has since set a different
            // thumbnail.
            string thumb_url = _still_thumb;
            if (!string.IsNullOrEmpty(thumb_url))
            {
                using (var web = UnityWebRequest.Get(thumb_url))
                {
                    web.SetCacheable(new CacheableDownloadHandler(web, scratch));
                    var op = web.SendWebRequest();
                    yield return op;  // starts the connection
                    while (!op.isDone && !_loadCancelled)
                    {
                        yield return null;
                    }
                    if (_loadCancelled)
                    {
                        ImageCache.Cancel(url);
                        yield break;
                    }
                    // A thumbnail failure only logs; the animation download still goes ahead.
                    if (op.webRequest.isNetworkError)
                    {
                        Debug.LogError("thumbnail error: " + op.webRequest.error);
                    }
                    else
                    {
                        // the JPEG images used for thumbnails here tend to arrive faster than WebP,
                        // so add a slight delay
                        for (int i = 0; i < UnityEngine.Random.Range(0, 5); ++i)
                        {
                            // The loop bound is drawn again at each check, so between 0 and 4
                            // frames are waited.
                            yield return null;
                        }
                        // Guards against the animator being destroyed during the waits and drops a
                        // thumbnail belonging to an earlier LoadURL call.
                        if (this && gameObject && _still_thumb == thumb_url && !_loadCancelled)
                        {
                            LoadAndShowThumb(op.webRequest.downloadHandler.data);
                        }
                    }
                }
            }


            byte[] animation;
            using (var www = UnityWebRequest.Get(url))
            {
                www.SetCacheable(new CacheableDownloadHandler(www, scratch));
                var op = www.SendWebRequest();
                yield return op;  // starts the connection
                while (!op.isDone && !_loadCancelled)
                {
                    yield return null;
                }
                if (_loadCancelled)
                {
                    ImageCache.Cancel(url);
                    yield break;
                }
                // Listeners on OnDownloadError are told, and the URL is cancelled in ImageCache.
                if (op.webRequest.isNetworkError)
                {
                    OnDownloadError?.Invoke(this, op.webRequest.error);
                    ImageCache.Cancel(url);
                    yield break;
                }
                animation = op.webRequest.downloadHandler.data;
            }
            // Yielding the nested iterator runs the decode wait as part of this coroutine.
            yield return _DecodeWebPBytes(url, animation);
        }

        /// <summary>
        /// Reads the whole file on the main thread, then decodes it; the existence check repeats
        /// because the coroutine may run later than LoadFile.
        /// </summary>
        IEnumerator _LoadFile(string filename)
        {
            if (!File.Exists(filename))
            {
                Debug.LogError("file does not exist: " + filename);
                yield break;
            }

            byte[] wp = System.IO.File.ReadAllBytes(filename);
            yield return _DecodeWebPBytes(filename, wp);
        }

        /// <summary>
        /// Detaches this animator from its load: the null _loadedUrl makes _OnKeyframes ignore late
        /// results, _loadCancelled stops the load coroutines at their next check, and this
        /// animator's queued frames for that URL leave the shared decode queue.
        /// </summary>
        public void CancelLoad() {
          string cancelledUrl = _loadedUrl;
          _loadedUrl = null;
          _loadCancelled = true;
          bool anyRemoved = false;
          // Tasks of other animators or other URLs are kept in their original order.
          scratchList.Clear();
          for (int i =0; i < decodeQueue.Count; i++) {
            var task = decodeQueue[i];
            if (task.url == cancelledUrl && task.animator == this) {
              anyRemoved = true;
            } else {
              scratchList.Add(task);
            }
          }
          // The queue is rebuilt only when something was removed.
          if (anyRemoved) {
            decodeQueue.Clear();
            decodeQueue.AddRange(scratchList);
          }
        }
        
        /// <summary>
        /// textureBytes must hold imageSize.x*imageSize.y*4 bytes for RGBA32; a 64x64 frame needs
        /// 16,384.
        /// </summary>
        static Texture2D NativeDataToTexture(Vector2Int imageSize, byte[] textureBytes)
        {
            Texture2D ret = new Texture2D(
                imageSize.x,
                imageSize.y,
                TextureFormat.RGBA32,
                false, // mipmaps
                false);  // linear
            ret.wrapMode = TextureWrapMode.Mirror;

            ret.LoadRawTextureData(textureBytes);

            // 2k diffuse textures can be compressed from 2k down to 256k
            // in about 500 msec when not high quality, 900 ms otherwise
            if (UseTextureCompression)
            {
                ret.Compress(TextureCompressionHighQuality);
            }

            // Apply(true, true) updates mipmaps (none here) and makes the texture non-readable,
            // freeing its CPU copy; it can no longer be read or changed from script.
            ret.Apply(true, true); // uploads to gpu, frees memory
            return ret;
        }

        /// <summary>
        /// Moves everything the background decoder posted into decodeQueue, then processes frames
        /// until the queue is empty or maximumDecodeTime has passed.
        /// </summary>
        void UpdateDecodeQueue()
        {
            // Every animator's Update calls this; only the first call in a frame does work.
            if (lastQueueUpdateFrame == Time.frameCount) {
                return;
            }
            lastQueueUpdateFrame = Time.frameCount;

            while (nativeDecodeQueue.Dequeue(out WebPNative.NativeDecodeTask task))
            {

                // The callback is taken from the animator at drain time, and only for frame 0.
                var decodeTask = new DecodeTask
                {
                    url = task.url,
                    rawKeyframe = task.keyframeBytes,
                    keyframes = task.keyframes,
                    k = task.k,
                    imageSize = task.imageSize,
                    cb = task.k == 0 ? task.animator.cb : null,  // callback just on first one to return, to manage downloading
                    animator = task.animator
                };

                // The first-frame event needs to return quickly, as fast as possible, but it's big,
                // so if there are other things queued up, they should go to the front.
                // I.E., act as if they were actually pushed together by the bg thread last time.
                if (task.k == 0)
                {
                    // Frame 0 goes ahead of all queued work so the first image of a load appears
                    // quickly; two first frames drained together end up in reverse order of
                    // arrival.
                    decodeQueue.Insert(0, decodeTask);
                }
                else
                {
                    decodeQueue.Add(decodeTask);
                }

            }
            int frames = 0;
            float startTime = Time.realtimeSinceStartup;
            // The time is checked before each frame, so one slow frame can overrun the budget, and
            // with a positive budget at least one queued frame is processed per call.
            while (decodeQueue.Count > 0 && (Time.realtimeSinceStartup - startTime) < maximumDecodeTime)
            {
                if (ProcessNextFrame())
                {
                    ++frames;
                }
            }
        }

        /// <summary>
        /// Removes and processes the front task; the caller must make sure the queue is not empty.
        /// </summary>
        static bool ProcessNextFrame()
        {
            var queued = decodeQueue[0];
            decodeQueue.RemoveAt(0);

            return queued.Process();
        }

        /// <summary>
        /// Processes every frame already in decodeQueue regardless of the time budget; frames still
        /// in nativeDecodeQueue are not moved here.
        /// </summary>
        internal static void ForceCreateAllTextures()
        {
            // For e.g. saving TextureAnimator.  Stream-loaded frames will still be there
            while (decodeQueue.Count > 0)
            {
                ProcessNextFrame();
            }
        }


        /// <summary>
        /// Starts the background decode and polls each frame until its task completes; decoded
        /// frames reach the main thread only through nativeDecodeQueue. A failed decode or a cancel
        /// during the wait cancels the URL in ImageCache, and coro is cleared either way.
        /// </summary>
        IEnumerator _DecodeWebPBytes(string url, byte[] data)
        {

            WebPNative.DecodeAnimArgs args = new WebPNative.DecodeAnimArgs();
            args.bytes = data;
            args.queue = nativeDecodeQueue;
            args.url = url; 
            args.animator = this;


            Task<WebPNative.TaskResult> task = WebPNative.DecodeAnimBGThread(args);
            while (!task.IsCompleted)
            {
                yield return null;
            }
            // Result does not block here since IsCompleted was checked first.
            if (!task.Result.success || _loadCancelled)
            {
                ImageCache.Cancel(url);
                coro = null;
                yield break;
            }
            coro = null;
        }

        /// <summary>
        /// With no argument shows the current keyframe; a passed texture, the thumbnail, bypasses
        /// the keyframes. Applies to the main target, each extra target with its custom UVs, and
        /// the projector material.
        /// </summary>
        void SetTexture(Texture2D tex=null)
        {
            if (tex == null) {
                // GetTextureThisFrame reads keyframes.Length, so this path needs keyframes to be
                // non-null.
                tex = GetTextureThisFrame();
            }
            if (Verbose) {
                Debug.Log("SetTexture " + tex + " " + this);
            }

            SetTextureOn(this._targetComponent, tex);

            if (this.targets != null && (this.targets.Length > 0))
            {
                for(int n=0;n<this.targets.Length;n++)
                {
                    // Example: with three targets and two non-zero customUVs entries, the third
                    // target gets the default tiling.
                    if (this.customUVs!=null && n<this.customUVs.Length && this.customUVs[n]!=Vector4.zero)
                    {
                        SetTextureOn(this.targets[n], tex, customUVs[n]);
                    }
                    else
                    {
                        SetTextureOn(this.targets[n], tex);
                    }
                }
            }
            if (projectorMaterial)
            {
                projectorMaterial.SetTexture("_ShadowTex",tex);
            }
        }

        private Texture2D GetTextureThisFrame()
        {
            // A null result leaves a renderer's previous texture in its block but empties a
            // RawImage.
            if (currentKeyframe >= keyframes.Length || currentKeyframe<0)
            {
                return null;
            }
            return this.keyframes[currentKeyframe].texture;
        }

        void SetTextureOn(Component _targetComponent, Texture2D GifTexture)
        {
            // Scale (1,-1) with zero offset flips the texture vertically.
            Vector4 uv = new Vector4(1,-1,0,0);

            SetTextureOn(_targetComponent, GifTexture, uv);
        }

        /// <summary>
        /// Renderers get the texture through a property block, so their shared material stays
        /// unchanged; renderers without one are skipped. RawImage is set directly and ignores uv.
        /// </summary>
        void SetTextureOn(Component _targetComponent, Texture2D GifTexture, Vector4 uv)
        {
            if (_targetComponent == null)
            {
                return;
            }
            if (mpr == null)
            {
                mpr = new MaterialPropertyBlock();
            }
            if (_targetComponent is Renderer)
            {
                var renderer = (Renderer)_targetComponent;

                if (renderer.sharedMaterial == null)
                {
                    return;
                }

                // Reading the renderer's own block first keeps properties set on it elsewhere.
                renderer.GetPropertyBlock(mpr);
                // A null texture leaves the block's texture as it was, but the UV vector is still
                // written.
                if (GifTexture != null)
                {
                    mpr.SetTexture("_MainTex", GifTexture);

                    if (setEmissionTexture)
                    {
                        mpr.SetTexture("_EmissionMap", GifTexture);
                    }
                }
                mpr.SetVector("_MainTex_ST", uv);
                renderer.SetPropertyBlock(mpr);
            }
            else if (_targetComponent is RawImage)
            {
                var rawImage = (RawImage)_targetComponent;
                rawImage.texture = GifTexture;
                rawImage.uvRect = new Rect(0f, 1f, 1f, 1f);
            }
            else
            {
                Debug.LogWarning("no known renderer attached to this " + this);
            }
        }

        /// <summary>
        /// Clears every target and stops the load coroutine; keyframes, _loadedUrl and the clock
        /// are untouched. Unity also calls a method named Reset in the editor when the component is
        /// added or reset.
        /// </summary>
        public void Reset()
        {
            ResetAllRenderers();


            if (coro != null)
            {
                StopCoroutine(coro);
            }
        }
        void ResetAllRenderers()
        {
            ResetRenderer(this._targetComponent);

            if (this.targets != null && (this.targets.Length > 0))
            {
                foreach (var target in this.targets)
                {
                    ResetRenderer(target);
                }
            }
        }
        void ResetRenderer(Component _targetComponent)
        {
            if (mpr != null)
            {
                mpr.Clear();
            }

            // Checked before Renderer because a SpriteRenderer is also a Renderer; sprite targets
            // lose their sprite instead of their property block.
            var spriteRenderer = _targetComponent as SpriteRenderer;
            if (spriteRenderer)
            {
                spriteRenderer.sprite = null;
                return;
            }

            // Gets the block emptied above, removing the texture and UV overrides SetTextureOn put
            // there.
            var renderer = _targetComponent as Renderer;
            if (renderer)
            {

                renderer.SetPropertyBlock(mpr);
                return;
            }

            var rawImage = _targetComponent as RawImage;
            if (rawImage)
            {
                rawImage.texture = null;
                return;
            }
        }

        /// <summary>
        /// Changes only the shared property block; this call updates no renderer by itself.
        /// </summary>
        public void ResetUVs()
        {
            if (mpr != null)
            {
                mpr.SetVector("_MainTex_ST", new Vector4(1, 1, 0, 0));
                mpr.SetVector("_EmissionTex_ST", new Vector4(1, 1, 0, 0));
            }
        }
    }
}

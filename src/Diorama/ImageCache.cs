using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Diorama
{
    // Caches results from WebPNative.DecodeAnim in memory, except the biggest bottleneck is uploading textures to the GPU.
    internal static class ImageCache
    {
        /// <summary>
        /// Running sum of each entry's _estimatedSize. Set adds to it, and Cancel, eviction and
        /// Clear subtract from it or reset it.
        /// </summary>
        internal static long totalSizeInBytes = 0;
        private static Dictionary<String, ImageCacheEntry> entries = new Dictionary<String, ImageCacheEntry>(); // url : ImageCacheEntry

        /// <summary>
        /// One entry per url. It goes from just created, to firstFrameLoaded with partial
        /// keyframes, to ready with the final keyframes.
        /// </summary>
        internal class ImageCacheEntry
        {
            internal string url;
            internal WebPNative.Keyframe[] keyframes = null;
            internal float lastUseTime;
            /// <summary>
            /// Callbacks from Get. SetFirstFrame invokes them without clearing them, so they fire
            /// again on Set, which clears them.
            /// </summary>
            internal Action<String, WebPNative.Keyframe[]> OnKeyframesLoaded = null;
            internal bool ready = false; // whether all keyframes are loaded; no textures are in process of being decoded
            internal bool firstFrameLoaded = false;
            internal long _estimatedSize;

            public override string ToString()
            {
                return string.Format("<ready={0}, keyframes={1}, url={2}>", ready, keyframes, url);
            }
        }

        /// <summary>
        /// An empty cache counts as all ready.
        /// </summary>
        internal static bool allReady
        {
            get {
                foreach(var kvp in entries)
                {
                    if(kvp.Value.ready == false)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        internal static void Clear()
        {
            entries.Clear();
            totalSizeInBytes = 0;
        }

        /// <summary>
        /// Unscaled time, so the timeout still runs down while Time.timeScale is 0. It ends early
        /// once every entry is ready.
        /// </summary>
        internal static IEnumerator WaitUntilAllReady(float timeoutSeconds)
        {
            while(!allReady && timeoutSeconds > 0)
            {
                yield return null; // waits 1 frame
                timeoutSeconds -= Time.unscaledDeltaTime;
            }

        }
        /// <summary>
        /// After removal, a later Set or SetFirstFrame for this url returns false and its frames
        /// are dropped.
        /// </summary>
        internal static void Cancel(string url)
        {
            if (entries.TryGetValue(url, out var value))
                totalSizeInBytes -= value._estimatedSize;
            entries.Remove(url);
        }

        internal static void PrintDebugInfo()
        {
            Debug.Log(entries.Count + " image cache entries:");
            foreach (var kvp in entries)
            {
                Debug.Log(kvp);
            }
        }

        // get the estimated size of the loaded textures in memory, not for encoded bytes in memory.
        private static uint _estimateSize(WebPNative.Keyframe[] keyframes)
        {
            uint estimatedSize = 0;
            foreach (WebPNative.Keyframe keyframe in keyframes)
            {
                if (keyframe.texture != null)
                {
                    estimatedSize += _estimateSize(keyframe.texture);
                }
            }
            return estimatedSize;
        }

        /// <summary>
        /// A 256x256 texture with no mipmaps gives 256*256*4 = 262144 bytes. Each mip level after
        /// the first halves both sides with integer division.
        /// </summary>
        private static uint _estimateSize(Texture2D t)
        {
            uint estimatedSize = 0;
            uint width = (uint)t.width;
            uint height = (uint)t.height;
            estimatedSize += width * height * 4;

            for (int m = 1; m < t.mipmapCount; m++)
            {
                width /= 2;
                height /= 2;
                estimatedSize += width * height * 4;
            }
            return estimatedSize;
        }

        const long GB = 1024L * 1024L * 1024L;
        /// <summary>
        /// Each branch pre-shifts by ten bits less than its unit, then divides by 1024 to keep a
        /// fraction. For example, 1536 gives 1536/1024 = "1.5 KB", and 3145728 gives
        /// (3145728&gt;&gt;10)/1024 = "3 MB". The sign comes from i, so negatives stay negative.
        /// </summary>
        public static string GetBytesReadable(long i)
        {
            // Get absolute value
            long absolute_i = (i < 0 ? -i : i);
            // Determine the suffix and readable value
            string suffix;
            double readable;
            if (absolute_i >= 0x1000000000000000) // Exabyte
            {
                suffix = "EB";
                readable = (i >> 50);
            }
            else if (absolute_i >= 0x4000000000000) // Petabyte
            {
                suffix = "PB";
                readable = (i >> 40);
            }
            else if (absolute_i >= 0x10000000000) // Terabyte
            {
                suffix = "TB";
                readable = (i >> 30);
            }
            else if (absolute_i >= GB) // Gigabyte
            {
                suffix = "GB";
                readable = (i >> 20);
            }
            else if (absolute_i >= 0x100000) // Megabyte
            {
                suffix = "MB";
                readable = (i >> 10);
            }
            else if (absolute_i >= 0x400) // Kilobyte
            {
                suffix = "KB";
                readable = i;
            }
            else
            {
                return i.ToString("0 B"); // Byte
            }
            // Divide by 1024 to get fractional value
            readable = (readable / 1024);
            // Return formatted number with suffix
            return readable.ToString("0.### ") + suffix;
        }

        /// <summary>
        /// Publishes partial frames so listeners can show something early. It does not set ready or
        /// touch the size accounting.
        /// </summary>
        internal static bool SetFirstFrame(String url, WebPNative.Keyframe[] keyframes)
        {
            ImageCacheEntry value = null;
            if (entries.TryGetValue(url, out value) == false)
            {
                return false;
            }
            value.keyframes = keyframes; // can be null
            value.firstFrameLoaded = true;
            value.lastUseTime = Time.unscaledTime;
            value.OnKeyframesLoaded?.Invoke(url, keyframes);
            return true;
        }

        /// <summary>
        /// Returns false if the url was cancelled or evicted meanwhile. A null keyframes still
        /// marks the entry ready, but adds nothing to the size.
        /// </summary>
        internal static bool Set(String url, WebPNative.Keyframe[] keyframes)
        {
            ImageCacheEntry value = null;
            if (entries.TryGetValue(url, out value) == false)
            {
                return false;
            }
            if(value.ready)
            {
                Debug.LogWarning("entry was already ready for " + url);
            }

            if (keyframes != null)
            {
                // A second Set replaces the entry's earlier size.
                totalSizeInBytes -= value._estimatedSize;
                value._estimatedSize = _estimateSize(keyframes);
                totalSizeInBytes += value._estimatedSize;
                // Eviction always skips url. With Count > 1 another entry with a finite
                // lastUseTime always exists, so each pass removes one and the loop ends.
                while (totalSizeInBytes > 4 * GB
                    && entries.Count > 1)
                {
                    EvictOldestItemExcept(url);
                }
            }

            value.keyframes = keyframes;
            value.ready = true;
            value.lastUseTime = Time.unscaledTime;
            value.OnKeyframesLoaded?.Invoke(url, keyframes);
            // Cleared so each waiting callback gets the final frames only once.
            value.OnKeyframesLoaded = null;
            return true;
        }

        /// <summary>
        /// Least recently used by lastUseTime. Evicted entries are dropped without invoking their
        /// callbacks.
        /// </summary>
        internal static void EvictOldestItemExcept(String url)
        {
            if (entries.Count == 0)
            {
                return;
            }
            float oldestTime = Mathf.Infinity;
            ImageCacheEntry oldestEntry = null;
            foreach (var kvp in entries)
            {
                if (kvp.Key == url)
                {
                    continue;
                }
                if (kvp.Value.lastUseTime < oldestTime)
                {
                    oldestEntry = kvp.Value;
                    oldestTime = kvp.Value.lastUseTime;
                }
            }

            if(oldestEntry != null)
            {
                totalSizeInBytes -= oldestEntry._estimatedSize;
                entries.Remove(oldestEntry.url);
            }

        }

        // Returns true if it added a new entry for this url.
        // This allows code calling Get() to sanely handle overlapping calls.
        // The type of `onReady` is a method of the form:
        // HandleReady(string url, WebPNative.Keyframe[] keyframes) {}
        internal static bool Get(String url, System.Action<String, WebPNative.Keyframe[]> onReady = null)
        {
            bool newEntry = false;
            ImageCacheEntry value = null;
            if (entries.TryGetValue(url, out value))
            {
                if (value.ready)
                {
                    value.lastUseTime = Time.unscaledTime;
                    if (onReady != null)
                    {
                        onReady(url, value.keyframes);
                    }
                    return false; // no need to sub to OnKeyframesLoaded because it's already loaded
                }
                // Partial frames are delivered now. The callback is also subscribed below, so it
                // runs again with the full set.
                if (value.firstFrameLoaded)
                {
                    if (onReady != null)
                    {
                        onReady(url, value.keyframes);
                    }
                }
            }
            else
            {
                value = new ImageCacheEntry();
                value.url = url;
                entries[url] = value;
                newEntry = true;
            }

            // If we get here, it doesn't have a value or it has a value that isn't yet fully loaded.
            // In the latter case, onReady is added to the callbacks already waiting on it.
            if (onReady != null)
            {
                value.OnKeyframesLoaded += onReady;
            }

            value.lastUseTime = Time.unscaledTime;
            return newEntry;
        }
    }
}

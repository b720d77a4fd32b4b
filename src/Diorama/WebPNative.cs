/*
 * Wraps the native libwebp and libwebpdemux libraries through P/Invoke to encode a Texture2D as a
 * still WebP and to decode an animated WebP into raw per-frame pixel bytes. Encoding runs on the
 * calling thread and returns a managed copy of the native output. Decoding can run as a
 * thread-pool task: it pins the input, walks the frames with an anim decoder and enqueues one
 * NativeDecodeTask per frame on the caller's LockFreeQueue, leaving Texture2D creation to whatever
 * reads that queue.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;

namespace Diorama
{
    // For decoding WebP animated images. Relies on native plugins libwebp and libwebpdemux.
    public class WebPNative
    {
        /// <summary>
        /// The Internal entry points take these ABI versions so the native library can refuse to
        /// work when the managed struct layouts below do not match the ones it was built with.
        /// </summary>
        private const int WEBP_DECODER_ABI_VERSION = 0x0208;
        private const int WEBP_DEMUX_ABI_VERSION = 0x0107;
        private const String WEBP_DLL = "libwebp";
        private const String WEBP_DEMUX_DLL = "libwebpdemux";

        #region webpdemux
        [DllImport(WEBP_DEMUX_DLL)]
        public static extern IntPtr WebPDemuxInternal(ref WebPData data, int unused, IntPtr state, int abiVersion);

        [DllImport(WEBP_DEMUX_DLL)]
        public static extern int WebPAnimDecoderOptionsInitInternal(ref WebPAnimDecoderOptions dec_options, int abiVersion);

        [DllImport(WEBP_DEMUX_DLL)]
        public static extern IntPtr WebPAnimDecoderNewInternal(ref WebPData data, ref WebPAnimDecoderOptions options, int abiVersion);

        [DllImport(WEBP_DEMUX_DLL)]
        public static extern int WebPAnimDecoderGetInfo(IntPtr dec, ref WebPAnimInfo animInfo);

        [DllImport(WEBP_DEMUX_DLL)]
        public static extern int WebPAnimDecoderHasMoreFrames(IntPtr dec);

        [DllImport(WEBP_DEMUX_DLL)]
        public static extern int WebPAnimDecoderGetNext(IntPtr dec, ref IntPtr buf, ref int timestamp);

        [DllImport(WEBP_DEMUX_DLL)]
        public static extern void WebPAnimDecoderReset(IntPtr dec);

        [DllImport(WEBP_DEMUX_DLL)]
        public static extern void WebPAnimDecoderDelete(IntPtr dec);
        #endregion

        #region webp
        /// <summary>
        /// Returns the encoded size in bytes, or zero on failure, and stores a buffer allocated by
        /// libwebp in output that must be released with WebPFree.
        /// </summary>
        [DllImport(WEBP_DLL)]
        public static extern UInt64 WebPEncodeRGBA(IntPtr rgba, int width, int height,
            int stride, float quality_factor, ref IntPtr output);

        [DllImport(WEBP_DLL)]
        public static extern UInt64 WebPEncodeRGB(IntPtr rgba, int width, int height,
            int stride, float quality_factor, ref IntPtr output);

        [DllImport(WEBP_DLL)]
        public static extern void WebPFree(IntPtr buf);
        #endregion

        #region c# methods

        /// <summary>
        /// Returns null when encoding fails; otherwise a managed copy of the WebP bytes, with the
        /// native buffer freed in the finally block even if the copy throws.
        /// </summary>
        public static unsafe byte[] Encode(Texture2D texture, bool flipY = true)
        {
            var colorBytes = texture.GetPixels32();
            // GetPixels32 lists rows bottom-up while the encoder expects top-down, so rows are
            // mirrored by default; the copy is needed because rows are read and written in the
            // same array.
            if (flipY)
            {
                var originalColorBytes = new Color32[colorBytes.Length];
                Array.Copy(colorBytes, originalColorBytes, colorBytes.Length);
                for (var y = 0; y < texture.height; y++)
                {
                    for (var x = 0; x < texture.width; x++)
                    {
                        // For a texture 4 pixels high, output row 0 takes source row 3 and output
                        // row 3 takes source row 0.
                        colorBytes[y * texture.width + x] = originalColorBytes[(texture.height - y - 1) * texture.width + x];
                    }
                }
            }

            UInt64 result = 0;
            IntPtr ptr = IntPtr.Zero;
            fixed (Color32* pinnedArray = colorBytes)
            {
                // The pixel array is pinned only for this call; stride is width*4 because each
                // Color32 is four bytes with no row padding, and 50 is the lossy quality on
                // libwebp's 0 to 100 scale.
                result = WebPNative.WebPEncodeRGBA((IntPtr)pinnedArray, texture.width, texture.height, texture.width * 4, 50.0f, ref ptr);
            }

            if (result == 0)
            {
                Debug.LogError("encoding webp image failed");
                return null;
            }
            try
            {
                var bytes = new byte[result];
                Marshal.Copy(ptr, bytes, 0, (int)result);
                return bytes;
            }
            finally
            {
                WebPFree(ptr);
            }
        }
        #endregion

        #region c# convenience methods

        public class TaskResult
        {
            public bool success;
        }

        /// <summary>
        /// Matches Func&lt;object, TaskResult&gt; so StartNew can pass args as the state object;
        /// success carries DecodeAnim's return value back through the task.
        /// </summary>
        static TaskResult TaskFunc(object input)
        {
            var result = new TaskResult();
            result.success = DecodeAnim(input as DecodeAnimArgs, result);
            return result;
        }

        /// <summary>
        /// The task finishing means the frames have been queued, not that any texture exists yet.
        /// </summary>
        public static Task<TaskResult> DecodeAnimBGThread(DecodeAnimArgs args)
        {
            return Task.Factory.StartNew(TaskFunc, args);
        }

        /// <summary>
        /// One decoded frame in transit: k is its index into keyframes, the array shared by every
        /// task from the same decode.
        /// </summary>
        public class NativeDecodeTask
        {
            public Vector2Int imageSize;
            public int k;

            public WebPNative.Keyframe[] keyframes;
            public WebPNative.KeyframeBytes keyframeBytes;
            public String url;
            public WebPAnimator animator;
        }
        
        public class DecodeAnimArgs
        {
            public byte[] bytes;
            public String url;
            public WebPAnimator animator;
            public LockFreeQueue<NativeDecodeTask> queue;
        }

        [System.Serializable]
        public struct Keyframe
        {
            public Texture2D texture;
            public int timestamp;
        };

        [System.Serializable]
        public struct KeyframeBytes
        {
            public byte[] textureBytes;
            public int timestamp;
        };

        // Decodes an animated WebP image, enqueueing the BGRA32 results for later creation on the main thread (Unity requirement BLEGH).
        // Returns true if all frames were queued.
        public static unsafe bool DecodeAnim(DecodeAnimArgs args, TaskResult result)
        {
            // Empty input is rejected before pinning, since fixed on an empty array yields a null
            // pointer.
            byte[] incomingData = args.bytes;
            if (incomingData.Length == 0)
            {
                Debug.LogError("Error: received a zero-length data array");
                return false;
            }
            WebPAnimDecoderOptions config = new WebPAnimDecoderOptions();
            // Init fills the options with libwebp defaults and returns zero on an ABI mismatch.
            if (WebPAnimDecoderOptionsInitInternal(ref config, WEBP_DEMUX_ABI_VERSION) == 0)
            {
                Debug.LogError("error initializing anim config");
                return false;
            }
            // The decoder reads straight from the pinned array, so it is created, used and deleted
            // inside this block, before the array can move.
            fixed(byte* pinnedBytes = incomingData)
            {
                WebPData webpData = new WebPData() { data = (UIntPtr)pinnedBytes, size = (UIntPtr)incomingData.Length };
                IntPtr decoderPtr = WebPAnimDecoderNewInternal(ref webpData, ref config, WEBP_DEMUX_ABI_VERSION);
                if (decoderPtr == IntPtr.Zero)
                {
                    Debug.LogError("WebPAnimDecoderNewInternal returned a null decoder");
                    return false;
                }
                WebPAnimInfo animInfo = new WebPAnimInfo();
                // From here on, each failure deletes the decoder before returning so the native
                // handle is released.
                if (WebPAnimDecoderGetInfo(decoderPtr, ref animInfo) != 1)
                {
                    Debug.LogError("WebPAnimDecoderGetInfo returned an error");
                    WebPAnimDecoderDelete(decoderPtr);
                    return false;
                }
                var width = (int)animInfo.canvas_width;
                var height = (int)animInfo.canvas_height;
                // Each frame is a full canvas at four bytes per pixel; a 320x240 animation gives
                // 307200 bytes per frame.
                var size = 4 * width * height;
                var imageSize = new Vector2Int(width, height);
                // Starts at -1 so the first frame passes the ordering check below.
                var lastTimestamp = -1;
                var tick = 0;

                // One slot per frame reported by the header; it is left empty here and handed to
                // each task.
                var keyframes = new Keyframe[animInfo.frame_count];
                
                int frameIndex = 0;
                while (WebPAnimDecoderHasMoreFrames(decoderPtr) != 0)
                {
                    IntPtr buf = IntPtr.Zero;
                    int prevTimestamp = lastTimestamp;
                    // lastTimestamp is overwritten by reference with this frame's timestamp, so
                    // prevTimestamp keeps the earlier one for comparison.
                    if (WebPAnimDecoderGetNext(decoderPtr, ref buf, ref lastTimestamp) == 0)
                    {
                        Debug.LogError("parsing or decoding error or no more frames");
                        WebPAnimDecoderDelete(decoderPtr);
                        return false;
                    }
                    if (buf == IntPtr.Zero)
                    {
                        Debug.LogError("WebPAnimDecoderGetNext did not assign a non-null pointer to buf");
                        WebPAnimDecoderDelete(decoderPtr);
                        return false;
                    }
                    // Out-of-order timestamps are only logged; the frame is still queued.
                    if (lastTimestamp < prevTimestamp)
                    {
                        Debug.LogError("timestamp for frame " + tick + " is " + lastTimestamp + " but prev frame was " + prevTimestamp);
                    }
                    // buf belongs to the decoder and is reused on the next GetNext call, so each
                    // frame's pixels are copied into a fresh array.
                    var bytes = new byte[size];
                    Marshal.Copy(buf, bytes, 0, size);

                    args.queue.Enqueue(new NativeDecodeTask()
                    {
                        imageSize = imageSize,
                        k = frameIndex,
                        keyframes = keyframes,
                        keyframeBytes = new KeyframeBytes()
                        {
                            textureBytes = bytes,
                            timestamp = lastTimestamp,
                        },
                        url = args.url,
                        animator = args.animator,
                    });

                    tick++;
                    frameIndex++;
                }
                // A count that differs from the header only warns; the method still returns true.
                if (frameIndex != animInfo.frame_count)
                {
                    Debug.LogWarning(string.Format("frame_count did not match: {0} vs {1} for url {2}", frameIndex, animInfo.frame_count, args.url));
                }

                WebPAnimDecoderDelete(decoderPtr);
            }
            return true; // A-OK
        }

        private static void FlipY(byte[] rgba, int width, int height)
        {
            var rowLen = width * 4;
            byte[] rowStash = new byte[rowLen];
            byte[] altStash = new byte[rowLen];
            for (int y = height / 2; y < height; y++)
            {
                var altY = height - y - 1;
                Array.Copy(rgba, y * rowLen, rowStash, 0, rowLen);
                Array.Copy(rgba, altY * rowLen, altStash, 0, rowLen);
                Array.Copy(rowStash,0, rgba, altY * rowLen, rowLen);
                Array.Copy(altStash,0, rgba, y * rowLen, rowLen);
            }
        }
        #endregion


        #region webpdemux-structs
        public enum WEBP_CSP_MODE
        {
            MODE_RGB = 0, MODE_RGBA = 1,
            MODE_BGR = 2, MODE_BGRA = 3,
            MODE_ARGB = 4, MODE_RGBA_4444 = 5,
            MODE_RGB_565 = 6,
            // RGB-premultiplied transparent modes (alpha value is preserved)
            MODE_rgbA = 7,
            MODE_bgrA = 8,
            MODE_Argb = 9,
            MODE_rgbA_4444 = 10,
            // YUV modes must come after RGB ones.
            MODE_YUV = 11, MODE_YUVA = 12,   // yuv 4:2:0
            MODE_LAST = 13
        }

        /// <summary>
        /// Sequential layout mirrors the C field order; the fixed pad array keeps the managed size
        /// equal to the native one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPAnimDecoderOptions
        {
            public WEBP_CSP_MODE color_mode;       // Output colorspace. Only the following modes are supported:
                                                 // MODE_RGBA, MODE_BGRA, MODE_rgbA and MODE_bgrA.
            private int use_threads;               // If true, use multi-threaded decoding.
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7, ArraySubType = UnmanagedType.U4)]
            public uint[] pad; // Padding for later use.
        }

        /// <summary>
        /// Filled by WebPAnimDecoderGetInfo; canvas size and frame_count set the frame buffer size
        /// and keyframe array length in DecodeAnim.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPAnimInfo
        {
            public uint canvas_width;
            public uint canvas_height;
            public uint loop_count;
            public uint bgcolor;
            public uint frame_count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U4)]
            public uint[] pad; // Padding for later use.
        }

        /// <summary>
        /// Pointer and size_t length of the input; UIntPtr matches their width on both 32- and
        /// 64-bit platforms.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WebPData
        {
            public UIntPtr data;
            public UIntPtr size;
        }
        #endregion
    }
}

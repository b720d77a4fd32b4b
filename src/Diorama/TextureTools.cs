/*
 * Loads image files through UnityWebRequest into a RawImage, always assigning a mipmapped copy
 * that is no longer CPU-readable. loadCachedLocalTexture shrinks the copy to fit maxSize and
 * caches it by filename, last write time and maxSize, so editing a file gives a new cache entry.
 * loadLocalTexture copies at full size without caching and reports success or failure through its
 * callback. Both skip the target and destroy a new texture when the RawImage is hidden and
 * enableOnSuccess is false.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using System;
using System.IO;

namespace Diorama
{
    static class TextureTools
    {
        /// <summary>
        /// Because the write time is part of the key, an edited file misses the cache and gets a
        /// new entry, while the entry for the old version remains.
        /// </summary>
        internal struct CacheKey
        {
            internal string filename;
            internal DateTime writeTime;
            internal int maxSize;
        };

        private static Dictionary<CacheKey, Texture2D> cache = new Dictionary<CacheKey, Texture2D>();

        /// <summary>
        /// Scans every entry and ignores write time, so an entry for an older version of the file
        /// also counts as cached.
        /// </summary>
        internal static bool hasLocalCachedTexture( string filename, int maxSize )
        {
            return cache.Any(kv => kv.Key.filename == filename && kv.Key.maxSize == maxSize);
        }

        internal static IEnumerator loadCachedLocalTexture( string filename, int maxSize, RawImage targetRawImage, bool enableOnSuccess = false, Action successCb = null )
        {
            if (!targetRawImage)
                yield break;

            CacheKey key = new CacheKey {
                filename = filename,
                writeTime = File.GetLastWriteTime( filename ),
                maxSize = maxSize
            };
                
            bool didLoadFromCache = false;
            if (cache.TryGetValue(key, out var foundTexture))
            {
                // An entry whose texture has been destroyed counts as missing, so the file is
                // loaded again.
                if ( foundTexture )
                    didLoadFromCache = true;
            }

            if (!foundTexture)
            {
                using ( UnityWebRequest uwr = UnityWebRequestTexture.GetTexture( filename) )
                {
                // request the texture
                yield return uwr.SendWebRequest();
                // A failed request is only logged; the coroutine then ends without calling
                // successCb.
                if (uwr.isNetworkError || uwr.isHttpError)
                {
                    Debug.Log(uwr.error);
                }
                else
                {
                    foundTexture = DownloadHandlerTexture.GetContent(uwr);
                }
                }
            }

            if ( !foundTexture )
                yield break;

            // A hidden target that won't be enabled gets nothing, and a freshly loaded texture is
            // neither copied nor cached, but destroyed.
            if ( !targetRawImage.isActiveAndEnabled && !enableOnSuccess )
            {
                if (!didLoadFromCache)
                    UnityEngine.Object.Destroy(foundTexture);
                yield break;
            }

            // A texture taken from the cache is assigned as is, so every target that loads the
            // same key shares one texture.
            Texture2D duppedTexture = null;
            if (didLoadFromCache)
            {
                duppedTexture = foundTexture;
            }
            else
            {
                // copy the texture into photoTexture, and rescale it on the cpu before continuing...
                duppedTexture = new Texture2D(foundTexture.width, foundTexture.height);
                duppedTexture.filterMode = FilterMode.Bilinear;
                duppedTexture.SetPixels32(foundTexture.GetPixels32());
                UnityEngine.Object.Destroy(foundTexture);
                // Only the longer side is capped at maxSize. For example, with a maxSize of 256,
                // 1024×512 becomes 256×128 and 300×600 becomes 128×256.
                if (duppedTexture.width > maxSize || duppedTexture.height > maxSize)
                {
                    float aspect = (float)duppedTexture.width / (float)duppedTexture.height;
                    
                    // Need to apply changes before resizing or get a big
                    //  "You need to set this texture's Read/Write Enabled flag to resize it" error
                    duppedTexture.Apply(); 

                    int resizeWidth, resizeHeight;
                    if ( aspect >= 1.0f )
                    {
                        resizeWidth  = maxSize;
                        resizeHeight = (int)((float)maxSize / aspect);
                    }
                    else
                    {
                        resizeWidth  = (int)((float)maxSize * aspect);
                        resizeHeight = maxSize;
                    }
                    TextureScaler.scale(duppedTexture, resizeWidth, resizeHeight, FilterMode.Bilinear, false);
                }
                // The first argument rebuilds mipmaps and the second frees the CPU copy, so this
                // must come after the resize.
                duppedTexture.Apply(true, true);
            }


            targetRawImage.texture = duppedTexture;

            if (enableOnSuccess)
            {
                targetRawImage.enabled = true;
            }

            var ar = targetRawImage.gameObject.GetComponent<AspectRatioFitter>();
            if ( ar )
            {
                // The AspectRatioFitter gets the final texture's proportions, for example 2 for
                // 256×128.
                ar.aspectRatio = (float)duppedTexture.width / (float)duppedTexture.height;
            }

            if ( !didLoadFromCache )
            {
                // Only freshly loaded textures are stored, under the key built from the write time
                // read before the load.
                cache[key] =duppedTexture;
            }

            if ( successCb != null )
                successCb();
        }

        // tries to load a web url into the given targetRawImage, optionally enabling the target only when they're successfully loaded
        internal static IEnumerator loadLocalTexture(string filename, RawImage targetRawImage, bool enableOnSuccess = false, Action<bool> cb = null )
        {
            if ( !targetRawImage )
            {
                if ( cb != null )
                    cb( false );
                yield break;
            }

            // cb gets false when the target is missing, the request fails, or the target is hidden
            // with enableOnSuccess false; it gets true only after the texture is assigned.
            Texture2D foundTexture = null;
            using ( UnityWebRequest uwr = UnityWebRequestTexture.GetTexture(filename) ) {

                // request the texture
                yield return uwr.SendWebRequest();
                if (uwr.isNetworkError || uwr.isHttpError)
                {
                    Debug.Log(uwr.error);
                }
                else
                {
                    foundTexture = DownloadHandlerTexture.GetContent(uwr);
                }
            }

            if ( !foundTexture )
            {
                if ( cb != null )
                    cb( false );
                yield break;
            }

            if ( !targetRawImage.isActiveAndEnabled && !enableOnSuccess )
            {
                UnityEngine.Object.Destroy(foundTexture);
                if ( cb != null )
                    cb( false );
                yield break;
            }

            // copy the texture into photoTexture, and rescale it on the cpu before continuing...
            Texture2D resultTexture = new Texture2D(foundTexture.width, foundTexture.height);
            resultTexture.filterMode = FilterMode.Bilinear;
            resultTexture.SetPixels32(foundTexture.GetPixels32());
            UnityEngine.Object.Destroy(foundTexture);
            resultTexture.Apply(true, true);
                
            targetRawImage.texture = resultTexture;

            if ( enableOnSuccess )
            {
                targetRawImage.enabled = true;
            }

            if ( cb != null )
                cb( true );
        }
    }
}

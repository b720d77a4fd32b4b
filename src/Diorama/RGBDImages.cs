/*
 * Finds, imports and selects pairs of color and depth JPEGs for a single RGBD mesh. Pairs are kept
 * in a folder under the device app's persistent data path. The first time they are listed in a
 * run, .jpg files are copied there from the matching streaming-assets folder. GetImageEntries
 * pairs "name.jpg" with "name-depth.jpg" and sorts the pairs oldest first; SwitchImages and
 * SelectNewestImage choose from that list and pass the pair to SelectImage. SelectImage loads the
 * pair into the mesh and copies the mesh state into the timeline. Importing runs as a coroutine on
 * UIState. Each chosen file is tried in turn: first the native depth extractor, then a "-depth"
 * file next to it, then a split into left and right halves that the user must confirm. Results are
 * saved under new names with a random suffix. The depth, cutoff and focus setters act on the same
 * mesh and can also write the timeline.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.Networking;
using System.Linq;
using SFB;
using UnityEngine.Events;

namespace Diorama {

    public class RGBDImages : MonoBehaviour {

		/// <summary>
		/// The same folder name is used under both the streaming-assets path and the
		/// persistent-data path.
		/// </summary>
		public const string RGBDImagesFolderName = "RGBDImages";

        private static RGBDImages _instance;

        /// <summary>
        /// The mesh that the depth, cutoff, focus and image-loading calls act on; while it is
        /// unset, those calls log and do nothing.
        /// </summary>
        internal RGBDMesh _theOneMesh;

        // get the streaming assets path, and get the actual RGBD image path from within that
        public static string streamingAssetsImgsDir() {
            return System.IO.Path.Combine(Startup.streamingAssetsPathOfDeviceApp(), RGBDImagesFolderName);
        }
        // relocated RGBD images to shared folder
        public static string imgsDir() {
            return System.IO.Path.Combine(Startup.persistentDataPathOfDeviceApp(), RGBDImagesFolderName);
        }

        /// <summary>
        /// Looked up lazily by scene search and cached. Unity's null check makes a destroyed
        /// instance count as missing, so the next access searches again; the getter returns null if
        /// no instance exists.
        /// </summary>
        internal static RGBDImages Instance
        {
            get {
                if (!_instance) {
                    _instance = FindObjectOfType<RGBDImages>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Index into the list from GetImageEntries. It starts at -1, so the first SwitchImages(1)
        /// gives index 0.
        /// </summary>
        private int currentImage = -1;

        /// <summary>
        /// Returns a mesh only when exactly one prop is selected and that prop is in RGBD mode; the
        /// search also finds inactive children.
        /// </summary>
        public RGBDMesh selectedMesh {
            get { 
                var props = PropPlacer.Instance;
                if (!props || props.SelectedProps.Count != 1 || props.SelectedProps[0].prop.mode != Prop.Mode.RGBD) {
                    return null;
                }
                return props.SelectedProps[0].GetComponentInChildren<RGBDMesh>(true);
            }
        }

        // RGBDMesh settings

        internal RGBDMesh GetTheOneRGBDMesh() {
			if (_theOneMesh) {
				return _theOneMesh;
			} else {
				Debug.LogWarning("no rgbd mesh");
				return null;
			}
		}

    	// returns the PlaceableProp's transform of the one and only rgbd mesh,
		// or null if there is no mesh or for some reason, its prop.
		internal Transform GetTheOneRGBDMeshPropTransform()
		{
			// Searches upward from the mesh for its PlaceableProp, because focus is applied to the
			// prop's transform rather than to the mesh.
			var mesh = _theOneMesh;
			if (mesh) {
				var prop = mesh.GetComponentInParent<PlaceableProp>();
				if (prop) {
					return prop.transform;
				} else {
					Debug.LogWarning("Mesh does not have a PlaceableProp in its parents!", mesh);
				}
			} else {
				Debug.LogWarning("no rgbd mesh to get transform from");
			}
			return null;
		}

        public bool SetDepth(float ratio, bool updateTimeline) {
            var succeeded = false;
            var mesh = GetTheOneRGBDMesh();
            if (mesh) {
                // The timeline copy happens only when the mesh accepted the value, so a rejected
                // ratio leaves the timeline unchanged.
                succeeded = mesh.SetDepth(ratio);
                if (succeeded && updateTimeline) {
                    TimelineStage.Instance.RGBDPropState.rgbdState.CopyFromRGBDMesh(mesh);
                }
            } else {
                Debug.LogWarning("no rgbd mesh");
            }
            return succeeded;
        }

        public bool SetBGCutoff(float ratio, bool updateTimeline) {
            var succeeded = false;
            var mesh = GetTheOneRGBDMesh();
            if (mesh) {
                // Returns false without logging when there is no mesh.
                succeeded = mesh.SetBGCutoff(ratio);
                if (succeeded && updateTimeline) {
                    TimelineStage.Instance.RGBDPropState.rgbdState.CopyFromRGBDMesh(mesh);
                }
            }
            return succeeded;
        }

		public float GetFocus() {
			var pt = GetTheOneRGBDMeshPropTransform();
			if (pt) {
				// Focus is the prop's Z ratio as reported by PropPlacer; 0.5 is returned when
				// there is no mesh or prop.
				return PropPlacer.Instance.GetZRatio(pt.GetComponent<PlaceableProp>());
			}
			return 0.5f;
		}

        // returns true if set succeeded on our mesh
		public bool SetFocus(float ratio, bool updateTimeline) {
			var pt = GetTheOneRGBDMeshPropTransform();
			if (pt) {
                var prop = pt.GetComponent<PlaceableProp>();
				// Focus moves the prop, so the timeline gets the transform state here rather than
				// the RGBD state that depth and cutoff update.
				if (PropPlacer.Instance.SetZRatio(prop, ratio)) {
                    if (updateTimeline) {
                        TimelineStage.Instance.RGBDPropState.transformState.CopyFromTransform(pt);
                    }
                    // success!
                    return true;
                }
			}
            return false;
        }

        // (call this after the rgbd mesh changes)
		public void DidChangeRGBDMesh() {
            var mesh = GetTheOneRGBDMesh();
            if (mesh) {
                // Keeps the timeline's RGBD state in step with the mesh; nothing happens if there
                // is no mesh.
                TimelineStage.Instance.RGBDPropState.rgbdState.CopyFromRGBDMesh(mesh);
            }
		}

        /// <summary>
        /// Static, so the streaming-assets copy runs once per run for all callers. It is set before
        /// copying, so a copy that throws is not retried.
        /// </summary>
        static bool didCopyStreamingAssets = false;

        /// <summary>
        /// Filters for the open-file dialog; the "All Files" entry lets any file through to
        /// extraction.
        /// </summary>
        static ExtensionFilter[] extensions = new[] {
            new ExtensionFilter("Image Files", "png", "jpg", "jpeg", "heic"),
            new ExtensionFilter("All Files", "*"),
        };

        /// <summary>
        /// lastWriteTime holds the later of the two files' times, so either half being rewritten
        /// moves the pair later in the sort.
        /// </summary>
        internal class ImageEntry {
            internal string colorImageFilename;
            internal string depthImageFilename;
            internal System.DateTime lastWriteTime;
        }

        // returns the list of all pairs available in the imgDir folder
        internal static List<ImageEntry> GetImageEntries() {
            var dict = new Dictionary<string, ImageEntry>();
            var dir = imgsDir();
            {
                if (!Directory.Exists(dir)) {
                    Directory.CreateDirectory(dir);
                }

                if (!didCopyStreamingAssets) {
                    didCopyStreamingAssets = true;
                    // first copy new files from streaming
                    foreach (var file in Directory.GetFiles(streamingAssetsImgsDir(), "*.jpg")) {
                        var copyToFilename = Path.Combine(dir, Path.GetFileName(file));
                        if (!File.Exists(copyToFilename)) {
                            File.Copy(file, copyToFilename);
                        }
                    }
                }

            }
            {
                foreach (var file in Directory.GetFiles(dir)) {

                    {
                        // The extension check ignores case and accepts .jpeg as well as .jpg;
                        // other files are skipped.
                        var ext = Path.GetExtension(Path.GetFileName(file)).ToLower();
                        if (ext != ".jpg" && ext != ".jpeg") {
                            continue;
                        }
                    }

                    var filenameWithoutExt = Path.GetFileNameWithoutExtension(file);
                    var isDepthImage = false;

                    // Stripping the suffix gives both halves the same key: "beach_42.jpg" and
                    // "beach_42-depth.jpg" both map to "beach_42".
                    if (filenameWithoutExt.EndsWith("-depth")) {
                        filenameWithoutExt = filenameWithoutExt.Substring(0, filenameWithoutExt.Length - "-depth".Length);
                        isDepthImage = true;
                    }
                    ImageEntry entry;
                    if (!dict.TryGetValue(filenameWithoutExt, out entry)) {
                        entry = dict[filenameWithoutExt] = new ImageEntry();
                    }

                    // GetFiles returns paths that already include dir, so this resolves to the
                    // file's own full path.
                    var path = Path.GetFullPath(Path.Combine(dir, file));
                    if (isDepthImage) {
                        entry.depthImageFilename = path;
                    } else {
                        entry.colorImageFilename = path;
                    }

                    var fileInfoLastWriteTime = new FileInfo(path).LastWriteTime;
                    // Keeps the later time of the two files seen so far for this key.
                    entry.lastWriteTime = entry.lastWriteTime > fileInfoLastWriteTime ? entry.lastWriteTime : fileInfoLastWriteTime;
                }

                // The keys are copied to a list so entries can be removed during the loop; a color
                // file without a depth file, or the reverse, is dropped.
                foreach (var filenameWithoutExt in dict.Keys.ToList()) {
                    var isMissingColor = string.IsNullOrEmpty(dict[filenameWithoutExt].colorImageFilename);
                    var isMissingDepth = string.IsNullOrEmpty(dict[filenameWithoutExt].depthImageFilename);
                    if (isMissingColor || isMissingDepth) {
                        dict.Remove(filenameWithoutExt);
                    }
                }
            }
            var entries = dict.Values.ToList();
            // Ascending order, oldest first, so SelectNewestImage takes the last entry.
            entries.Sort(delegate(ImageEntry pair1, ImageEntry pair2)
            {
                return pair1.lastWriteTime.CompareTo(pair2.lastWriteTime);
            });
            return entries;
        }

        // opens the Windows open file dialog and let's the user choose an image to extract the depth data from
        internal static void ShowFileDialogToSelectNewRGBDImage(System.Action<bool> callback) {
            // Multiple selection is allowed; all chosen paths go to the import coroutine.
            var paths = StandaloneFileBrowser.OpenFilePanel("Open 3D Photo", "", extensions, true);
            TryImportingDepthImagePaths(paths, callback);
        }

        internal static void TryImportingDepthImagePaths(string[] paths, System.Action<bool> callback) {
            // Runs on UIState's MonoBehaviour, because this method is static and has no component
            // of its own to host the coroutine.
            UIState.Instance.StartCoroutine(_TryImportingDepthImagePathsCoro(paths, callback));
        }

        /*
         * uses our DLL to extract depth images into our RGBD folder
         */
        static IEnumerator _TryImportingDepthImagePathsCoro(string[] paths, System.Action<bool> callback) {

            // True if any file imported. A file that ends in the confirm dialog reports only when
            // the user answers; by then this loop has moved on and the callback may already have
            // run.
            var anySucceeded = false;

            if (paths.Length > 0) {
                for (var i = 0; i < paths.Length; i++) {
                    // Files are processed one at a time; the loop waits for each extraction,
                    // including its texture load, before starting the next.
                    yield return ExtractDepthFromImage(paths[i], delegate(bool success) {
                        anySucceeded |= success;
                    });
                }
            }

            // An empty path array reports false.
            if (callback != null) {
                callback(anySucceeded);
            }
        }

        static string CreateEmptyTempFolder() {
            // At most 4999 random names are tried before giving up; a name counts as free only if
            // no file or folder exists there.
            var limit = 5000;
            while (--limit > 0) {
                var path = Path.Combine(Application.temporaryCachePath, "extract-" + Random.Range(1, int.MaxValue));
                if (!File.Exists(path) && !Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                    return path;
                }
            }
            throw new System.Exception("error: could not create a temporary extraction path");
        }

        static void FindNewRGBDFilenames(string sourceFile, out string colorFilename, out string depthFilename)
        {
            var filenameWithoutExt = Path.GetFileNameWithoutExtension(sourceFile);
            var imgDir = imgsDir();
            // Tries up to 999 random suffixes from 1 to 9999998; both names must be free. For
            // example, "beach" becomes "beach_123.jpg" and "beach_123-depth.jpg", which
            // GetImageEntries then pairs.
            var limit = 1000;
            while (--limit > 0) {
                // add a random number to the end of the filename to prevent clobbering
                var rand = Random.Range(1, 9999999);
                var newColorFilename = Path.Combine(imgDir, string.Format("{0}_{1}.jpg", filenameWithoutExt, rand));
                var newDepthFilename = Path.Combine(imgDir, string.Format("{0}_{1}-depth.jpg", filenameWithoutExt, rand));
                if (!File.Exists(newColorFilename) && !File.Exists(newDepthFilename)) {
                    colorFilename = newColorFilename;
                    depthFilename = newDepthFilename;
                    return;
                }
            }
            throw new System.Exception("could not find a path for the extracted images");
        }

        // taken from http://wiki.unity3d.com/index.php/Detecting_Image_Format#C.23_code
        static bool IsGreyscaleImage(Texture2D texture) {
            // Returns false at the first pixel with any channel more than 0.05 away from its
            // grayscale value; an image with no pixels counts as greyscale.
            foreach (Color pixel in texture.GetPixels()) {
                var grey = pixel.grayscale;
                var treshold = .05f;
                if (Mathf.Abs(pixel.r - grey) > treshold || Mathf.Abs(pixel.g - grey) > treshold || Mathf.Abs(pixel.b - grey) > treshold) {
                    return false;
                }
            }
            return true;
        }

        static void ShowDepthExtractError() {
            var dialog = UIState.Instance.confirmDialog;
            dialog.Show("Sorry, we could not read depth information from your photo.", "OK", dialog.Hide);
        }

        static IEnumerator ExtractDepthFromImage(string sourceFile, System.Action<bool> anySucceededCallback) {
            // A missing file throws inside the coroutine instead of reporting false.
            if (!File.Exists(sourceFile)) {
                throw new System.Exception("file doesn't exist: " + sourceFile);
            }

            var tempFolder = CreateEmptyTempFolder();
            // Cleared when the confirm dialog takes over cleanup, so the finally block below
            // leaves the folder for the dialog handlers to delete.
            var doDeleteTempFolder = true;
            try {
                var tempColorFilename = Path.Combine(tempFolder, "color.jpg");
                var tempDepthPGMFilename = Path.Combine(tempFolder, "depth.pgm");
                var tempDepthJPGFilename = Path.Combine(tempFolder, "depth.jpg");

                // The native extractor writes the color image and the depth image, as both PGM and
                // JPEG, into the temp folder; the two extra outputs are not requested.
                var result = (phonedepth.ExtractResult) phonedepth.extractDepth(sourceFile, tempColorFilename, tempDepthPGMFilename, tempDepthJPGFilename, null, null);

                Debug.Log("depth extract result: " + result + " for " + sourceFile);

                var success = false;
                // Only a JPEG depth result is imported; a PGM result shows the error dialog and
                // reports failure.
                if (result == phonedepth.ExtractResult.Depth_Was_JPEG) {
                    AddNewRGBDFilenamesToCollection(sourceFile, tempColorFilename, tempDepthJPGFilename);
                    success = true;
                } else if (result == phonedepth.ExtractResult.Depth_Was_PGM) {
                    ShowDepthExtractError();
                } else {

                    // Fallback for "photo.jpg": if "photo-depth.jpg" exists next to it, both
                    // original files are copied into the collection unchanged.
                    var separateDepthPath = GetAccompanyingDepthImageFilename(sourceFile);
                    if(File.Exists(separateDepthPath)){
                        AddNewRGBDFilenamesToCollection(sourceFile, sourceFile, separateDepthPath);
                        success=true;
                    }else{
                        Debug.Log("no embedded depth map found, assuming left is color and right is depth");
                        // Loads the source file as a texture through UnityWebRequest so it can be
                        // split.
                        using (UnityWebRequest uwr = UnityWebRequestTexture.GetTexture(sourceFile))
                        {
                            yield return uwr.SendWebRequest();

                            if (uwr.isNetworkError || uwr.isHttpError)
                            {
                                Debug.Log(uwr.error);
                            }
                            else
                            {
                                var tex = DownloadHandlerTexture.GetContent(uwr);
                                if (tex)
                                {

                                    // cut it in half, left is RGB, right is D
                                
                                    if(tex.width % 2 != 0){
                                        Debug.LogWarning("image file doesn't have an even width: " + tex.width + " " + sourceFile);
                                    }
                                    // Integer division: with a width of 1001, each half is 500
                                    // pixels wide, covering columns 0–499 and 500–999, and column
                                    // 1000 is dropped.
                                    var singleWidth = tex.width / 2;
                                    var colorColors = tex.GetPixels(0, 0, singleWidth, tex.height);
                                    var depthColors = tex.GetPixels(singleWidth, 0, singleWidth, tex.height);

                                    var color = new Texture2D(singleWidth, tex.height);
                                    color.SetPixels(colorColors);
                                    color.Apply();

                                    var depth = new Texture2D(singleWidth, tex.height);
                                    depth.SetPixels(depthColors);
                                    depth.Apply();
                                    Destroy(tex);

                                    // A greyscale right half is taken as a likely depth map, but
                                    // the import still waits for the user to confirm.
                                    if (IsGreyscaleImage(depth))
                                    {

                                        var dialog = UIState.Instance.confirmDialog;
                                        // The callback is moved to _cb and the original is
                                        // cleared, so the check near the end of this method
                                        // reports nothing; whichever dialog button is pressed
                                        // reports instead and also destroys the textures and
                                        // deletes the temp folder.
                                        var _cb = anySucceededCallback;
                                        anySucceededCallback = null;
                                        doDeleteTempFolder = false;
                                        dialog.Show("Uh oh! We couldn't find depth information in your photo. Do you want to import it as a Left/Right Combined photo?", "Force Left/Right Import", delegate
                                        {
                                            dialog.Hide();
                                            try
                                            {
                                                Debug.Log("right half of the image was a depth map");
                                                // Both halves are encoded as JPEG at quality 95 and
                                                // written under fresh random-suffixed names.
                                                AddNewRGBDBytesToCollection(sourceFile, color.EncodeToJPG(95), depth.EncodeToJPG(95));
                                                _cb(true);
                                                UIState.Instance.DidAddRGBDImages();
                                            }
                                            finally
                                            {
                                                Destroy(color);
                                                Destroy(depth);
                                                // Same guard as in the outer finally block.
                                                if (tempFolder != null && tempFolder.Length > 5)
                                                {
                                                    System.IO.Directory.Delete(tempFolder, /*recursive:*/ true);
        }
                                            }
                                        }, "Don't Import", delegate
                                        {
                                            try
                                            {
                                                dialog.Hide();
                                                _cb(false);
                                            }
                                            finally
                                            {
                                                Destroy(color);
                                                Destroy(depth);
                                                if (tempFolder != null && tempFolder.Length > 5)
                                                {
                                                    System.IO.Directory.Delete(tempFolder, /*recursive:*/ true);
        }
                                            }
                                        });
                                        
                                        // Ends the coroutine while the dialog is still open; the
                                        // outer finally runs but skips deletion because
                                        // doDeleteTempFolder is false.
                                        yield break;
                                    }
                                    else
                                    {
                                        // A right half with color is not treated as depth, so this
                                        // file reports failure.
                                        Debug.LogError("failed to find depth map in " + sourceFile);
                                        ShowDepthExtractError();
                                        Destroy(color);
                                        Destroy(depth);
                                    }


                                }
                            }
                        }
                    }

                }

                // The null-conditional skips reporting when the dialog has taken over the
                // callback.
                anySucceededCallback?.Invoke(success);
            }
            finally {
                // delete temp folder garbage
                if (doDeleteTempFolder && tempFolder != null && tempFolder.Length > 5) {
                    System.IO.Directory.Delete(tempFolder, /*recursive:*/ true);
                }
            }

        }

        static void AddNewRGBDFilenamesToCollection(string sourceFile, string tempColorFilename, string tempDepthFilename)
        {

            string colorFilename;
            string depthFilename;


            FindNewRGBDFilenames(sourceFile, out colorFilename, out depthFilename);

            // Overwrite is allowed, although FindNewRGBDFilenames has just checked that both names
            // are free.
            File.Copy(tempColorFilename, colorFilename, /*overwrite:*/ true);
            File.Copy(tempDepthFilename, depthFilename, /*overwrite:*/ true);
            Debug.Log("NEW: " + colorFilename + " AND " + depthFilename);

        }

        static void AddNewRGBDBytesToCollection(string sourceFile, byte[] colorBytes, byte[] depthBytes)
        {
            string colorFilename;
            string depthFilename;
            FindNewRGBDFilenames(sourceFile, out colorFilename, out depthFilename);
            File.WriteAllBytes(colorFilename, colorBytes );
            File.WriteAllBytes(depthFilename, depthBytes );
            Debug.Log("NEW: " + colorFilename + " AND " + depthFilename);

        }

        // proceed to next image: "images" will be the results of GetImageEntries()
        public void SwitchImages(int delta) {
            var images = GetImageEntries();
            if (images.Count == 0) {
                Debug.LogWarning("no image pairs found in " + imgsDir());
                return;
            }

            // Mathf.Repeat wraps the index in both directions. With 3 images, 2 + 1 gives 0 and -1
            // - 1 gives 1.
            currentImage = (int)Mathf.Repeat(currentImage + delta, images.Count);
            var imageEntry = images[currentImage];
            SelectImage(imageEntry.colorImageFilename, imageEntry.depthImageFilename);
        }

        // takes something like blah_1.jpg and returns blah_1-depth.jpg in the same dir.
        static string GetAccompanyingDepthImageFilename(string colorFilename) {
            // The source extension is kept, so "a.jpeg" becomes "a-depth.jpeg".
            var ext = System.IO.Path.GetExtension(colorFilename);
            return System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(colorFilename),
                System.IO.Path.GetFileNameWithoutExtension(colorFilename) + "-depth" + ext
            );
            
        }

        internal void SelectImage(string colorFilename, string depthFilename = null, RGBDMesh mesh=null) {
            // Without a depth name, the "-depth" file next to the color file is assumed; without a
            // mesh, the single RGBD mesh is used.
            if (depthFilename == null) {
                depthFilename = GetAccompanyingDepthImageFilename(colorFilename);
            }
            if (mesh == null) {
                mesh = GetTheOneRGBDMesh();
            }
            if (mesh) {
                mesh.LoadTexturesFromPaths(colorFilename, depthFilename);

                TimelineStage.Instance.RGBDPropState.rgbdState.CopyFromRGBDMesh(mesh);
            } else {
                Debug.LogError("no rgbd mesh to SelectImage for!");
            }
        }

        internal void SelectNewestImage() {
            // Requires at least one pair: Last throws on an empty list.
            var imageEntry = GetImageEntries().Last();
            SelectImage(imageEntry.colorImageFilename, imageEntry.depthImageFilename);
        }

        // for importing depth4d's and tango's stuff
        internal static class phonedepth
        {
            /// <summary>
            /// Values match the native function's int return; any value other than 0 or 1 falls
            /// through to the fallback branch of ExtractDepthFromImage.
            /// </summary>
            internal enum ExtractResult
            {
                Failed = -1,
                Depth_Was_JPEG = 0, // normal depth map result is JPEG, yay
                Depth_Was_PGM = 1,
            }

            [DllImport("phonedepth", EntryPoint = "extractDepth")]
            internal static extern int extractDepth(string source, string dest_color, string dest_depth_pgm, string dest_depth_jpg, string dest_extra_pgm, string dest_extra_jpg);
        }

    }

}

/*
 * Subscribes to FileDragAndDrop only while enabled and passes each dropped batch of paths to
 * RGBDImages as depth images. The callback then tells UIState and selects the newest image if an
 * RGBDImages instance exists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Diorama
{
    [RequireComponent(typeof(FileDragAndDrop))]
    public class DepthImageDragAndDrop : MonoBehaviour
    {
        void OnEnable()
        {
            GetComponent<FileDragAndDrop>().OnFiles += OnFiles;
        }

        private void OnDisable()
        {
            GetComponent<FileDragAndDrop>().OnFiles -= OnFiles;
        }

        private void OnFiles(List<string> files, Vector2 windowPos)
        {
            RGBDImages.TryImportingDepthImagePaths(files.ToArray(),
                didLoad =>
            {
                UIState.Instance.DidAddRGBDImages();
                if (RGBDImages.Instance)
                    RGBDImages.Instance.SelectNewestImage();
            });
        }
    }
}

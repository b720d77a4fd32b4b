/*
 * Handles files dropped onto the window. FileDragAndDrop on the same object reports the drop, a
 * .json file is loaded as a scene through TimelineStage, and any other file goes through
 * WebPConverter and is placed by PropPlacer as a sticker. Each placed image gets its own
 * WebPAnimator on this object while it loads, and that animator is destroyed in the next Update
 * once placement has happened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Diorama {
public class DragImagesIntoScene : MonoBehaviour {
    WebPConverter webpConverter;
    PropPlacer placer;

    void Start() {
        GetComponent<FileDragAndDrop>().OnFiles += OnFiles;
        webpConverter = GetComponent<WebPConverter>();
        placer = FindObjectOfType<PropPlacer>();
    }

    /// <summary>
    /// The whole drop is ignored while PropPlacer is inactive. Both .json branches return, so files
    /// after the first .json in the list are not processed.
    /// </summary>
    void OnFiles(List<string> files, Vector2 windowPos) {
        if (!placer.isActiveAndEnabled) {
            Debug.Log("ignoring file drag, PropPlacer is not active");
            return;
        }
        foreach (var file in files) {
            if (file.EndsWith(".json")) {
                // load file
                var ts = FindObjectOfType<TimelineStage>();
                var state = FindObjectOfType<UIState>();
                if (state.state == UIState.State.Editing && ts.AreChangesPresent) {
                    state.confirmDialog.Show("Changes are present, load a new scene?", "Cancel", state.confirmDialog.Hide, "OK", () => {
                        Analytics.LoadedLocalFileByDrag("json");
                        ts.LoadFile(file);
                    });
                    return;
                }
                else {
                    Analytics.LoadedLocalFileByDrag("json");
                    state.ChangeState(UIState.State.Editing, false);
                    ts.LoadFile(file);
                }
                return;
            }

            // A failure in the analytics call is only logged, so the image is still converted.
            try {
                Analytics.LoadedLocalFileByDrag(Path.GetExtension(file));
            }
            catch (Exception e) {
                Debug.LogError(e);
            }

            webpConverter.ConvertImage(file, OnWebPImage);
        }
    }

    /// <summary>
    /// A null path from the converter is dropped. The check on placer and this skips placement if
    /// either was destroyed while the URL was loading.
    /// </summary>
    void OnWebPImage(string webpImageFile) {
        if (webpImageFile == null) {
            return;
        }
        var url = "file://" + webpImageFile;
        var animator = gameObject.AddComponent<WebPAnimator>();
        animator.LoadURL(url, (float aspect) => {
            if (placer && this) {
                placer.AddGIFYStickerInRandomPosition(url, aspect, User.GetID());
                toDestroy.Add(animator);
            }
        });
    }

    /// <summary>
    /// Animators queued by OnWebPImage are destroyed here, in a later frame, rather than inside
    /// their own load callback.
    /// </summary>
    void Update() {
        foreach (var target in toDestroy) {
            if (target) {
                Destroy(target);
            }
        }
        toDestroy.Clear();
    }

    List<WebPAnimator> toDestroy = new List<WebPAnimator>();
}
}

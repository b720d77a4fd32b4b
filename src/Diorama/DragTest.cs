/*
 * Prints the count, drop position and paths of the files reported by FileDragAndDrop into a Text.
 * On enable it also feeds one made-up path at (1, 1) through the same handler.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Diorama {
public class DragTest : MonoBehaviour {
    public Text text;

    void OnEnable() {
        GetComponent<FileDragAndDrop>().OnFiles += OnFiles;
        text.text += "\nWaiting for drag...\n";
        OnFiles(new List<string>() {"foo"}, Vector2.one);
    }

    void OnDisable() {
        GetComponent<FileDragAndDrop>().OnFiles -= OnFiles;
    }

    void OnFiles(List<string> files, Vector2 pos) {
        text.text += $"Dropped {files.Count} files at: {pos}\n{files.Aggregate((a,b) => a+"\n"+b)}\n";
    }
}
}

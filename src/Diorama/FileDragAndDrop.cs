/*
 * Installs a Win32 drop hook for as long as the component is enabled. Each drop is forwarded to
 * OnFiles as a list of paths with a Vector2 window position.
 */
using System.Collections.Generic;
using B83.Win32;
using UnityEngine;

namespace Diorama {
public class FileDragAndDrop : MonoBehaviour {
    public delegate void OnFilesFunc(List<string> files, Vector2 pos);
    public OnFilesFunc OnFiles;

    UnityDragAndDropHook hook;

    void OnEnable ()
    {
        hook = new UnityDragAndDropHook();
        hook.InstallHook();
        hook.OnDroppedFiles += OnFilesWin;
    }

    void OnDisable()
    {
        hook.OnDroppedFiles -= OnFilesWin;
        hook.UninstallHook();
    }

    /// <summary>
    /// Subscriber exceptions are logged here so they do not propagate into the hook.
    /// </summary>
    void OnFilesWin(List<string> aFiles, POINT aPos)
    {
        try {
            OnFiles?.Invoke(aFiles, new Vector2(aPos.x, aPos.y));
        }
        catch (System.Exception ex) {
            Debug.LogException(ex);
        }
    }
}
}

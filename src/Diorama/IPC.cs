/*
 * Lets two Diorama instances exchange messages made of an action, a type and an id. A sender posts
 * a native window message when it finds the other instance's window; otherwise it writes a small
 * JSON file into the IPC folder under persistentDataPath. The receiver watches that folder with a
 * FileSystemWatcher and schedules each new file on a hidden TaskExecutor coroutine, which reads
 * the file, deletes it and passes the message to the registered callback. A lock file separately
 * detects a second running copy.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;

// File-based communication between the 3dView and 2dUI instances of Diorama
namespace Diorama {

public static class IPC {
    public delegate void IPCCallback(string action, string type, string id);

    [Serializable]
    public struct IPCMessage {
        public string action;
        public string type;
        public string id;
    }
    public enum Mode {
        WELRONORDeviceScreen,
        MainMonitor2DUI
    }

    const string singleInstanceFilename = ".singleinstance";
    internal const string IPC_EXT = "dioramaipc";
    internal const string IPC_EXT_STATE_PUBLISH = IPC_EXT + "_state";

    static FileSystemWatcher watcher;
    private static TaskExecutor coroObj;
    static IPCCallback _ipcCallback;
    private static Mode currentMode;
    private static FileStream singleInstanceFileStream;

    internal static void StopListening() {
        if (coroObj && coroObj.gameObject) {
            UnityEngine.Object.Destroy(coroObj.gameObject);
            coroObj = null;
        }
        if (watcher != null) {
            watcher.EnableRaisingEvents = false;
            watcher.Created -= _OnFileCreated;
            watcher.Dispose();
            watcher = null;
        }
    }

    /// <summary>
    /// Swaps the secondary product name for the primary one in the path, so both products resolve
    /// to the primary app's data folder.
    /// </summary>
    internal static string ConvertPathToWELRONORApp(string path) {
        return path.Replace(Startup.SecondaryUIProductName, Startup.PrimaryUIProductName);
    }

    /// <summary>
    /// Creates the folder when it is missing, so callers can write into the returned path directly.
    /// </summary>
    static string GetIPCPath(bool communicateWithMainApp = false) {
        var path = Path.Combine(Application.persistentDataPath, "IPC");
        if (communicateWithMainApp) {
            path = ConvertPathToWELRONORApp(path);
        }
        if (!Directory.Exists(path)) {
            Directory.CreateDirectory(path);
        }
        return path;
    }

    /// <summary>
    /// Only one callback is kept, and a second call replaces it with a warning. Both modes watch
    /// the primary app's folder. Device-screen mode first deletes every file already there, so
    /// stale messages are not replayed.
    /// </summary>
    internal static void ListenForMessages(IPCCallback cb, Mode mode = Mode.WELRONORDeviceScreen) {
        if (_ipcCallback != null) {
            Debug.LogWarning("overwriting an already exiting _ipcCallback");
        }
        _ipcCallback = cb;
        currentMode = mode;
        coroObj = new GameObject("IPC File System Watcher").AddComponent<TaskExecutor>();
        coroObj.gameObject.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(coroObj.gameObject);
        var path = GetIPCPath(true); // grab messages intended by the main 2d ui
        // Rejects suspiciously short paths before the folder can be emptied below.
        if (path.Length < 8) {
            throw new Exception("This IPC path looks wrong: " + path);
        }
        if (!Directory.Exists(path)) {
            Directory.CreateDirectory(path);
        }

        // clean up any crufties
        if (mode == Mode.WELRONORDeviceScreen) {
            var info = new DirectoryInfo(path);
            foreach (FileInfo thing in info.EnumerateFiles()) {
                thing.Delete();
            }
        }

        // allow multiple subscribers to our message. 
        // Mode.WELRONORDeviceScreen uses file messages and the main 2d uses file-based state published, which requires 
        // allowing multiple subscribers to our message
        var filter = mode == Mode.WELRONORDeviceScreen ? "*." + IPC_EXT : mode == Mode.MainMonitor2DUI ? "*." + IPC_EXT_STATE_PUBLISH : throw new Exception("unknown Mode " + mode);
        Debug.Log("watching " + filter + " in " + path);
        watcher = new FileSystemWatcher(path, filter);

        watcher.IncludeSubdirectories = false;
        watcher.Created += _OnFileCreated;
        watcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// FileSystemWatcher raises this on a worker thread, so the path is handed to the executor's
    /// coroutine instead of being parsed here. Errors are logged rather than thrown back into the
    /// watcher.
    /// </summary>
    static internal void _OnFileCreated(object source, FileSystemEventArgs e) {
        try {
            if (e.ChangeType == WatcherChangeTypes.Created) {
                coroObj.ScheduleCoroutine(ParseIPCFile(e.FullPath));
            }
        }
        catch (Exception ex) {
            Debug.LogException(ex);
        }
    }

    /// <summary>
    /// Opens the lock file with no sharing and keeps the stream open, so the lock lasts until
    /// StopSingleInstance. An IOException means another process holds the file, and the method
    /// returns true. Any other error is logged and counts as not running.
    /// </summary>
    internal static bool IsInstanceAlreadyRunning() {
        var singleInstanceFile = Path.Combine(Application.persistentDataPath, singleInstanceFilename);
        try {
            singleInstanceFileStream = File.Open(singleInstanceFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        }
        catch (System.IO.IOException) {
            // already in use
            return true;
        }
        catch (Exception ex) {
            Debug.LogException(ex);
        }
        return false;
    }

    internal static void StopSingleInstance() {
        if (singleInstanceFileStream != null) {
            singleInstanceFileStream.Close();
            singleInstanceFileStream = null;
            try {
                File.Delete(Path.Combine(Application.persistentDataPath, singleInstanceFilename));
            }
            catch (Exception ex) {
                Debug.LogException(ex);
            }
        }
    }


    /// <summary>
    /// Waits 0.15 s for the writer to finish, then reads and parses the file over ten passes,
    /// pausing 0.05 s after each pass that has not yet succeeded. The file is deleted whether or
    /// not parsing worked, and the callback fires only on success.
    /// </summary>
    private static IEnumerator ParseIPCFile(string path) {
        yield return new WaitForSeconds(0.15f); // wait for file creation to Close
        IPCMessage message = default;
        bool success = false;
        int retries = 10;
        while (retries-- > 0) {
            try {
                var text = File.ReadAllText(path);
                message = JsonUtility.FromJson<IPCMessage>(text);
                success = true;
            }
            catch (Exception ex) {
                    Debug.LogException(ex);
            }
            if (!success) {
                yield return new WaitForSeconds(0.05f); // wait for file creation to Close
            }
        }
        
        try {
            File.Delete(path);
        }
        catch (Exception ex) {
            Debug.LogException(ex);
        }
        if (success) {
            Debug.Log("! received message: id is '" + message.id + "', type is '" + message.type +
                        "', action is: '" + message.action + "'");
            _ipcCallback?.Invoke(message.action, message.type, message.id);
        }
        else {
            Debug.LogError("could not get ipc message");
        }
    }

    /// <summary>
    /// Looks for a window of class UnityWndClass whose title is the target product name. Without
    /// such a window, the message goes to a file named message-&lt;random&gt;.&lt;extension&gt;.
    /// Random.Range excludes its upper bound of 99999999, so the number runs from 0 to 99999998.
    /// </summary>
    internal static void SendMessage(string action, string type, string id, bool communicateWithMainApp = false, string extension = IPC_EXT) {
        if (UIState.VerboseLogging) {
            Debug.Log("[->] " + action + " " + type + " " + id);
        }

        // if the other app is already running, use a locally-scoped native message which is way faster
        var otherHwnd = IPCWindows.FindWindow("UnityWndClass", communicateWithMainApp ? Startup.PrimaryUIProductName : Startup.SecondaryUIProductName);
        if (otherHwnd != IntPtr.Zero) {
            IPCWindows.SendIPCMessage(otherHwnd, IntPtr.Zero, action, type, id);
        }
        else {
            var data = JsonUtility.ToJson(new IPCMessage() {
                action = action,
                type = type,
                id = id,
            });
            File.WriteAllText(Path.Combine(GetIPCPath(communicateWithMainApp), "message-" + UnityEngine.Random.Range(0,99999999) + "." + extension), data);
        }
    }
}
}

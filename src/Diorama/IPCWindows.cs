using UnityEngine;
using System;
using UnityEngine.UI;
using System.Runtime.InteropServices;

#if UNITY_STANDALONE_WIN
    #if UNITY_EDITOR
        using UnityEditor;
    #endif

namespace Diorama {
public class IPCWindows : MonoBehaviour {

    // String = action, type, id
    internal delegate void IPCCallbackFunc(String action, String type, String id);
    private IPCCallbackFunc _userCallback;

    // actual callback func, delete-protected
    private CallbackFn savedCallback;
    private DebugLogFn savedDebugLogCallback;

    [DllImport("win32ipc", EntryPoint="ListenForIPCMessages")]
    internal static extern bool ListenForIPCMessages(IntPtr callback, IntPtr debugLogCb, bool useDLLInstance);

    [DllImport("win32ipc", EntryPoint="UninstallListener")]
    internal static extern bool UninstallListener();

    [DllImport("win32ipc", EntryPoint="SendIPCMessage")]
    internal static extern void SendIPCMessage(IntPtr toHwnd, IntPtr fromHwnd, String action, String type, String id);

    // in win32-user us32.dll
    [DllImport("user32", EntryPoint="GetActiveWindow")]
    internal static extern IntPtr GetActiveWindow();

    [DllImport("user32", EntryPoint="FindWindow")]
    internal static extern IntPtr FindWindow(String className, String title);

    // native code will call this fn for each deserialized IPC message
    // for the current process.
    private void _callback(IntPtr actionPtr, IntPtr typePtr, IntPtr idPtr) {
        String action = Marshal.PtrToStringAnsi(actionPtr);
        String type = Marshal.PtrToStringAnsi(typePtr);
        String id = Marshal.PtrToStringAnsi(idPtr);

        if (_userCallback != null) {
            try {
                _userCallback(action, type, id);
            } catch (Exception e) {
                Debug.LogException(e);
            }
        } else {
            // uh oh, nothing is handling this?
            Debug.Log("unhandled _callback in C#: " + action + " " + type + " " + id);
        }
    }

    // app code will call this fn to set a callback
    internal void SetIPCCallback(IPCCallbackFunc fn) {
        _userCallback = fn;
    }

    private delegate void CallbackFn(IntPtr action, IntPtr type, IntPtr id);
    private delegate void DebugLogFn(IntPtr msgStr, Int32 messageLen);

    private void _debugLog(IntPtr msg, Int32 len) {
        Debug.Log(Marshal.PtrToStringAnsi(msg, len));
    }

    void OnEnable() {
        // copy the delegate for GC
        savedCallback = new CallbackFn(_callback);
        savedDebugLogCallback = new DebugLogFn(_debugLog);
        ListenForIPCMessages(Marshal.GetFunctionPointerForDelegate(savedCallback), Marshal.GetFunctionPointerForDelegate(savedDebugLogCallback), /*useDLLInstance*/ true);
    }

    void OnDisable() {
        UninstallListener();
    }
}

}
#endif

/*
 * Stand-in for the native win32ipc plug-in (window-message IPC between the
 * two Diorama apps on Windows). On this desktop there are no Win32 windows:
 * the listener installs and uninstalls successfully but never receives a
 * message, and SendIPCMessage has no window to reach, so it does nothing.
 * IPC therefore goes through its file messages (src/Diorama/IPC.cs).
 *
 * Called from src/Diorama/IPCWindows.cs. A C# bool is a 4-byte Win32 BOOL.
 */
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef void *HWND;
typedef void (*CallbackFn)(const char *action, const char *type, const char *id);
typedef void (*DebugLogFn)(const char *msg, int32_t len);

EXPORT BOOL ListenForIPCMessages(CallbackFn callback, DebugLogFn debugLogCb, BOOL useDLLInstance)
{
	(void)callback;
	(void)debugLogCb;
	(void)useDLLInstance;
	return 1;
}

EXPORT BOOL UninstallListener(void)
{
	return 1;
}

EXPORT void SendIPCMessage(HWND toHwnd, HWND fromHwnd, const char *action, const char *type,
	const char *id)
{
	(void)toHwnd;
	(void)fromHwnd;
	(void)action;
	(void)type;
	(void)id;
}

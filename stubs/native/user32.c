/*
 * Stand-in for Windows' user32.dll, the two entry points the C# imports: a
 * desktop with no Win32 windows. FindWindow finds none and GetActiveWindow
 * has none, both returning NULL. The C# imports EntryPoint "FindWindow" with
 * the default (ANSI) CharSet and ExactSpelling false, which the runtime may
 * look up as "FindWindow" or "FindWindowA"; all spellings are exported.
 *
 * Called from src/Diorama/IPCWindows.cs and IPC.cs.
 */
#include <stddef.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef void *HWND;

EXPORT HWND GetActiveWindow(void)
{
	return NULL;
}

EXPORT HWND FindWindowA(const char *lpClassName, const char *lpWindowName)
{
	(void)lpClassName;
	(void)lpWindowName;
	return NULL;
}

EXPORT HWND FindWindowW(const uint16_t *lpClassName, const uint16_t *lpWindowName)
{
	(void)lpClassName;
	(void)lpWindowName;
	return NULL;
}

EXPORT HWND FindWindow(const char *lpClassName, const char *lpWindowName)
{
	return FindWindowA(lpClassName, lpWindowName);
}

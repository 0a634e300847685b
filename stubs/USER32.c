/*
 * Stands in for Windows' USER32.DLL on Linux, where Mono loads it as libUSER32.DLL.so: the two
 * calls that the tray imports. There are no windows to find, so nothing is brought to the front.
 */
#include <stddef.h>

void *FindWindowW(const void *lpClassName, const void *lpWindowName)
{
    return NULL;
}

int SetForegroundWindow(void *hWnd)
{
    return 0;
}

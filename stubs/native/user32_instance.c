/* Stand-in for user32.dll's PostMessage, as TordaVel.AppMutex.SingleInstance.ShowFirstInstance
 * calls it (a broadcast of WM_SHOWFIRSTINSTANCE / WM_SCHEDULEDSCAN / WM_DAILYSECRETSCAN to the
 * first copy's window). Mono's WinForms windows here are not reachable from another process, so
 * the message goes to no window: it is written on standard error and the call succeeds, as a
 * broadcast does on Windows. Built into libuser32.so with the other stubs/native/user32*.c. */
#include <stdio.h>
#include <stdint.h>

int PostMessage(void *hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    fprintf(stderr, "user32 PostMessage(hwnd=0x%lx, msg=0x%x): no window of another process here\n",
            (unsigned long)(uintptr_t)hWnd, msg);
    return 1;
}

/* Stand-in for Windows' user32.dll (not part of the program): answers the program's DllImports
   of user32 with plain working answers. Mono finds it as libuser32.so on LD_LIBRARY_PATH.
   Each user32*.c file here is built into libuser32.so (stubs/build). */
#include <stdint.h>
#include <time.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

/* Milliseconds since the machine started, as kernel32's GetTickCount. */
static uint32_t tick_count(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}

static int notification_handles;

/* A non-null handle for each registration; arrivals are delivered by the launcher. */
void *RegisterDeviceNotification(void *recipient, void *filter, int flags)
{
    (void)recipient; (void)filter; (void)flags;
    return (void *)(intptr_t)(0x1000 + ++notification_handles);
}
void *RegisterDeviceNotificationA(void *r, void *f, int fl) { return RegisterDeviceNotification(r, f, fl); }
void *RegisterDeviceNotificationW(void *r, void *f, int fl) { return RegisterDeviceNotification(r, f, fl); }

int UnregisterDeviceNotification(void *handle) { return handle != 0; }

/* The machine is never idle here: the last input is now. */
int GetLastInputInfo(LASTINPUTINFO *info)
{
    if (!info) return 0;
    info->dwTime = tick_count();
    return 1;
}

static void *foreground;

void *GetForegroundWindow(void) { return foreground; }

/* One process, one UI thread as far as the program's focus calls are concerned. */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *process_id)
{
    (void)hwnd;
    if (process_id) *process_id = 1;
    return 1;
}

int AttachThreadInput(uint32_t attach, uint32_t attach_to, int do_attach)
{
    (void)attach; (void)attach_to; (void)do_attach;
    return 1;
}

int SetForegroundWindow(void *hwnd) { foreground = hwnd; return hwnd != 0; }

/* The window itself is shown by Mono's WinForms; this answers "was visible before". */
int ShowWindow(void *hwnd, int cmd) { (void)cmd; return hwnd != 0 && hwnd == foreground; }

/* Mono's System.Drawing destroys the icons it made (the tray icon) through user32 once one
   answers here; its icons are its own memory, so there is nothing left to free. */
int DestroyIcon(void *icon) { return icon != 0; }

/* Stand-in for Windows' kernel32.dll (not part of the program): answers the program's DllImports
   of kernel32 with plain working answers. Mono finds it as libkernel32.so on LD_LIBRARY_PATH.
   Each kernel32*.c file here is built into libkernel32.so (stubs/build). */
#include <stdint.h>
#include <time.h>

/* Milliseconds since the machine started, wrapping as Windows' does. */
uint32_t GetTickCount(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}

/* Mono loaded the module; there is nothing to unload here. */
int FreeLibrary(void *module) { return module != 0; }

/* The launcher's standard output already is the console. */
int AllocConsole(void) { return 1; }

/* The program's focus calls compare it with GetWindowThreadProcessId's answer (user32.c). */
uint32_t GetCurrentThreadId(void) { return 1; }

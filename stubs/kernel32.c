/*
 * Stand-in for Windows' kernel32.dll under Mono: not Windows' code, only the entry point that
 * src/NativeMethods.cs declares. RendaRio.exe.config maps kernel32.dll here for Mono alone.
 */
#include <stdint.h>

/* There is no working set to trim here. */
int SetProcessWorkingSetSize(void *process, intptr_t min, intptr_t max) { return 1; }

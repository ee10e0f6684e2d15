/* Stand-in for the kernel32.dll calls the library makes, for Linux only: the current process's
 * pseudo handle, and CloseHandle, which has nothing to release for the stand-in's handles. */
#include <stdint.h>

void *GetCurrentProcess(void)
{
    return (void *)(intptr_t)-1;
}

/* Leaves the last error as it was, as a successful CloseHandle does. */
int CloseHandle(void *handle)
{
    (void)handle;
    return 1;
}

/* Stand-in for Windows' kernel32.dll: TerminateProcess. Under Mono the only process handle the converter holds is its own, so the calling process ends with the exit code. */
#include <unistd.h>

int TerminateProcess(void *process, unsigned int exitCode)
{
    _exit((int)exitCode);
    return 1;
}

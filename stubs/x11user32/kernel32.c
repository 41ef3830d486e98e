/* Stand-in for the kernel32.dll job-object entries that Win32.cs declares, for Linux.
   Mono loads it as libkernel32.so from LD_LIBRARY_PATH. Linux has no job objects: the calls
   succeed and the launcher ends its games itself when it closes. */
#include <stdint.h>
#include <stdlib.h>

void *CreateJobObjectW(void *attributes, const uint16_t *name) { return calloc(1, 1); }

int SetInformationJobObject(void *job, int infoClass, void *info, uint32_t length) { return job != NULL; }

int AssignProcessToJobObject(void *job, void *process) { return job != NULL && process != NULL; }

/*
 * Stand-in for the Windows kernel32/user32 calls of evleVex (development and tests only).
 * Built by run.sh into libkernel32.so and libuser32.so; the client runs with LD_LIBRARY_PATH
 * pointing here. There are no job objects on this machine: CreateJobObjectW fails, so CoreJob
 * takes its own "could not be set up" path.
 */
#include <stddef.h>

void *CreateJobObjectW(void *attributes, const void *name) { (void)attributes; (void)name; return NULL; }
void *CreateJobObject(void *attributes, const void *name) { return CreateJobObjectW(attributes, name); }
int SetInformationJobObject(void *job, int info_class, void *info, unsigned int length)
{
    (void)job; (void)info_class; (void)info; (void)length;
    return 0;
}
int AssignProcessToJobObject(void *job, void *process) { (void)job; (void)process; return 0; }
int CloseHandle(void *handle) { (void)handle; return 1; }
int DestroyIcon(void *icon) { (void)icon; return 1; }

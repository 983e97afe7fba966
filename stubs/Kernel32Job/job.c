/*
 * Stand-in for the five kernel32 job-object functions that MeshLayerTool's Job calls, which
 * Mono lacks. A <dllmap> in ImportFBXTool.exe.config sends those calls here. A job only holds
 * the processes assigned to it; the program stops its converter itself (Process.Kill).
 */
#include <stdint.h>
#include <stdlib.h>

typedef struct { uint32_t limitFlags; int processCount; } Job;

void *CreateJobObject(void *attributes, const uint16_t *name) { return calloc(1, sizeof(Job)); }

int SetInformationJobObject(void *job, int infoClass, void *info, uint32_t length)
{
    if (!job || !info || length < 20) return 0;
    ((Job *)job)->limitFlags = *(uint32_t *)((char *)info + 16); /* BasicLimitInformation.LimitFlags */
    return 1;
}

int AssignProcessToJobObject(void *job, void *process)
{
    if (!job) return 0;
    ((Job *)job)->processCount++;
    return 1;
}

int TerminateJobObject(void *job, uint32_t exitCode) { return job != NULL; }

int CloseHandle(void *handle) { free(handle); return 1; }

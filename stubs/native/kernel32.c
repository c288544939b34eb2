/* Stand-in for kernel32's GetSystemInfo, which Windows supplies: fills SYSTEM_INFO from this machine.
   Mono maps kernel32.dll to its own process, so this library is loaded with LD_PRELOAD. */
#include <stdint.h>
#include <unistd.h>

typedef struct {
    uint16_t wProcessorArchitecture, wReserved;
    uint32_t dwPageSize;
    void *lpMinimumApplicationAddress, *lpMaximumApplicationAddress;
    uintptr_t dwActiveProcessorMask;
    uint32_t dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
    uint16_t wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;

void GetSystemInfo(SYSTEM_INFO *info)
{
    long cpus = sysconf(_SC_NPROCESSORS_ONLN);
#if defined(__x86_64__)
    info->wProcessorArchitecture = 9;  /* PROCESSOR_ARCHITECTURE_AMD64 */
    info->dwProcessorType = 8664;
#elif defined(__i386__)
    info->wProcessorArchitecture = 0;  /* PROCESSOR_ARCHITECTURE_INTEL */
    info->dwProcessorType = 586;
#elif defined(__aarch64__)
    info->wProcessorArchitecture = 12; /* PROCESSOR_ARCHITECTURE_ARM64 */
    info->dwProcessorType = 0;
#else
    info->wProcessorArchitecture = 0xFFFF;
    info->dwProcessorType = 0;
#endif
    info->wReserved = 0;
    info->dwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
    info->lpMinimumApplicationAddress = (void *)0x10000;
    info->lpMaximumApplicationAddress = (void *)(sizeof(void *) == 8 ? 0x7FFFFFFEFFFFULL : 0x7FFEFFFFUL);
    info->dwNumberOfProcessors = (uint32_t)cpus;
    info->dwActiveProcessorMask = cpus >= (long)(8 * sizeof(uintptr_t)) ? ~(uintptr_t)0 : ((uintptr_t)1 << cpus) - 1;
    info->dwAllocationGranularity = 0x10000;
    info->wProcessorLevel = 6;
    info->wProcessorRevision = 0;
}

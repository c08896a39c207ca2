/*
 * Stand-in for the Windows kernel32.dll entry points that MonoScan's Win32 class imports
 * (src/Win32.cs), built as libkernel32.so so that Mono on Linux finds them for
 * DllImport("kernel32") (Mono maps the name "kernel32.dll" to its own runtime).
 * - GetTickCount: milliseconds since the system started (CLOCK_BOOTTIME), wrapping at 2^32
 *   like the real one.
 * - SetThreadExecutionState: keeps the calling thread's continuous state and returns the
 *   previous one; it does not stop the machine from sleeping.
 */
#include <stdint.h>
#include <time.h>

#define ES_CONTINUOUS 0x80000000u

uint32_t GetTickCount(void)
{
	struct timespec ts;
	if (clock_gettime(CLOCK_BOOTTIME, &ts) != 0)
		clock_gettime(CLOCK_MONOTONIC, &ts);
	return (uint32_t)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}

static __thread uint32_t executionState = ES_CONTINUOUS;

uint32_t SetThreadExecutionState(uint32_t flags)
{
	uint32_t previous = executionState;
	if (flags & ES_CONTINUOUS)
		executionState = flags;
	return previous;
}

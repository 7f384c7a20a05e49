/* Stand-in for the Windows file-mapping calls of kernel32.dll that ReadMap makes, built as a
 * shared library that the helper's config maps kernel32.dll to. Handles are file descriptors;
 * a mapping holds its own descriptor, so it keeps the file after CloseHandle of the file. */
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define OPEN_EXISTING 3
#define INVALID_HANDLE_VALUE ((intptr_t)-1)
#define MAX_VIEWS 64

/* ReadMap's SYSTEM_INFO: ten 32-bit fields. */
typedef struct {
	uint32_t dwOemId;
	uint32_t dwPageSize;
	uint32_t lpMinimumApplicationAddress;
	uint32_t lpMaximumApplicationAddress;
	uint32_t dwActiveProcessorMask;
	uint32_t dwNumberOfProcessors;
	uint32_t dwProcessorType;
	uint32_t dwAllocationGranularity;
	uint32_t dwProcessorLevel;
	uint32_t dwProcessorRevision;
} SYSTEM_INFO;

/* munmap needs the length of each view that MapViewOfFile made. */
static struct {
	void *address;
	size_t length;
} views[MAX_VIEWS];

intptr_t CreateFile(const char *name, uint32_t access, int share, void *security, int disposition,
		    uint32_t flags, intptr_t template_file)
{
	char *path = strdup(name);
	char *c;
	int mode = (access & GENERIC_WRITE) ? ((access & GENERIC_READ) ? O_RDWR : O_WRONLY) : O_RDONLY;
	int fd;

	/* Only opening a file that exists is asked for. */
	if (disposition != OPEN_EXISTING)
		return INVALID_HANDLE_VALUE;
	for (c = path; *c; c++)
		if (*c == '\\')
			*c = '/';
	fd = open(path, mode);
	free(path);
	return fd < 0 ? INVALID_HANDLE_VALUE : fd;
}

uint32_t GetFileSize(intptr_t file, uint32_t *high)
{
	struct stat st;

	if (fstat((int)file, &st) < 0)
		return 0xFFFFFFFFu;
	if (high)
		*high = (uint32_t)((uint64_t)st.st_size >> 32);
	return (uint32_t)st.st_size;
}

intptr_t CreateFileMapping(intptr_t file, void *attributes, uint32_t protect, uint32_t max_high,
			   uint32_t max_low, const char *name)
{
	int fd = dup((int)file);

	return fd < 0 ? 0 : fd;
}

void *MapViewOfFile(intptr_t mapping, uint32_t access, uint32_t offset_high, uint32_t offset_low,
		    uint32_t size)
{
	off_t offset = (off_t)(((uint64_t)offset_high << 32) | offset_low);
	struct stat st;
	void *view;
	int i;

	if (fstat((int)mapping, &st) < 0 || st.st_size <= offset)
		return NULL;
	if (size == 0)
		size = (uint32_t)(st.st_size - offset);
	/* As on Windows, a view may not reach past the end of the mapping. */
	if ((uint64_t)offset + size > (uint64_t)st.st_size)
		return NULL;
	for (i = 0; i < MAX_VIEWS && views[i].address; i++)
		;
	if (i == MAX_VIEWS)
		return NULL;
	view = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_PRIVATE, (int)mapping, offset);
	if (view == MAP_FAILED)
		return NULL;
	views[i].address = view;
	views[i].length = size;
	return view;
}

int UnmapViewOfFile(void *address)
{
	int i;

	for (i = 0; i < MAX_VIEWS; i++) {
		if (address && views[i].address == address) {
			views[i].address = NULL;
			return munmap(address, views[i].length) == 0;
		}
	}
	return 0;
}

int CloseHandle(intptr_t handle)
{
	return close((int)handle) == 0;
}

void GetSystemInfo(SYSTEM_INFO *info)
{
	memset(info, 0, sizeof(*info));
	info->dwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
	info->dwNumberOfProcessors = (uint32_t)sysconf(_SC_NPROCESSORS_ONLN);
	info->dwAllocationGranularity = 65536;
}

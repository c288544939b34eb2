/* Stand-in for shell32's SHGetFolderPathW, which Windows supplies. Only CSIDL_PROGRAM_FILES is known:
   it is the folder that the ProgramFiles environment variable names, created when CSIDL_FLAG_CREATE is set. */
#include <errno.h>
#include <sys/stat.h>
#include "wstr.h"

#define CSIDL_PROGRAM_FILES 0x26
#define CSIDL_FLAG_CREATE 0x8000
#define E_INVALIDARG 0x80070057
#define E_FAIL 0x80004005

static int make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++) {
        if (*p != '/') continue;
        *p = 0;
        int r = mkdir(path, 0755);
        *p = '/';
        if (r && errno != EEXIST) return -1;
    }
    return mkdir(path, 0755) && errno != EEXIST ? -1 : 0;
}

uint32_t SHGetFolderPathW(void *hwnd, int csidl, void *token, uint32_t flags, uint16_t *path)
{
    const char *folder = getenv("ProgramFiles");
    if ((csidl & 0xFF) != CSIDL_PROGRAM_FILES || !folder || !*folder) return E_INVALIDARG;
    if (csidl & CSIDL_FLAG_CREATE) {
        char *copy = strdup(folder);
        int r = make_dirs(copy);
        free(copy);
        if (r) return E_FAIL;
    }
    utf16_from_utf8(folder, path, 260);
    return 0;
}

/* Stand-in for wintrust's WinVerifyTrust, which Windows supplies: a file that can be read is trusted,
   else the Windows error for it (as an HRESULT) is returned. Signatures are not checked. */
#include <errno.h>
#include <stdio.h>
#include "wstr.h"

typedef struct { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile; void *pgKnownSubject; } WINTRUST_FILE_INFO;
typedef struct {
    uint32_t cbStruct; void *pPolicyCallbackData, *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

int32_t WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data)
{
    if (!data || data->dwUnionChoice != 1 || !data->pFile) return (int32_t)0x80070057; /* E_INVALIDARG */
    char *path = utf8_from_utf16(data->pFile->pcwszFilePath);
    FILE *f = path ? fopen(path, "rb") : NULL;
    int err = errno;
    free(path);
    if (!f) return (int32_t)(err == EACCES ? 0x80070005 : 0x80070002); /* access denied, file not found */
    fclose(f);
    return 0;
}

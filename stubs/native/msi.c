/* Stand-in for Windows Installer (msi.dll), which Windows supplies. It installs nothing: it checks that a
   package is there and is a Windows Installer file (a compound file), answers Windows Installer's codes,
   and appends each call to the log file that MSI_STUB_LOG names; REBOOT=Force ends an install with 3010. The summary information's Template is
   found as the plain string that a package stores ("Intel;1033"); a new one is recorded, not written. */
#include <stdio.h>
#include "wstr.h"

#define ERROR_OPEN_FAILED 110
#define ERROR_MORE_DATA 234
#define ERROR_INVALID_HANDLE 6
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_INSTALL_PACKAGE_INVALID 1620
#define ERROR_FUNCTION_FAILED 1627
#define ERROR_DATATYPE_MISMATCH 1629
#define ERROR_SUCCESS_REBOOT_REQUIRED 3010
#define PID_TEMPLATE 7
#define VT_EMPTY 0
#define VT_LPSTR 30

typedef struct database { int kind; char *path; char template[256]; int dirty; } database;
typedef struct summary { int kind; database *db; char template[256]; int writable, dirty; } summary;

static void log_line(const char *kind, const char *path, const char *text, unsigned code)
{
    const char *name = getenv("MSI_STUB_LOG");
    FILE *f = name && *name ? fopen(name, "a") : NULL;
    if (!f) return;
    fprintf(f, "%s\t%s\t%s\t%u\n", kind, path, text ? text : "", code);
    fclose(f);
}

/* 0 for a Windows Installer file, else the code for a missing (open_failed) or invalid one; *data gets its bytes. */
static unsigned read_package(const char *path, unsigned open_failed, unsigned invalid, char **data, long *size)
{
    static const unsigned char signature[8] = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return open_failed;
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    rewind(f);
    *data = malloc(*size + 1);
    long got = (long)fread(*data, 1, *size, f);
    fclose(f);
    if (got != *size || *size < 8 || memcmp(*data, signature, 8)) { free(*data); *data = NULL; return invalid; }
    return 0;
}

static void find_template(const char *data, long size, char *template)
{
    static const char *platforms[] = { "Intel64;", "Intel;", "x64;", "Arm64;" };
    template[0] = 0;
    for (long i = 0; i < size; i++)
        for (int p = 0; p < 4; p++) {
            size_t n = strlen(platforms[p]);
            if (i + (long)n > size || memcmp(data + i, platforms[p], n)) continue;
            while (i + (long)n < size && n < 255 && (strchr("0123456789,", data[i + n]) && data[i + n])) n++;
            memcpy(template, data + i, n);
            template[n] = 0;
            return;
        }
}

uint32_t MsiInstallProductW(const uint16_t *package, const uint16_t *commandLine)
{
    char *path = utf8_from_utf16(package), *line = utf8_from_utf16(commandLine), *data = NULL;
    long size;
    unsigned code = read_package(path, ERROR_INSTALL_PACKAGE_OPEN_FAILED, ERROR_INSTALL_PACKAGE_INVALID, &data, &size);
    /* REBOOT=Force makes an install end needing a restart, which Windows Installer reports as 3010. */
    if (!code && line && (strstr(line, "REBOOT=\"Force\"") || strstr(line, "REBOOT=Force"))) code = ERROR_SUCCESS_REBOOT_REQUIRED;
    log_line("install", path ? path : "", line, code);
    free(data); free(path); free(line);
    return code;
}

uint32_t MsiOpenDatabaseW(const uint16_t *databasePath, const uint16_t *persist, void **handle)
{
    char *path = utf8_from_utf16(databasePath), *data = NULL;
    long size;
    unsigned code = read_package(path, ERROR_OPEN_FAILED, ERROR_OPEN_FAILED, &data, &size);
    if (code) { free(path); return code; }
    database *db = calloc(1, sizeof *db);
    db->kind = 1;
    db->path = path;
    find_template(data, size, db->template);
    free(data);
    *handle = db;
    return 0;
}

uint32_t MsiGetSummaryInformationW(database *db, const uint16_t *databasePath, uint32_t updateCount, void **handle)
{
    if (!db) return ERROR_INVALID_HANDLE;
    summary *s = calloc(1, sizeof *s);
    s->kind = 2;
    s->db = db;
    s->writable = updateCount > 0;
    strcpy(s->template, db->template);
    *handle = s;
    return 0;
}

uint32_t MsiSummaryInfoGetPropertyW(summary *s, uint32_t property, uint32_t *dataType, int32_t *intValue,
                                    void *fileTime, uint16_t *value, uint32_t *length)
{
    if (!s) return ERROR_INVALID_HANDLE;
    const char *text = property == PID_TEMPLATE ? s->template : "";
    *dataType = *text ? VT_LPSTR : VT_EMPTY;
    size_t needed = utf16_from_utf8(text, value, value && length ? *length : 0);
    unsigned code = length && needed >= *length ? ERROR_MORE_DATA : 0;
    if (length) *length = (uint32_t)needed;
    return code;
}

uint32_t MsiSummaryInfoSetPropertyW(summary *s, uint32_t property, uint32_t dataType, int32_t intValue,
                                    void *fileTime, const uint16_t *value)
{
    if (!s) return ERROR_INVALID_HANDLE;
    if (!s->writable) return ERROR_FUNCTION_FAILED;
    if (property != PID_TEMPLATE) return ERROR_UNKNOWN_PROPERTY;
    if (dataType != VT_LPSTR || !value) return ERROR_DATATYPE_MISMATCH;
    char *text = utf8_from_utf16(value);
    snprintf(s->template, sizeof s->template, "%s", text);
    free(text);
    s->dirty = 1;
    return 0;
}

uint32_t MsiSummaryInfoPersist(summary *s)
{
    if (!s) return ERROR_INVALID_HANDLE;
    if (s->dirty) { strcpy(s->db->template, s->template); s->db->dirty = 1; s->dirty = 0; }
    return 0;
}

uint32_t MsiDatabaseCommit(database *db)
{
    if (!db) return ERROR_INVALID_HANDLE;
    if (!db->dirty) return 0;
    FILE *f = fopen(db->path, "r+b");
    if (!f) return ERROR_OPEN_FAILED;
    fclose(f);
    db->dirty = 0;
    log_line("platform", db->path, db->template, 0);
    return 0;
}

uint32_t MsiCloseHandle(void *handle)
{
    if (!handle) return ERROR_INVALID_HANDLE;
    if (*(int *)handle == 1) free(((database *)handle)->path);
    free(handle);
    return 0;
}

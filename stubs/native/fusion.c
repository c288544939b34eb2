/* Stand-in for fusion's CreateAssemblyCache, which Windows supplies. Its IAssemblyCache object is laid out
   as Mono calls a COM interface (a vtable: QueryInterface, AddRef, Release, then the interface's methods);
   UninstallAssembly hands on to Mono's own `gacutil -u` and reports the disposition that it got. */
#include <spawn.h>
#include <stdio.h>
#include <sys/wait.h>
#include <unistd.h>
#include "wstr.h"

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL 0x80004001
#define E_FAIL 0x80004005
#define DISPOSITION_UNINSTALLED 1
#define DISPOSITION_ALREADY_UNINSTALLED 3

extern char **environ;
typedef struct cache { const void **vtable; int references; } cache;

static uint32_t QueryInterface(cache *self, const void *iid, void **object) { *object = self; self->references++; return S_OK; }
static uint32_t AddRef(cache *self) { return ++self->references; }
static uint32_t Release(cache *self)
{
    int left = --self->references;
    if (!left) free(self);
    return left;
}

static uint32_t UninstallAssembly(cache *self, uint32_t flags, const uint16_t *assemblyName, void *reserved, uint32_t *disposition)
{
    char *name = utf8_from_utf16(assemblyName), output[4096];
    char *argv[] = { "gacutil", "-u", name, NULL };
    int out[2], status = -1;
    size_t length = 0;
    ssize_t got;
    posix_spawn_file_actions_t actions;
    pid_t pid;
    if (!name || pipe(out)) { free(name); return E_FAIL; }
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_adddup2(&actions, out[1], 1);
    posix_spawn_file_actions_addclose(&actions, out[0]);
    int failed = posix_spawnp(&pid, "gacutil", &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    close(out[1]);
    while (!failed && (got = read(out[0], output + length, sizeof output - 1 - length)) > 0) length += got;
    close(out[0]);
    output[length] = 0;
    if (!failed) waitpid(pid, &status, 0);
    free(name);
    if (failed || !WIFEXITED(status)) return E_FAIL;
    if (strstr(output, "Assemblies uninstalled = 0") || strstr(output, "No assemblies found")) {
        if (disposition) *disposition = DISPOSITION_ALREADY_UNINSTALLED;
        return S_FALSE;
    }
    if (!strstr(output, "Uninstalled:")) return E_FAIL;
    if (disposition) *disposition = DISPOSITION_UNINSTALLED;
    return S_OK;
}

static uint32_t NotImplemented(void) { return E_NOTIMPL; }

static const void *vtable[] = {
    QueryInterface, AddRef, Release, UninstallAssembly,
    NotImplemented /* QueryAssemblyInfo */, NotImplemented /* CreateAssemblyCacheItem */,
    NotImplemented /* CreateAssemblyScavenger */, NotImplemented /* InstallAssembly */
};

uint32_t CreateAssemblyCache(cache **assemblyCache, uint32_t reserved)
{
    cache *self = malloc(sizeof *self);
    self->vtable = vtable;
    self->references = 1;
    *assemblyCache = self;
    return S_OK;
}

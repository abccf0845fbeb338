/* Stand-in for the three kernel32 calls CryptographyDll's DynamicDllLoad makes (LoadLibrary, GetProcAddress,
 * FreeLibrary), over dlopen/dlsym/dlclose. Mono maps "kernel32.dll" to this library through the dllmap in
 * CryptographyDll.dll.config. Backslashes in the path the wrapper builds become slashes. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *path)
{
    if (!path) return NULL;
    char *p = strdup(path), *c;
    if (!p) return NULL;
    for (c = p; *c; c++) if (*c == '\\') *c = '/';
    void *h = dlopen(p, RTLD_NOW | RTLD_LOCAL);
    free(p);
    return h;
}

void *GetProcAddress(void *module, const char *name)
{
    return module && name ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}

/* Named pipes (013's FormPreApproval, through the dllmap in its secRMMSafeCopy.exe.config): there are none here,
 * so CreateNamedPipe answers INVALID_HANDLE_VALUE and ConnectNamedPipe fails. */
void *CreateNamedPipe(const char *name, unsigned openMode, unsigned pipeMode, unsigned maxInstances,
                      unsigned outSize, unsigned inSize, unsigned timeout, void *security)
{
    return (void *)-1;
}

int ConnectNamedPipe(void *pipe, void *overlapped)
{
    return 0;
}

/* Stand-in for the parts of kernel32.dll the collector calls on machines without Windows: the
   library loading of the firmware bridge (UTF-16 paths handed to the Linux loader, Windows error
   codes in errno, where Mono reads the last error) and, for the service, the console session query
   (the X display's session, standin.h) and CloseHandle of the handles the session stand-ins hand
   out. Mono loads it as libkernel32.so. */
#include "standin.h"

#define ERROR_MOD_NOT_FOUND 126
#define ERROR_INVALID_HANDLE 6
#define ERROR_PROC_NOT_FOUND 127

int SetDllDirectoryW(const char16_t *path)
{
    (void)path;
    return 1;
}

void *LoadLibraryW(const char16_t *file)
{
    char *path = standin_to_utf8(file);
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    if (!module)
        errno = ERROR_MOD_NOT_FOUND;
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    void *procedure = dlsym(module, name);
    if (!procedure)
        errno = ERROR_PROC_NOT_FOUND;
    return procedure;
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

uint32_t WTSGetActiveConsoleSessionId(void)
{
    return standin_display_session();
}

/* The tokens and process handles of the session stand-ins hold nothing to release. */
int CloseHandle(void *handle)
{
    if (!handle)
        errno = ERROR_INVALID_HANDLE;
    return handle != NULL;
}

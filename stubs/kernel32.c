/* Stand-in for kernel32.dll's LoadLibrary on Linux, built as kernel32.dll beside ConnectorClient.dll.
   DllLoaderZrsConnCli passes a Windows path ("<folder>/x64\zrsConnCli.dll"): turn '\' into '/' and dlopen it,
   so that the later DllImport("zrsConnCli.dll") binds to the loaded library by its soname. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *lpFileName)
{
    char *path = strdup(lpFileName);
    for (char *p = path; *p; p++) {
        if (*p == '\\') {
            *p = '/';
        }
    }
    void *handle = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    free(path);
    return handle;
}

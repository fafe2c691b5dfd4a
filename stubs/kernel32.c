/* Stand-in for Windows' library loader in kernel32.dll, over dlopen, so that DecoderPlugin
   can load its plugins under Mono off Windows. src/App.config maps kernel32.dll to it. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *filename)
{
    /* Windows reads '\' as a path separator, as the "{0}\decoder" folder expects. */
    char *path = strdup(filename), *c;
    for (c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    return module;
}

void *GetProcAddress(void *module, const char *procname)
{
    return dlsym(module, procname);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

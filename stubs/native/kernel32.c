/* Stand-in for the kernel32.dll calls of AGCWrapper: LoadLibraryEx("X.dll") loads the stand-in libX.so beside this
   library, FreeLibrary unloads it. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>

void *LoadLibraryEx(const char *name, void *reserved, int flags)
{
    Dl_info info;
    char chemin[4096];
    const char *fin = strrchr(name, '.');
    dladdr((void *)LoadLibraryEx, &info);
    snprintf(chemin, sizeof chemin, "%.*s/lib%.*s.so", (int)(strrchr(info.dli_fname, '/') - info.dli_fname), info.dli_fname,
        (int)(fin ? fin - name : (int)strlen(name)), name);
    return dlopen(chemin, RTLD_NOW);
}

int FreeLibrary(void *module) { return dlclose(module) == 0; }

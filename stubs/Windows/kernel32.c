/* Windows API (kernel32) のスタンドインです。ParametricIFClient が呼び出す DLL の読み込みだけを
   dlopen / dlsym / dlclose で行います。 */
#include <dlfcn.h>

void *LoadLibrary(const char *path) { return dlopen(path, RTLD_NOW); }

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

int FreeLibrary(void *module) { return dlclose(module) == 0; }

/*
 * Stand-in for the Windows DLL kernel32.dll on Linux (NorleLin under Mono): only LocalFree,
 * which frees what libcrypt32.so allocated. Mono maps kernel32.dll to symbols inside Mono, so
 * this library is found only when loaded with LD_PRELOAD.
 */
#include <stdlib.h>

void *LocalFree(void *memoria)
{
    free(memoria);
    return NULL;
}

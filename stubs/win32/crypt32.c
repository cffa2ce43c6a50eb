/*
 * Stand-in for the Windows DLL crypt32.dll on Linux (NorleLin under Mono).
 * There is no Windows user key on this machine, so this stand-in PROTECTS NOTHING:
 * CryptProtectData and CryptUnprotectData copy the input blob into a malloc'd output blob
 * (freed by LocalFree in libkernel32.so) and return TRUE.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t cbData; unsigned char *pbData; } DATA_BLOB;

static int copia(const DATA_BLOB *in, DATA_BLOB *out)
{
    out->pbData = malloc(in->cbData ? in->cbData : 1);
    if (out->pbData == NULL)
        return 0;
    memcpy(out->pbData, in->pbData, in->cbData);
    out->cbData = in->cbData;
    return 1;
}

int CryptProtectData(const DATA_BLOB *in, const void *descr, void *entropy, void *reserved,
                     void *prompt, int flags, DATA_BLOB *out)
{
    return copia(in, out);
}

int CryptUnprotectData(const DATA_BLOB *in, void *descr, void *entropy, void *reserved,
                       void *prompt, int flags, DATA_BLOB *out)
{
    return copia(in, out);
}

/* STAND-IN for the Credential Manager of Windows' advapi32.dll (CredWriteW, CredReadW, CredDeleteW, CredFree),
   built as libadvapi32.so for Mono. Each credential is a plain, unencrypted file in $SFTPTASKS_CREDENTIALS
   (else ~/.sftptasks-credentials). Mono's SetLastError reads errno, so failures put the Windows code there. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_NOT_FOUND 1168

typedef uint16_t WCHAR; /* UTF-16 as on Windows, not Linux's 32-bit wchar_t */

typedef struct { /* CREDENTIALW; its natural 64-bit layout is Windows' */
    uint32_t Flags, Type;
    WCHAR *TargetName, *Comment;
    uint32_t LastWritten[2], CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias, *UserName;
} CREDENTIALW;

static uint32_t wbytes(const WCHAR *s) { uint32_t n = 0; while (s && s[n]) n++; return n * 2; }

/* Names compare without case: ASCII letters are lowered, [a-z0-9.-] kept, the rest written as _hex. */
static char *file_of(const WCHAR *target, uint32_t type)
{
    static char path[4096];
    const char *dir = getenv("SFTPTASKS_CREDENTIALS"), *home = getenv("HOME");
    int n = dir && *dir ? snprintf(path, 3000, "%s", dir) : snprintf(path, 3000, "%s/.sftptasks-credentials", home ? home : ".");
    mkdir(path, 0700);
    n += sprintf(path + n, "/%u-", type);
    for (; *target && n < 4000; target++) {
        WCHAR c = *target >= 'A' && *target <= 'Z' ? *target + 32 : *target;
        n += (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-' ? sprintf(path + n, "%c", c) : sprintf(path + n, "_%04x", c);
    }
    return path;
}

static int put(FILE *f, const void *data, uint32_t size) { return fwrite(&size, 4, 1, f) && fwrite(data, 1, size, f) == size; }

/* Reads one length-prefixed field to *at, ending it with two zero bytes. */
static int get(FILE *f, uint8_t **at, void *field, uint32_t *size)
{
    uint32_t n;
    if (!fread(&n, 4, 1, f) || fread(*at, 1, n, f) != n) return 0;
    *(uint8_t **)field = *at;
    if (size) *size = n;
    *at += n + 2;
    return 1;
}

int CredWriteW(const CREDENTIALW *c, uint32_t flags)
{
    int fd = open(file_of(c->TargetName, c->Type), O_WRONLY | O_CREAT | O_TRUNC, 0600);
    FILE *f = fd < 0 ? NULL : fdopen(fd, "wb");
    if (!f) return 0;
    int ok = fwrite(&c->Persist, 4, 1, f) && put(f, c->TargetName, wbytes(c->TargetName))
        && put(f, c->UserName, wbytes(c->UserName)) && put(f, c->CredentialBlob, c->CredentialBlobSize);
    return !fclose(f) && ok;
}

/* One zeroed allocation holds the struct and its fields, so CredFree is a plain free. */
int CredReadW(const WCHAR *target, uint32_t type, uint32_t flags, CREDENTIALW **credential)
{
    FILE *f = fopen(file_of(target, type), "rb");
    struct stat info;
    CREDENTIALW *c = f && !fstat(fileno(f), &info) ? calloc(1, sizeof *c + info.st_size + 6) : NULL;
    uint8_t *at = (uint8_t *)(c + 1);
    int ok = c && fread(&c->Persist, 4, 1, f) && get(f, &at, &c->TargetName, NULL) && get(f, &at, &c->UserName, NULL)
        && get(f, &at, &c->CredentialBlob, &c->CredentialBlobSize);
    if (f) fclose(f);
    if (!ok) { free(c); errno = ERROR_NOT_FOUND; return 0; }
    c->Type = type;
    *credential = c;
    return 1;
}

int CredDeleteW(const WCHAR *target, uint32_t type, uint32_t flags)
{
    if (!unlink(file_of(target, type))) return 1;
    errno = ERROR_NOT_FOUND;
    return 0;
}

void CredFree(void *buffer) { free(buffer); }

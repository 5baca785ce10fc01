/* Zastępuje wintrust.dll: WinVerifyTrust sprawdza podpis Authenticode pliku przez osslsigncode z Debiana.
   CA to /etc/ssl/certs/ca-certificates.crt, chyba że WINTRUST_CAFILE wskazuje inny plik. */
#include <errno.h>
#include <fcntl.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/wait.h>

typedef struct { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile, *pgKnownSubject; } WINTRUST_FILE_INFO;
typedef struct {
    uint32_t cbStruct; void *pPolicyCallbackData, *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice; WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction; void *hWVTStateData; const uint16_t *pwszURLReference;
    uint32_t dwProvFlags, dwUIContext; void *pSignatureSettings;
} WINTRUST_DATA;

#define TRUST_E_NOSIGNATURE 0x800B0100
#define TRUST_E_FAIL 0x800B010B
#define E_INVALIDARG 0x80070057

extern char **environ;

/* UTF-16 z Windows na UTF-8. */
static void utf8(const uint16_t *w, char *c, size_t max)
{
    char *k = c + max - 5;
    for (; *w && c < k; w++) {
        uint32_t z = *w;
        if (z >= 0xD800 && z < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) { z = 0x10000 + ((z - 0xD800) << 10) + (w[1] - 0xDC00); w++; }
        if (z < 0x80) *c++ = z;
        else if (z < 0x800) { *c++ = 0xC0 | z >> 6; *c++ = 0x80 | (z & 63); }
        else if (z < 0x10000) { *c++ = 0xE0 | z >> 12; *c++ = 0x80 | (z >> 6 & 63); *c++ = 0x80 | (z & 63); }
        else { *c++ = 0xF0 | z >> 18; *c++ = 0x80 | (z >> 12 & 63); *c++ = 0x80 | (z >> 6 & 63); *c++ = 0x80 | (z & 63); }
    }
    *c = 0;
}

/* Czy plik PE ma katalog certyfikatów (IMAGE_DIRECTORY_ENTRY_SECURITY). */
static int ma_podpis(const char *plik)
{
    unsigned char b[1024] = { 0 };
    FILE *f = fopen(plik, "rb");
    if (!f) return 0;
    fread(b, 1, sizeof b, f);
    fclose(f);
    uint32_t pe = b[60] | b[61] << 8 | b[62] << 16 | (uint32_t)b[63] << 24;
    if (pe > sizeof b - 176) return 0;
    unsigned char *o = b + pe + 24; /* nagłówek opcjonalny; PE32+ ma katalogi 16 bajtów dalej */
    unsigned char *k = o + (o[1] == 2 ? 144 : 128) + 4;
    return k[0] | k[1] | k[2] | k[3];
}

int WinVerifyTrust(void *okno, void *akcja, WINTRUST_DATA *d)
{
    if (d->dwStateAction == 2) return 0; /* WTD_STATEACTION_CLOSE */
    if (d->dwUnionChoice != 1 || !d->pFile || !d->pFile->pcwszFilePath) return E_INVALIDARG;
    char plik[4096];
    utf8(d->pFile->pcwszFilePath, plik, sizeof plik);
    char *ca = getenv("WINTRUST_CAFILE");
    char *argv[] = { "osslsigncode", "verify", "-in", plik, "-CAfile", ca && *ca ? ca : "/etc/ssl/certs/ca-certificates.crt", NULL };

    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_addopen(&fa, 0, "/dev/null", O_RDONLY, 0); /* stdin programu należy do strony */
    posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_adddup2(&fa, 1, 2);
    pid_t pid;
    int st = -1, r = posix_spawnp(&pid, argv[0], &fa, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    if (r == 0) while (waitpid(pid, &st, 0) < 0 && errno == EINTR);
    if (r == 0 && WIFEXITED(st) && WEXITSTATUS(st) == 0) return 0;
    return ma_podpis(plik) ? TRUST_E_FAIL : TRUST_E_NOSIGNATURE;
}

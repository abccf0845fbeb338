/* Stand-in for the product's native crypto library secRMM10.dll (built here as an ELF shared object under
 * that file name). It is NOT the product's algorithm, which is unknown: this is a cipher of our own, XTEA
 * in counter mode with a key built into the library and a random 64-bit nonce per call. Text is taken as
 * 16-bit code units (UTF-16, not wchar_t); the cipher text is ASCII hex: nonce, then the encrypted units.
 * Exports, cdecl, as CryptographyDllWrapper looks them up:
 *   CryptographyDllEncrypt(units, count) -> NUL-terminated ASCII string, allocated here
 *   CryptographyDllDecrypt(units, count) -> NUL-terminated UTF-16 string, allocated here (NULL if not hex)
 *   CryptographyDllReleaseUnManagedMemory(p) frees either. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

static const uint32_t key[4] = { 0x7365c352u, 0x4d4d3130u, 0xa53c96e1u, 0x0f1e2d3cu };

static uint64_t xtea(uint64_t block)
{
    uint32_t v0 = (uint32_t)block, v1 = (uint32_t)(block >> 32), sum = 0;
    for (int i = 0; i < 32; i++) {
        v0 += (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + key[sum & 3]);
        sum += 0x9E3779B9u;
        v1 += (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + key[(sum >> 11) & 3]);
    }
    return ((uint64_t)v1 << 32) | v0;
}

/* Key stream for code unit i: 4 units per XTEA block of (nonce + block number). */
static uint16_t stream(uint64_t nonce, int i)
{
    return (uint16_t)(xtea(nonce + (uint64_t)(i / 4)) >> (16 * (i % 4)));
}

static int hexval(uint16_t c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

void *CryptographyDllEncrypt(const uint16_t *in, int count)
{
    uint64_t nonce = 0;
    FILE *f = fopen("/dev/urandom", "rb");
    if (!f || fread(&nonce, sizeof nonce, 1, f) != 1) nonce = ((uint64_t)time(NULL) << 20) ^ (uint64_t)clock();
    if (f) fclose(f);
    char *out = malloc(16 + 4 * (size_t)count + 1);
    if (!out) return NULL;
    char *p = out + sprintf(out, "%016llx", (unsigned long long)nonce);
    for (int i = 0; i < count; i++) p += sprintf(p, "%04x", (unsigned)(uint16_t)(in[i] ^ stream(nonce, i)));
    return out;
}

void *CryptographyDllDecrypt(const uint16_t *in, int count)
{
    if (count < 16 || (count - 16) % 4) return NULL;
    uint64_t nonce = 0;
    for (int i = 0; i < 16; i++) {
        int h = hexval(in[i]);
        if (h < 0) return NULL;
        nonce = (nonce << 4) | (uint64_t)h;
    }
    int n = (count - 16) / 4;
    uint16_t *out = malloc(((size_t)n + 1) * sizeof *out);
    if (!out) return NULL;
    for (int i = 0; i < n; i++) {
        unsigned u = 0;
        for (int j = 0; j < 4; j++) {
            int h = hexval(in[16 + 4 * i + j]);
            if (h < 0) { free(out); return NULL; }
            u = (u << 4) | (unsigned)h;
        }
        out[i] = (uint16_t)(u ^ stream(nonce, i));
    }
    out[n] = 0;
    return out;
}

void *CryptographyDllReleaseUnManagedMemory(void *p)
{
    free(p);
    return NULL;
}

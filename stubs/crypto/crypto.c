/*
 * Stand-in for the maker's native crypto.dll (used by KeyTokenCodec and TokenStore).
 * Not the real cipher: a reversible keyed transform of its own, so that the program's
 * code runs here. Each output is base64 of: a tag byte, the input XORed with a keystream,
 * and a 32-bit checksum of the input; decoding refuses (returns NULL) any text that the
 * matching encoder did not make. Build: gcc -shared -fPIC -o crypto.dll crypto.c
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static uint32_t checksum(const unsigned char *p, size_t n)
{
    uint32_t h = 2166136261u; /* FNV-1a */
    for (size_t i = 0; i < n; i++) h = (h ^ p[i]) * 16777619u;
    return h;
}

static void keystream_xor(unsigned char *p, size_t n, uint32_t seed)
{
    for (size_t i = 0; i < n; i++) {
        seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5; /* xorshift32 */
        p[i] ^= (unsigned char)seed;
    }
}

static char *b64_encode(const unsigned char *p, size_t n)
{
    char *out = malloc(4 * ((n + 2) / 3) + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i += 3) {
        uint32_t v = (uint32_t)p[i] << 16 | (i + 1 < n ? p[i + 1] << 8 : 0) | (i + 2 < n ? p[i + 2] : 0);
        *o++ = B64[v >> 18 & 63];
        *o++ = B64[v >> 12 & 63];
        *o++ = i + 1 < n ? B64[v >> 6 & 63] : '=';
        *o++ = i + 2 < n ? B64[v & 63] : '=';
    }
    *o = 0;
    return out;
}

/* Returns the decoded bytes (caller frees) or NULL when the text is not base64. */
static unsigned char *b64_decode(const char *s, size_t *n)
{
    size_t len = strlen(s);
    if (len == 0 || len % 4) return NULL;
    unsigned char *out = malloc(len / 4 * 3);
    if (!out) return NULL;
    size_t k = 0;
    for (size_t i = 0; i < len; i += 4) {
        uint32_t v = 0;
        int pad = 0;
        for (int j = 0; j < 4; j++) {
            const char *c = strchr(B64, s[i + j]);
            if (s[i + j] == '=' && i + 4 == len && j >= 2 && (j == 3 || s[i + 3] == '=')) { pad++; v <<= 6; continue; }
            if (!c || pad) { free(out); return NULL; }
            v = v << 6 | (uint32_t)(c - B64);
        }
        out[k++] = v >> 16;
        if (pad < 2) out[k++] = v >> 8;
        if (pad < 1) out[k++] = v;
    }
    *n = k;
    return out;
}

static char *seal(const char *text, unsigned char tag, uint32_t seed)
{
    if (!text) return NULL;
    size_t n = strlen(text);
    unsigned char *buf = malloc(n + 5);
    if (!buf) return NULL;
    uint32_t sum = checksum((const unsigned char *)text, n);
    buf[0] = tag;
    memcpy(buf + 1, text, n);
    keystream_xor(buf + 1, n, seed);
    for (int i = 0; i < 4; i++) buf[n + 1 + i] = (unsigned char)(sum >> (8 * i));
    char *out = b64_encode(buf, n + 5);
    free(buf);
    return out;
}

static char *unseal(const char *b64, unsigned char tag, uint32_t seed)
{
    size_t n;
    unsigned char *buf = b64 ? b64_decode(b64, &n) : NULL;
    if (!buf) return NULL;
    char *out = NULL;
    if (n >= 5 && buf[0] == tag) {
        size_t len = n - 5;
        keystream_xor(buf + 1, len, seed);
        uint32_t sum = 0;
        for (int i = 0; i < 4; i++) sum |= (uint32_t)buf[n - 4 + i] << (8 * i);
        if (sum == checksum(buf + 1, len) && !memchr(buf + 1, 0, len) && (out = malloc(len + 1))) {
            memcpy(out, buf + 1, len);
            out[len] = 0;
        }
    }
    free(buf);
    return out;
}

/* Activation token codec (KeyTokenCodec). */
char *gartatra_encrypt_to_base64(const char *plain) { return seal(plain, 'G', 0x6a09e667u); }
char *gartatra_decrypt_from_base64(const char *b64) { return unseal(b64, 'G', 0x6a09e667u); }

/* Local protection of the stored token (TokenStore). */
char *gartatra_dpapi_protect_base64(const char *plain) { return seal(plain, 'D', 0xbb67ae85u); }
char *gartatra_dpapi_unprotect_base64(const char *b64) { return unseal(b64, 'D', 0xbb67ae85u); }

void gartatra_free(void *p) { free(p); }

/* Shared by the C stand-ins for Windows functions: UTF-16 (as Mono marshals CharSet.Unicode) to UTF-8 and back. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static inline char *utf8_from_utf16(const uint16_t *w)
{
    size_t n = 0, o = 0;
    if (!w) return NULL;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = c;
        else if (c < 0x800) { s[o++] = 0xC0 | c >> 6; s[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { s[o++] = 0xE0 | c >> 12; s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
        else { s = realloc(s, n * 3 + 2 + o); s[o++] = 0xF0 | c >> 18; s[o++] = 0x80 | (c >> 12 & 0x3F); s[o++] = 0x80 | (c >> 6 & 0x3F); s[o++] = 0x80 | (c & 0x3F); }
    }
    s[o] = 0;
    return s;
}

/* Writes s into w (room for max units, terminator included); returns the units needed without it. */
static inline size_t utf16_from_utf8(const char *s, uint16_t *w, size_t max)
{
    size_t o = 0;
    while (*s) {
        unsigned char c = *s++;
        uint32_t u = c;
        if (c >= 0xF0) { u = (c & 7) << 18; u |= (*s++ & 0x3F) << 12; u |= (*s++ & 0x3F) << 6; u |= *s++ & 0x3F; }
        else if (c >= 0xE0) { u = (c & 15) << 12; u |= (*s++ & 0x3F) << 6; u |= *s++ & 0x3F; }
        else if (c >= 0xC0) { u = (c & 31) << 6; u |= *s++ & 0x3F; }
        if (u >= 0x10000) {
            if (o + 1 < max) w[o] = 0xD800 + ((u - 0x10000) >> 10);
            o++;
            u = 0xDC00 + ((u - 0x10000) & 0x3FF);
        }
        if (o + 1 < max) w[o] = u;
        o++;
    }
    if (max) w[o < max ? o : max - 1] = 0;
    return o;
}

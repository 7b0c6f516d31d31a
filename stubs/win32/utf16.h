/*
 * Stand-in helpers for the Windows DLL stand-ins in this folder (not a Windows header):
 * converts between the UTF-16 strings that the W functions take and the UTF-8 names of Linux.
 */
#ifndef WIN32_STUB_UTF16_H
#define WIN32_STUB_UTF16_H

#include <stddef.h>
#include <stdint.h>

typedef uint16_t WCHAR;

/* UTF-16 (zero-terminated) to UTF-8 in out (size bytes, always terminated). */
static void utf16_to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    while (*in && n + 4 < size) {
        uint32_t c = *in++;
        if (0xD800 <= c && c < 0xDC00 && 0xDC00 <= *in && *in < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (*in++ - 0xDC00);
        }
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = '\0';
}

/* UTF-8 (zero-terminated) to UTF-16 in out (size units, always terminated); returns the units written. */
static size_t utf8_to_utf16(const char *in, WCHAR *out, size_t size)
{
    const unsigned char *s = (const unsigned char *)in;
    size_t n = 0;
    while (*s && n + 2 < size) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        for (; more && (*s & 0xC0) == 0x80; more--) {
            c = (c << 6) | (*s++ & 0x3F);
        }
        if (c >= 0x10000) {
            out[n++] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
            out[n++] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else {
            out[n++] = (WCHAR)c;
        }
    }
    out[n] = 0;
    return n;
}

#endif

/* Helpers shared by the C stand-ins in this folder: UTF-16 text as Windows and Mono pass it, and
   the data files that sit beside each stand-in library. Not a Windows API. */
#ifndef STANDIN_H
#define STANDIN_H
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <uchar.h>

/* The Windows session of this machine's desktop: while an X display is set (DISPLAY) it is session
   1; without one no session is attached to the console. */
#define STANDIN_NO_SESSION 0xFFFFFFFFu
static inline uint32_t standin_display_session(void)
{
    const char *display = getenv("DISPLAY");
    return display && *display ? 1 : STANDIN_NO_SESSION;
}

/* Path of NAME in the folder of the library that holds ADDRESS. */
static inline void standin_data_path(const void *address, const char *name, char *path, size_t size)
{
    Dl_info info;
    const char *slash = dladdr(address, &info) && info.dli_fname ? strrchr(info.dli_fname, '/') : NULL;
    if (slash)
        snprintf(path, size, "%.*s/%s", (int)(slash - info.dli_fname), info.dli_fname, name);
    else
        snprintf(path, size, "%s", name);
}

/* Calls ENTRY for each "key=value" line, with the name of the last "[section]" line; '#' starts a
   comment line. Returns 0 when the file cannot be read. */
static inline int standin_load(const char *path, void (*entry)(const char *section, const char *key, const char *value))
{
    char line[4096], section[4096] = "";
    FILE *file = fopen(path, "r");
    if (!file)
        return 0;
    while (fgets(line, sizeof line, file)) {
        char *equals;
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || line[0] == 0)
            continue;
        if (line[0] == '[') {
            char *end = strrchr(line, ']');
            if (end)
                *end = 0;
            snprintf(section, sizeof section, "%s", line + 1);
            continue;
        }
        if ((equals = strchr(line, '=')) != NULL) {
            *equals = 0;
            entry(section, line, equals + 1);
        }
    }
    fclose(file);
    return 1;
}

/* UTF-8 to UTF-16 into OUT (NULL only measures); returns the code units written, NUL included. */
static inline size_t standin_to_utf16(const char *text, char16_t *out)
{
    const unsigned char *s = (const unsigned char *)text;
    size_t units = 0;
    while (*s) {
        uint32_t c = *s++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra == 3 ? 0x07 : extra == 2 ? 0x0F : extra == 1 ? 0x1F : 0x7F;
        while (extra-- > 0 && (*s & 0xC0) == 0x80)
            c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (out) {
                out[units] = (char16_t)(0xD800 + ((c - 0x10000) >> 10));
                out[units + 1] = (char16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
            }
            units += 2;
        } else {
            if (out)
                out[units] = (char16_t)c;
            units++;
        }
    }
    if (out)
        out[units] = 0;
    return units + 1;
}

/* NUL-terminated UTF-16 to a malloc'd UTF-8 string. */
static inline char *standin_to_utf8(const char16_t *text)
{
    size_t length = 0, used = 0;
    while (text && text[length])
        length++;
    char *out = malloc(length * 3 + 1);
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            out[used++] = (char)c;
        } else if (c < 0x800) {
            out[used++] = (char)(0xC0 | (c >> 6));
            out[used++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[used++] = (char)(0xE0 | (c >> 12));
            out[used++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[used++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[used++] = (char)(0xF0 | (c >> 18));
            out[used++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[used++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[used++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[used] = 0;
    return out;
}

#endif

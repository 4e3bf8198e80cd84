/* Stand-in for Windows' kernel32.dll: GetPrivateProfileIntW alone, which GameSession calls to read
 * GameSetUp.ini. Mono has no kernel32; its map sends kernel32.dll to the runtime itself, where a
 * symbol of this library, preloaded with LD_PRELOAD, is found.
 * Build: gcc -shared -fPIC -o libkernel32.so kernel32.c */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* UTF-16 from Mono's Unicode marshalling to UTF-8. */
static void utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

/* The key's value as an integer; the default when the file, the section, the key or its value is missing. */
unsigned int GetPrivateProfileIntW(const uint16_t *section, const uint16_t *key, int def, const uint16_t *file)
{
    char want_section[256], want_key[256], path[4096], line[1024];
    int in_section = 0;
    long result = def;
    FILE *f;
    utf8(section, want_section, sizeof want_section);
    utf8(key, want_key, sizeof want_key);
    utf8(file, path, sizeof path);
    if (!(f = fopen(path, "r"))) return (unsigned int)def;
    while (fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq;
        if (*s == '[') {
            char *close = strchr(s, ']');
            if (close) *close = 0;
            in_section = strcasecmp(trim(s + 1), want_section) == 0;
        } else if (in_section && (eq = strchr(s, '='))) {
            *eq = 0;
            if (strcasecmp(trim(s), want_key) != 0) continue;
            if (*trim(eq + 1)) result = strtol(trim(eq + 1), NULL, 10);
            break;
        }
    }
    fclose(f);
    return (unsigned int)result;
}

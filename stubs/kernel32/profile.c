/*
 * Stand-in for the two Windows INI calls that Program imports from kernel32.dll, which Linux lacks:
 * GetPrivateProfileStringW and WritePrivateProfileStringW. Mono maps kernel32.dll to its own process,
 * so this library, loaded with LD_PRELOAD, answers those imports.
 * Strings arrive as UTF-16 (CharSet.Unicode), the file name included; the file itself is kept as UTF-8.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t utf16;

/* A newly allocated UTF-8 copy of a UTF-16 string. */
static char *to_utf8(const utf16 *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

/* Copies UTF-8 text of length len into out as UTF-16: at most size-1 units and a terminating zero. */
static uint32_t to_utf16(const char *s, size_t len, utf16 *out, uint32_t size)
{
    const unsigned char *p = (const unsigned char *)s, *end = p + len;
    uint32_t n = 0;
    if (size == 0)
        return 0;
    while (p < end) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- > 0 && p < end && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (n + (c >= 0x10000) + 1 > size - 1)
            break;
        if (c >= 0x10000) {
            c -= 0x10000;
            out[n++] = 0xD800 | c >> 10;
            out[n++] = 0xDC00 | (c & 0x3FF);
        } else {
            out[n++] = c;
        }
    }
    out[n] = 0;
    return n;
}

/* The whole file, or NULL where it can't be read. */
static char *slurp(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *buf = malloc(*len + 1);
    *len = fread(buf, 1, *len, f);
    fclose(f);
    return buf;
}

/* Whether buf[a..b), spaces around it ignored, is name, without regard to case. */
static int same(const char *buf, long a, long b, const char *name)
{
    while (a < b && isspace((unsigned char)buf[a]))
        a++;
    while (b > a && isspace((unsigned char)buf[b - 1]))
        b--;
    return (size_t)(b - a) == strlen(name) && strncasecmp(buf + a, name, b - a) == 0;
}

/*
 * Looks for key in section. Returns 0 where the section is missing; else sets *sec_end to the offset just after
 * the section's last line, and, where the key is there, *val and *val_end to its value (spaces around it ignored).
 */
static int find(const char *buf, long len, const char *section, const char *key, long *val, long *val_end, long *sec_end)
{
    int in = 0, found = 0;
    long pos = 0;
    *val = -1;
    while (pos < len) {
        long a = pos, b = pos;
        while (b < len && buf[b] != '\n')
            b++;
        pos = b < len ? b + 1 : b;
        while (a < b && isspace((unsigned char)buf[a]))
            a++;
        while (b > a && isspace((unsigned char)buf[b - 1]))
            b--;
        if (a == b)
            continue;
        if (buf[a] == '[') {
            const char *close = memchr(buf + a, ']', b - a);
            if (in)
                break;
            in = found = close && same(buf, a + 1, close - buf, section);
            if (in)
                *sec_end = pos;
            continue;
        }
        if (!in)
            continue;
        *sec_end = pos;
        const char *eq = memchr(buf + a, '=', b - a);
        if (eq && same(buf, a, eq - buf, key)) {
            *val = eq - buf + 1;
            while (*val < b && isspace((unsigned char)buf[*val]))
                (*val)++;
            *val_end = b;
            return 1;
        }
    }
    return found;
}

uint32_t GetPrivateProfileStringW(const utf16 *app_name, const utf16 *key_name, const utf16 *default_value,
                                  utf16 *returned, uint32_t size, const utf16 *file_name)
{
    char *section = to_utf8(app_name), *key = to_utf8(key_name), *path = to_utf8(file_name);
    char *fallback = to_utf8(default_value);
    long len = 0, val, val_end, sec_end;
    char *buf = slurp(path, &len);
    uint32_t n;
    if (buf && find(buf, len, section, key, &val, &val_end, &sec_end) && val >= 0)
        n = to_utf16(buf + val, val_end - val, returned, size);
    else
        n = to_utf16(fallback, strlen(fallback), returned, size);
    free(section), free(key), free(path), free(fallback), free(buf);
    return n;
}

int WritePrivateProfileStringW(const utf16 *app_name, const utf16 *key_name, const utf16 *value, const utf16 *file_name)
{
    char *section = to_utf8(app_name), *key = to_utf8(key_name), *text = to_utf8(value), *path = to_utf8(file_name);
    long len = 0, val = -1, val_end = 0, sec_end = 0, cut, rest;
    char *buf = slurp(path, &len);
    if (!buf)
        buf = calloc(1, 1);
    int new_section = !find(buf, len, section, key, &val, &val_end, &sec_end);
    if (new_section)
        cut = rest = len;           /* a new section at the end of the file */
    else if (val < 0)
        cut = rest = sec_end;       /* a new key at the end of the section */
    else
        cut = val, rest = val_end;  /* the key's value replaced */
    FILE *f = fopen(path, "wb");
    int ok = f && fwrite(buf, 1, cut, f) == (size_t)cut;
    if (ok && val < 0) {
        if (cut > 0 && buf[cut - 1] != '\n')
            fputc('\n', f);
        if (new_section)
            fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=", key);
    }
    ok = ok && fputs(text, f) >= 0 && (val < 0 ? fputc('\n', f) != EOF : 1)
         && fwrite(buf + rest, 1, len - rest, f) == (size_t)(len - rest);
    if (f && fclose(f) != 0)
        ok = 0;
    free(section), free(key), free(text), free(path), free(buf);
    return ok;
}

/* Stand-in for Windows' kernel32 INI calls and user32's display size and window drag, for Mono
   off Windows: Launcher5069.exe.config maps kernel32.dll and user32.dll to this library.
   Strings come as UTF-16 (CharSet.Unicode); files and paths are UTF-8. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <X11/Xlib.h>

typedef uint16_t wchar;

/* Laid out as WideRender declares it. */
typedef struct
{
    wchar DeviceName[32];
    short SpecVersion, DriverVersion, Size, DriverExtra;
    int Fields, PositionX, PositionY, Orientation, FixedOutput;
    short Color, Duplex, YResolution, TTOption, Collate;
    wchar FormName[32];
    short LogPixels;
    int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
    int ICMMethod, ICMIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
} DEVMODE;

static void narrow(const wchar *s, char *out, size_t size)
{
    size_t i = 0;
    for (; s && *s && i + 4 < size; s++)
    {
        unsigned c = *s;
        if (c < 0x80) out[i++] = c;
        else if (c < 0x800) { out[i++] = 0xC0 | c >> 6; out[i++] = 0x80 | (c & 0x3F); }
        else { out[i++] = 0xE0 | c >> 12; out[i++] = 0x80 | (c >> 6 & 0x3F); out[i++] = 0x80 | (c & 0x3F); }
    }
    out[i] = 0;
}

static char *load(const char *path, size_t *length)
{
    FILE *f = fopen(path, "rb");
    char *text = NULL;
    *length = 0;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = malloc(size + 1);
    *length = fread(text, 1, size, f);
    text[*length] = 0;
    fclose(f);
    return text;
}

static void trim(const char **a, const char **b)
{
    while (*a < *b && strchr(" \t\r", **a)) (*a)++;
    while (*b > *a && strchr(" \t\r", (*b)[-1])) (*b)--;
}

static int same(const char *a, const char *b, const char *name)
{
    trim(&a, &b);
    return (size_t)(b - a) == strlen(name) && strncasecmp(a, name, b - a) == 0;
}

/* Where the key's line starts and the next begins (line -1: no key), where the section's last
   non-blank line ends (-1: no section), and the trimmed value. */
typedef struct { long line, next, end; const char *value; size_t length; } Hit;

static Hit scan(const char *text, size_t n, const char *section, const char *key)
{
    Hit hit = { -1, -1, -1, NULL, 0 };
    int inside = 0;
    for (size_t p = 0; p < n;)
    {
        const char *a = text + p, *e = memchr(a, '\n', n - p), *b = e ? e : text + n;
        size_t next = e ? (size_t)(e - text) + 1 : n;
        trim(&a, &b);
        if (a < b && *a == '[')
        {
            const char *close = memchr(a, ']', b - a);
            inside = close && same(a + 1, close, section);
            if (inside) hit.end = next;
        }
        else if (inside && a < b)
        {
            const char *eq = memchr(a, '=', b - a);
            hit.end = next;
            if (eq && hit.line < 0 && same(a, eq, key))
            {
                const char *v = eq + 1;
                trim(&v, &b);
                hit.line = p; hit.next = next; hit.value = v; hit.length = b - v;
            }
        }
        p = next;
    }
    return hit;
}

/* The value of section/key in the file, or NULL; freed with free(). */
static char *lookup(const wchar *section, const wchar *key, const wchar *path)
{
    char s[256], k[256], p[4096], *value = NULL;
    size_t n;
    narrow(section, s, sizeof s); narrow(key, k, sizeof k); narrow(path, p, sizeof p);
    char *text = load(p, &n);
    if (!text) return NULL;
    Hit hit = scan(text, n, s, k);
    if (hit.value) value = strndup(hit.value, hit.length);
    free(text);
    return value;
}

unsigned GetPrivateProfileIntW(const wchar *section, const wchar *key, int fallback, const wchar *path)
{
    char *value = lookup(section, key, path);
    if (!value) return fallback;
    int number = (int)strtol(value, NULL, 10);
    free(value);
    return number;
}

unsigned GetPrivateProfileStringW(const wchar *section, const wchar *key, const wchar *fallback, wchar *out, unsigned size, const wchar *path)
{
    char *value = lookup(section, key, path), defaults[1024];
    const unsigned char *s = (const unsigned char *)value;
    unsigned i = 0;
    if (!value) { narrow(fallback, defaults, sizeof defaults); s = (const unsigned char *)defaults; }
    while (*s && i + 1 < size)
    {
        if (*s < 0x80) out[i++] = *s++;
        else if (*s < 0xE0 && s[1]) { out[i++] = (*s & 0x1F) << 6 | (s[1] & 0x3F); s += 2; }
        else if (s[1] && s[2]) { out[i++] = (*s & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F); s += 3; }
        else break;
    }
    if (size) out[i] = 0;
    free(value);
    return i;
}

int WritePrivateProfileStringW(const wchar *section, const wchar *key, const wchar *value, const wchar *path)
{
    char s[256], k[256], v[1024], p[4096];
    size_t n;
    narrow(section, s, sizeof s); narrow(key, k, sizeof k); narrow(value, v, sizeof v); narrow(path, p, sizeof p);
    char *text = load(p, &n);
    Hit hit = scan(text ? text : "", n, s, k);
    if (!value && hit.line < 0) { free(text); return 1; }
    FILE *f = fopen(p, "wb");
    if (!f) { free(text); return 0; }
    if (hit.line >= 0)
    {
        fwrite(text, 1, hit.line, f);
        if (value) fprintf(f, "%s=%s\r\n", k, v);
        fwrite(text + hit.next, 1, n - hit.next, f);
    }
    else if (hit.end >= 0)
    {
        fwrite(text, 1, hit.end, f);
        fprintf(f, "%s%s=%s\r\n", text[hit.end - 1] == '\n' ? "" : "\r\n", k, v);
        fwrite(text + hit.end, 1, n - hit.end, f);
    }
    else
    {
        if (n) fwrite(text, 1, n, f);
        fprintf(f, "%s[%s]\r\n%s=%s\r\n", n && text[n - 1] != '\n' ? "\r\n" : "", s, k, v);
    }
    fclose(f);
    free(text);
    return 1;
}

/* The current size of the X display; false without one. */
int EnumDisplaySettingsW(const wchar *device, int mode, DEVMODE *info)
{
    Display *display = XOpenDisplay(NULL);
    if (!display) return 0;
    info->PelsWidth = DisplayWidth(display, DefaultScreen(display));
    info->PelsHeight = DisplayHeight(display, DefaultScreen(display));
    XCloseDisplay(display);
    return 1;
}

/* The window manager drags the window here: nothing to do. */
int ReleaseCapture(void) { return 1; }

void *SendMessage(void *window, unsigned message, void *w, void *l) { return NULL; }

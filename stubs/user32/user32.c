/* Desktop stand-in for Windows' user32.dll, built to libuser32.so so that Mono finds it for
 * DllImport("user32.dll"). Only what the program reaches here: DestroyIcon, and
 * SystemParametersInfoW(SPI_SETDESKWALLPAPER), which writes the wallpaper's path (UTF-8, one
 * line) to the file named by USER32_WALLPAPER_FILE, by default /tmp/user32-wallpaper.txt.
 * Any other user32 function is missing, so Mono raises EntryPointNotFoundException. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

int DestroyIcon(void *icon)
{
    return icon != NULL;
}

static void put_utf8(FILE *f, uint32_t c)
{
    if (c < 0x80) fputc((int)c, f);
    else if (c < 0x800) { fputc(0xC0 | (c >> 6), f); fputc(0x80 | (c & 0x3F), f); }
    else if (c < 0x10000) { fputc(0xE0 | (c >> 12), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
    else { fputc(0xF0 | (c >> 18), f); fputc(0x80 | ((c >> 12) & 0x3F), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
}

int SystemParametersInfoW(uint32_t action, uint32_t param, const uint16_t *value, uint32_t flags)
{
    (void)param; (void)flags;
    if (action != 0x0014 /* SPI_SETDESKWALLPAPER */ || value == NULL) return 0;
    const char *path = getenv("USER32_WALLPAPER_FILE");
    FILE *f = fopen(path && *path ? path : "/tmp/user32-wallpaper.txt", "w");
    if (f == NULL) return 0;
    for (; *value; value++)
    {
        uint32_t c = *value;
        if (c >= 0xD800 && c < 0xDC00 && value[1] >= 0xDC00 && value[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++value - 0xDC00);
        put_utf8(f, c);
    }
    fputc('\n', f);
    return fclose(f) == 0;
}

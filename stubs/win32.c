/*
 * Stand-in for the Windows libraries (user32.dll, gdi32.dll, kernel32.dll) that the widget calls
 * through DllImport, for running it under Mono where there is no Windows host. App.config maps
 * those libraries to this one (libwin32stub.so, built beside Paga.exe). Each entry point does the
 * plain work its call implies: memory device contexts and DIB sections are real buffers, a window
 * message name always gets the same id, and UpdateLayeredWindow writes the image it is handed as a
 * PNG file named by the PAGA_PANTALLA environment variable, so the drawn widget can be looked at.
 * There are no other windows here, so FindWindow finds none, PostMessage delivers nothing and no
 * blur can be applied behind a window.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t x, y; } Punto;
typedef struct { int32_t size, width, height; uint16_t planes, bits; int32_t rest[6]; } Info;
typedef struct { int32_t width, height; uint8_t *bits; } Dib;
typedef struct { Dib *dib; } Dc;

int SetProcessDPIAware(void) { return 1; }

int RegisterWindowMessage(const char *name)
{
    static char *nombres[256];
    static int total;
    for (int i = 0; i < total; i++) if (strcmp(nombres[i], name) == 0) return 0xC000 + i;
    if (total == 256) return 0;
    nombres[total] = strdup(name);
    return 0xC000 + total++;
}

void *FindWindow(const uint16_t *clase, const uint16_t *titulo) { return NULL; }
int PostMessage(void *h, int msg, void *a, void *b) { return 0; }
int SetWindowCompositionAttribute(void *h, void *attr) { return 0; }

void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(Dc)); }
int DeleteDC(void *dc) { free(dc); return 1; }

void *CreateDIBSection(void *dc, const Info *info, uint32_t usage, void **bits, void *section, uint32_t offset)
{
    Dib *d = malloc(sizeof(Dib));
    d->width = info->width;
    d->height = abs(info->height);
    d->bits = calloc((size_t)d->width * d->height, 4);
    *bits = d->bits;
    return d;
}

int DeleteObject(void *obj)
{
    Dib *d = obj;
    if (d) { free(d->bits); free(d); }
    return 1;
}

void *SelectObject(void *dc, void *obj)
{
    Dc *c = dc;
    void *old = c->dib;
    c->dib = obj;
    return old;
}

void RtlMoveMemory(void *dest, const void *src, size_t length) { memmove(dest, src, length); }

static uint32_t crc(uint32_t c, const uint8_t *p, size_t n)
{
    c = ~c;
    while (n--) { c ^= *p++; for (int k = 0; k < 8; k++) c = c & 1 ? 0xEDB88320u ^ (c >> 1) : c >> 1; }
    return ~c;
}

static void be32(uint8_t *p, uint32_t v) { p[0] = v >> 24; p[1] = v >> 16; p[2] = v >> 8; p[3] = v; }

static void chunk(FILE *f, const char *tipo, const uint8_t *data, uint32_t n)
{
    uint8_t b[4];
    be32(b, n); fwrite(b, 1, 4, f);
    uint32_t c = crc(0, (const uint8_t *)tipo, 4);
    c = crc(c, data, n);
    fwrite(tipo, 1, 4, f); fwrite(data, 1, n, f);
    be32(b, c); fwrite(b, 1, 4, f);
}

/* The image is premultiplied BGRA, top row first; the PNG is straight RGBA kept in stored
   (uncompressed) deflate blocks. */
static void png(const char *ruta, const Dib *d)
{
    size_t fila = (size_t)d->width * 4 + 1, crudo = fila * d->height;
    size_t bloques = crudo / 65535 + 1, n = 2 + crudo + bloques * 5 + 4;
    uint8_t *raw = malloc(crudo), *z = malloc(n), *q = z;
    for (int y = 0; y < d->height; y++)
    {
        uint8_t *o = raw + y * fila, *s = d->bits + (size_t)y * d->width * 4;
        *o++ = 0;
        for (int x = 0; x < d->width; x++, s += 4, o += 4)
        {
            int a = s[3];
            o[0] = a ? s[2] * 255 / a : 0; o[1] = a ? s[1] * 255 / a : 0; o[2] = a ? s[0] * 255 / a : 0; o[3] = a;
        }
    }
    uint32_t s1 = 1, s2 = 0;
    for (size_t i = 0; i < crudo; i++) { s1 = (s1 + raw[i]) % 65521; s2 = (s2 + s1) % 65521; }
    *q++ = 0x78; *q++ = 0x01;
    for (size_t i = 0; i < bloques; i++)
    {
        size_t m = crudo - i * 65535 > 65535 ? 65535 : crudo - i * 65535;
        *q++ = i == bloques - 1; *q++ = m; *q++ = m >> 8; *q++ = ~m; *q++ = ~m >> 8;
        memcpy(q, raw + i * 65535, m); q += m;
    }
    be32(q, s2 << 16 | s1); q += 4;
    uint8_t ihdr[13] = { 0 };
    be32(ihdr, d->width); be32(ihdr + 4, d->height); ihdr[8] = 8; ihdr[9] = 6;
    FILE *f = fopen(ruta, "wb");
    if (f)
    {
        fwrite("\x89PNG\r\n\x1a\n", 1, 8, f);
        chunk(f, "IHDR", ihdr, 13); chunk(f, "IDAT", z, q - z); chunk(f, "IEND", NULL, 0);
        fclose(f);
    }
    free(raw); free(z);
}

int UpdateLayeredWindow(void *h, void *dst, Punto *pos, Punto *size, void *src, Punto *from, int key, void *blend, int flags)
{
    Dc *c = src;
    const char *ruta = getenv("PAGA_PANTALLA");
    if (!c || !c->dib) return 0;
    if (ruta && *ruta) png(ruta, c->dib);
    return 1;
}

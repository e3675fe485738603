/* Stand-in for the Windows system libraries that ZaltaTia.exe calls, for builds without Windows. The dllmaps
 * in stubs/mono/ZaltaTia.exe.config send gdi32.dll, user32.dll and winspool.drv here:
 * - gdi32 CreateRoundRectRgn/DeleteObject: the region is a libgdiplus region, which Mono's Region.FromHrgn
 *   takes; as on Windows, the right and bottom edges are exclusive.
 * - user32 ReleaseCapture/SendMessage: there is no window manager to drag or resize with, so they only return.
 * - winspool: the functions NativePrinters calls, forwarded to CUPS through libcups. */
#include <cups/cups.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

/* gdi32 */
static void *gdiplus(const char *name) {
    static void *library;
    if (!library) {
        struct { uint32_t version; void *debug; BOOL background, codecs; } input = { 1, NULL, 0, 0 };
        uintptr_t token;
        int (*startup)(uintptr_t *, void *, void *);
        library = dlopen("libgdiplus.so.0", RTLD_NOW);
        if (!library) return NULL;
        startup = (int (*)(uintptr_t *, void *, void *))dlsym(library, "GdiplusStartup");
        if (startup) startup(&token, &input, NULL);
    }
    return dlsym(library, name);
}

void *CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height) {
    int (*create_path)(int, void **) = (int (*)(int, void **))gdiplus("GdipCreatePath");
    int (*add_arc)(void *, int, int, int, int, float, float) = (int (*)(void *, int, int, int, int, float, float))gdiplus("GdipAddPathArcI");
    int (*add_line)(void *, int, int, int, int) = (int (*)(void *, int, int, int, int))gdiplus("GdipAddPathLineI");
    int (*close_figure)(void *) = (int (*)(void *))gdiplus("GdipClosePathFigure");
    int (*create_region)(void *, void **) = (int (*)(void *, void **))gdiplus("GdipCreateRegionPath");
    int (*delete_path)(void *) = (int (*)(void *))gdiplus("GdipDeletePath");
    void *path = NULL, *region = NULL;
    int w, h;
    if (!create_path || !add_arc || !add_line || !close_figure || !create_region || !delete_path) return NULL;
    right--; bottom--;
    w = width < right - left ? width : right - left;
    h = height < bottom - top ? height : bottom - top;
    if (w <= 0 || h <= 0 || create_path(0, &path) != 0) return NULL;
    add_arc(path, left, top, w, h, 180, 90);
    add_arc(path, right - w, top, w, h, 270, 90);
    add_arc(path, right - w, bottom - h, w, h, 0, 90);
    add_arc(path, left, bottom - h, w, h, 90, 90);
    close_figure(path);
    if (create_region(path, &region) != 0) region = NULL;
    delete_path(path);
    return region;
}

BOOL DeleteObject(void *object) {
    int (*delete_region)(void *) = (int (*)(void *))gdiplus("GdipDeleteRegion");
    return object && delete_region && delete_region(object) == 0;
}

/* user32 */
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *window, int message, intptr_t wparam, intptr_t lparam) { return 0; }

/* winspool */
typedef struct {
    WCHAR *server, *name, *share, *port, *driver, *comment, *location;
    void *devmode;
    WCHAR *separator, *processor, *datatype, *parameters;
    void *security;
    DWORD attributes, priority, default_priority, start, until, status, jobs, ppm;
} PRINTER_INFO_2W;
typedef struct { WCHAR *document, *output, *datatype; } DOC_INFO_1W;
typedef struct { char name[256]; int job; } Printer;

enum { PRINTER_STATUS_PAUSED = 0x1, PRINTER_STATUS_ERROR = 0x2, PRINTER_STATUS_OFFLINE = 0x80 };

static size_t utf16_length(const char *text) {
    size_t n = 0;
    for (const unsigned char *p = (const unsigned char *)text; *p; p++) n += (*p & 0xC0) != 0x80 ? ((*p & 0xF8) == 0xF0 ? 2 : 1) : 0;
    return n + 1;
}

static WCHAR *utf16(const char *text, WCHAR *out) {
    const unsigned char *p = (const unsigned char *)text;
    WCHAR *start = out;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *out++ = (WCHAR)(0xD800 | (c >> 10)); *out++ = (WCHAR)(0xDC00 | (c & 0x3FF)); }
        else *out++ = (WCHAR)c;
    }
    *out = 0;
    return start;
}

static void utf8(const WCHAR *text, char *out, size_t size) {
    size_t n = 0;
    for (; text && *text && n + 4 < size; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | (c >> 6)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | (c >> 12)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | (c >> 18)); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* A stopped CUPS queue is paused, a queue that refuses jobs is offline, and an "-error" state reason is an error. */
static DWORD status_of(cups_dest_t *dest) {
    const char *state = cupsGetOption("printer-state", dest->num_options, dest->options);
    const char *accepting = cupsGetOption("printer-is-accepting-jobs", dest->num_options, dest->options);
    const char *reasons = cupsGetOption("printer-state-reasons", dest->num_options, dest->options);
    DWORD status = 0;
    if (state && atoi(state) == IPP_PSTATE_STOPPED) status |= PRINTER_STATUS_PAUSED;
    if (accepting && strcmp(accepting, "false") == 0) status |= PRINTER_STATUS_OFFLINE;
    if (reasons && strstr(reasons, "-error")) status |= PRINTER_STATUS_ERROR;
    return status;
}

/* Level 2 only: the records, then their strings, in the caller's buffer. */
BOOL EnumPrintersW(DWORD flags, WCHAR *name, DWORD level, unsigned char *buffer, DWORD size, DWORD *needed, DWORD *returned) {
    cups_dest_t *dests;
    int count = cupsGetDests2(CUPS_HTTP_DEFAULT, &dests), i;
    size_t total = 0;
    *needed = 0; *returned = 0;
    if (level != 2) return 0;
    for (i = 0; i < count; i++) {
        const char *port = cupsGetOption("device-uri", dests[i].num_options, dests[i].options);
        total += sizeof(PRINTER_INFO_2W) + sizeof(WCHAR) * (utf16_length(dests[i].name) + utf16_length(port ? port : ""));
    }
    *needed = (DWORD)total;
    if (!buffer || size < total) { cupsFreeDests(count, dests); return 0; }
    memset(buffer, 0, total);
    WCHAR *strings = (WCHAR *)(buffer + sizeof(PRINTER_INFO_2W) * count);
    for (i = 0; i < count; i++) {
        PRINTER_INFO_2W *info = (PRINTER_INFO_2W *)buffer + i;
        const char *port = cupsGetOption("device-uri", dests[i].num_options, dests[i].options);
        info->name = utf16(dests[i].name, strings); strings += utf16_length(dests[i].name);
        info->port = utf16(port ? port : "", strings); strings += utf16_length(port ? port : "");
        info->status = status_of(&dests[i]);
    }
    *returned = (DWORD)count;
    cupsFreeDests(count, dests);
    return 1;
}

BOOL OpenPrinterW(WCHAR *name, void **handle, void *defaults) {
    Printer *printer = calloc(1, sizeof(Printer));
    cups_dest_t *dest;
    utf8(name, printer->name, sizeof printer->name);
    dest = cupsGetNamedDest(CUPS_HTTP_DEFAULT, printer->name, NULL);
    if (!dest) { free(printer); *handle = NULL; return 0; }
    cupsFreeDests(1, dest);
    *handle = printer;
    return 1;
}

/* A raw job with one document, written by WritePrinter and closed by EndDocPrinter. */
DWORD StartDocPrinterW(void *handle, DWORD level, DOC_INFO_1W *info) {
    Printer *printer = handle;
    char title[256];
    utf8(info->document, title, sizeof title);
    printer->job = cupsCreateJob(CUPS_HTTP_DEFAULT, printer->name, title, 0, NULL);
    if (printer->job <= 0) return 0;
    if (cupsStartDocument(CUPS_HTTP_DEFAULT, printer->name, printer->job, title, CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE) {
        cupsCancelJob2(CUPS_HTTP_DEFAULT, printer->name, printer->job, 0);
        printer->job = 0;
        return 0;
    }
    return (DWORD)printer->job;
}

BOOL WritePrinter(void *handle, const void *bytes, DWORD count, DWORD *written) {
    Printer *printer = handle;
    *written = 0;
    if (!printer->job || cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, count) != HTTP_STATUS_CONTINUE) return 0;
    *written = count;
    return 1;
}

BOOL EndDocPrinter(void *handle) {
    Printer *printer = handle;
    BOOL done = printer->job && cupsFinishDocument(CUPS_HTTP_DEFAULT, printer->name) == IPP_STATUS_OK;
    printer->job = 0;
    return done;
}

BOOL ClosePrinter(void *handle) { free(handle); return 1; }

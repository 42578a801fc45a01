/*
 * Stand-in for the native virtual HID driver library multiHIDlib (libmultiHIDlib.so) that 010's
 * VirtualHID.HidDriver imports. There is no virtual device: every call prints one line
 * "multiHIDlib: name(arguments)" to stdout, and appends it to the file MULTIHIDLIB_LOG names, if
 * set. Coordinates arrive in the device range 0..32767. createRef() opens a handle (never NULL),
 * dispose() frees it; isInstalled() says the driver is there, since this library is.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>

static void say(const char *fmt, ...)
{
    char line[256];
    va_list ap;
    const char *path = getenv("MULTIHIDLIB_LOG");
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    printf("multiHIDlib: %s\n", line);
    fflush(stdout);
    if (path && *path) {
        FILE *f = fopen(path, "a");
        if (f) {
            fprintf(f, "multiHIDlib: %s\n", line);
            fclose(f);
        }
    }
}

void *createRef(void)
{
    void *ref = calloc(1, 1);
    say("createRef() = %p", ref);
    return ref;
}

int isInstalled(void)
{
    say("isInstalled() = 1");
    return 1;
}

int dispose(void *ref)
{
    say("dispose(%p)", ref);
    free(ref);
    return 1;
}

void forwardMouse(void *ref, int btn, int x, int y, int wheelpos)
{
    say("forwardMouse(btn=%d, x=%d, y=%d, wheel=%d)", btn, x, y, wheelpos);
}

void forwardTouch(void *ref, int status, int x, int y, int id)
{
    say("forwardTouch(status=%d, x=%d, y=%d, id=%d)", status, x, y, id);
}

void forwardStylus(void *ref, int status, int x, int y)
{
    say("forwardStylus(status=%d, x=%d, y=%d)", status, x, y);
}

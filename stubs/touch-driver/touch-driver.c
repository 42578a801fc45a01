/*
 * Stand-in for the native Linux touch driver library touch-driver (libtouch-driver.so) that 005's
 * HidTouchControllerUnix imports. There is no touch device: every call prints one line
 * "touch-driver: name(arguments)" to stdout, and appends it to the file TOUCH_DRIVER_LOG names, if
 * set. Coordinates are screen pixels.
 * supportsMultiTouch() is 0 (no touch device here, so EyeRIS falls back to the mouse) unless
 * TOUCH_DRIVER_MULTITOUCH=1.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>

static void say(const char *fmt, ...)
{
    char line[256];
    va_list ap;
    const char *path = getenv("TOUCH_DRIVER_LOG");
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    printf("touch-driver: %s\n", line);
    fflush(stdout);
    if (path && *path) {
        FILE *f = fopen(path, "a");
        if (f) {
            fprintf(f, "touch-driver: %s\n", line);
            fclose(f);
        }
    }
}

void *createReference(double width, double height)
{
    void *ref = calloc(1, 1);
    say("createReference(%g x %g) = %p", width, height, ref);
    return ref;
}

void *setResolutionAPI(void *ref, double width, double height)
{
    say("setResolutionAPI(%p, %g x %g)", ref, width, height);
    return ref;
}

int supportsMultiTouch(void *ref)
{
    const char *v = getenv("TOUCH_DRIVER_MULTITOUCH");
    int yes = v && v[0] == '1';
    say("supportsMultiTouch(%p) = %d", ref, yes);
    return yes;
}

void reset(void *ref) { say("reset(%p)", ref); }
void handleDown(void *ref, double x, double y, int id) { say("handleDown(x=%g, y=%g, id=%d)", x, y, id); }
void handleMove(void *ref, double x, double y, int id) { say("handleMove(x=%g, y=%g, id=%d)", x, y, id); }
void handleUp(void *ref, double x, double y, int id) { say("handleUp(x=%g, y=%g, id=%d)", x, y, id); }

void dispose(void *ref)
{
    say("dispose(%p)", ref);
    free(ref);
}

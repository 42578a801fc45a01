/*
 * Stand-in for the native Qt window library QtUI (libQtUI.so) that QtInterface imports. It draws
 * nothing: every call prints one line "qtui: name(arguments)" to stdout, text arguments decoded.
 * startApp() raises AppStarted (1001), waits until start() has run, then reads stdin lines until
 * exitapp(): "<id> [text]" presses a button, "mouse <x> <y>" clicks at a screen point. At the end
 * of the input it keeps waiting for exitapp(). start() prints its arguments and raises
 * WindowsInitFinished (1000). The screen size comes from QTUI_SCREEN_WIDTH and QTUI_SCREEN_HEIGHT
 * (default 1920 x 1080). showBlobs takes int arrays (intensity too); an auto calibration pattern
 * is one byte per pixel.
 */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*button_cb)(int id, const char *text);
typedef void (*mouse_cb)(int x, int y);

static button_cb on_button;
static mouse_cb on_mouse;
static volatile int started, exiting;
static pthread_mutex_t out_lock = PTHREAD_MUTEX_INITIALIZER;

static void say(const char *fmt, ...)
{
    va_list ap;
    pthread_mutex_lock(&out_lock);
    fputs("qtui: ", stdout);
    va_start(ap, fmt);
    vprintf(fmt, ap);
    va_end(ap);
    fputc('\n', stdout);
    fflush(stdout);
    pthread_mutex_unlock(&out_lock);
}

/* Copies text of `bytes` bytes (UTF-8) into buf, never a byte past the text; bytes < 0: up to a
 * NUL or a control byte. */
static const char *text(const unsigned char *s, int bytes, char *buf, size_t size)
{
    size_t n = 0;
    if (!s) return "";
    while (n + 1 < size && (bytes < 0 ? s[n] >= 0x20 : n < (size_t)bytes)) {
        buf[n] = (char)s[n];
        n++;
    }
    buf[n] = 0;
    return buf;
}

static int env_int(const char *name, int fallback)
{
    const char *v = getenv(name);
    return v && atoi(v) > 0 ? atoi(v) : fallback;
}

static void list(char *buf, size_t size, const int *v, int n)
{
    size_t used = 0;
    buf[0] = 0;
    for (int i = 0; v && i < n && used + 16 < size; i++)
        used += snprintf(buf + used, size - used, i ? " %d" : "%d", v[i]);
}

void setButtonClickedCallback(button_cb cb) { on_button = cb; say("setButtonClickedCallback()"); }
void setMouseCallback(mouse_cb cb) { on_mouse = cb; say("setMouseCallback()"); }

void startApp(void)
{
    char line[4096];
    say("startApp()");
    if (on_button) on_button(1001, "");
    while (!started && !exiting) usleep(20000);
    while (!exiting && fgets(line, sizeof line, stdin)) {
        int x, y;
        char *end;
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "mouse %d %d", &x, &y) == 2) {
            if (on_mouse) on_mouse(x, y);
            continue;
        }
        long id = strtol(line, &end, 10);
        if (end == line) continue;
        while (*end == ' ') end++;
        if (on_button) on_button((int)id, end);
    }
    while (!exiting) usleep(100000);
    say("startApp() returns");
}

void start(int numConnected, const unsigned char *appname, int len1, const unsigned char *notConnectedText, int len2,
           const unsigned char *alreadyRunningText, int len3, const unsigned char *openBtnText, int len4,
           const unsigned char *exitBtnText, int len5, const unsigned char *version, int len6, int splashBrand,
           int isLC, int laserModel, int autoStartVisible, int cpuModeVisible)
{
    char a[512], b[512], c[512], d[512], e[512], f[512];
    say("start(%d, \"%s\", \"%s\", \"%s\", \"%s\", \"%s\", \"%s\", %d, %d, %d, %d, %d)", numConnected,
        text(appname, len1, a, sizeof a), text(notConnectedText, len2, b, sizeof b),
        text(alreadyRunningText, len3, c, sizeof c), text(openBtnText, len4, d, sizeof d),
        text(exitBtnText, len5, e, sizeof e), text(version, len6, f, sizeof f), splashBrand, isLC, laserModel,
        autoStartVisible, cpuModeVisible);
    if (on_button) on_button(1000, "");
    started = 1;
}

void exitapp(void) { say("exitapp()"); exiting = 1; }
void processEvents(void) { }
int getScreenWidth(void) { return env_int("QTUI_SCREEN_WIDTH", 1920); }
int getScreenHeight(void) { return env_int("QTUI_SCREEN_HEIGHT", 1080); }

void showTooltip(const unsigned char *s, int length)
{
    char buf[2048];
    say("showTooltip(\"%s\")", text(s, length, buf, sizeof buf));
}

void setText(const unsigned char **keys, const unsigned char **values, const int *klengths, const int *vlengths, int length)
{
    pthread_mutex_lock(&out_lock);
    printf("qtui: setText(%d", length);
    for (int i = 0; i < length; i++) {
        char k[256], v[4096];
        printf(", %s=\"%s\"", text(keys[i], klengths[i], k, sizeof k), text(values[i], vlengths[i], v, sizeof v));
    }
    printf(")\n");
    fflush(stdout);
    pthread_mutex_unlock(&out_lock);
}

void showBlobs(const int *x, const int *y, const int *width, const int *height, const int *id, int sensorID,
               const int *intensity, int canvasWidth, int canvasHeight, int length)
{
    char line[2048];
    size_t used = 0;
    line[0] = 0;
    for (int i = 0; i < length && used + 64 < sizeof line; i++)
        used += snprintf(line + used, sizeof line - used, " [id %d at %d,%d size %dx%d intensity %d]", id[i], x[i], y[i],
                         width[i], height[i], intensity[i]);
    say("showBlobs(sensor %d, canvas %dx%d, %d blobs:%s)", sensorID, canvasWidth, canvasHeight, length, line);
}

/* The pattern is one byte per pixel, row by row; printed as its bright pixels and their centre. */
void showAutoCalibrationPattern(const unsigned char *image, int width, int height)
{
    long lit = 0;
    double sx = 0, sy = 0;
    for (long i = 0; image && i < (long)width * height; i++)
        if (image[i] > 127) {
            lit++;
            sx += i % width;
            sy += i / width;
        }
    if (lit) say("showAutoCalibrationPattern(%dx%d, %ld bright pixels around %.0f,%.0f)", width, height, lit, sx / lit, sy / lit);
    else say("showAutoCalibrationPattern(%dx%d, 0 bright pixels)", width, height);
}

void setLaserAlignDots(const int *points, const int *debugPoints, int size, double debugRadius)
{
    char p[1024];
    list(p, sizeof p, points, size * 2);
    say("setLaserAlignDots(%d dots: %s, debug radius %g)", size, p, debugRadius);
}

void setLaserAlignDotPos(const int *points, const int *debugPoints, int size, double debugRadius)
{
    char p[1024];
    list(p, sizeof p, points, size * 2);
    say("setLaserAlignDotPos(%d dots: %s, debug radius %g)", size, p, debugRadius);
}

#define INDICES(name) \
    void name(const int *indices, int size) { char p[512]; list(p, sizeof p, indices, size); say(#name "(%s)", p); }
INDICES(setActiveLaserAlignDots)
INDICES(setRightAlignOnDots)
INDICES(setLeftAlignInfoOnDots)

void setShowHandOnDots(const int *indices, int size, int inverted)
{
    char p[512];
    list(p, sizeof p, indices, size);
    say("setShowHandOnDots(%s, inverted %d)", p, inverted);
}

void setLaserAlignAccuracy(int p, int index, const int *debugPoint)
{
    if (debugPoint) say("setLaserAlignAccuracy(%d, %d, %d, %d)", p, index, debugPoint[0], debugPoint[1]);
    else say("setLaserAlignAccuracy(%d, %d)", p, index);
}

void setLaserAlignDebugText(const unsigned char *s) { char buf[1024]; say("setLaserAlignDebugText(\"%s\")", text(s, -1, buf, sizeof buf)); }
void setCustomAccuracyText(int index, const unsigned char *s) { char buf[1024]; say("setCustomAccuracyText(%d, \"%s\")", index, text(s, -1, buf, sizeof buf)); }

void showProcessingDetails(double time, int fps, int dfps, int hblank, int frame, int startX, int startY, int width, int height)
{
    say("showProcessingDetails(%g ms, fps %d, dfps %d, hblank %d, frame %d, window %d,%d %dx%d)", time, fps, dfps, hblank,
        frame, startX, startY, width, height);
}

void setLaserAlignDotIntensity(double intens, double maxIntens, int index) { say("setLaserAlignDotIntensity(%g, %g, %d)", intens, maxIntens, index); }
void showMultiLaserScreen(int totalLasers, int screenIndex, int screenWidth) { say("showMultiLaserScreen(%d, %d, %d)", totalLasers, screenIndex, screenWidth); }

/* Calls with no argument, one int (or bool) argument, or two. */
#define NONE(name) void name(void) { say(#name "()"); }
#define ONE(name) void name(int a) { say(#name "(%d)", a); }
#define TWO(name) void name(int a, int b) { say(#name "(%d, %d)", a, b); }

NONE(showUI) NONE(showNotCalibratedInfo) NONE(showACFailedInfo) NONE(removeErrorUi) NONE(showBadUSBInfo)
NONE(showCalibration) NONE(hideCalibration) NONE(setLCEB) NONE(showOptiBarCalibration) NONE(hideOptiBarCalibration)
NONE(showDisturbanceInfo) NONE(hideWindow) NONE(hideIcon) NONE(showUpdatesAvailable) NONE(showTooBrightForTouchInfo)
NONE(hideMessage) NONE(hideLaserAlignInfo) NONE(hideTouchMode) NONE(setMouseOnlyMode) NONE(setTouchMode)
NONE(setAcDemoMode) NONE(setAcNormalMode) NONE(setLaserAlignDemoMode) NONE(setLaserAlignNormalMode)
NONE(setStylusOnlyMode) NONE(setFingerOnlyMode) NONE(setAutoSensingOnlyMode) NONE(hideHidModeOptions)
NONE(hideOptibar) NONE(showOptibar) NONE(hideProgress) NONE(showOffsetCorrectionWindow)
NONE(hideOffsetCorrectionWindow) NONE(showOffsetCorrectionBtn) NONE(showInterfaceSelector)

ONE(setIsCalibrated) ONE(setIsConnected) ONE(showFirstLoading) ONE(closeSplash) ONE(setIsLoadedMainUI)
ONE(setIsLoadedLaserUI) ONE(setIsOptibar) ONE(setOptiBarCrossHairNo) ONE(showNoDevice) ONE(setAutoStartCheckbox)
ONE(setStressModeCheckbox) ONE(showLaserAlign) ONE(setLaserFlippedVertically) ONE(setLaserAlignAccuracyThreshold)
ONE(showAlignState) ONE(showLaserAlignRetryCancelView) ONE(setIsSignal) ONE(showProgress) ONE(showUpdatesDownloaded)
ONE(showAutoCalibrationWindow) ONE(setInterfaceSelectorCheckbox)

TWO(moveCrosshairTo) TWO(setGreenDot) TWO(setDotVisible) TWO(setAttachMarkerAngle) TWO(setLaserAlignInfoType)

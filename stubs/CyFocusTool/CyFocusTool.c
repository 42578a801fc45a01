/*
 * Stand-in for the native focus tool library CyFocusTool (libCyFocusTool.so) that 011's
 * AutoExposure, FocusMeasure and Recorder import. Frames are Gray8, width x height bytes, tightly
 * packed. Everything is computed from the frame:
 *   brightness  the mean of all pixels, or the pixel at (x, y) (0 outside the frame);
 *   focus       the RMS gradient (grey levels per pixel, neighbour differences) inside the central
 *               circle of radius 100 (clamped to the frame), the area 011's focus circle marks;
 *               below FOCUS_NG the lens is blurred: NG;
 *   saving      the frame as an 8-bit grey PNG (libpng).
 */
#include <math.h>
#include <png.h>
#include <stdio.h>
#include <stdlib.h>

#define FOCUS_RADIUS 100
#define FOCUS_NG 32

typedef struct { int width, height; } FocusContext;

int FocusMeasure_GetAverageBrightness(const unsigned char *img, int width, int height)
{
    long long sum = 0, n = (long long)width * height;
    for (long long i = 0; i < n; i++)
        sum += img[i];
    return n > 0 ? (int)(sum / n) : 0;
}

int FocusMeasure_BrightnessAt(const unsigned char *img, int width, int height, int x, int y)
{
    if (x < 0 || y < 0 || x >= width || y >= height)
        return 0;
    return img[(long long)y * width + x];
}

FocusContext *FocusMeasure_Create(int width, int height)
{
    FocusContext *ctx = malloc(sizeof *ctx);
    if (ctx) {
        ctx->width = width;
        ctx->height = height;
    }
    return ctx;
}

void FocusMeasure_Dispose(FocusContext *ctx)
{
    free(ctx);
}

void FocusMeasure_Process(const FocusContext *ctx, const unsigned char *img, int *focusAvg, int *isNG)
{
    int w = ctx->width, h = ctx->height, cx = w / 2, cy = h / 2;
    int r = FOCUS_RADIUS;
    double sum = 0;
    long n = 0;
    if (r > cx - 1) r = cx - 1;
    if (r > cy - 1) r = cy - 1;
    for (int y = cy - r; y < cy + r; y++)
        for (int x = cx - r; x < cx + r; x++) {
            if ((x - cx) * (x - cx) + (y - cy) * (y - cy) > r * r)
                continue;
            const unsigned char *p = img + (long)y * w + x;
            int dx = p[1] - p[0], dy = p[w] - p[0];
            sum += dx * dx + dy * dy;
            n++;
        }
    *focusAvg = n > 0 ? (int)lround(sqrt(sum / n)) : 0;
    *isNG = *focusAvg < FOCUS_NG;
}

void General_SaveImage(const unsigned char *image, int width, int height, const char *path)
{
    png_image png = { .version = PNG_IMAGE_VERSION, .width = width, .height = height,
                      .format = PNG_FORMAT_GRAY };
    if (!png_image_write_to_file(&png, path, 0, image, width, NULL))
        fprintf(stderr, "CyFocusTool: %s: %s\n", path, png.message);
    png_image_free(&png);
}

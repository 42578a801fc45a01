/*
 * Measures frame brightness through native functions and uses the average brightness to step a
 * video source's exposure toward a target. AdaptExposure reads the frame size from the source,
 * measures the frame, and moves Exposure by 5 when brightness is more than 8 away from the target.
 * Each public method catches any exception, prints its message and stack trace to the console, and
 * returns 0.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVAREN.VideoDev.Viewer
{
    public class AutoExposure
    {
        [DllImport("CyFocusTool", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        protected static extern int FocusMeasure_GetAverageBrightness(IntPtr img, int width, int height);
        [DllImport("CyFocusTool", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        protected static extern int FocusMeasure_BrightnessAt(IntPtr img, int width, int height, int x, int y);

        public static int AdaptExposure(int targetBrightness, IntPtr frame, VideoSource source)
        {
            try
            {
                int curBrightness = FocusMeasure_GetAverageBrightness(frame, source.FrameWidth, source.FrameHeight);
                int change = 0;
                // The band is exclusive at both ends: with target 128, a brightness of 137 lowers
                // exposure, 119 raises it, and 120 to 136 leave it unchanged.
                if (curBrightness > targetBrightness + 8)
                    change = -5;
                if (curBrightness < targetBrightness - 8)
                    change = 5;
                if (change != 0)
                {
                    // A step that would take exposure to 0 or below is dropped, so exposure 5 with
                    // change -5 stays 5.
                    if (source.Exposure + change > 0)
                    {
                        source.Exposure += change;
                    }
                }
                // The current exposure is returned whether or not it changed.
                return source.Exposure;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
                // On failure the caller gets 0 instead of the exception.
                return 0;
            }
        }
        public static int BrightnessOf(IntPtr frame, int width, int height)
            {
                try
                {
                    return FocusMeasure_GetAverageBrightness(frame, width, height);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                    return 0;
                }
            }
            /// <summary>
            /// The coordinates go straight to the native call with no bounds check here.
            /// </summary>
            public static int BrightnessAt(IntPtr frame, int width, int height, int x, int y)
            {
                try
                {
                    return FocusMeasure_BrightnessAt(frame, width, height, x, y);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                    return 0;
                }
            }
    }
}

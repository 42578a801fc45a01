/*
 * Holds a native focus-measurement context created for one frame width and height. Process passes
 * each image to that context. Dispose releases the context and zeroes the handle, so a second
 * Dispose does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVAREN.VideoDev.Viewer
{
    public class FocusMeasure
    {
        /// <summary>
        /// Native handle; zero means none was created or it has been released.
        /// </summary>
        IntPtr Context = IntPtr.Zero;
        [DllImport("CyFocusTool", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        protected static extern IntPtr FocusMeasure_Create(int width, int height);
        [DllImport("CyFocusTool", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        protected static extern void FocusMeasure_Dispose(IntPtr ctx);
        [DllImport("CyFocusTool", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        protected static extern void FocusMeasure_Process(IntPtr ctx, IntPtr image, out int focusAvg, out bool isNG);
        public FocusMeasure(int width, int height)
            {
                Context = FocusMeasure_Create(width, height);
            }
            /// <summary>
            /// Returns the native NG flag, and the native call writes the focus average into
            /// focusAvg.
            /// </summary>
            public bool Process(IntPtr img, out int focusAvg)
            {
                focusAvg = 0;
                bool isNG = false;
                FocusMeasure_Process(Context, img, out focusAvg, out isNG);
                return isNG;
            }
            /// <summary>
            /// The handle is cleared after release so it is never freed twice.
            /// </summary>
            public void Dispose()
            {
                if (Context != IntPtr.Zero)
                {
                    FocusMeasure_Dispose(Context);
                    Context = IntPtr.Zero;
                }
            }
    }
}

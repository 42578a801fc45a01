/*
 * Saves frames as numbered PNG files through a native save function, into the folder named by
 * Path; while Path is null, calls do nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace TELVAREN.VideoDev.Viewer
{
    public class Recorder
    {
        [DllImport("CyFocusTool", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        protected static extern void General_SaveImage(IntPtr image, int width, int height, string path);

        /// <summary>
        /// Advances only after a save and is never reset, even when Path changes.
        /// </summary>
        private int Index = 0;
        public string Path = null;
        public void SaveImage(IntPtr image, int width, int height)
        {
            if (Path != null)
            {
                // With Path "frames", the first two saves give "frames/0.png" and "frames/1.png".
                string fullPath = Path + "/" + Index + ".png";
                General_SaveImage(image, width, height, fullPath);
                Index++;
            }
        }
    }
}

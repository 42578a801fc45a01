using System;
using System.Runtime.InteropServices;

namespace TELVAREN.MouseDev
{
    /// <summary>
    /// The system mouse pointer: X11 XTest on Linux, user32 on Windows. Coordinates are screen
    /// pixels.
    /// </summary>
    public class Mouse
    {
        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        private static extern void mouse_event(uint flags, int dx, int dy, int data, UIntPtr extraInfo);

        private static readonly Mouse instance = new Mouse();

        public static Mouse Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The screen size, kept up to date by the controllers on every resolution change.
        /// </summary>
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }

        private Mouse() { }

        public void Move(double x, double y)
        {
            if (X11.IsUsed)
                X11.Send(d => X11.XTestFakeMotionEvent(d, -1, (int)x, (int)y, UIntPtr.Zero));
            else
                SetCursorPos((int)x, (int)y);
        }

        // X11 buttons: 1 left, 2 middle, 3 right, 4 wheel up, 5 wheel down. The numbers after them
        // are the user32 mouse_event flags of the same action.
        public void LeftPress() { Button(1, true, 0x0002); }
        public void LeftRelease() { Button(1, false, 0x0004); }
        public void RightPress() { Button(3, true, 0x0008); }
        public void RightRelease() { Button(3, false, 0x0010); }
        public void MiddlePress() { Button(2, true, 0x0020); }
        public void MiddleRelease() { Button(2, false, 0x0040); }
        public void WheelUp() { Wheel(4, 120); }
        public void WheelDown() { Wheel(5, -120); }

        public void DoubleClick()
        {
            for (int i = 0; i < 2; i++)
            {
                LeftPress();
                LeftRelease();
            }
        }

        private void Button(uint button, bool press, uint flags)
        {
            if (X11.IsUsed)
                X11.Send(d => X11.XTestFakeButtonEvent(d, button, press, UIntPtr.Zero));
            else
                mouse_event(flags, 0, 0, 0, UIntPtr.Zero);
        }

        /// <summary>
        /// One wheel notch: a press and release of the wheel button on X11, one WHEEL_DELTA on
        /// Windows.
        /// </summary>
        private void Wheel(uint button, int delta)
        {
            if (X11.IsUsed)
            {
                Button(button, true, 0);
                Button(button, false, 0);
            }
            else
                mouse_event(0x0800, 0, 0, delta, UIntPtr.Zero);
        }
    }
}

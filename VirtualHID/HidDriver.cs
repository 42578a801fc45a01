/*
 * Converts screen-pixel input points into the 0..32767 device range and forwards them to a native
 * virtual HID library as touch, mouse or stylus reports. The constructor records the screen size,
 * derives a ratio per axis, keeps both current through the resolution notifier, and obtains the
 * native handle that ForwardToHid and Dispose pass to the native calls. ForwardToHid applies
 * optional center-based offset correction from global settings, drops points outside the screen,
 * scales the rest, and picks the native call by input type and blob action.
 */
using System;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using System.Runtime.InteropServices;

namespace VirtualHID
{
	public enum InputType
	{
		Touch,
		Mouse,
		Stylus
	}

	public class HidDriver
	{
		private int ScreenWidth;

		private int ScreenHeight;

		/// <summary>
		/// Top of the device coordinate range; the ratios divide by it, so a point at the screen
		/// edge maps to 32767.
		/// </summary>
		private double MaxSize = 32767;

		private double XRatio;

		private double YRatio;

		/// <summary>
		/// Bit flags ORed into the status argument of forwardStylus; the MULTI_ flags below build
		/// the status for forwardTouch the same way.
		/// </summary>
		private int DIGI_TIPSWITCH_BIT = 1;

		private int DIGI_IN_RANGE_BIT = 2;

		private byte MULTI_TIPSWITCH_BIT = 1;

		private byte MULTI_IN_RANGE_BIT = 2;

		private byte MULTI_CONFIDENCE_BIT = 4;

		#region DLL handling

		[DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr createRef();

		[DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
		private static extern bool isInstalled();

		[DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
		private static extern bool dispose(IntPtr vmulti);

		[DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
		private static extern void forwardMouse(IntPtr vmulti, int btn, int x, int y, int wheelpos);

		[DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
		private static extern void forwardTouch(IntPtr vmulti, int status, int x, int y, int id);

		[DllImport("multiHIDlib", CallingConvention = CallingConvention.Cdecl)]
		private static extern void forwardStylus(IntPtr vmulti, int status, int x, int y);

		/// <summary>
		/// Handle returned by createRef; the constructor throws unless it is nonzero, so every
		/// later native call receives a nonzero value.
		/// </summary>
		private IntPtr Ref;

		#endregion //DLL handling

        /// <summary>
        /// The resolution handler updates width, height and both ratios together, so the bounds
        /// check and the scaling in ForwardToHid follow the new screen size. The handler is
        /// attached before createRef is called.
        /// </summary>
        public HidDriver(IResolutionChangeNotifier notifier, int screenWidth, int screenHeight)
		{
            ScreenWidth = screenWidth;
            ScreenHeight = screenHeight;

            XRatio = ScreenWidth / MaxSize;
            YRatio = ScreenHeight / MaxSize;

            notifier.ResolutionChanged += delegate(object sender, ResolutionChangedEventArgs args)
            {
                ScreenWidth = args.ScreenWidth;
                ScreenHeight = args.ScreenHeight;

                XRatio = ScreenWidth / MaxSize;
                YRatio = ScreenHeight / MaxSize;
            };

            Ref = createRef();

            if (Ref == IntPtr.Zero)
            {
                Console.WriteLine(Ref);
                throw new Exception("Multi HID Driver not installed!");
            }

            Console.WriteLine("Driver is installed");
		}

		/// <summary>
		/// Static, so the native library can be queried before any handle exists.
		/// </summary>
		public static bool IsInstalled
		{
			get
			{
				return isInstalled();
			}
		}

		public void Dispose()
		{
			dispose(Ref);
		}

		/// <summary>
		/// The id reaches only the touch path, and alt changes only the mouse Up report. Exceptions
		/// from conversion or native calls are printed and swallowed.
		/// </summary>
		public void ForwardToHid(int id, double x, double y, InputType type, BlobAction state, bool alt)
		{
            // will interpolate linearly to cover points that are
            // further away from the center of the monitor,
            // as the actual hitting position will be shifter further away
            double newX = 0;
            double newY = 0;

            // A center of zero or less turns correction off. Example: center 960, left ratio 1.1
            // and x=460 give 960 - 500*1.1 = 410, so points move away from the center by the
            // ratio.
            if (GlobalSettings.GetInstance().OffSetCorrCenterX > 0)
            {
                if (x < GlobalSettings.GetInstance().OffSetCorrCenterX)
                {
                    newX = GlobalSettings.GetInstance().OffSetCorrCenterX - (GlobalSettings.GetInstance().OffSetCorrCenterX - x) * GlobalSettings.GetInstance().OffSetCorrXShiftRatioLeft;
                }
                else
                {
                    newX = GlobalSettings.GetInstance().OffSetCorrCenterX + (x - GlobalSettings.GetInstance().OffSetCorrCenterX) * GlobalSettings.GetInstance().OffSetCorrXShiftRatioRight;
                }

                // The int cast truncates the corrected value, so 410.7 becomes 410 before scaling.
                x = (int)newX;
            }


            // Same correction on the vertical axis, using the top and bottom ratios around the Y
            // center.
            if (GlobalSettings.GetInstance().OffSetCorrCenterY > 0)
            {
                if (y < GlobalSettings.GetInstance().OffSetCorrCenterY)
                {
                    newY = GlobalSettings.GetInstance().OffSetCorrCenterY - (GlobalSettings.GetInstance().OffSetCorrCenterY - y) * GlobalSettings.GetInstance().OffSetCorrYShiftRatioTop;
                }
                else
                {
                    newY = GlobalSettings.GetInstance().OffSetCorrCenterY + (y - GlobalSettings.GetInstance().OffSetCorrCenterY) * GlobalSettings.GetInstance().OffSetCorrYShiftRatioBottom;
                }

                y = (int)newY;
            }


            try
            {
                // The bounds are inclusive, so x equal to ScreenWidth passes and scales to 32767,
                // within the UInt16 range.
                if (x < 0 || y < 0 || x > ScreenWidth || y > ScreenHeight)
                {
                    // do not forward, since out of screen space or negative coordinates are
                    // not convertible to unsigned integers
                    return;
                }

                // Maps x back to device range: XRatio is ScreenWidth/32767, so dividing scales
                // pixels up. E.g. width 1920 gives ratio about 0.0586, and x=960 becomes about
                // 16384.
                var X = Convert.ToUInt16(Math.Round(x / XRatio));	
                var Y = Convert.ToUInt16(Math.Round(y / YRatio));


                switch (type)
                {
                    case InputType.Stylus:
                        Console.WriteLine("Sending digitizer report");
                        switch (state)
                        {
                            case BlobAction.Down:
                                forwardStylus(Ref, DIGI_IN_RANGE_BIT, X, Y);
                                break;
                            case BlobAction.Move:
                                forwardStylus(Ref, DIGI_IN_RANGE_BIT | DIGI_TIPSWITCH_BIT, X, Y);
                                break;
                            case BlobAction.Up:
                                forwardStylus(Ref, 0, X, Y);
                                break;
                        }

                        break;
                    case InputType.Touch:
                        switch (state)
                        {
                            // Down and Move both report the contact as confident, in range and
                            // touching; Up sends status 0 with the same id.
                            case BlobAction.Down:
                            case BlobAction.Move:
                                forwardTouch(Ref, MULTI_CONFIDENCE_BIT | MULTI_IN_RANGE_BIT | MULTI_TIPSWITCH_BIT, X, Y, id);
                                break;
                            case BlobAction.Up:
                                forwardTouch(Ref, 0, X, Y, id);
                                break;
                        }

                        break;
                    case InputType.Mouse:
					    switch (state)
                        {
						    // Down and Move send button value 1; Up sends 2 when alt is set and 0
						    // otherwise. The wheel value is always 0.
						    case BlobAction.Down:
						    case BlobAction.Move:
							    forwardMouse(Ref, 1, X, Y, 0);
							    break;
						    case BlobAction.Up:
							    forwardMouse(Ref, alt ? 2 : 0, X, Y, 0);
							    break;
					    }
					    break;
				}
			} 
			catch (Exception e)
			{
				// The error is printed and the method returns, so a failing point is dropped
				// without reaching the caller.
				Console.WriteLine(e.Message);
				Console.WriteLine(e.StackTrace);
				return;
			}
		}
	}
}

/*
 * Forwards blob touch events to a native touch driver and turns a held, still touch into a mouse
 * right-click. The constructor sizes the mouse to the screen, creates the driver reference and
 * keeps both in step with later resolution changes. Each down starts a timer that fires the
 * right-click unless the blob strays or lifts first; after it fires, moves and the lift of that
 * touch no longer reach the driver.
 */
using System;
using System.Runtime.InteropServices;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.Tools;
using TELVAREN.Tools.Maths;
using TELVAREN.MouseDev;
using System.Timers;
using System.Threading;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.EyeRIS.Facade.Facades;

namespace TELVAREN.EyeRIS.UI
{
    public class HidTouchControllerUnix : PointerController, IDisposable
    {
        /// <summary>
        /// Static, so every instance shares one driver reference and each constructor replaces it.
        /// </summary>
        private static nint TouchRef = IntPtr.Zero;

        [DllImport("touch-driver", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint createReference(double screenWidth, double screenHeight);

        [DllImport("touch-driver", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint setResolutionAPI(nint ptr, double screenWidth, double screenHeight);

        [DllImport("touch-driver", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool supportsMultiTouch(nint ptr);

        [DllImport("touch-driver", CallingConvention = CallingConvention.Cdecl)]
		private static extern void reset( nint ptr);

		[DllImport("touch-driver", CallingConvention = CallingConvention.Cdecl)]
		private static extern void handleDown( nint ptr, double posX, double posY, int id );

		[DllImport("touch-driver", CallingConvention = CallingConvention.Cdecl)]
		private static extern void handleMove( nint ptr, double posX, double posY, int id );

		[DllImport("touch-driver", CallingConvention = CallingConvention.Cdecl)]
		private static extern void handleUp( nint ptr, double posX, double posY, int id );

		[DllImport("touch-driver", CallingConvention = CallingConvention.Cdecl)]
		private static extern void dispose( nint ptr );

		System.Timers.Timer RightClickTimer;
		/// <summary>
		/// Set once the timer has fired the right-click; it keeps the rest of that touch away from
		/// the driver until the next down clears it.
		/// </summary>
		bool IsRightDown = false;
		EVector PressedPoint = null;

		public bool SupportMultiTouch()
		{
			return supportsMultiTouch(TouchRef);
		}

		ResolutionChangedHandler ResolutionHandler = null;

		/// <summary>
		/// Latest blob seen by down or move, which the timer uses to lift the touch at its last
		/// position.
		/// </summary>
		BlobEventArgs LastArgs = null;

		public HidTouchControllerUnix( IBlobEmitter emitter )
			: base( emitter )
		{
			Mouse.Instance.ScreenWidth = (int)QtInterface.Instance.ScreenSize.X;
			Mouse.Instance.ScreenHeight = (int)QtInterface.Instance.ScreenSize.Y;
			ResolutionHandler = delegate(object sender, ResolutionChangedEventArgs args)
			{
				Mouse.Instance.ScreenWidth = args.ScreenWidth;
				Mouse.Instance.ScreenHeight = args.ScreenHeight;
                setResolutionAPI(TouchRef, args.ScreenWidth, args.ScreenHeight);
			};
			ResolutionChangeNotifier.Instance.ResolutionChanged += ResolutionHandler;

			TouchRef = createReference(Mouse.Instance.ScreenWidth, Mouse.Instance.ScreenHeight);

			RightClickTimer = new System.Timers.Timer();
			RightClickTimer.Interval = GlobalSettings.GetInstance().RightClickTriggerDelay;
			// System.Timers.Timer raises Elapsed on a thread-pool thread and repeats by default
			// (AutoReset), so the handler stops it after one firing.
			RightClickTimer.Elapsed += delegate(object sender, ElapsedEventArgs e)
			{
				IsRightDown = true;
				RightClickTimer.Stop();
				Console.WriteLine("trigger right click");
				// Lifts the open contact at its last position and resets the driver, then after
				// 100 ms moves the mouse to where the touch began and holds the right button for
				// 200 ms.
				handleUp( TouchRef,LastArgs.Blob.FilteredCenterX, LastArgs.Blob.FilteredCenterY, LastArgs.Blob.ID );
				reset( TouchRef);

				Thread.Sleep(100);

				Mouse.Instance.Move( PressedPoint.X, PressedPoint.Y );
				Mouse.Instance.RightPress();

				Thread.Sleep(200);
				Mouse.Instance.RightRelease();
			};
		}

		public override void Dispose()
		{
			// Nothing reaches the freed reference afterwards.
			ResolutionChangeNotifier.Instance.ResolutionChanged -= ResolutionHandler;
			RightClickTimer.Stop();
			dispose(TouchRef);
		}

		public override void HandleDown( BlobEventArgs args )
		{
			LastArgs = args;

			handleDown( TouchRef, args.Blob.FilteredCenterX, args.Blob.FilteredCenterY, args.Blob.ID );

			if ( IsRightDown )
			{
				IsRightDown = false;
			}

			PressedPoint = args.Blob.FilteredCenter;
			// Each down arms the long-press countdown, measured from PressedPoint.
			RightClickTimer.Start();
		}

		public override void HandleMove( BlobEventArgs args )
		{
			LastArgs = args;

			if ( !IsRightDown )
			{
                handleMove(TouchRef, args.Blob.FilteredCenterX, args.Blob.FilteredCenterY, args.Blob.ID);
            }

			// Moving farther than RightClickMoveTolerance from the press point cancels the pending
			// right-click; a move exactly at the tolerance still counts as held, since the test is
			// a strict greater-than.
			if ( !IsRightDown && PressedPoint != null && args.Blob.FilteredCenter.Sub( PressedPoint ).Length > GlobalSettings.GetInstance().RightClickMoveTolerance )
			{
				RightClickTimer.Stop();
			}

		}

		public override void HandleUp( BlobEventArgs args )
		{
            if (!IsRightDown)
            {
                handleUp( TouchRef,args.Blob.FilteredCenterX, args.Blob.FilteredCenterY, args.Blob.ID );
            }
			// Lifting before RightClickTriggerDelay elapses stops the timer, so a short tap gives
			// no right-click.
			RightClickTimer.Stop();
		}
	}
}

/*
 * Declares enums and a delegate that the UI shares: dot directions, laser alignment stages, board
 * sides and the mouse-click event signature.
 */
using TELVAREN.EyeRIS.Facade;
using log4net;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.Tools.Maths;
using TELVAREN.Tools;
using TELVAREN.MouseDev;
using Microsoft.Win32;

namespace TELVAREN.EyeRIS.UI
{
	public enum DotInfoType
	{
		Vertical = 0,
		HorizontalCW = 1,
		HorizontalCCW = 2,
		/// <summary>
		/// None is -1, outside the 0 to 2 range of the real directions.
		/// </summary>
		None = -1
	}

	public enum AlignState
	{
		AttachMarker,
		PhysicalAlign,
		DetachMarker,
		AutoCorrection,
		AutoCorrectionOneDot,
		DotTrace,
		PhysicalAlignOneDot_VerticalAlign,
		PhysicalAlignOneDot_HorizontalCheck,
		PhysicalAlignOneDot_HorizontalCheckNext,
		PhysicalAlignOneDot_HorizontalAlign,
		PhysicalAlignFineTune,
		CorePreAlignScreen,
		CorePreAlignScreen2,
		/// <summary>
		/// None sits mid-sequence, so it equals 13 and SwitchOnAllLasers and the members after it
		/// start at 14.
		/// </summary>
		None,
		SwitchOnAllLasers,
		PenAutoCorrection,
        PhysicalAlignRightDotVisible,
        PhysicalAlignLeftDotVisible,
        PhysicalAlignLeftDotInVisible,
        PhysicalAlignRightDotVisibleLast,
        PhysicalAlignRedLaser,
        PhysicalAlignHorizontalAlignRight
	}

	public enum BoardSide
	{
		Right = 0,
		Left = 1
	}

	public delegate void MouseClickedEventHandler( object source, MouseClickedEventArgs args );
}

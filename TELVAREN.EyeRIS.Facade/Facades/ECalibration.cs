using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade.Facades
{
    /// <summary>
    /// The calibration of one sensor. Its screen area is ScreenWidth x ScreenHeight, moved by
    /// ShiftXRatio and ShiftYRatio times that size (sensor i of n covers the i-th slice of the
    /// screen). The destination points are an H x V grid on the screen inside the margins, the
    /// source points the camera points captured for them, in the same order (column by column, see
    /// CalibrationPointsHelper). A camera point maps to the screen through the perspective mapping
    /// of the grid cell its source corners enclose (of the nearest cell outside the grid), so every
    /// source point maps onto its destination point.
    /// </summary>
    public class ECalibration
    {
        private List<EVector> sourcePoints = new List<EVector>();
        private List<EVector> destinationPoints = new List<EVector>();
        private List<KeyValuePair<EVector[], Perspective>> cells;

        /// <summary>
        /// Follows the notifier's resolution changes: the destination points and the screen area
        /// scale with the screen.
        /// </summary>
        public ECalibration(int screenWidth, int screenHeight, IResolutionChangeNotifier notifier)
        {
            ScreenWidth = screenWidth;
            ScreenHeight = screenHeight;
            if (notifier != null)
                notifier.ResolutionChanged += (sender, args) =>
                    Rescale(args.ScreenWidth / notifier.PrevScreenWidth, args.ScreenHeight / notifier.PrevScreenHeight);
        }

        /// <summary>
        /// The file is &lt;ExternalConfigBasePath&gt;/&lt;name&gt;.calib.
        /// </summary>
        public static string FileOf(string name)
        {
            return Path.Combine(GlobalSettings.ExternalConfigBasePath, name + ".calib");
        }

        /// <summary>
        /// The calibration saved under this name, fitted to the given screen area; null when none
        /// was saved.
        /// </summary>
        public static ECalibration Load(string name, int screenWidth, int screenHeight, IResolutionChangeNotifier notifier)
        {
            if (!File.Exists(FileOf(name)))
                return null;
            var calib = new ECalibration(screenWidth, screenHeight, notifier);
            PlainFile.Read(calib, FileOf(name));
            calib.Rescale((double)screenWidth / calib.ScreenWidth, (double)screenHeight / calib.ScreenHeight);
            return calib;
        }

        public void Save()
        {
            PlainFile.Write(this, FileOf(Name));
        }

        public string Name { get; set; }
        public bool IsManual { get; set; }
        public int H { get; set; }
        public int V { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        /// <summary>
        /// Fractions of ScreenWidth and ScreenHeight.
        /// </summary>
        public double MarginXLeftRatio { get; set; }
        public double MarginXRightRatio { get; set; }
        public double MarginYRatio { get; set; }
        public int ShiftXRatio { get; set; }
        public int ShiftYRatio { get; set; }

        /// <summary>
        /// Camera points. Set and read as copies, so the caller's list stays its own.
        /// </summary>
        public IList<EVector> SourcePoints
        {
            get { return new List<EVector>(sourcePoints); }
            set { sourcePoints = new List<EVector>(value); cells = null; }
        }

        /// <summary>
        /// Screen points. Set and read as copies.
        /// </summary>
        public IList<EVector> DestinationPoints
        {
            get { return new List<EVector>(destinationPoints); }
            set { destinationPoints = new List<EVector>(value); cells = null; }
        }

        /// <summary>
        /// The four OptiBar corners, as fractions of the screen.
        /// </summary>
        public IList<EVector> OptiBarSourcePoints { get; set; } = new List<EVector>();

        /// <summary>
        /// Screen shift per alignment dot of the finger and of the pen. The X and Y lists are copies
        /// of their components; setting one writes the components back.
        /// </summary>
        public List<EVector> FingerTouchShift { get; set; } = new List<EVector>();
        public List<EVector> PenShift { get; set; } = new List<EVector>();

        [NotSaved]
        public List<double> FingerXShift
        {
            get { return FingerTouchShift.Select(s => s.X).ToList(); }
            set { SetShifts(FingerTouchShift, value, true); }
        }

        [NotSaved]
        public List<double> FingerYShift
        {
            get { return FingerTouchShift.Select(s => s.Y).ToList(); }
            set { SetShifts(FingerTouchShift, value, false); }
        }

        [NotSaved]
        public List<double> PenXShift
        {
            get { return PenShift.Select(s => s.X).ToList(); }
            set { SetShifts(PenShift, value, true); }
        }

        [NotSaved]
        public List<double> PenYShift
        {
            get { return PenShift.Select(s => s.Y).ToList(); }
            set { SetShifts(PenShift, value, false); }
        }

        private static void SetShifts(List<EVector> shifts, List<double> values, bool x)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (i == shifts.Count)
                    shifts.Add(new EVector());
                if (x)
                    shifts[i].X = values[i];
                else
                    shifts[i].Y = values[i];
            }
        }

        /// <summary>
        /// The H x V destination grid of this sensor's screen area, inside the margins or, without
        /// them, reaching its edges.
        /// </summary>
        public void LoadDestinationPoints(bool withMargins)
        {
            double m = withMargins ? 1 : 0;
            DestinationPoints = CalibrationPointsHelper.CalcVerticesNormal(H, V,
                m * MarginXLeftRatio * ScreenWidth, m * MarginXRightRatio * ScreenWidth, m * MarginYRatio * ScreenHeight,
                ShiftXRatio * ScreenWidth, ShiftYRatio * ScreenHeight, ScreenWidth, ScreenHeight);
        }

        /// <summary>
        /// Whether a screen point lies in this sensor's screen area, widened by tolerance pixels.
        /// </summary>
        public bool IsPointInside(EVector p, int tolerance)
        {
            double left = ShiftXRatio * ScreenWidth, top = ShiftYRatio * ScreenHeight;
            return p.X >= left - tolerance && p.X <= left + ScreenWidth + tolerance
                && p.Y >= top - tolerance && p.Y <= top + ScreenHeight + tolerance;
        }

        /// <summary>
        /// The screen point of a camera point; null while the source points do not match the
        /// H x V destination grid.
        /// </summary>
        public EVector ToScreen(EVector camera)
        {
            List<KeyValuePair<EVector[], Perspective>> all = cells ?? (cells = BuildCells());
            if (all.Count == 0)
                return null;
            KeyValuePair<EVector[], Perspective> cell = all.FirstOrDefault(c => GeometryHelper.PointInPolygon(camera, c.Key));
            if (cell.Key == null)
                cell = all.OrderBy(c => (camera - new EVector(c.Key.Average(v => v.X), c.Key.Average(v => v.Y))).Length).First();
            return cell.Value.Map(camera);
        }

        private List<KeyValuePair<EVector[], Perspective>> BuildCells()
        {
            var result = new List<KeyValuePair<EVector[], Perspective>>();
            if (H < 2 || V < 2 || sourcePoints.Count != H * V || destinationPoints.Count != H * V)
                return result;
            for (int col = 0; col + 1 < H; col++)
                for (int row = 0; row + 1 < V; row++)
                {
                    int[] corners = { col * V + row, (col + 1) * V + row, (col + 1) * V + row + 1, col * V + row + 1 };
                    EVector[] from = corners.Select(i => sourcePoints[i]).ToArray();
                    result.Add(new KeyValuePair<EVector[], Perspective>(from, new Perspective(from, corners.Select(i => destinationPoints[i]).ToArray())));
                }
            return result;
        }

        private void Rescale(double fx, double fy)
        {
            DestinationPoints = destinationPoints.Select(p => new EVector(p.X * fx, p.Y * fy)).ToList();
            ScreenWidth = (int)Math.Round(ScreenWidth * fx);
            ScreenHeight = (int)Math.Round(ScreenHeight * fy);
        }
    }
}

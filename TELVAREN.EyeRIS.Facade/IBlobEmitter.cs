using System;
using TELVAREN.EyeRIS.Facade.Facades;

namespace TELVAREN.EyeRIS.Facade
{
    /// <summary>
    /// Finds the bright spots in the sensors' frames and reports them as blobs: each spot's Down,
    /// Move (every frame it is seen) and Up, and every frame's spots as RawBlobs. While IsEnabled
    /// is false, nothing is raised and the spots tracked so far are kept as they are.
    /// </summary>
    public interface IBlobEmitter : IDisposable
    {
        event BlobEventHandler BlobDown;

        event BlobEventHandler BlobMove;

        event BlobEventHandler BlobUp;

        event BlobEventHandler RawBlobs;

        /// <summary>
        /// The figures of the frames, about once a second per sensor while
        /// GlobalSettings.IsMeasureProcessing is set.
        /// </summary>
        event EventHandler<ProcessingDetails> ProcessingTime;

        /// <summary>
        /// Raised when LCMode changes; the sender is the new LaserCurtainMode.
        /// </summary>
        event EventHandler ModeChanged;

        void Start();

        void Stop();

        bool IsEnabled { get; set; }

        /// <summary>
        /// An Up is raised when a spot has been missing for this many frames (at least one).
        /// </summary>
        int AntiFlickerRepeat { get; set; }

        /// <summary>
        /// In Calibration mode the blobs' screen points are their camera points.
        /// </summary>
        Modes Mode { get; set; }

        /// <summary>
        /// The order of the blob lists: brightest and biggest first, or nearest the frame centre
        /// first.
        /// </summary>
        Priority BlobPriority { get; set; }

        /// <summary>
        /// The laser is on in every mode but Stylus and NoLaser (and always in laser demo mode).
        /// </summary>
        LaserCurtainMode LCMode { get; set; }

        /// <summary>
        /// While set, spots keep the IDs of the nearest tracked spots however far they jumped,
        /// instead of going up and coming down anew.
        /// </summary>
        bool IsSwapBlobIds { get; set; }

        /// <summary>
        /// While set, every frame's blobs are written to the console.
        /// </summary>
        bool IsDebug { get; set; }

        int Exposure { get; set; }

        void SwitchFilter(bool on);

        void SetLaser(bool on);

        void SetLaserDemoMode(bool on);

        /// <summary>
        /// The calibration of sensor 0.
        /// </summary>
        ECalibration Calibration { get; set; }

        /// <summary>
        /// The sensor's calibration; null when it has none.
        /// </summary>
        ECalibration GetCalibration(int sensor);

        void SetCalibration(int sensor, ECalibration calibration);

        /// <summary>
        /// Whether every sensor has a calibration that maps camera points to the screen. Set by
        /// loading, setting and deleting calibrations.
        /// </summary>
        bool IsCalibrated { get; set; }

        /// <summary>
        /// Loads each sensor's saved calibration, fitted to its share of the screen (width x
        /// height); true when every sensor has one.
        /// </summary>
        bool LoadCalibration(int width, int height, IResolutionChangeNotifier notifier);

        /// <summary>
        /// Saves every sensor's calibration, made on a screen of that size.
        /// </summary>
        void SaveCalibration(int width, int height);

        void SaveCalibration(int sensor, int width, int height);

        /// <summary>
        /// Deletes the saved calibrations and drops them.
        /// </summary>
        void DeleteCalibration();

        /// <summary>
        /// Forgets the spots tracked so far: the spots of the next frame come down with new IDs.
        /// </summary>
        void Unshift();

        /// <summary>
        /// Takes the background again from the next frame: the levels below the spot threshold,
        /// which the spots must exceed by the threshold.
        /// </summary>
        void ResetBackgroundTable();

        /// <summary>
        /// With wholeFrame, spots are found in the whole frame; otherwise only those whose screen
        /// point lies in the sensor's calibrated share of the screen, widened by a tenth of its
        /// width on every side with margin (for bars beside the screen).
        /// </summary>
        void UpdateCroppingPoly(bool wholeFrame, bool margin);

        /// <summary>
        /// Takes each sensor's calibrated finger shifts into use (or none), see the one-sensor form.
        /// </summary>
        void UpdateEngineParams(bool useFingerShift);

        /// <summary>
        /// Takes the calibration's FingerTouchShift into use (or none): a screen point moves by the
        /// shift of the nearest point of an evenly spaced square grid over the sensor's share of the
        /// screen, in the order of CalibrationPointsHelper.
        /// </summary>
        void UpdateEngineParams(bool useFingerShift, int sensor);

        /// <summary>
        /// Writes each sensor's last frame, with its calibration's camera points marked, to
        /// undistortion&lt;sensor&gt;.pgm in the config folder and prints its path.
        /// </summary>
        void ShowUndistortionDebug();

        /// <summary>
        /// Raises a Down and an Up at that screen point, even while not enabled.
        /// </summary>
        void EmulateClick(int x, int y);
    }
}

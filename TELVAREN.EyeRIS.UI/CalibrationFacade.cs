/*
 * Runs a manual touch calibration for each sensor in turn on a background worker. For each sensor,
 * Run builds an ECalibration with margins and a shift, shows a crosshair at each destination point
 * and polls a flag. Meanwhile the emitter's BlobUp events store one set of candidate centers per
 * crosshair, and BlobMove feeds the counts that decide which blobs are valid. After the last
 * crosshair, a second worker picks one center per crosshair, then saves and applies the
 * calibration and sets IsFinished, which releases Run's loop. Run stops at the first unsuccessful
 * sensor, then calls Dispose to unsubscribe and restore run mode, and finally invokes the
 * callback.
 */
namespace TELVAREN.EyeRIS.UI {
    using TELVAREN.EyeRIS.Facade;
    using TELVAREN.EyeRIS.Facade.Facades;
    using TELVAREN.EyeRIS.Facade.Helpers;
    using TELVAREN.EyeRIS.UI.Helper;
    using TELVAREN.MouseDev;
    using TELVAREN.Tools.Maths;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Threading;

    /// <summary>
    /// Handles the sessions that show the calibration process
    /// </summary>
    /// <remarks>For now it is only manual</remarks>
    public class CalibrationFacade {
        /// <summary>
        /// One logger shared by all instances.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(typeof(CalibrationFacade));
        /// <summary>
        /// The emitter blob emitter
        /// </summary>
        private IBlobEmitter Emitter;

        /// <summary>
        /// The calibration points
        /// </summary>
        protected IList<EVector> CalibrationPoints;

        /// <summary>
        /// The output points
        /// </summary>
        private IList<EVector> OutputPoints;

        /// <summary>
        /// The array of all output points
        /// </summary>
        protected List<List<EVector>> AllOutPoints;

        /// <summary>
        /// The calibration first point
        /// </summary>
        protected EVector FirstPoint;

        /// <summary>
        /// The next crosshair index
        /// </summary>
        private int NextCrosshairIdx;

        /// <summary>
        /// The calibration
        /// </summary>
        private ECalibration Calib;
        /// <summary>
        /// Holds the emitter's calibration from before this session; Run copies its OptiBar source
        /// points and finger touch shift into each new calibration.
        /// </summary>
        private ECalibration PrevCalib;

        /// <summary>
        /// The screen dimensions
        /// </summary>
        private int ScreenWidth;
        /// <summary>
        /// Set in Run; ScreenWidth is one sensor's share of the screen width, not the full width.
        /// </summary>
        private int ScreenHeight;

        /// <summary>
        /// Is everything loaded?
        /// </summary>
        private bool IsLoaded;
        /// <summary>
        /// Set once the last crosshair is answered, so later BlobUp events are ignored and the
        /// finishing worker starts only once per sensor.
        /// </summary>
        private bool AllPointsDone;
        /// <summary>
        /// Polled every 10 ms by Run's wait loop; set by the finishing worker or by Cancel.
        /// </summary>
        private bool IsFinished;

        /// <summary>
        /// Blob counts built from BlobMove events and used by BlobCounter.IsValidBlob to accept or
        /// reject a BlobUp blob; cleared for each sensor.
        /// </summary>
        private List<BlobCounter> MCPoints;

        /// <summary>
        /// List of sensors already calibrated
        /// </summary>
        private List<int> CalibratedSensors;

        /// <summary>
        /// -1 means no sensor has been chosen yet; the first BlobUp from a sensor not yet in
        /// CalibratedSensors selects it.
        /// </summary>
        private int SensorIdx = -1;

        /// <summary>
        /// Indicates if it calibrated successfully
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CalibrationFacade"/> class.
        /// </summary>
        /// <param name="emitter">The emitter.</param>
        public CalibrationFacade(IBlobEmitter emitter) {
            this.Emitter = emitter;
            this.MCPoints = new List<BlobCounter>();
            this.CalibratedSensors = new List<int>();

            this.CalibrationPoints = new List<EVector>();
            this.OutputPoints = new List<EVector>();
            this.AllOutPoints = new List<List<EVector>>();
            this.Emitter.UpdateCroppingPoly(true, true);
            // Keeps the current calibration for Run to reuse and clears the emitter's calibration
            // for the session.
            this.PrevCalib = this.Emitter.Calibration;
            this.Emitter.Calibration = null;
            // These handlers are removed only in Dispose, which runs after every sensor has been
            // handled.
            this.Emitter.BlobMove += new BlobEventHandler(this.HandleEmitterBlobMove);
            this.Emitter.BlobUp += new BlobEventHandler(this.HandleEmitterBlobUp);
            this.AllPointsDone = false;
            this.IsFinished = false;
            SDKHelper.HideIntelliSpaceAnnotationToolbar();
        }

        /// <summary>
        /// Runs this instance.
        /// </summary>
        public void Run(Action finished) {
            // The per-sensor wait loop runs here, so the caller of Run is not blocked.
            var w = new BackgroundWorker();
            w.DoWork += (sender, e) => {
                this.CalibrationPoints.Clear();

                // Example: a width of 3840 with 2 sensors gives 1920 per sensor; the cast to int
                // truncates any fraction.
                double sensorwidth = (QtInterface.Instance.ScreenSize.X / GlobalSettings.GetInstance().SensorNum);
                this.ScreenWidth = (int)sensorwidth;
                this.ScreenHeight = (int)QtInterface.Instance.ScreenSize.Y;

                for (int k = 0; k < GlobalSettings.GetInstance().SensorNum; k++) {
                    log.Debug("Calibrating #" + k + " from " + GlobalSettings.GetInstance().SensorNum);
                    this.AllPointsDone = false;
                    this.NextCrosshairIdx = 0;
                    this.CalibrationPoints.Clear();
                    this.OutputPoints.Clear();
                    this.MCPoints.Clear();
                    this.AllOutPoints.Clear();
                    // A fresh calibration for every sensor, sized to one sensor's share of the
                    // screen.
                    this.Calib = new ECalibration(this.ScreenWidth, this.ScreenHeight, ResolutionChangeNotifier.Instance);
                    this.Calib.IsManual = true;

                    Console.WriteLine(this.ScreenWidth + " " + this.ScreenHeight);
                    this.Calib.H = GlobalSettings.GetInstance().H;
                    this.Calib.V = GlobalSettings.GetInstance().V;

                    // calculate the margins to be disposed
                    int calibratedCount = this.CalibratedSensors.Count;
                    int numSensors = GlobalSettings.GetInstance().SensorNum;
                    // calibratedCount counts the sensors already done, not k. Only the first sensor gets a
                    // left margin and only the last gets a right one, so the inner edges between
                    // sensors get none.
                    this.Calib.MarginXLeftRatio = calibratedCount == 0 ? GlobalSettings.GetInstance().MarginXRatio : 0;
                    // With a single sensor, calibratedCount 0 equals numSensors - 1, so that
                    // sensor gets both left and right margins.
                    this.Calib.MarginXRightRatio = calibratedCount == numSensors - 1 ? GlobalSettings.GetInstance().MarginXRatio : 0;
                    this.Calib.MarginYRatio = GlobalSettings.GetInstance().MarginYRatio;
                    // Equals the number of sensors already calibrated, e.g. 0 for the first and 1
                    // for the second.
                    this.Calib.ShiftXRatio = calibratedCount;
                    this.Calib.ShiftYRatio = 0;

                    this.Calib.ScreenWidth = this.ScreenWidth;
                    this.Calib.ScreenHeight = this.ScreenHeight;

                    if (this.PrevCalib != null) {
                        this.Calib.OptiBarSourcePoints = this.PrevCalib.OptiBarSourcePoints;
                        this.Calib.FingerTouchShift = this.PrevCalib.FingerTouchShift;
                    }

                    this.Calib.LoadDestinationPoints(true);

                    // CalibrationPoints now refers to the calibration's own destination list, so
                    // the handlers and StepBack read the points just loaded.
                    this.CalibrationPoints = this.Calib.DestinationPoints;
                    this.Success = false;

                    if (this.CalibrationPoints.Count > 0) {
                        // Crosshair 0 is shown below, so the index is set to 1; NextCrosshairIdx
                        // always names the point after the one on screen.
                        this.NextCrosshairIdx++;
                        // the BlobUp handler has been subscribed
                        this.Emitter.BlobPriority = Priority.ForeGround;
                        this.Emitter.Mode = Modes.Calibration;
                        this.Emitter.AntiFlickerRepeat = GlobalSettings.GetInstance().AntiFlickerRepeatCalibration;
                        QtInterface.Instance.ShowCalibrationWindow(true);
                        QtInterface.Instance.MoveCrosshairTo(this.CalibrationPoints[0]);
                        // Reset so that the next accepted BlobUp chooses the sensor for this pass.
                        this.SensorIdx = -1;

                        this.FocusWindow();
                        this.IsLoaded = true;
                        this.IsFinished = false;

                        // Ends only when the finishing worker or Cancel sets IsFinished; if
                        // neither does, this worker never returns.
                        while (!this.IsFinished)
                            Thread.Sleep(10);

                        // An empty point list sets Success to false but does not break, so the
                        // loop moves on to the next sensor.
                        if (!this.Success)
                            break; // stop if unsuccessfull
                    }
                    else {
                        this.Success = false;
                    }
                }

                SDKHelper.ShowIntelliSpaceAnnotationToolbar();
                // Dispose runs before the callback, so handlers are detached and run mode is
                // restored by the time finished is called.
                this.Dispose();
                finished();
            };
            w.RunWorkerAsync();
        }

        /// <summary>
        /// A hack to force window to take focus away from eyeris window to MC window
        /// </summary>
        private void FocusWindow() {
            // Waits briefly, then clicks at wherever the mouse currently is.
            Thread.Sleep(200);
            Mouse.Instance.LeftPress();
            Mouse.Instance.LeftRelease();
        }

        /// <summary>
        /// Disposes this instance.
        /// </summary>
        public void Dispose() {
            // Clearing CalibratedSensors means a later run would treat every sensor as not yet
            // calibrated.
            this.CalibratedSensors.Clear();
            this.MCPoints.Clear();
            QtInterface.Instance.ShowCalibrationWindow(false);
            this.Emitter.BlobMove -= this.HandleEmitterBlobMove;
            this.Emitter.BlobUp -= this.HandleEmitterBlobUp;
            // Puts the emitter back in run mode with its normal anti-flicker setting.
            this.Emitter.Mode = Modes.Run;
            this.Emitter.AntiFlickerRepeat = GlobalSettings.GetInstance().AntiFlickerRepeat;
            log.Info("Manual Calibration is done");
        }

        /// <summary>
        /// Cancel this instance.
        /// </summary>
        public void Cancel() {
            // Success is cleared before IsFinished is set, so Run's loop sees a failure and stops
            // the remaining sensors.
            this.Success = false;
            this.IsFinished = true;
        }

        /// <summary>
        /// Handles BlobUp event from emitter
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">The event data</param>
        private void HandleEmitterBlobUp(object sender, BlobEventArgs args) {
            // Ignores touches before a sensor's crosshairs are shown and after its last point was
            // taken.
            if (!this.IsLoaded || this.AllPointsDone) {
                return;
            }

            try {
                Blob blob = args.Blob;
                // The sensor is chosen before the validity check, so a blob rejected below can
                // still fix SensorIdx.
                if (this.SensorIdx == -1 && !this.CalibratedSensors.Contains(blob.SensorID)) {
                    Console.WriteLine("set idx to " + blob.SensorID);
                    this.SensorIdx = blob.SensorID;
                }

                // Blobs that MCPoints does not judge valid are dropped without advancing the
                // crosshair.
                if (!BlobCounter.IsValidBlob(this.MCPoints, blob)) {
                    Console.WriteLine("Not a good blob");
                    return;
                }

                // Touches from any other sensor are ignored for this pass.
                if (blob.SensorID == this.SensorIdx) {
                    List<EVector> cs = new List<EVector>();

                    // go through all blobs of that sensor number
                    for (var i = 0; i < args.BlobList.Count; i++) {
                        if (args.BlobList[i].Action == BlobAction.Up) {
                            cs.Add(args.BlobList[i].Center);
                        }
                    }

                    // One entry per answered crosshair, in crosshair order; StepBack removes the
                    // newest.
                    this.AllOutPoints.Add(cs);

                    // Example: with 4 points, the first three answers show points 1, 2 and 3 and
                    // raise the index to 4; the fourth answer finds 4 > 4 false and starts
                    // finishing.
                    if (this.CalibrationPoints.Count > this.NextCrosshairIdx) {
                        QtInterface.Instance.MoveCrosshairTo(this.CalibrationPoints[this.NextCrosshairIdx]);
                        this.NextCrosshairIdx++;
                    }
                    else {
                        if (!this.AllPointsDone) {
                            this.AllPointsDone = true;
                            // Finishing runs on its own worker, so this handler returns at once.
                            var work = new BackgroundWorker();
                            work.DoWork +=
                                (worker, e) => {
                                    try {
                                        log.Debug("Manual Calibration points captured, setting it up now");
                                        QtInterface.Instance.ShowCalibrationWindow(false);

                                        if (this.AllOutPoints.Count > 0) {
                                            // Averages every candidate across all crosshairs; e.g.
                                            // centers (0,0), (2,0) and (4,6) give (2,2).
                                            EVector AverageOutPoint = new EVector();
                                            int pointCount = 0;
                                            for (int j = 0; j < this.AllOutPoints.Count; j++)
                                                for (int s = 0; s < this.AllOutPoints[j].Count; s++) {
                                                    AverageOutPoint += this.AllOutPoints[j][s];
                                                    pointCount++;
                                                }

                                            if (pointCount > 0) {
                                                AverageOutPoint.X = AverageOutPoint.X / pointCount;
                                                AverageOutPoint.Y = AverageOutPoint.Y / pointCount;
                                                // for each calibration point, find the output point closest to the Average
                                                for (int j = 0; j < this.AllOutPoints.Count; j++) {
                                                    // The best == null test makes the first candidate
                                                    // win even if it lies farther than 9999 from the
                                                    // average.
                                                    double mindist = 9999;
                                                    EVector best = null;
                                                    for (int s = 0; s < this.AllOutPoints[j].Count; s++) {
                                                        double dist = (this.AllOutPoints[j][s] - AverageOutPoint).Length;
                                                        if (dist < mindist || best == null) {
                                                            best = this.AllOutPoints[j][s];
                                                            mindist = dist;
                                                        }
                                                    }

                                                    // A crosshair with no candidates adds nothing, so
                                                    // OutputPoints can be shorter than CalibrationPoints
                                                    // and later pairs shift.
                                                    if (best != null)
                                                        this.OutputPoints.Add(best);
                                                }

                                                // Source and destination points are paired by index.
                                                this.Calib.SourcePoints = this.OutputPoints;
                                                this.Calib.DestinationPoints = this.CalibrationPoints;
                                                this.CalibratedSensors.Add(this.SensorIdx);

                                                this.Emitter.Mode = Modes.Run;
                                                this.Emitter.AntiFlickerRepeat = GlobalSettings.GetInstance().AntiFlickerRepeat;
                                                // The name carries the sensor index, e.g. MCSRC0 for
                                                // sensor 0.
                                                this.Calib.Name = "MCSRC" + this.SensorIdx;
                                                log.Debug("Save calibration");
                                                this.Calib.Save();
                                                log.Debug("Set the Calibration");
                                                this.Emitter.SetCalibration(this.SensorIdx, this.Calib);
                                                this.Emitter.SaveCalibration(this.SensorIdx, (int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y);
                                                // Later BlobUp events are ignored until Run sets up
                                                // the next sensor.
                                                this.IsLoaded = false;
                                                // this is the end of calibrating individual sensor
                                                this.Success = true;
                                            }
                                            else this.Success = false;
                                        }
                                        else this.Success = false;
                                    }
                                    catch (Exception err) {
                                        this.Success = false;
                                        Console.WriteLine(err.Message);
                                        Console.WriteLine(err.StackTrace);
                                        log.Debug(err.Message);
                                        log.Debug(err.StackTrace);
                                    }

                                    // Set on every path, including errors, so Run's wait loop
                                    // always ends once finishing runs.
                                    this.IsFinished = true;
                                };
                            work.RunWorkerAsync();
                        }
                    }
                }
            }
            catch (Exception err) {
                // Errors are logged and swallowed; the session stays on the same crosshair.
                Console.WriteLine(err.Message);
                Console.WriteLine(err.StackTrace);
                log.Debug(err.Message);
                log.Debug(err.StackTrace);
            }
        }

        /// <summary>
        /// Handles BlobMove event from emitter
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="args">The event data</param>
        private void HandleEmitterBlobMove(object sender, BlobEventArgs args) {
            // Every move is counted, whatever the sensor, and these counts feed the check in
            // HandleEmitterBlobUp.
            BlobCounter.CountOrAdd(this.MCPoints, args.Blob);
        }

        /// <summary>
        /// Steps the back.
        /// </summary>
        public void StepBack() {
            // Requiring more than 1 keeps the first crosshair from being stepped past; e.g. index
            // 3 becomes 2, so point 1 is shown again.
            if (this.NextCrosshairIdx > 1) {
                this.NextCrosshairIdx--;
                if (this.CalibrationPoints.Count > this.NextCrosshairIdx - 1)
                    QtInterface.Instance.MoveCrosshairTo(this.CalibrationPoints[this.NextCrosshairIdx - 1]);
                // Drops the newest captured set so the point shown again can be answered anew.
                if (this.AllOutPoints.Count > 0)
                    this.AllOutPoints.Remove(this.AllOutPoints[this.AllOutPoints.Count - 1]);
            }
        }
    }
}

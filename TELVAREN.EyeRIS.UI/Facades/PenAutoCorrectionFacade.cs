using System;
using System.Collections.Generic;
using System.Linq;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.Tools.Maths;
using TELVAREN.EyeRIS.Facade.Helpers;
using System.IO;
using TELVAREN.EyeRIS.UI.Facades;
using TELVAREN.EyeRIS.UI.Helper;

namespace TELVAREN.EyeRIS.UI.Facades
{
    public class PenAutoCorrectionFacade
    {
        #region Private variables

        /// <summary>
        /// The blob emitter that does the dot detection.
        /// </summary>
        private IBlobEmitter Emitter;

        /// <summary>
        /// Contains all the dots that still need alignment
        /// </summary>
        private IList<EVector> AlignDots;

        /// <summary>
        /// List which will contain the active dots - dots that can and need
        /// to be aligned.
        /// </summary>
        private List<int> ActiveDots;

        /// <summary>
        /// Progress of every dot. It contains a values from 0 (not detected)
        /// to the value of the alignment threshold (aligned).
        /// </summary>
        private List<int> DotProgress;

        /// <summary>
        /// contains a maximum value for the intensity a laser pattern point that should 
        /// be used as the max intensity. Initialized with 0. Should be updated when a blob with higher value occurs
        /// </summary>
        private List<double> DotMaxIntensity;

        /// <summary>
        /// Contains the small dots of the alignment pattern for debuging purposes.
        /// </summary>
        private IList<EVector> DebugPoints;

        /// <summary>
        /// Maximum distance on the screen at which the dot is activated.
        /// Assumption is that the user can already see the dot at this distance.
        /// </summary>
        private double MaxDistance = QtInterface.Instance.ScreenSize.X /7.5;

        /// <summary>
        /// Number of horizontal dots in the alignment pattern
        /// </summary>
        private int H = 3;
        /// <summary>
        /// Number of vertical dots in the alignment pattern
        /// </summary>
        private int V = 3;
        /// <summary>
        /// Takes the first key of the dot-shift table. Its value is multiplied by the screen height
        /// when the dots are shown, so it is a fraction of that height.
        /// </summary>
        private String SelectedDotShift = GlobalSettings.GetInstance().PhysicalAlignmentDotShift.Keys.First();

        /// <summary>
        /// One queue of intensities per dot; this class creates the list in Run but never fills it.
        /// </summary>
        private List<Queue<double>> AvgIntensities;

        private int CurrentAlignmentThreshold;



        #endregion

        #region Public functions

        /// <summary>
        /// Runs once when the facade is created. Run resets the global shift tables again before
        /// each session.
        /// </summary>
        public PenAutoCorrectionFacade(IBlobEmitter emitter)
        {
            this.Emitter = emitter;
            // Reseting the values of the predefined shift points for every Sensor.
            for (int i = 0; i < GlobalSettings.GetInstance().SensorNum; i++)
            {
                // The loop index i is the sensor number; each sensor's PenShift list is rebuilt as
                // H*V zero vectors (9 for the 3x3 grid), one per alignment dot.
                if (Emitter.GetCalibration(i) != null)
                {
                    Emitter.GetCalibration(i).PenShift.Clear();
                    for (int n = 0; n < H * V; n++)
                    {
                        Emitter.GetCalibration(i).PenShift.Add(new EVector());
                    }

                    // Pushes the zeroed shifts to the engine for sensor i, so detection starts
                    // from uncorrected positions.
                    Emitter.UpdateEngineParams(true, i);
                } 
            }
        }

        /// <summary>
        /// Closes the laser align wizard window.
        /// </summary>
        public void Continue()
        {
            Dispose();
        }

        
        /// <summary>
        /// Initialize the laser dot alignment pattern
        /// </summary>
        public void InitAlign()
        {
            // The pattern keeps a margin of one eighth of the screen. On a 1920x1080 screen x =
            // 240 and y = 135.
            double x = QtInterface.Instance.ScreenSize.X/8;
            double y = QtInterface.Instance.ScreenSize.Y / 8;
            // Get all the dots locations in an H x V pattern
            AlignDots = CalibrationPointsHelper.CalcVerticesNormal(H, V, x, x, y, 0, 0, QtInterface.Instance.ScreenSize.X, QtInterface.Instance.ScreenSize.Y);

            // Create the debugging dots.
            DebugPoints = new List<EVector>();
            // The debug dots are clones, so changing them never moves the real targets.
            foreach (EVector v in AlignDots)
            {
                DebugPoints.Add(v.Clone);
            }
            
            // Show the big and small dots for user and debuging purposes.
            QtInterface.Instance.SetLaserAlignDots(AlignDots, DebugPoints,
                GlobalSettings.GetInstance().PhysicalAlignmentDotShift[SelectedDotShift] * QtInterface.Instance.ScreenSize.Y);


            // Reset the progress values
            DotProgress.Clear();
            // DotProgress holds one entry per dot, indexed like AlignDots. It must exist first, so
            // Run has to create the list before calling InitAlign.
            for (int i = 0; i < AlignDots.Count; i++)
            {
                DotProgress.Add(0);
            }


            for (int i = 0; i < AlignDots.Count; i++)
            {
                QtInterface.Instance.SetLaserAlignAccuracy(0, i);
            }
        }

        /// <summary>
        /// Start the adaptive alignment process.
        /// </summary>
        public void ShowAutoCorrection()
        {
            // Every dot index from 0 to H*V-1 starts out active. Dots are removed from this list
            // as they reach the threshold.
            QtInterface.Instance.ShowAlignState(AlignState.PenAutoCorrection);
            ActiveDots = new List<int>();
            for(int i = 0; i < H*V; i++)
            {
                ActiveDots.Add(i);
            }

            // Reset the dot progress display
            for (int i = 0; i < AlignDots.Count; i++)
            {
                QtInterface.Instance.SetLaserAlignAccuracy(0, i);
            }


            // Set the alignment threshold, and show the active dots.
            CurrentAlignmentThreshold = GlobalSettings.GetInstance().LaserAlignAutoCorrectionThreshold;
            // The UI threshold and the check in Emitter_Blob read the same setting, on a 0 to 100
            // scale.
            QtInterface.Instance.SetLaserAlignAccuracyThreshold(CurrentAlignmentThreshold);
            QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);

        }

        /// <summary>
        /// Start the Laser plane shift correction process.
        /// Manipulates the pen shifting-points in the GlobalSettings, which will lateron be replaced with
        /// the predefined points of a loaded calibration or overwritten with newer values.
        /// Should be run at start-up before the calibration process.
        /// </summary>
        public void Run()
        {
            // Reset the alignment session variables
            Emitter.RawBlobs += Emitter_Blob;
            // The session lists are created here, after the handler has been attached. A blob
            // event that arrives in between finds AlignDots null and ends in the catch block of
            // Emitter_Blob.
            QtInterface.Instance.ShowLaserAlignWindow(true);
            DotMaxIntensity = new List<double>();
            DotProgress = new List<int>();
            AlignDots = new List<EVector>();
            AvgIntensities = new List<Queue<double>>();
            // The global shift grid is reset to H*V zeros. Column and row counts are written so
            // the flat list can be read back as a grid.
            GlobalSettings.GetInstance().PenXShift.Clear();
            GlobalSettings.GetInstance().PenYShift.Clear();
            GlobalSettings.GetInstance().PenXShiftCols = V;
            GlobalSettings.GetInstance().PenXShiftRows = H;
            GlobalSettings.GetInstance().PenYShiftCols = V;
            GlobalSettings.GetInstance().PenYShiftRows = H;
            for (int i = 0; i < H * V; i++)
            {
                GlobalSettings.GetInstance().PenXShift.Add(0);
                GlobalSettings.GetInstance().PenYShift.Add(0);
            }

            // Stop the normal eye tracking process (clean up mouse events, etc)
            Console.WriteLine("Stop Calib controller");
            // Normal tracking is stopped so touches made during alignment do not act as mouse
            // input.
            StartFacade.Instance.CalibController.Stop();


            // InitAlign must run before ShowAutoCorrection, which reads AlignDots.Count.
            InitAlign();

            ShowAutoCorrection();
            QtInterface.Instance.HideLaserAlignInfo();
        }




        /// <summary>
        /// Reached from Continue and also from Emitter_Blob once the last dot is aligned. It
        /// unsubscribes from blobs, restarts tracking only when a calibration exists, then saves
        /// the calibration and writes the text file.
        /// </summary>
        public void Dispose()
        {
            Emitter.UpdateEngineParams(true);
            // Close the Align window.
            Console.WriteLine("Closing Pen shift correction window.");
            QtInterface.Instance.ShowLaserAlignWindow(false);

            // Stop listening to the events (which are already removed if this is triggered by the "Continue" button, 
            // but need to be removed if we stop the process by closing the window (or via the 'X' icon).
            Emitter.RawBlobs -= Emitter_Blob;

            // The calib controller is restarted only if the screen was already calibrated.
            // Otherwise it stays stopped.
            if (Emitter.Calibration != null && QtInterface.Instance.IsCalibrated) 
                StartFacade.Instance.CalibController.Start();

            // The calibration is saved with the screen size truncated to whole pixels.
            Emitter.SaveCalibration((int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y);

            #region Save the shift parameters in a text file
            string filename = "penshifts.txt";
            // Any old file is deleted first so the new one holds only this session's values.
            if (File.Exists(filename))
                File.Delete(filename);

            using (StreamWriter sw = new StreamWriter(filename))
            {
                // It is written here, because it is easier to notice errors in the 
                // shifting matrix when we know how it was calculated. (rows and cols)
                sw.Write("Pen Shift in Y direction: ");
                int index = 0;
                foreach (double d in GlobalSettings.GetInstance().PenYShift)
                {
                    sw.Write(d);
                    Console.Write(d);
                    // A ";" follows every V-th Y value, marking the end of a row. For 9 values
                    // this gives three groups of three.
                    if ((index + 1) % V == 0)
                    {
                        sw.Write(";");
                        Console.Write(";");
                    }
                    sw.Write(" ");
                    Console.Write(" ");
                    index++;
                }
                sw.WriteLine("");
                Console.WriteLine("");
                sw.Write("Pen Shift in X direction: ");
                index = 0;
                foreach (double d in GlobalSettings.GetInstance().PenXShift)
                {
                    sw.Write(d);
                    Console.Write(d);
                    // The X list is split into rows with H instead of V. With a square 3x3 grid
                    // both give the same layout.
                    if ((index + 1) % H == 0)
                    {
                        sw.Write(";");
                        Console.Write(";");
                    }
                    sw.Write(" ");
                    Console.Write(" ");
                    index++;
                }
            }
            Console.WriteLine("");

            #endregion
        }

        #endregion


        #region Private helper functions

        /// <summary>
        /// Called whenever our Eyetracking process detects new Blobs
        /// </summary>
        private void Emitter_Blob(object sender, BlobEventArgs args)
        {
            // Exceptions are logged and swallowed so one bad frame does not break the blob event
            // stream.
            try{
                // Check if we actually found any new blobs.
                if (args != null && args.BlobList != null && args.BlobList.Count > 0
                    && AlignDots.Count > 0 && ActiveDots.Count > 0)
                {
                    // If so, go over all these blobs and check whether they are among
                    // the blobs from our currently active set of dots.
                    for (int k = 0; k < args.BlobList.Count; k++)
                    {
                        Blob b = args.BlobList[k];
                        // Only blobs inside the sensor's calibrated area count; 5 is passed as a
                        // margin.
                        if(Emitter.GetCalibration(b.SensorID).IsPointInside(b.FilteredCenter, 5))
                        {
                            // The 9999,9999 sentinel is far outside the screen, so the first valid
                            // active dot always replaces it.
                            EVector nearestDot = new EVector(9999, 9999);
                            int nearestDotIndex = -1;
                            int nearestDotListIndex = -1;
                            for (int i = 0; i < ActiveDots.Count; i++)
                            {
                                // Sanity check - index out of bounds check.
                                if (ActiveDots[i] >= AlignDots.Count)
                                    continue;

                                EVector dot = AlignDots[ActiveDots[i]];
                                // Distances are measured in screen coordinates between the blob's
                                // filtered center and each target dot.
                                if ((b.FilteredCenter - dot).Length < (b.FilteredCenter - nearestDot).Length)
                                {
                                    nearestDot = dot;
                                    nearestDotIndex = ActiveDots[i];
                                    nearestDotListIndex = i;
                                }
                            }


                            if (nearestDotIndex >= 0 && nearestDotListIndex >= 0)
                            {
                                // Blobs farther than MaxDistance from every active dot are
                                // ignored. That is width/7.5, so 256 px on a 1920-wide screen.
                                double distance = (b.FilteredCenter - nearestDot).Length;
                                if(distance < MaxDistance){
                                    // Progress is 1 - distance/MaxDistance. Example: 64 px off
                                    // with MaxDistance 256 gives 0.75, shown as 75.
                                    double prog = distance / MaxDistance;
                                    if (prog > 1)
                                        prog = 1;
                                    else
                                        prog = 1 - prog;

                                    DotProgress[nearestDotIndex] = (int)(prog * 100);
                                    // Below the threshold percentage the sensor's shift is nudged.
                                    // At or above it the dot counts as aligned.
                                    if (prog < GlobalSettings.GetInstance().LaserAlignAutoCorrectionThreshold / 100.0)
                                    {
                                        // Increment the correction shifting values.
                                        List<double> newXShift = Emitter.GetCalibration(b.SensorID).PenXShift;
                                        List<double> newYShift = Emitter.GetCalibration(b.SensorID).PenYShift;
                                        double deltaX = GlobalSettings.GetInstance().AutoCorrectionSteps;
                                        double deltaY = GlobalSettings.GetInstance().AutoCorrectionSteps;
                                        // Each axis moves by one fixed step toward the dot. The
                                        // step is negative when the blob lies right of or below
                                        // the target, so the correction converges over many
                                        // frames.
                                        if (nearestDot.X < b.FilteredCenter.X)
                                            deltaX *= -1;

                                        if (nearestDot.Y < b.FilteredCenter.Y)
                                            deltaY *= -1;

                                        // The count checks skip the update when this sensor's list
                                        // is shorter than the dot index, which avoids an index
                                        // exception.
                                        if (newXShift.Count > nearestDotIndex) newXShift[nearestDotIndex] += deltaX;
                                        if (newYShift.Count > nearestDotIndex) newYShift[nearestDotIndex] += deltaY;

                                        Console.WriteLine("Dot: " + nearestDot + " blob: " + b.FilteredCenter 
                                            + " nearestDotIndex: " + nearestDotIndex
                                            + " deltaX: " + deltaX
                                            + " deltaY: " + deltaY
                                            + " (b.SensorID): " + b.SensorID);

                                        // The lists are written back so the calibration setter
                                        // runs before the engine update.
                                        Emitter.GetCalibration(b.SensorID).PenXShift = newXShift;
                                        Emitter.GetCalibration(b.SensorID).PenYShift = newYShift;

                                        // Trigger a settings write and graph update
                                        Emitter.UpdateEngineParams(true, b.SensorID);

                                        QtInterface.Instance.SetLaserAlignAccuracy((int)(prog * 100), nearestDotIndex, b.FilteredCenter);

                                        // Update Debug text

                                        String s = "";
                                        
                                        int index = 0;

                                        // The debug grid assumes a square shift list. With 9
                                        // entries it prints 3 rows of 3 "x/y" pairs.
                                        for (int i = 0; i < Math.Sqrt(newXShift.Count); i++)
                                        {
                                            for(int j = 0; j <  Math.Sqrt(newXShift.Count); j++)
                                            {
                                                s += newXShift[index] +"/" + newYShift[index] + "  ";
                                                index++;
                                            }
                                            s += "    ;    ";
                                        }

                                        QtInterface.Instance.SetLaserAlignDebugText(s);
                                    }

                                    else // Is dot aligned? That is almost the same as our threshold.
                                    {
                                        // Stop using that dot
                                        ActiveDots.RemoveAt(nearestDotListIndex);
                                        // The dot is shown as 100 and stays removed from
                                        // ActiveDots, so later blobs near it no longer change its
                                        // shift.
                                        QtInterface.Instance.SetLaserAlignAccuracy(100, nearestDotIndex);

                                        // Check if we have aligned all dots
                                        if (ActiveDots.Count == 0)
                                        {
                                        // About 1 s of UI updates (100 x 10 ms) lets the final
                                        // state be displayed before the window closes.
                                        for (int i = 0; i < 100; i++)
                                        {
                                            System.Threading.Thread.Sleep(10);
                                            QtInterface.Instance.Update();
                                        }
                                        // We have; continue
                                            Dispose();
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }catch(Exception ex){
                // The stack trace is only printed to the console, not rethrown.
                Console.WriteLine("[EyeRIS Laser Alignment]");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }
        #endregion
    }
}

/*
 * Shows live video from sensor devices in a WPF window, with readouts of frame rate, bandwidth,
 * blanking and brightness for each device. The user can set exposure, filter, window and I2C
 * registers, measure focus, and record frames. A background worker polls the device count every
 * 500 ms. When a device appears it opens a source and builds its preview; when none is found it
 * tears everything down or starts a driver install. Each source's NewFrame event feeds
 * source_NewFrame, which draws the frame, reads counters from a frame header and refreshes the
 * labels on the dispatcher about once a second. Per-device state lives in parallel lists that
 * share one index, and power events stop the worker on suspend and restart it on resume.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.Generic;

using TELVAREN.VideoDev.WPF;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using TELVAREN.VideoDev.Windows;
using Microsoft.Win32;
using System.Diagnostics;
using EyeRIS.Driver.Installer;
using System.Windows.Shapes;
using System.Threading;
using System.Reflection;
using System.Net;
using LicenseControl_Logic;
using LicenseControl_Logic.Caching;

namespace TELVAREN.VideoDev.Viewer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Index i of each of these lists belongs to Sources[i]. The worker's connect path adds one
        /// entry to each, and DisposeDevices clears them together, so they must stay the same
        /// length.
        /// </summary>
        private List<VideoPreview> Previews = new List<VideoPreview>();
        private List<VideoSource> Sources = new List<VideoSource>();
        /// <summary>
        /// FrameC counts frames in the current one-second window, or is taken from the frame header
        /// when one is present. FrameD is the second header counter, shown as D-FPS.
        /// </summary>
        private List<int> FrameC = new List<int>();
        private List<int> FrameD = new List<int>();
        /// <summary>
        /// Both values are read from header bytes and shown as they are. FrameSize also feeds the
        /// bandwidth estimate.
        /// </summary>
        private List<int> FrameSize = new List<int>();
        private List<int> Blanking = new List<int>();

        /// <summary>
        /// Filter state sent to every source each time the filter button flips it.
        /// </summary>
        private bool IsSwitched;

        /// <summary>
        /// The worker loop runs while this is true; Suspend and window closing clear it.
        /// </summary>
        private bool IsRunning = true;
        /// <summary>
        /// Set when the worker loop exits, and waited on by the resume path before it restarts the
        /// worker.
        /// </summary>
        private bool HasStopped = false;
        /// <summary>
        /// Cleared when a source starts. It is set again by source_Stopped or the resume path once
        /// Sources is empty.
        /// </summary>
        private bool HasDisconnected = true;
        /// <summary>
        /// While true, the worker opens no further device, so only one source is opened per
        /// connection.
        /// </summary>
        private bool IsConnected = false;
        private BackgroundWorker ConnectionWorker;

        /// <summary>
        /// FPSs holds the last rate shown for each device, and Times holds the start of each
        /// device's counting window. New Times entries are DateTime's default value, so the first
        /// frame's one-second check passes at once.
        /// </summary>
        List<double> FPSs = new List<double>();
        List<DateTime> Times = new List<DateTime>();

        /// <summary>
        /// Position in VideoGrid coordinates, used for the brightness-at-point readout.
        /// </summary>
        private Point MousePosition = new Point(0, 0);

        /// <summary>
        /// Created once, sized to the first connected source. It stays null if creation throws, and
        /// then focus measuring does nothing.
        /// </summary>
        private FocusMeasure MeasureFocus;
        private bool IsFocusMeasure;
        private bool IsAutoExposure;

        private Recorder Rec;
        private bool IsRecording;


        public MainWindow()
        {
            // Registers under a name built from the assembly version. LicenseControl.Start runs
            // only when the call returns true.
            bool result = SilentRegistration.RegisterAndCheckBlocked("SensorViewer-" + Assembly.GetExecutingAssembly().GetName().Version.ToString(), (WebProxy)null);
            if (result == true) {
                LicenseControl.Start(15, "SensorViewer-" + Assembly.GetExecutingAssembly().GetName().Version.ToString(), true);
            }

            // Model is static and shared by all code that reads it. The worker later overwrites it
            // with the model of whichever device connected.
            VideoSource.Model = DeviceModel.Eyeris3;
            InitializeComponent();

            // The program exits if another program holding the sensor is running. This program's
            // own names are compared with > 1 because the current process counts as one of them.
            if (System.Diagnostics.Process.GetProcessesByName("EyeRIS").Length > 0 ||
                System.Diagnostics.Process.GetProcessesByName("IWB").Length > 0 ||
                System.Diagnostics.Process.GetProcessesByName("Sensor Viewer").Length > 1 ||
                System.Diagnostics.Process.GetProcessesByName("EyeRIS 3.0").Length > 0 ||
                System.Diagnostics.Process.GetProcessesByName("SensorViewer3").Length > 1 ||
                System.Diagnostics.Process.GetProcessesByName("Sensor-Viewer-v3").Length > 1 ||
                System.Diagnostics.Process.GetProcessesByName("Solvenex Sensor Viewer").Length > 0)
            {
                MessageBox.Show("An application is already accessing the sensor. Please close it first.");
                Environment.Exit(1);
            }

            this.Closing += new System.ComponentModel.CancelEventHandler(MainWindow_Closing);

            // Model was set to Eyeris3 just above, so at this point the E3 prefix is the branch
            // taken.
            if (VideoSource.Model == DeviceModel.Eyeris3) {
                this.Title = "E3 " + this.Title;
            } else if (VideoSource.Model == DeviceModel.Eyeris3_e2k) {
                this.Title = "E2 " + this.Title;
            }

            Rec = new Recorder();

            // The worker runs the device polling loop until IsRunning is cleared. It sets
            // HasStopped on exit so the resume path can restart it.
            ConnectionWorker = new BackgroundWorker();
            ConnectionWorker.DoWork += new DoWorkEventHandler(
                delegate(object sender, DoWorkEventArgs args)
                {
                    this.IsRunning = true;

                    while (this.IsRunning)
                    {
                        this.HasStopped = false;

                        // A device whose window start has not been reset for 2000 ms is getting no
                        // frames, so its counters are zeroed and its FPS shows 0. If frames stop
                        // at time t, the label shows 0 from about t+2 s, and this repeats on every
                        // 500 ms pass.
                        for (int i = 0; i < this.Times.Count; i++)
                        {
                            DateTime dt = this.Times[i];
                            if ((DateTime.Now - dt).TotalMilliseconds >= 2000)
                            {
                                this.FrameC[i] = 0;
                                this.FrameD[i] = 0;

                                // Dispatcher.Invoke blocks until the delegate has run, so the
                                // captured loop variable i still holds this iteration's value.
                                this.Dispatcher.Invoke(new Action(
                                                 delegate()
                                                 {
                                                     this.FPSs[i] = this.FrameC[i];

                                                     int count = 0;
                                                     this.FPSLabel.Content = "FPS:";
                                                     foreach (double d in this.FPSs)
                                                     {
                                                         int fps = (int)d;
                                                         count++;
                                                         this.FPSLabel.Content += " (" + count + ") " + fps;
                                                     }
                                                 }));
                            }
                        }

                        // SensorNum is read for each model by switching the static Model in turn;
                        // then the model is set back, so a connected device keeps the model it
                        // was found with.
                        DeviceModel model = VideoSource.Model;
                        VideoSource.Model = DeviceModel.Eyeris3_e2k;
                        int sensorNumE2 = VideoSource.SensorNum;
                        VideoSource.Model = DeviceModel.Eyeris3;
                        int sensorNumE3 = VideoSource.SensorNum;
                        VideoSource.Model = model;

                        // && binds tighter than ||, so a model matches when its count is positive
                        // and at least Sources.Count. With no sources and sensorNumE3 = 1, 1 >= 0
                        // takes the connect path. With one source open, 1 >= 1 stays true, so only
                        // IsConnected stops a second open.
                        if (sensorNumE3 > 0 && sensorNumE3 >= Sources.Count || sensorNumE2 > 0 && sensorNumE2 >= Sources.Count)
                        {
                            if (this.IsConnected == false)
                            {
                                Console.WriteLine("New device found, connecting");

                                VideoSource source = null;
                                // E3 is chosen when both models report devices.
                                if (sensorNumE3 > 0) {
                                    VideoSource.Model = DeviceModel.Eyeris3; //Remember which sensor model just connected
                                    // The new source takes the next free index, which is the index
                                    // its list entries get below.
                                    source = new CySensorWindowsVideoSource3(this.Sources.Count);
                                } else if(sensorNumE2 > 0) {
                                    VideoSource.Model = DeviceModel.Eyeris3_e2k; //Remember which sensor model just connected
                                    source = new CySensorWindowsVideoSource(this.Sources.Count);
                                }

                                source.Start();
                                this.HasDisconnected = false;
                                // Switching the filter on and then off leaves the filter off.
                                source.SwitchFilter(true);
                                source.SwitchFilter(false);

                                // Starts with the window covering the full frame.
                                source.SetWindow(0, 0, source.FrameWidth, source.FrameHeight);

                                this.Sources.Add(source);

                                // Each parallel list gets one entry at the same index as the
                                // source just added.
                                this.FPSs.Add(0);
                                this.Times.Add(new DateTime());
                                this.FrameC.Add(0);
                                this.FrameD.Add(0);

                                this.FrameSize.Add(0);
                                this.Blanking.Add(0);

                                // Focus measuring is set up only for the first device. If it
                                // fails, the focus tools are disabled on the UI thread and the
                                // error is logged.
                                if (this.MeasureFocus == null)
                                {
                                    try
                                    {
                                        this.MeasureFocus = new FocusMeasure(source.FrameWidth, source.FrameHeight);
                                    }
                                    catch (Exception e)
                                    {
                                        this.Dispatcher.Invoke(new Action(() =>
                                        {
                                            this.FocusToolsBox.IsEnabled = false;
                                        }));
                                        Console.WriteLine("CyFocusTool.dll problem:");
                                        Console.WriteLine(e.Message);
                                        Console.WriteLine(e.StackTrace);
                                    }
                                }

                                // Preview and labels are built on the UI thread, because WPF
                                // elements belong to the dispatcher thread.
                                this.Dispatcher.Invoke(new Action(
                                            delegate()
                                            {
                                                VideoPreview preview = new VideoPreview(source.FrameWidth, source.FrameHeight);
                                                this.VideoGrid.Children.Add(preview);

                                                VideoGrid.MaxHeight = source.FrameHeight;

                                                this.Previews.Add(preview);

                                                this.WidthLabel.Content = "Width: " + source.FrameWidth;
                                                this.HeightLabel.Content = "Height: " + source.FrameHeight;

                                                BatchIdText.Text = source.GetBatchId().ToString();

                                                // The E2 default of 200000 is above ushort's maximum
                                                // of 65535. Only the int branch of
                                                // ConfirmShutterBtn_Click can parse it, and that
                                                // branch is the one taken when Model is e2k.
                                                if (VideoSource.Model == DeviceModel.Eyeris3_e2k)
                                                {
                                                    this.ShutterBox.Text = "200000";
                                                }
                                                // Called with null arguments to push the ShutterBox
                                                // value to every source.
                                                ConfirmShutterBtn_Click(null, null);

                                                if (this.IsFocusMeasure == true)
                                                {
                                                    this.FocusMeasureGrid.Visibility = System.Windows.Visibility.Visible;
                                                }

                                                // NewFrame is subscribed only after the preview and
                                                // all list entries exist, so source_NewFrame finds
                                                // index i in every list.
                                                source.NewFrame += new NewFrameHandler(source_NewFrame);
                                            }));
                                // Set only after Invoke has returned, so the UI setup is complete
                                // before the worker stops looking for devices.
                                this.IsConnected = true;
                            }
                        }
                        else
                        {
                            // No matching device while connected means the device is gone, so the
                            // UI, the lists and the sources are torn down.
                            if (this.IsConnected)
                            {
                                DisposeDevices();
                                this.Sources.Clear();
                            }

                            // When no E3 source is seen but the device is present without a
                            // driver, the worker waits 2 s and installs the E3 driver. The E2
                            // check follows the same pattern.
                            if (CySensorWindowsVideoSource3.SensorNum == 0 && DriverInstaller.IsEyeris3Connected() && !DriverInstaller.isEyeris3DriverInstalled())
                            {
                                Thread.Sleep(2000);
                                DriverInstaller.InstallDriver("E3");
                            }
                            else if (CySensorWindowsVideoSource.SensorNum == 0 && DriverInstaller.IsEyeris2Connected() && !DriverInstaller.isEyeris2DriverInstalled())
                            {
                                Thread.Sleep(2000);
                                DriverInstaller.InstallDriver("E2");
                            }
                        }

                        // Polling interval; it also bounds how long a Suspend waits for the loop
                        // to exit.
                        Thread.Sleep(500);
                    }

                    this.HasStopped = true;

                });

            this.ConnectionWorker.RunWorkerAsync();

            SystemEvents.PowerModeChanged += OnPowerChange;
        }

        /// <summary>
        /// Subscribed only by the resume path. It unsubscribes itself, drops the stopped source
        /// from Sources, and sets HasDisconnected once the list is empty, which releases the wait
        /// in OnPowerChange.
        /// </summary>
        void source_Stopped(object sender, EventArgs e)
        {
            Console.WriteLine("Device reports it has disconnected");
            (sender as VideoSource).Stopped -= source_Stopped;

            if (this.Sources.Contains(sender as VideoSource))
            {
                Console.WriteLine("Removing from list");
                this.Sources.Remove(sender as VideoSource);
            }

            if (this.Sources.Count == 0)
            {
                Console.WriteLine("Sources list is empty, set flag");
                this.HasDisconnected = true;
            }
        }

        /// <summary>
        /// Resets the labels to text with no values, detaches frame handlers, clears every parallel
        /// list except Sources, and stops E3 sources. Callers clear Sources themselves.
        /// </summary>
        void DisposeDevices()
        {
            this.Dispatcher.Invoke(new Action(
                delegate()
                {
                    this.VideoGrid.Children.Clear();
                    this.WidthLabel.Content = "Width: ";
                    this.HeightLabel.Content = "Height: ";
                    this.FPSLabel.Content = "FPS: ";
                    this.DFPSLabel.Content = "D-FPS: ";
                    this.FrameSizeLabel.Content = "Frame: ";
                    this.BrightnessLabel.Content = "Total Bright. (0-255): ";
                    this.BlankingLabel.Content = "H-Blank.:";
                    this.BandwidthLabel.Content = "Est. Bandw: ";
                    this.FocusMeasureGrid.Visibility = System.Windows.Visibility.Hidden;
                }));

            // Frames stop before the lists they index are cleared.
            foreach (IVideoSource src in Sources)
                src.NewFrame -= source_NewFrame;

            // Preview controls were already removed from VideoGrid in the Invoke above.
            this.Previews.Clear();

            this.Times.Clear();
            this.FPSs.Clear();
            this.FrameC.Clear();
            this.FrameD.Clear();
            this.FrameSize.Clear();
            this.Blanking.Clear();

            this.IsConnected = false;
            foreach (IVideoSource src in Sources)
            {
                // The check reads the static Model, so it applies to all sources at once. E2
                // sources are left running.
                if (VideoSource.Model != DeviceModel.Eyeris3_e2k)
                {
                    src.Stop();
                }
            }
        }

        /// <summary>
        /// Runs on the thread that raises SystemEvents, so it can block with Sleep without freezing
        /// the window.
        /// </summary>
        void OnPowerChange(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    // Waits for the worker loop to end after Suspend cleared IsRunning.
                    // RunWorkerAsync below throws if the previous run is still busy.
                    while (this.HasStopped == false)
                    {
                        Thread.Sleep(100);
                    }
                    // The Stop calls in DisposeDevices then report back through source_Stopped,
                    // which empties Sources.
                    foreach (IVideoSource src in Sources) {
                        src.Stopped += source_Stopped;
                    }
                    DisposeDevices();
                    // No source left, or E2 sources, which are not stopped, report no stop: the
                    // list is emptied here instead.
                    if (this.Sources.Count == 0 || VideoSource.Model == DeviceModel.Eyeris3_e2k)
                    {
                        this.Sources.Clear();
                        this.HasDisconnected = true;
                    }

                    // Waits until every stopped source has been removed and HasDisconnected is
                    // set.
                    while (this.HasDisconnected == false)
                    {
                        Thread.Sleep(100);
                    }
                    // The new run sets IsRunning true again and starts polling from an empty
                    // Sources list.
                    this.ConnectionWorker.RunWorkerAsync();

                    Console.WriteLine("PC resumed from sleep state");
                    break;

                case PowerModes.Suspend:
                    // The worker sees this within one 500 ms pass and exits, setting HasStopped.
                    this.IsRunning = false;
                    Console.WriteLine("PC went into sleep state");
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Ends the polling loop and, for E3 devices, turns the laser off before stopping each
        /// source.
        /// </summary>
        void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            this.IsRunning = false;
            if (VideoSource.Model != DeviceModel.Eyeris3_e2k) {
                foreach (VideoSource source in Sources) {
                    source.setLaser(false);
                    source.Stop();
                }
            }
        }

        /// <summary>
        /// Finds the sender's index and then runs recording, focus, auto exposure, drawing and
        /// counting for that index. The i &lt; Previews.Count check skips a source that has no
        /// preview yet.
        /// </summary>
        unsafe void source_NewFrame(object sender, IntPtr frame)
        {
            for (int i = 0; i < this.Sources.Count; i++)
            {
                if ((this.Sources[i] == sender) && (i < this.Previews.Count))
                {
                    VideoPreview preview = this.Previews[i];

                    if (this.IsRecording == true)
                    {
                        // While recording, every frame is saved before it is drawn.
                        this.Rec.SaveImage(frame, this.Sources[i].FrameWidth, this.Sources[i].FrameHeight);
                    }


                    if (preview != null)
                    {
                        int avgFocus = 0;
                        if (this.MeasureFocus != null &&
                            this.IsFocusMeasure == true)
                        {
                            // Process returns the NG flag and writes the average focus, which the
                            // UI shows in red for NG and green for OK.
                            bool isNG = this.MeasureFocus.Process(frame, out avgFocus);

                            this.Dispatcher.Invoke(new Action(
                                       delegate()
                                       {
                                           SolidColorBrush brush = new SolidColorBrush(isNG ? Colors.Red : Colors.Green);
                                           this.FocusValue.Text = "Focus: " + avgFocus.ToString();
                                           this.OuterFocusCircle.Stroke = brush;
                                           this.InnerFocusCircle.Fill = brush;
                                           this.InnerFocusCircle.Stroke = brush;
                                           this.IsNgValue.Text = isNG ? "NG" : "OK";
                                           this.IsNgValue.Foreground = brush;
                                       }));
                        }

                        if (this.IsAutoExposure == true)
                        {
                            // Runs inside Invoke so it can read TargetBrightnessBox on the UI
                            // thread. The exposure returned by AdaptExposure is written to
                            // ShutterBox, and text that does not parse skips the step.
                            this.Dispatcher.Invoke(new Action(
                                delegate()
                                {
                                    ushort target = 0;
                                    if (ushort.TryParse(this.TargetBrightnessBox.Text, out target))
                                    {
                                        int exposure = AutoExposure.AdaptExposure(target, frame, this.Sources[i]);

                                        this.ShutterBox.Text = exposure.ToString();
                                    }
                                }));
                        }

                        preview.DrawFrame(frame);

                        // When the first byte is 0xb, the next bytes are read as little-endian
                        // header fields. Bytes 1–2 give FrameC, 3–4 FrameD, 5–6 Blanking and 7–10
                        // a 32-bit FrameSize. For example, bytes 1 and 2 of 0x1E and 0x00 give
                        // FrameC = 30.
                        byte* dataPtr = (byte*)frame;
                        if ((int)dataPtr[0] == 0xb) {
                            this.FrameC[i] = (((int)dataPtr[1]) | ((int)(dataPtr[2]) << 8));
                            this.FrameD[i] = (((int)dataPtr[3]) | ((int)(dataPtr[4]) << 8));

                            this.Blanking[i] = (((int)dataPtr[5]) | ((int)(dataPtr[6]) << 8));
                            this.FrameSize[i] = (((int)dataPtr[7]) |
                                                 ((int)(dataPtr[8]) << 8) |
                                                 ((int)(dataPtr[9]) << 16) |
                                                 ((int)(dataPtr[10]) << 24));
                        }
                        else
                        {
                            // Without a header, frames are counted here and the count becomes the
                            // FPS when the second ends.
                            this.FrameC[i]++;
                        }


                        // About once a second the labels for every device are rebuilt, then this
                        // device's window start and frame count are reset.
                        if ((DateTime.Now - this.Times[i]).TotalMilliseconds >= 1000)
                        {
                            this.Dispatcher.Invoke(new Action(
                                                 delegate()
                                                 {
                                                     // With a header this is the device's own counter;
                                                     // otherwise it is the number of frames counted in
                                                     // the past second.
                                                     this.FPSs[i] = this.FrameC[i];

                                                     int count = 0;
                                                     this.FPSLabel.Content = "FPS:\t";
                                                     foreach (double d in this.FPSs)
                                                     {
                                                         int fps = (int)d;
                                                         count++;
                                                         this.FPSLabel.Content += " (" + count + ") " + fps;
                                                     }

                                                     count = 0;
                                                     this.DFPSLabel.Content = "D-FPS:\t";
                                                     foreach (int d in this.FrameD)
                                                     {
                                                         count++;
                                                         this.DFPSLabel.Content += " (" + count + ") " + d;
                                                     }

                                                     count = 0;
                                                     this.FrameSizeLabel.Content = "Frame:\t";
                                                     foreach (int d in this.FrameSize)
                                                     {
                                                         count++;
                                                         this.FrameSizeLabel.Content += " (" + count + ") " + d;
                                                     }

                                                     count = 0;
                                                     this.BandwidthLabel.Content = "Bandw.:\t";
                                                     for (int x = 0; x < this.FPSs.Count; x++)
                                                     {
                                                         count++;
                                                         double bw = 0;
                                                         if (this.FPSs[x] > 1)
                                                         {
                                                             // Estimated rate in MBit/s is FrameSize × FPS / 10^6
                                                             // × 8, with floating-point division because FPSs is
                                                             // double. FrameSize 1,000,000 at 30 FPS gives 30 × 8
                                                             // = 240 MBit/s. Rates of 1 or less show 0.
                                                             bw = ((this.FrameSize[x] * this.FPSs[x]) / 1000 / 1000) * 8;
                                                         }
                                                         this.BandwidthLabel.Content += " (" + count + ") " + (int)Math.Round(bw);
                                                     }
                                                     this.BandwidthLabel.Content += " MBit/s";

                                                     count = 0;
                                                     this.BlankingLabel.Content = "H-Blank.:\t";
                                                     foreach (int d in this.Blanking)
                                                     {
                                                         count++;
                                                         this.BlankingLabel.Content += " (" + count + ") " + d;
                                                     }

                                                     // Brightness is taken from the frame that triggered
                                                     // this update, with the mouse position giving the
                                                     // point readout.
                                                     this.BrightnessLabel.Content = "Total Bright. (0-255): " + AutoExposure.BrightnessOf(frame, this.Sources[i].FrameWidth, this.Sources[i].FrameHeight);

                                                     this.BrightnessAtLabel.Content = "Bright. (0-255) at X: " + (int)this.MousePosition.X + " / Y: " + (int)this.MousePosition.Y + " = " + AutoExposure.BrightnessAt(frame, this.Sources[i].FrameWidth, this.Sources[i].FrameHeight, (int)this.MousePosition.X, (int)this.MousePosition.Y);
                                                 }));
                            // Reset after Invoke returns, so the labels show the counts of the
                            // window that just ended.
                            this.Times[i] = DateTime.Now;
                            this.FrameC[i] = 0;
                        }
                    }
                }
            }
        }


        #region Button Events

        /// <summary>
        /// The address is parsed as hexadecimal, so "1F" gives 31. The value is parsed as a decimal
        /// ushort. Both are written to every source.
        /// </summary>
        private void WriteBtn_Click(object sender, RoutedEventArgs e)
        {
            byte addr = 0;
            ushort val = 0;

            try
            {
                addr = Convert.ToByte(this.AddrBox.Text, 16);
            }
            catch (Exception)
            {
                MessageBox.Show("Invalid address!");
                return;
            }

            if (ushort.TryParse(this.ValueBox.Text, out val))
            {
                foreach (IVideoSource src in Sources)
                {
                    src.WriteI2C(addr, val);
                }
            }
            else
            {
                MessageBox.Show("Invalid value!");
            }
        }

        private void SwitchFilterBtn_Click(object sender, RoutedEventArgs e)
        {
            this.IsSwitched = !this.IsSwitched;

            foreach (IVideoSource src in Sources)
            {
                src.SwitchFilter(this.IsSwitched);
            }
        }

        /// <summary>
        /// E3 exposure must fit a ushort, so values up to 65535 are accepted. Other models parse an
        /// int, and text that does not parse changes nothing.
        /// </summary>
        private void ConfirmShutterBtn_Click(object sender, RoutedEventArgs e)
        {
            if (VideoSource.Model == DeviceModel.Eyeris3)
            {
                ushort shutter = 0;

                if (ushort.TryParse(this.ShutterBox.Text, out shutter))
                {
                    foreach (IVideoSource src in Sources)
                    {
                        src.Exposure = shutter;
                    }
                }
            }
            else
            {
                int shutter = 0;

                if (int.TryParse(this.ShutterBox.Text, out shutter))
                {
                    foreach (IVideoSource src in Sources)
                    {
                        src.Exposure = shutter;
                    }
                }
            }
        }

        /// <summary>
        /// After toggling focus, IsAutoExposure is set false and then flipped by
        /// ToggleAutoExposure_Click. Each click here therefore ends with auto exposure enabled and
        /// its button reading "Disable AutoExposure".
        /// </summary>
        private void ToggleFocusMeasure_Click(object sender, RoutedEventArgs e)
        {
            this.IsFocusMeasure = !this.IsFocusMeasure;

            if (this.IsFocusMeasure == true)
            {
                this.FocusMeasureGrid.Visibility = Visibility.Visible;
                this.ToggleFocusMeasure.Content = "Stop Focus Measure";
            }
            else
            {
                this.FocusMeasureGrid.Visibility = Visibility.Hidden;
                this.ToggleFocusMeasure.Content = "Measure Focus";
            }

            this.IsAutoExposure = false;
            this.ToggleAutoExposure_Click(this, null);
        }

        private void ToggleAutoExposure_Click(object sender, RoutedEventArgs e)
        {
            this.IsAutoExposure = !this.IsAutoExposure;

            if (this.IsAutoExposure == true)
            {
                this.ToggleAutoExposure.Content = "Disable AutoExposure";
            }
            else
            {
                this.ToggleAutoExposure.Content = "Enable AutoExposure";
            }
        }

        private void VideoGrid_MouseMove(object sender, MouseEventArgs e)
        {
            this.MousePosition = e.GetPosition(this.VideoGrid);
        }

        /// <summary>
        /// Applies only when all six fields parse and width and height are positive. The window is
        /// sent to every source, and the binning values are only written to the console.
        /// </summary>
        private void SetWindowBtn_Click_1(object sender, RoutedEventArgs e)
        {
            int x = 0;
            int y = 0;
            int w = 0;
            int h = 0;

            int rowBinning = 1;
            int colBinning = 1;

            if (Int32.TryParse(this.XText.Text, out x) &&
                Int32.TryParse(this.YText.Text, out y) &&
                Int32.TryParse(this.WidthText.Text, out w) &&
                Int32.TryParse(this.HeightText.Text, out h) &&
                Int32.TryParse(this.RowBinningText.Text, out rowBinning) &&
                Int32.TryParse(this.ColBinningText.Text, out colBinning) &&
                w > 0 && h > 0)
            {
                foreach (IVideoSource src in Sources)
                {
                    bool succesful = src.SetWindow(x, y, w, h);
                    Console.WriteLine("Setting windows size: " + succesful);
                    Console.WriteLine("Setting binning: " + rowBinning + " x " + colBinning);
                }
            }
        }

        #endregion


        #region Recorder
        /// <summary>
        /// IsChecked is a nullable bool. The first start asks for a folder, and a cancelled dialog
        /// leaves Path null, which unchecks the button. A stored Path whose folder is missing gets
        /// the folder recreated.
        /// </summary>
        private void RecordBtn_Click_1(object sender, RoutedEventArgs e)
        {
            if (this.RecordBtn.IsChecked == true &&
                this.RecordBtn.IsChecked != null)
            {
                if (this.Rec.Path == null)
                {
                    var dlg = new System.Windows.Forms.FolderBrowserDialog();

                    System.Windows.Forms.DialogResult result = dlg.ShowDialog();
                    if (result == System.Windows.Forms.DialogResult.OK)
                    {
                        this.Rec.Path = dlg.SelectedPath;
                    }
                }
                else
                {
                    if (!Directory.Exists(this.Rec.Path))
                    {
                        Directory.CreateDirectory(this.Rec.Path);
                    }
                }

                if (this.Rec.Path == null)
                {
                    this.RecordBtn.IsChecked = false;
                }
                else
                {
                    this.RecordBtn.Content = "Stop Recording";
                    this.IsRecording = true;
                }
            }
            else
            {
                this.RecordBtn.Content = "Start Recording";
                this.IsRecording = false;

                if (this.Rec.Path != null)
                {
                    // Stopping opens the recording folder through the shell.
                    System.Diagnostics.Process.Start(this.Rec.Path);
                }
            }
        }     

        #endregion
    }
}

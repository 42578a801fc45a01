/*
 * Starts the application in two stages. Main may first wait out a reconnect delay, then waits for
 * the Qt side to report AppStarted before it calls Start. Start configures logging and licensing,
 * picks the device model from the sensor count, shows the splash and hands the rest to a
 * high-priority thread. That thread decides the start mode and wires the event handler. On
 * WindowsInitFinished it starts the facade, closes the splash, optionally runs automatic
 * calibration and checks for updates, then passes the title and texts to the Qt interface.
 */
using System;
using System.Reflection;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Threading;
using TELVAREN_AutoType;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.VideoDev;
using log4net.Config;

using TELVAREN.Update;
using TELVAREN.Update.Helper;
using AutoStarter;
using log4net;
using LicenseControl_Logic;

namespace TELVAREN.EyeRIS.UI
{
    class MainClass
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(MainClass));

        public static void Main(string[] args)
        {
            //args 0 : restart|reboot|ac
            if (args.Length > 0)
            {
                // Only the first argument is inspected, and any value containing "reboot" in any
                // case counts, such as "Reboot_now". The wait happens only when the HDBaseT2 extra
                // interface is selected.
                if (args[0].ToLower().Contains("reboot"))
                {
                    if (GlobalSettings.GetInstance().ExtraInterface == InterfaceSelector.ExtraInterfaceHDBaseT2)
                    {
                        // Sleeps for the configured reconnect delay on Main's thread, before the
                        // Qt application is even started.
                        Thread.Sleep(GlobalSettings.GetInstance().ReconnectDelayAfterSleepWithHDBaseT);
                    }
                }
            }
                

            // The handler is attached before StartApp is called, so the rest of startup runs only
            // once the Qt side reports AppStarted. Every other button type is ignored here.
            QtInterface.Instance.ButtonClickedUpdate += (source, bargs) => {

                if (bargs.Type == ButtonType.AppStarted){

                    Console.WriteLine("App started!");
                    MainClass.Start(args);
                }
            
            };

            Console.WriteLine("calling start app");
            QtInterface.Instance.StartApp();
            Console.WriteLine("Start app finished ");
        }

        public static void Start(string[] args){

            // Logging configuration is loaded from the application configuration file before
            // registration and licensing run.
            XmlConfigurator.Configure();

            // The product string is "EyeRIS-" followed by the four-part assembly version. The
            // license check starts only when registration reports success.
            bool RegistartionSuccess = SilentRegistration.RegisterAndCheckBlocked("EyeRIS-" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            if (RegistartionSuccess)
                LicenseControl.Start(15, "EyeRIS-" + Assembly.GetExecutingAssembly().GetName().Version.ToString(), true);

            // E3 is assumed first, and the video and settings models are always set together so
            // they stay in agreement.
            VideoSource.Model = DeviceModel.E3;
            GlobalSettings.Model = EDeviceModel.E3;
            
            Console.WriteLine(OSHelper.GetCurrentOS() + " " + VideoSource.SensorNum);
            //No device. or less 
            if ((((OSHelper.GetCurrentOS() == OS.Linux) || (OSHelper.GetCurrentOS() == OS.Mac)) && (VideoSource.SensorNum == 0))
                || ((OSHelper.GetCurrentOS() == OS.Windows) && (VideoSource.SensorNum == 0)))
            {
                Console.WriteLine("Device model is E2");
                VideoSource.Model = DeviceModel.E2;
                GlobalSettings.Model = EDeviceModel.E2;
            }

            GlobalSettings.GetInstance().Reload();

            // The splash is shown before the initialization thread starts, so it is visible while
            // that thread works. The Splash setting is passed as its integer value.
            QtInterface.Instance.ShowFirstLoading((int) GlobalSettings.GetInstance().Splash);

            var thread = new Thread(() =>
            {
                // Everything below, including the final QtInterface.Run call, happens on this
                // thread rather than on the caller's thread.
                Thread.CurrentThread.Priority = ThreadPriority.Highest;
                Console.WriteLine("Initialization Thread started");
                bool restartAC = false;
                if (args.Length > 0)
                {
                    // Unlike the reboot check, this needs an exact, case-sensitive match. Only
                    // "restart_ac" skips the instance check and later triggers automatic
                    // calibration.
                    if (args[0] == "restart_ac")
                        restartAC = true;
                }

                if (OSHelper.GetCurrentOS() == OS.Windows)
                {
                    // Auto-start is applied only on Windows, and it follows the IsAutoStart
                    // setting on each launch.
                    AutoStartManager manager = new AutoStartManager();
                    manager.SetAutoStart(GlobalSettings.GetInstance().IsAutoStart);
                }
                
                // sensorCount encodes the start mode: -1 means another instance runs, 0 means no
                // sensor, and higher values are the number of sensors.
                int sensorCount = VideoSource.SensorNum;
                // With restart_ac, IsInstanceRunning is never called, so neither its process scan
                // nor its Linux file write happens.
                if (!restartAC && IsInstanceRunning())
                {
                    sensorCount = -1;
                }

                // For example, two sensors with IsEBEnabled false become 1. The values -1 and 0
                // pass through unchanged.
                if (!GlobalSettings.GetInstance().IsEBEnabled && sensorCount > 1) //if eyebuddy is not enabled, but it has e2 and eb connected, force close eb db
                    sensorCount = 1;

                var handler = new QtEventHandler();
                // The second argument tells the handler whether this process may proceed. It is
                // false only in the already-running case (-1).
                handler.Handle(QtInterface.Instance, sensorCount != -1);

                GlobalSettings.GetInstance().EyeRISModel = VideoSource.Model;

                UpdaterUtils.CacheInstallationPath();

                // This closure captures sensorCount, restartAC and handler from this thread. Only
                // WindowsInitFinished is acted on.
                QtInterface.Instance.ButtonClickedUpdate += (source, bargs) =>
                {
                    if (bargs.Type == ButtonType.WindowsInitFinished)
                    {

                    // Nothing is started when no sensor is present or another instance runs (sensorCount 0
                    // or -1).
                    if (sensorCount > 0) //if some sensor is connected
                    {
                        GlobalSettings.GetInstance().Reload(); //To get real resolution, we must wait for loading gui, because of qt

                        QtInterface.Instance.SetText();

                        if (GlobalSettings.GetInstance().IsLC) QtInterface.Instance.SetLCEB();
                        Console.WriteLine("Start facade: " + GlobalSettings.GetInstance().IsLC);
                        // Emitter and Calib are handed to the handler only when the facade starts
                        // successfully. On failure, the handler keeps whatever it had before.
                        if (StartFacade.Instance.Run(handler))
                        {
                            handler.Emitter = StartFacade.Instance.Emitter;


                            handler.Calib = StartFacade.Instance.Calib;
                        }
                        // The one-second pause before closing the splash is skipped on Mac.
                        if(OSHelper.GetCurrentOS() != OS.Mac) Thread.Sleep(1000);
                        
                        // The flag is true when calibration is missing or a disturbance was found.
                        // The sensorCount > 0 term always holds inside this branch.
                        QtInterface.Instance.CloseSplash(
                            (!StartFacade.Instance.IsCalibrated ||
                             StartFacade.Instance.DisturbanceDetected) && sensorCount > 0);

                        if(StartFacade.Instance.DisturbanceDetected)
                            QtInterface.Instance.ShowDisturbanceInfo();

                        // For restart_ac, after a short pause the window is shown and the
                        // automatic calibration button is pressed programmatically.
                        if (restartAC)
                        {
                            Thread.Sleep(500);
                            QtInterface.Instance.ShowWindow();
                            QtInterface.Instance.TriggerButtonPress(ButtonType.AutomaticCalibration);
                        }

                        // The availability check runs on a BackgroundWorker thread, off the thread
                        // that raised this event. When an update exists, it shows the notice and a
                        // localized tooltip.
                        var checkUpdates = new BackgroundWorker();
                        checkUpdates.DoWork += (sender, e) =>
                        {
                            if (Updater.IsUpdateAvailable)
                            {
                                Console.WriteLine("Update: Available.");
                                QtInterface.Instance.ShowUpdatesAvailable();
                                QtInterface.Instance.ShowTooltip(LangSource.Get("updateAvailableTooltip"));
                            }
                            else
                                Console.WriteLine("Update: Not available.");

                        };
                        // The background check and the downloader launch both depend on CanUpdate.
                        if (GlobalSettings.GetInstance().CanUpdate)
                            checkUpdates.RunWorkerAsync();

                        if (GlobalSettings.GetInstance().CanUpdate)
                        {
                            try
                            {
                                // The downloader is looked up in the current working directory,
                                // which is not necessarily the executable's folder. If it can't be
                                // started, the failure is only written to the console.
                                Process.Start(Directory.GetCurrentDirectory() + "/downloader.exe");
                            }
                            catch
                            {
                                Console.WriteLine("Will not update until started from intellispace shortcut ");

                            }
                        }
                    }
                    }
                };


                // The title is the white label name, the no-device name when sensorCount is 0, or the E2
                // or E3 name.
                QtInterface.Instance.Run(sensorCount,
                                            GlobalSettings.GetInstance().IsWhiteLabel
                                                ? LangSource.Get("AppNameWL")
                                                : (sensorCount == 0
                                                       ? LangSource.Get("NoDeviceAppName")
                                                       : (VideoSource.Model == DeviceModel.E2
                                                              ? LangSource.Get("AppName")
                                                              : LangSource.Get("AppName_v3"))),
                                                                   LangSource.Get("notConnectedText2"), LangSource.Get("alreadyRunningText"),
                                                                   LangSource.Get("openBtnText"), LangSource.Get("exitBtnText"),
                                                                   Assembly.GetExecutingAssembly().GetName().Version.ToString()
                                           );
            });

            Console.WriteLine("Starting initialization thread");
            // Start returns right after launching the thread, and all further initialization
            // continues there.
            thread.Start();
        }

        /// <summary>
        /// On Linux, an earlier process ID stored in processID.txt counts as running only if it
        /// belongs to mono-sgen; otherwise, or on any failure, the file gets the current ID.
        /// </summary>
        public static bool IsInstanceRunning()
        {
            if (OSHelper.GetCurrentOS() == OS.Linux)
            {
                try
                {
                    //Try to get the old runinngs id
                    string id = File.ReadAllText("processID.txt");
                    //Try to get the process based on that ID
                    if (Process.GetProcessById(int.Parse(id)).ProcessName.Equals("mono-sgen"))
                        return true;
                    // The ID now belongs to another program: this instance takes it over.
                    File.WriteAllText("processID.txt", Process.GetCurrentProcess().Id.ToString());

                }
                catch (Exception)
                {
                    //in case the process file does not exist, write it
                    File.WriteAllText("processID.txt", Process.GetCurrentProcess().Id.ToString());
                }
            }
            else
            {
                // On every platform other than Linux, the check scans all running processes by
                // name instead of using a file.
                var processes = Process.GetProcesses();
                var ownId = Process.GetCurrentProcess().Id;
                // This is the executable's own name minus ".exe": "EyeRIS.exe" gives "EyeRIS". Any
                // other process whose name contains it counts as a running instance.
                var ownName = AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "");
                for (var i = 0; i < processes.Length; i++)
                {
                    // Errors for a single process, such as one exiting while it is read, are
                    // swallowed so the scan goes on.
                    try
                    {
                        var process = processes[i];
                        var name = process.ProcessName;
                        var id = process.Id;
                        // Matching is a case-sensitive substring search, and the own process is
                        // excluded by ID. For example, a process named "EyeRIS Setup" also counts.
                        if (id != ownId && (name.Contains(ownName) || name.Contains("IWB Setup") || name.Contains("IWB") ||
                                            name.Contains("EyeRIS") || name.Contains("EyeRIS 3.0") ||
                                            name.Contains("EyeRIS 2.0")
                                            || name.Contains("Sensor Viewer") || name.Contains("SensorViewer3") ||
                                            name.Contains("Solvenex Sensor Viewer")
                                            || name.Contains("SensorViewer") || name.Contains("SensorViewer64bit") ||
                                            name.Contains("SensorViewer32bit")))
                        {

                            return true;
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
            }
                // Reached on Linux when the stored ID was absent, unreadable or not mono-sgen. On
                // other platforms, it is reached when no other process matched.
                return false;
        }
    }
}

using System;
using log4net;
using LicenseControl_Logic.Caching;

namespace LicenseControl_Logic
{
    /// <summary>
    /// The licence check a program runs at start. Only the licence server activates: no key is made
    /// or accepted here.
    /// </summary>
    public static class LicenseControl
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LicenseControl));

        /// <summary>
        /// A product whose stored key the server confirms at this start goes on. Otherwise it runs a trial of
        /// days days from its first start for this user; while the trial runs the program goes on.
        /// Once it is over, or when the clock stands before the trial's start, the licence window
        /// asks for activation, and the program ends unless the server activates. Days are counted up
        /// to the latest time any start has seen, so setting the clock back doesn't give any back.
        /// What the last argument means is not known (both callers pass true); it is not used.
        /// </summary>
        public static void Start(int days, string product, bool flag)
        {
            var cache = new LicenseCache(product);
            if (cache.ActivatedKey != null && SilentRegistration.Ask("activate", product, cache.ActivatedKey, null)?.Trim() == "activated")
            {
                log.Info(product + " is activated");
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (now > cache.LastSeen)
                cache.LastSeen = now;
            cache.Save();
            double left = days - (cache.LastSeen - cache.TrialStart).TotalDays;
            if (now >= cache.TrialStart && left > 0)
            {
                log.Info("Trial of " + product + ": " + Math.Ceiling(left) + " day(s) left");
                return;
            }

            log.Warn("The trial of " + product + " is over");
            cache.ActivatedKey = null; // not confirmed by the server: only the window activates now
            using (var window = new LicenseWindow(product))
            {
                window.ButtonClicked += (source, args) => OnButtonClicked(window, cache, product, args);
                window.ShowDialog();
            }
            if (cache.ActivatedKey == null)
            {
                log.Warn(product + " is not activated: the program ends");
                Environment.Exit(1);
            }
        }

        private static void OnButtonClicked(LicenseWindow window, LicenseCache cache, string product, ButtonClickedEventArgs args)
        {
            switch (args.Type)
            {
                case ButtonType.Started:
                    log.Info("Licence window shown");
                    break;
                case ButtonType.Activate:
                    string key = args.Str.Trim();
                    if (key.Length == 0)
                    {
                        window.ShowMessage(ButtonType.DetailsMissingOk, "Please enter your licence key.");
                        break;
                    }
                    string answer = SilentRegistration.Ask("activate", product, key, null);
                    log.Info("Activation of " + product + ": " + (answer ?? "no answer from the licence server"));
                    if (answer == null)
                    {
                        window.ShowMessage(ButtonType.NetworkErrorGoBack, "The licence server could not be reached. Check the network connection and try again.");
                    }
                    else if (answer.Trim() == "activated")
                    {
                        cache.ActivatedKey = key;
                        cache.Save();
                        window.ShowMessage(ButtonType.SuccessOk, product + " is activated.");
                    }
                    else
                    {
                        window.ShowMessage(ButtonType.InvalidKeyGoBack, "The licence server did not accept this key.");
                    }
                    break;
                case ButtonType.DetailsMissingOk:
                case ButtonType.NetworkErrorGoBack:
                case ButtonType.InvalidKeyGoBack:
                    window.ShowKeyPage();
                    break;
                case ButtonType.SuccessOk:
                case ButtonType.ActivationCancel:
                    window.Close();
                    break;
            }
        }
    }
}

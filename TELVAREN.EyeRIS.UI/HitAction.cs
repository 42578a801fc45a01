/*
 * Models configurable actions that share a command string CMD and an optional AltCMD and carry
 * them out through Execute. MouseAction maps a command name to a mouse button or wheel call.
 * KeyCombinationAction sends the command to the keyboard device. ExecutableAction starts a program
 * or opens a web address. The two last ones use AltCMD instead of CMD on Linux when AltCMD is not
 * empty.
 */
using System;

using System.Diagnostics;
using System.IO;
using TELVAREN.MouseDev;
using TELVAREN.VideoDev;
using TELVAREN.Tools;
using TELVAREN.EyeRIS.Facade;

using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN_AutoType;

using System.Xml.Serialization;
using TELVAREN.EyeRIS.Facade.Controller;

namespace TELVAREN.EyeRIS.UI
{
    /// <summary>
    /// These attributes let XmlSerializer write and read the three subclasses through a list typed
    /// by the base class. A new subclass needs its own attribute here, or serializing it fails.
    /// </summary>
    [XmlInclude(typeof(MouseAction))]
    [XmlInclude(typeof(ExecutableAction))]
    [XmlInclude(typeof(KeyCombinationAction))]
    public abstract class HitAction
    {
        public abstract string CMD { get; set; }
        public abstract string AltCMD { get; set; }
        public abstract void Execute();
    }

    public class MouseAction : HitAction
    {
        private string _CMD;
        private string _AltCMD;
        public override string CMD
        {
            get { return _CMD; }
            set { _CMD = value; }
        }

        public override string AltCMD
        {
            get { return _AltCMD; }
            set { _AltCMD = value; }
        }

        public override void Execute()
        {
            Console.WriteLine(CMD);

            // Matching ignores case, so "WheelUp" and "wheelup" act the same. A name that is not
            // listed does nothing, and a null CMD throws before the switch.
            switch (CMD.ToLower())
            {
                case "wheelup":
                    Mouse.Instance.WheelUp();
                    break;
                case "wheeldown":
                    Mouse.Instance.WheelDown();
                    break;
                case "leftpress":
                    Mouse.Instance.LeftPress();
                    break;
                case "leftrelease":
                    Mouse.Instance.LeftRelease();
                    break;
                case "rightpress":
                    Mouse.Instance.RightPress();
                    break;
                case "rightrelease":
                    Mouse.Instance.RightRelease();
                    break;
                case "middlepress":
                    Mouse.Instance.MiddlePress();
                    break;
                case "middlerelease":
                    Mouse.Instance.MiddleRelease();
                    break;
            }
        }
    }


    public class KeyCombinationAction : HitAction
    {
        private string _CMD;
        private string _AltCMD;
        public override string CMD
        {
            get { return _CMD; }
            set { _CMD = value; }
        }

        public override string AltCMD
        {
            get { return _AltCMD; }
            set { _AltCMD = value; }
        }

        public override void Execute()
        {
            string command = CMD;

            // AltCMD replaces CMD only when both hold: it is non-empty and the current OS is
            // Linux. On any other OS, CMD is used.
            if (!string.IsNullOrEmpty(AltCMD))
            {
                if (OSHelper.GetCurrentOS() == OS.Linux)
                    command = AltCMD;
            }

            Console.WriteLine(command);

            Keyboard.Instance.PressKey(command);
        }
    }

    public class ExecutableAction : HitAction
    {
        /// <summary>
        /// Program used to open web addresses, chosen once in the constructor: explorer.exe by
        /// default, xdg-open on Linux.
        /// </summary>
        private string Browser;
        private string _CMD;
        private string _AltCMD;
        public override string CMD
        {
            get { return _CMD; }
            set { _CMD = value; }
        }

        public override string AltCMD
        {
            get { return _AltCMD; }
            set { _AltCMD = value; }
        }

        public ExecutableAction()
        {
            Browser = "explorer.exe";

            if (OSHelper.GetCurrentOS() == OS.Linux)
                Browser = "xdg-open";
        }

        public override void Execute()
        {
            string command = CMD;

            if (!string.IsNullOrEmpty(AltCMD))
            {
                if (OSHelper.GetCurrentOS() == OS.Linux)
                    command = AltCMD;
            }

            Execute(command);
        }

        private void Execute(string command)
        {
            Console.WriteLine(command);
            // Commas separate the program from its arguments, and empty pieces are dropped. For
            // example, "\"app.exe\",-a,,-b" gives three pieces, FileName "\"app.exe\"" and
            // Arguments "-a -b " with a trailing space.
            string[] split = command.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            ProcessStartInfo processInfo;
            if (split.Length > 1)
            {
                processInfo = new ProcessStartInfo();
                // Quotes are stripped only for the existence check, so a quoted path with spaces
                // still matches its file. A missing file throws before any process starts.
                if (!File.Exists(split[0].Replace("\"", "")))
                    throw new ApplicationException("File does not exist!");

                processInfo.FileName = split[0];
                for (int i = 1; i < split.Length; i++)
                {
                    processInfo.Arguments += split[i] + " ";
                }
                Process.Start(processInfo);
            }
            else
            {
                // A command without commas counts as a web address when it starts with "http" and
                // is handed to Browser. Otherwise it must name an existing file. An empty command
                // reaches the file check and throws.
                if (command.StartsWith("http"))
                {
                    processInfo = new ProcessStartInfo();
                    processInfo.FileName = Browser;
                    processInfo.Arguments = command;
                    Process.Start(processInfo);
                }
                else
                {
                    if (!File.Exists(command.Replace("\"", "")))
                        throw new ApplicationException("File does not exist!");

                    // The raw command, quotes included, is passed here, and only the quote-free
                    // form was checked.
                    Process.Start(command);
                }
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace EyeRIS.Tests
{
    /// <summary>
    /// The install folder (bin/) and a sandbox: every test, and every program a test starts, keeps
    /// its per-user config folder under a fresh temporary folder.
    /// </summary>
    public static class Install
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "eyeris-tests-" + Process.GetCurrentProcess().Id);

        public static string Dir
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Directory.Build.props")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return Path.Combine(dir, "bin");
            }
        }

        [ModuleInitializer]
        internal static void Sandbox()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        }

        /// <summary>
        /// What a command prints, trimmed.
        /// </summary>
        public static string Output(string program, string args)
        {
            var info = new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>
        /// Waits up to 5 s for the condition, then asserts it.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// Replaces frame.pgm of a sensor folder at once (no half-written frame is read) with a
        /// w x h Gray8 frame.
        /// </summary>
        public static void WriteFrame(string sensor, int w, int h, byte[] pixels)
        {
            string file = Path.Combine(sensor, "frame.pgm"), temp = file + ".new";
            File.WriteAllBytes(temp, Encoding.ASCII.GetBytes("P5\n" + w + " " + h + "\n255\n").Concat(pixels).ToArray());
            if (File.Exists(file)) File.Replace(temp, file, null);
            else File.Move(temp, file);
        }

        /// <summary>
        /// Starts a program of the install folder under Mono and returns its exit code and output.
        /// </summary>
        public static (int code, string output) Run(string exe, string args = "", string workDir = null, string stdin = null, int timeoutMs = 60000)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = workDir ?? Dir,
            };
            using (Process p = Process.Start(info))
            {
                var err = p.StandardError.ReadToEndAsync();
                if (stdin != null) p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(timeoutMs), exe + " did not end");
                return (p.ExitCode, output + err.Result);
            }
        }
    }
}

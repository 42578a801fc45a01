/*
 * Drives the licence check end to end. A small caller program is compiled once with mcs against
 * the install folder's licence library. It is then run under Mono for each scenario, with scripted
 * window input on stdin and optionally a python3 HTTP server listening on the port of the URL in
 * LicenseServer.txt. The constructor wipes the per-user licence folder under the sandbox and makes
 * a first start, so each test begins on a fresh record whose two timestamps it then shifts with
 * Move. Start returns the exit code, the caller's output and what the python server printed, which
 * the tests match against the expected register and activate requests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EyeRIS.Tests
{
    /// <summary>
    /// The licence check as its callers join it (tests/data/licence/Caller.cs), each test within a
    /// fresh trial of its own: the record is removed and a first start begins the trial.
    /// </summary>
    public class LicenceTests
    {
        /// <summary>
        /// Passed as the caller's only argument; it names the record file and appears in the
        /// expected output and in the request bodies.
        /// </summary>
        const string Product = "EyeRIS-1.0.0.0";
        /// <summary>
        /// The constructor asserts this path lies under Install.Home before deleting it.
        /// DoNotVerify returns the path even when the folder does not exist yet.
        /// </summary>
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "TELVAREN", "LicenseControl");
        static readonly string Record = Path.Combine(Folder, Product);
        /// <summary>
        /// Read from the install folder. Only its port is used to start and probe the python
        /// server, while ABlockedInstallationEndsTheProgram registers the whole URL as its listener
        /// prefix.
        /// </summary>
        static readonly string Server = File.ReadAllText(Path.Combine(Install.Dir, "LicenseServer.txt")).Trim();
        /// <summary>
        /// Lazy defers the mcs build to the first Start and runs it at most once per test run. The
        /// factory also sets MONO_PATH, which Mono runs of Caller.exe inherit, so the referenced
        /// DLLs are found in the install folder.
        /// </summary>
        static readonly Lazy<string> Caller = new Lazy<string>(() =>
        {
            string exe = Path.Combine(Install.Home, "Caller.exe");
            // Builds a quoted -r: reference for each library in the install folder, so paths with
            // spaces survive.
            string refs = string.Join(" ", new[] { "LicenseControl_Logic.dll", "log4net.dll" }.Select(d => "-r:\"" + Path.Combine(Install.Dir, d) + "\""));
            // Caller.cs is located from the parent of bin/. WaitForExit lets the build finish
            // before the path is returned.
            Process.Start("mcs", refs + " -r:System.Windows.Forms.dll -out:\"" + exe + "\" \"" + Path.Combine(Path.GetDirectoryName(Install.Dir), "tests", "data", "licence", "Caller.cs") + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("MONO_PATH", Install.Dir);
            return exe;
        });

        public LicenceTests()
        {
            // Guards the recursive delete below: it runs only when the record folder lies inside
            // the sandbox.
            Assert.StartsWith(Install.Home, Folder);
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            // On a fresh record, a first start without a server begins the 15-day trial that
            // Caller.cs passes to LicenseControl.Start; each test then shifts this record with
            // Move.
            var first = Start("", false);
            Assert.Equal(0, first.code);
            Assert.Contains("Trial of " + Product + ": 15 day(s) left", first.output);
            // The output ending in the caller's last line shows the program was let through rather
            // than ended at the window.
            Assert.EndsWith("went on\n", first.output);
        }

        /// <summary>
        /// Starts the caller, with the licence server stand-in up or none, working the licence
        /// window by the lines of input; its exit code and output, and what the server was asked.
        /// </summary>
        static (int code, string output, string asked) Start(string input, bool server)
        {
            // Stays null when no server is wanted; the null-conditional calls below then give null
            // for asked.
            Process stand = null;
            if (server)
            {
                string script = Path.Combine(Path.GetDirectoryName(Install.Dir), "stubs", "LicenseServer", "license_server.py");
                // The script gets the URL's port. Its stdout is redirected so the requests it
                // prints can be read after it is killed.
                stand = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + new Uri(Server).Port) { UseShellExecute = false, RedirectStandardOutput = true });
                // Polls up to 100 times at 100 ms, about 10 s, for the port to accept; the run
                // goes ahead even if it never does.
                for (int i = 0; i < 100 && !Listening(); i++) Thread.Sleep(100);
            }
            // Install.Run closes stdin after writing the input, so the caller's input loop ends
            // once every line has been used.
            var run = Install.Run(Caller.Value, Product, stdin: input);
            stand?.Kill();
            // Reading stdout after Kill collects everything the server printed before it was
            // stopped.
            return (run.code, run.output, stand?.StandardOutput.ReadToEnd());
        }

        static bool Listening()
        {
            // A completed TCP connect counts as listening; only a SocketException returns false.
            try { new TcpClient("127.0.0.1", new Uri(Server).Port).Close(); return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// Moves the trial's recorded start and the latest time a start saw by days.
        /// </summary>
        static void Move(double startDays, double lastDays)
        {
            // Requires exactly two key=time lines, so any line a test appends must come after
            // Move.
            string[] line = File.ReadAllLines(Record);
            Assert.Equal(2, line.Length);
            // Keeps the text before '=' and rewrites the parsed time in UTC round-trip form,
            // shifted by days. For example, moving a fresh start by -14 leaves 1 day of the 15.
            string Moved(string l, double days) => l.Split('=')[0] + "=" + DateTime.Parse(l.Split('=')[1]).ToUniversalTime().AddDays(days).ToString("o");
            File.WriteAllText(Record, Moved(line[0], startDays) + "\n" + Moved(line[1], lastDays) + "\n");
        }

        [Fact]
        public void AStartRegistersAndGoesOnWhileTheTrialRuns()
        {
            // Fourteen days into the trial leaves 1 day, so the start still goes on and registers
            // with the server.
            Move(-14, -14);
            var run = Start("", true);
            Assert.Equal(0, run.code);
            Assert.Contains("Trial of " + Product + ": 1 day(s) left", run.output);
            Assert.EndsWith("went on\n", run.output);
            Assert.Equal("POST /register product=" + Product + "&machine=" + Environment.MachineName + "&os=Linux\n", run.asked);
        }

        /// <summary>
        /// Each row puts the clock outside a running trial. Only the first row stores a key, so
        /// only that row expects an activate request.
        /// </summary>
        [Theory]
        [InlineData(-16, -16, "activated=ABCD-1234\n")] // the trial is over; a stored key the server doesn't confirm
        [InlineData(1, 1, "")]     // the clock stands before the trial's start
        [InlineData(-10, 6, "")]   // the clock was set back after a later start
        public void WithoutTrialTheWindowAsksAndCancelEndsTheProgram(double startDays, double lastDays, string stored)
        {
            Move(startDays, lastDays);
            // Appended after Move, since Move rejects a record with more than two lines.
            File.AppendAllText(Record, stored);
            // ActivationCancel is clicked once the window shows. Exit code 1 and the missing went
            // on show the caller never got past the check.
            var run = Start("ActivationCancel\n", true);
            Assert.Equal(1, run.code);
            Assert.Contains("Licence window shown", run.output);
            Assert.DoesNotContain("went on", run.output);
            if (stored != "")
                Assert.Contains("POST /activate product=" + Product + "&machine=" + Environment.MachineName + "&os=Linux&key=ABCD-1234\n", run.asked);
        }

        [Fact]
        public void ActivationShowsEachRefusalGoesBackAndClosingEndsTheProgram()
        {
            // Sixteen days past the start is beyond the 15-day trial, so the window is shown.
            Move(-16, -16);
            // Activate before any key is typed gives the enter-your-key message. After a key is
            // typed, the server refuses it. The button under each message is clicked before
            // ActivationCancel ends the run.
            var refused = Start("Activate\nDetailsMissingOk\nKey ABCD-1234\nActivate\nInvalidKeyGoBack\nActivationCancel\n", true);
            Assert.Equal(1, refused.code);
            Assert.Contains("window: Please enter your licence key.", refused.output);
            Assert.Contains("window: The licence server did not accept this key.", refused.output);
            Assert.Contains("POST /activate product=" + Product + "&machine=" + Environment.MachineName + "&os=Linux&key=ABCD-1234\n", refused.asked);
            // A refused key must not be written to the record.
            Assert.DoesNotContain("activated", File.ReadAllText(Record));

            // Without a server the same key gives the unreachable message, and closing the window
            // also ends with code 1.
            var none = Start("Key ABCD-1234\nActivate\nNetworkErrorGoBack\nClose\n", false);
            Assert.Equal(1, none.code);
            Assert.Contains("window: The licence server could not be reached.", none.output);
            Assert.DoesNotContain("went on", none.output);
        }

        [Fact]
        public void ABlockedInstallationEndsTheProgram()
        {
            // Takes the place of the python server: Start is called with server false so this
            // listener owns the port.
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(Server);
                listener.Start();
                // Serves exactly one request on a background task, answering with the body
                // blocked.
                Task.Run(() =>
                {
                    var context = listener.GetContext();
                    // 7 is the byte length of "blocked".
                    context.Response.OutputStream.Write(Encoding.ASCII.GetBytes("blocked"), 0, 7);
                    context.Response.Close();
                });
                var run = Start("", false);
                Assert.Equal(1, run.code);
                Assert.Contains("is blocked on this installation", run.output);
                Assert.DoesNotContain("went on", run.output);
            }
        }
    }
}

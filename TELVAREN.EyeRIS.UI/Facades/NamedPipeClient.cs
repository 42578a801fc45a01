using System.IO.Pipes;
using System.IO;
using System.ComponentModel;
using TELVAREN.Tools.Maths;
using System.Drawing;

namespace TELVAREN.EyeRIS.UI.Facades
{
    /// <summary>
    /// A named-pipe server named "EyeRIS" that turns each integer line sent by a local client into
    /// a button event.
    /// </summary>
    public class NamedPipeClient
    {
        public event ButtonClickedEventHandler PipeMessageReceived;
        public NamedPipeClient()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (sender, e) =>
            {
                // Only one connection is handled at a time; a new pipe instance is created for
                // each client and disposed after its first line. A line whose reading or handling
                // fails ends only its own connection.
                while (true)
                {
                    var serverPipe = new NamedPipeServerStream("EyeRIS", PipeDirection.InOut);
                    serverPipe.WaitForConnection();
                    try
                    {
                        var rdr = new StreamReader(serverPipe);
                        var value = rdr.ReadLine();
                        int command;
                        // Lines that are not integers are ignored; any integer is cast to ButtonType
                        // without a range check.
                        if (int.TryParse(value, out command))
                        {
                            if (PipeMessageReceived != null)
                            {
                                this.PipeMessageReceived(this, new ButtonClickedEventArgs((ButtonType)command, ""));
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                    finally
                    {
                        serverPipe.Dispose();
                    }
                }
            };
            worker.RunWorkerAsync();
        }
    }
    class Point
    {
        public int X = 0;
        public int Y = 0;
    }
}

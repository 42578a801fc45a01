using System;
using System.Threading;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.VideoDev;

namespace TELVAREN.EyeRIS.Facade
{
    /// <summary>
    /// Watches the sensors, twice a second from Start: when fewer are present than the settings
    /// counted (GlobalSettings.SensorNum at Start), it stops the emitter and raises
    /// DeviceDisconnected; when they are all back, DeviceReConnected (the owner starts the emitter
    /// again). A sensor already missing at Start is reported too.
    /// </summary>
    public class DeviceReconnector : IDisposable
    {
        private const int PollMs = 500;

        private readonly IBlobEmitter emitter;
        private Timer timer;
        private int expected;
        private bool connected = true;

        public event EventHandler DeviceDisconnected;

        public event EventHandler DeviceReConnected;

        public DeviceReconnector(IBlobEmitter emitter)
        {
            this.emitter = emitter;
        }

        public void Start()
        {
            expected = GlobalSettings.GetInstance().SensorNum;
            lock (this)
            {
                timer = new Timer(Poll);
                timer.Change(0, Timeout.Infinite);
            }
        }

        private void Poll(object state)
        {
            bool present = VideoSource.SensorNum >= expected;
            if (present != connected)
            {
                connected = present;
                if (!present)
                {
                    emitter.Stop();
                    DeviceDisconnected?.Invoke(this, EventArgs.Empty);
                }
                else
                    DeviceReConnected?.Invoke(this, EventArgs.Empty);
            }
            lock (this)
                timer?.Change(PollMs, Timeout.Infinite);
        }

        public void Dispose()
        {
            lock (this)
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }
}

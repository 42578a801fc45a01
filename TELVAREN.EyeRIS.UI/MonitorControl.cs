using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade;


namespace TELVAREN.EyeRIS.UI
{
    /// <summary>
    /// Forwards raw blob events from one emitter to the Qt display while between Run and Stop.
    /// </summary>
    public class MonitorControl
    {
        // Main reference.
        private IBlobEmitter Emitter;

        public MonitorControl(IBlobEmitter emitter)
        {
            Emitter = emitter;
        }

        // Start passing raw blobs from the emitter to the display.
        public void Run()
        {
            // Register for events
            Emitter.RawBlobs -= new BlobEventHandler(HandleEmitterRawBlobs);
            Emitter.RawBlobs += new BlobEventHandler(HandleEmitterRawBlobs);

        }

        // Catch Blob-event and talk to QT to display the blobs.
        private void HandleEmitterRawBlobs(object sender, BlobEventArgs args)
        {
            QtInterface.Instance.ShowBlobs(args.BlobList, args.SensorID);
        }

        /// <summary>
        /// Unsubscribing with a new delegate works because delegate removal matches by target and
        /// method, not by instance.
        /// </summary>
        public void Stop()
        {
            // Stop control
            Emitter.RawBlobs -= new BlobEventHandler(HandleEmitterRawBlobs);
        }
    }
}

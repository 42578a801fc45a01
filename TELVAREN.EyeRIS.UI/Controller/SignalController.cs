/*
 * Sets QtInterface.Instance.IsSignal to true when a blob goes down inside the screen, and to false
 * when one goes up inside it or an up carries an empty blob list. The screen size is taken at
 * construction and kept current from the resolution notifier. Start subscribes to the emitter.
 * Dispose removes those handlers and the resolution handler. The raw-blob handler does nothing.
 */
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.UI.Controller
{
    public class SignalController
    {
        private IBlobEmitter Emitter;
        private EVector ScreenSize;

        public SignalController(IBlobEmitter emitter)
        {
            Emitter = emitter;
            ResolutionChangeNotifier.Instance.ResolutionChanged += new ResolutionChangedHandler(Instance_ResolutionChanged);
            ScreenSize = QtInterface.Instance.ScreenSize;
        }

        void Instance_ResolutionChanged(object source, ResolutionChangedEventArgs args)
        {
            ScreenSize.X = args.ScreenWidth;
            ScreenSize.Y = args.ScreenHeight;
        }

        public void Start() 
        {
            Emitter.BlobDown += new BlobEventHandler(emitter_BlobDown);
            Emitter.BlobUp += new BlobEventHandler(emitter_BlobUp);
            Emitter.RawBlobs += new BlobEventHandler(Emitter_RawBlobs);
        }

        void Emitter_RawBlobs(object sender, BlobEventArgs args)
        {
        }

        public void Dispose() 
        {
            // Removing with fresh delegate instances works because delegates compare equal when
            // their target and method match.
            Emitter.BlobDown -= new BlobEventHandler(emitter_BlobDown);
            Emitter.BlobUp -= new BlobEventHandler(emitter_BlobUp);
            Emitter.RawBlobs -= new BlobEventHandler(Emitter_RawBlobs);
            ResolutionChangeNotifier.Instance.ResolutionChanged -= new ResolutionChangedHandler(Instance_ResolutionChanged);
        }

        void emitter_BlobUp(object sender, BlobEventArgs args)
        {
            // The bounds are inclusive: on a 1920 x 1080 screen, a blob at (1920, 1080) counts as
            // inside and clears the signal.
            if (args.BlobList.Count == 0 || (args.BlobList.Count > 0 && args.Blob.FilteredCenterX >= 0 && args.Blob.FilteredCenterY >= 0 && args.Blob.FilteredCenterX <= ScreenSize.X && args.Blob.FilteredCenterY <= ScreenSize.Y))
                QtInterface.Instance.IsSignal = false;
        }

        void emitter_BlobDown(object sender, BlobEventArgs args)
        {
            if (args.BlobList.Count > 0 && args.Blob.FilteredCenterX >= 0 && args.Blob.FilteredCenterY >= 0 && args.Blob.FilteredCenterX <= ScreenSize.X && args.Blob.FilteredCenterY <= ScreenSize.Y)
                QtInterface.Instance.IsSignal = true;
        }
    }
}

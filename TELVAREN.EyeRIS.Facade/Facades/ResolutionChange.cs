using System;

namespace TELVAREN.EyeRIS.Facade.Facades
{
    public delegate void ResolutionChangedHandler(object source, ResolutionChangedEventArgs args);

    /// <summary>
    /// Tells when the screen resolution changes. The previous size is the one before the last
    /// change; it is set before ResolutionChanged is raised.
    /// </summary>
    public interface IResolutionChangeNotifier
    {
        event ResolutionChangedHandler ResolutionChanged;

        double PrevScreenWidth { get; }

        double PrevScreenHeight { get; }
    }

    public class ResolutionChangedEventArgs : EventArgs
    {
        public ResolutionChangedEventArgs(int width, int height)
        {
            ScreenWidth = width;
            ScreenHeight = height;
        }

        public int ScreenWidth { get; private set; }

        public int ScreenHeight { get; private set; }
    }
}

using System;

namespace TELVAREN.EyeRIS.Facade.Controller
{
    /// <summary>
    /// Turns the emitter's blobs into input while running.
    /// </summary>
    public interface IController : IDisposable
    {
        event EventHandler CouldNotStart;

        event EventHandler Started;

        event EventHandler Stopped;

        bool IsRunning { get; }

        void Start();

        /// <summary>
        /// With check, a controller may refuse to start (for example on a disturbance); it then
        /// raises CouldNotStart and returns false.
        /// </summary>
        bool Start(bool check);

        void Stop();
    }

    /// <summary>
    /// Marks a controller that may be left out of the ones that must run.
    /// </summary>
    public interface IControllerCanBeIgnored
    {
    }
}

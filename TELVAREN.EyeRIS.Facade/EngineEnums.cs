namespace TELVAREN.EyeRIS.Facade
{
    /// <summary>
    /// What a blob does in the frame that reports it.
    /// </summary>
    public enum BlobAction
    {
        Down,
        Move,
        Up,
    }

    /// <summary>
    /// The emitter's mode: Calibration while points are captured, else the normal operating mode.
    /// </summary>
    public enum Modes
    {
        Run,
        Calibration,
    }

    /// <summary>
    /// Which blob the emitter reports first when several are seen.
    /// </summary>
    public enum Priority
    {
        ForeGround,
        Center_Priority,
    }
}

namespace TELVAREN.EyeRIS.Facade.Facades
{
    /// <summary>
    /// The laser curtain mode of the emitter.
    /// </summary>
    public enum LaserCurtainMode
    {
        Stylus,
        Finger,
        BrightAmbient,
        Automatic,
        Manual,
        NoLaser,
        LaserConvergence,
        EyeEngine,
        HT4,
        LASER,
        lcm_MOUSE,
    }
}

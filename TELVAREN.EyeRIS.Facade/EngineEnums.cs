namespace TELVAREN.EyeRIS.Facade
{
    /// <summary>
    /// What a blob does in the frame that reports it. The files name each step in several ways
    /// (Down, ba_Down, BlobAdded, Blobdown, touchDown; Move, ba_Move, BlobNormal; Up, ba_Up,
    /// BlobRemove, END): the names of one step are one value, so the controllers' ba_* points
    /// reach the HID driver's Blob* cases.
    /// </summary>
    public enum BlobAction
    {
        Down,
        Move,
        Up,
        ba_Down = Down,
        BlobAdded = Down,
        Blobdown = Down,
        touchDown = Down,
        ba_Move = Move,
        BlobNormal = Move,
        ba_Up = Up,
        BlobRemove = Up,
        END = Up,
    }

    /// <summary>
    /// The emitter's mode: Calibration while points are captured, else the normal operating mode,
    /// which the files call Run, NORMAL or Touch.
    /// </summary>
    public enum Modes
    {
        Run,
        Calibration,
        NORMAL = Run,
        Touch = Run,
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
    /// The laser curtain mode of the emitter. FINGER is Finger spelled in capitals; the other names
    /// give no sign of being one another and stay apart.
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
        FINGER = Finger,
    }
}

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    /// <summary>
    /// The extra video interface. The selector checkbox is ticked for Wii and ticking it stores
    /// Dynamic: the two names are one value.
    /// </summary>
    public enum InterfaceSelector
    {
        Standard,
        Dynamic,
        ExtraInterfaceHDBaseT2,
        Wii = Dynamic,
    }

    /// <summary>
    /// The splash brand, sent to the native UI as an int. The interface selector is shown for
    /// Mivolix and acts for Telvaren: the two names are one value.
    /// </summary>
    public enum Brand
    {
        Telvaren,
        Mivolix = Telvaren,
    }

    public enum EInputType
    {
        Stylus,
        Finger,
    }

    public enum HidMode
    {
        Touch,
        Mouse,
        VirtualDesktop,
        Multicursor,
    }

    /// <summary>
    /// The laser whose alignment facade the LaserAlign button opens; sent to the native UI as an
    /// int.
    /// </summary>
    public enum LaserBrand
    {
        TELVAREN3,
        NEC,
        TELVAREN4,
    }

    /// <summary>
    /// Normal and DefaultMode are one value, Stress and StressMode another.
    /// </summary>
    public enum CpuMode
    {
        Normal,
        Stress,
        DefaultMode = Normal,
        StressMode = Stress,
    }

    public enum EDeviceModel
    {
        E3,
        E2,
    }
}

/*
 * Declares the operations a laser-alignment facade offers and the distance and flatness choices
 * passed to it.
 */
namespace TELVAREN.EyeRIS.UI.Facades
{
    public interface ILaserAlignmentFacade
    {
        void Run();
        void Continue();
        void Dispose();
        void FlipOrientation();
        void ResetOrientation();
        void Retry();
        void SetDotDistance(LaserDistance closeness);
        void SetSurfaceFlatness(SurfaceFlatness flatness);
    }

    /// <summary>
    /// Each member equals its ButtonType code, so a ButtonType from 6001 to 6003 converts to the
    /// matching LaserDistance by a plain cast, as 6004 to 6006 do for SurfaceFlatness.
    /// </summary>
    public enum LaserDistance
    {
        Far = ButtonType.LaserDistanceFar,
        Medium = ButtonType.LaserDistanceMedium,
        Close = ButtonType.LaserDistanceClose
    }

    public enum SurfaceFlatness
    {
        Even = ButtonType.SurfaceEven,
        Moderate = ButtonType.SurfaceModerate,
        Uneven = ButtonType.SurfaceUneven
    }
}

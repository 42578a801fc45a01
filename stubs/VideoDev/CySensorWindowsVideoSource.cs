// Stand-in for the sensor library TELVAREN.VideoDev: the sources of the two sensor models,
// each counting its own sensors (see VideoSource.cs).
namespace TELVAREN.VideoDev.Windows
{
    /// <summary>An E3 (Eyeris3) sensor.</summary>
    public class CySensorWindowsVideoSource3 : VideoSource
    {
        public CySensorWindowsVideoSource3(int index) : base(DeviceModel.E3, index) { }

        public static new int SensorNum => Sensors(DeviceModel.E3).Count;
    }

    /// <summary>An E2 (Eyeris3_e2k) sensor.</summary>
    public class CySensorWindowsVideoSource : VideoSource
    {
        public CySensorWindowsVideoSource(int index) : base(DeviceModel.E2, index) { }

        public static new int SensorNum => Sensors(DeviceModel.E2).Count;
    }
}

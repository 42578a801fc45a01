// Stand-in for the sensor library TELVAREN.VideoDev: the property model of a UVC camera that
// 004 (TestProperty) and 009 (VideoPreview) name. It keeps each property value in memory.
using System.Collections.Generic;
using TELVAREN.VideoDev.Enums;

namespace TELVAREN.VideoDev.Enums
{
    public enum PropertyValue { Brightness }

    public enum PropertyType { Value, Min, Max, Cur = Value }
}

namespace TELVAREN.VideoDev.VidDev
{
    public class UvcVideoSource { }
}

namespace TELVAREN.VideoDev
{
    public enum ValueType { Absolute, Relative }

    /// <summary>
    /// A camera's adjustable properties, each a value within 0..255 (Gray8). A relative set moves
    /// the value by the given step; the relative value read back is the last step.
    /// </summary>
    public class VideoDevice
    {
        private const int Min = 0, Max = 255;
        private readonly Dictionary<PropertyValue, int> values = new Dictionary<PropertyValue, int>();
        private readonly Dictionary<PropertyValue, int> steps = new Dictionary<PropertyValue, int>();

        public string Name { get; }

        public int GetPropertyValue(PropertyValue val, PropertyType type)
        {
            return GetPropertyValue(val, type, ValueType.Absolute);
        }

        public int GetPropertyValue(PropertyValue val, PropertyType type, ValueType valueType)
        {
            if (type == PropertyType.Min) return Min;
            if (type == PropertyType.Max) return Max;
            Dictionary<PropertyValue, int> from = valueType == ValueType.Relative ? steps : values;
            return from.TryGetValue(val, out int v) ? v : 0;
        }

        public void SetPropertyValue(PropertyValue val, int value)
        {
            SetPropertyValue(val, value, ValueType.Absolute);
        }

        public void SetPropertyValue(PropertyValue val, int value, PropertyType type)
        {
            SetPropertyValue(val, value, ValueType.Absolute);
        }

        public void SetPropertyValue(PropertyValue val, int value, ValueType valueType)
        {
            if (valueType == ValueType.Relative)
            {
                steps[val] = value;
                value += GetPropertyValue(val, PropertyType.Value);
            }
            values[val] = System.Math.Min(Max, System.Math.Max(Min, value));
        }
    }
}

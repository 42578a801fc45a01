/*
 * Exercises a video source from the console: when at least one sensor is reported, it connects to
 * the first one, subscribes a frame handler, starts capture and switches the filter on and off
 * around a SaveData call. TestProperty writes a property on a VideoDevice in absolute and then
 * relative units, printing its readings after each write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVAREN.VideoDev.Enums;

namespace TELVAREN.VideoDev.Test
{
    class Program
    {
        static NewFrameHandler test;
        static void Main(string[] args)
        {
            // Connect(0) is reached only when the sensor count is positive, so index 0 exists.
            if (VideoSource.SensorNum > 0)
            {
                var src = VideoSource.Connect(0);

                // Frames are delivered but discarded, since the handler returns at once.
                src.NewFrame += (sender, frame) =>
                    {
                        return;
                    };
                src.Start();
                src.SwitchFilter(true);
                src.SwitchFilter(false);
                // Four zeros are saved, with the filter toggled both before and after.
                src.SaveData(new List<double>() { 0, 0, 0, 0 });
                src.SwitchFilter(true);
                src.SwitchFilter(false);
                // In this branch the program waits for input twice before exiting, counting the
                // final Console.Read.
                Console.Read();
            }
            else
            {
                Console.WriteLine("No device connected");
            }
            Console.Read();
        }

        private static void TestProperty(VideoDevice dev, PropertyValue val, int valabs, int valrel)
        {
            //get all property values
            Console.WriteLine("Setting value absolute:");

            //test absolute
            dev.SetPropertyValue(val, valabs);
            Console.WriteLine(dev.Name); 
            // Printing value, min, max and the relative reading after each write shows how the two
            // scales map onto the same range.
            Console.WriteLine(val.ToString() + " value absolute: " + dev.GetPropertyValue(val, PropertyType.Value));
            Console.WriteLine(val.ToString() + " min: " + dev.GetPropertyValue(val, PropertyType.Min));
            Console.WriteLine(val.ToString() + " max: " + dev.GetPropertyValue(val, PropertyType.Max));
            Console.WriteLine(val.ToString() + " value relative: " + dev.GetPropertyValue(val, PropertyType.Value, ValueType.Relative));

            Console.WriteLine("Setting value relative:");

            //test relative
            dev.SetPropertyValue(val, valrel, ValueType.Relative);
            Console.WriteLine(dev.Name); 
            Console.WriteLine(val.ToString() + " value absolute: " + dev.GetPropertyValue(val, PropertyType.Value));
            Console.WriteLine(val.ToString() + " min: " + dev.GetPropertyValue(val, PropertyType.Min));
            Console.WriteLine(val.ToString() + " max: " + dev.GetPropertyValue(val, PropertyType.Max));
            Console.WriteLine(val.ToString() + " value relative: " + dev.GetPropertyValue(val, PropertyType.Value, ValueType.Relative));

        }
    }
}

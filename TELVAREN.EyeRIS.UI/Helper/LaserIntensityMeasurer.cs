using System;

using TELVAREN.Tools.Maths;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Helpers;

namespace TELVAREN.EyeRIS.UI.Helper
{
    /// <summary>
    /// This class finds out the peak intensity of the blob the it is measuring.
    /// 
    /// it calculates the averaged intensity value. It has to add the values one after the other
    /// when the averaged intensity value drops clearly below the highest averaged intensity
    /// value obtained it decides to stop saying we have reached the max intensity
    /// </summary>
    internal class LaserIntensityMeasurer
    {
       public string  name;
        /// <summary> 
        /// keeps track of if we have reached The max of the slope
        /// </summary>
        public bool MaxReached = false;

        public double lastIntensity = 0;

        /// <summary>
        /// The highest averaged Intensity seen so far
        /// </summary>
        public double MaxIntensityTillNow = 0;

        public int MaxCountTillNow = 0;
        /// <summary>
        /// averaged Intensity
        /// </summary>
        public double CurrentAveragedIntensityValue = 0;

        /// <summary>
        /// second last averaged intensity value
        /// </summary>
        public double SecondLastAverageIntensityVal = 0;
        /// <summary>
        /// last averaged intensity value
        /// </summary>
        public double LastAverageIntensityVal = 0;

        public int CurrentAveragedCount = 0;

        public int LastAverageCount = 0;
        /// <summary>
        /// to keep track if the pattern is in up slope
        /// by saying true. 
        /// </summary>
        public bool increasingUpSlope = true;

        /// <summary>
        /// to keep track of patterns down slope
        /// </summary>
        public bool decreasingDownSlope = true;

        // How often to average over
        int counter = 0;
        int averageOver = 5;
        double updateThresh = 5;
        double maxIntensityChangeInFrames = 14; // Intensity changes larger than this between frames are ignored


        /// <summary>
        /// This function adds an intensity value to the running average.
        /// Every averageOver values it updates the last and second last averaged intensities
        /// and evaluates the slope.
        /// </summary>
        public void AddCurrentIntensityVal(double intensity)
        {
           
            // When lastIntensity, the previous frame's reading, is non-zero, a reading that jumps
            // by more than 14 from it is dropped entirely. It is not averaged or counted.
            if (lastIntensity != 0 && Math.Abs(intensity - lastIntensity) > maxIntensityChangeInFrames)
            {
                Console.WriteLine(name + "Ignoring Current intensity: " + intensity + " last intensity reported: " + lastIntensity);
                lastIntensity = intensity;
                return;
            }                
            lastIntensity = intensity;

            // Exponential moving average with weight 1/5. Example: average 100 and reading 110
            // give (4*100+110)/5 = 102.
            CurrentAveragedIntensityValue = ((averageOver - 1) * CurrentAveragedIntensityValue + intensity) / averageOver;


            // The maximum only grows before the peak is declared.
            if (MaxIntensityTillNow < CurrentAveragedIntensityValue && MaxReached == false)
            {
                MaxIntensityTillNow = CurrentAveragedIntensityValue;
                MaxReached = false;
                increasingUpSlope = true;
            }
            else if (MaxReached == true && (MaxIntensityTillNow < CurrentAveragedIntensityValue*0.9))
            {
                Console.WriteLine(name + "Problem Detected: Not sure what to do now ");
                // After the peak, if the average climbs above max/0.9 (for example max 100,
                // average 112), the maximum is reset to the average.
                MaxIntensityTillNow = CurrentAveragedIntensityValue;
            }


            counter++;
            // The slope is evaluated once every averageOver (5) accepted readings.
            if (counter % averageOver == 0)
            {
                // Snapshots are replaced only when they differ by more than updateThresh (5), so
                // small drift does not register as a slope.
                if (SecondLastAverageIntensityVal == 0 || (SecondLastAverageIntensityVal != 0 && (Math.Abs(SecondLastAverageIntensityVal - LastAverageIntensityVal) > updateThresh)))
                    SecondLastAverageIntensityVal = LastAverageIntensityVal;
                if (LastAverageIntensityVal == 0 || (LastAverageIntensityVal != 0 && (Math.Abs(LastAverageIntensityVal - CurrentAveragedIntensityValue) > updateThresh)))
                    LastAverageIntensityVal = CurrentAveragedIntensityValue;

                counter = 0;

                if (SecondLastAverageIntensityVal != 0 && SecondLastAverageIntensityVal < LastAverageIntensityVal && MaxReached == false)
                {
                    Console.WriteLine(name + "Increasing up slope");
                    increasingUpSlope = true;
                }
                else if (MaxReached == true && (SecondLastAverageIntensityVal < LastAverageIntensityVal))
                {
                    Console.WriteLine(name + "Down slope but going toward peak");
                    decreasingDownSlope = false;
                }


                // Both flags change only after MaxReached is set, except the up-slope flag in the
                // branch above.
                if (SecondLastAverageIntensityVal != 0 && SecondLastAverageIntensityVal > LastAverageIntensityVal && MaxReached == true)
                {
                    Console.WriteLine(name + "Down slope decreasing");

                    decreasingDownSlope = true;
                }
                if (MaxReached == true && (SecondLastAverageIntensityVal > LastAverageIntensityVal))
                {
                    Console.WriteLine(name + "decreasing in up slope");
                    increasingUpSlope = false;
                }

                // The peak is declared once the average drops below 90% of the maximum. With a max
                // of 200 that is below 180. decreasingDownSlope starts true, so the first such
                // drop triggers it.
                if (decreasingDownSlope == true && (0.9*MaxIntensityTillNow >CurrentAveragedIntensityValue))
                {
                    Console.WriteLine(name +" Intensity is decresing now ");
                    MaxReached = true;
                }
            }
        }

        public void AddCurrentCountVal(int count)
        {

        }
    }
}

namespace TELVAREN.EyeRIS.Facade
{
    /// <summary>
    /// The figures of one processed frame that the emitter reports for display.
    /// </summary>
    public class ProcessingDetails
    {
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public double ProcessingTime { get; set; }
        public int Fps { get; set; }
        public int Dfps { get; set; }
        public int HBlank { get; set; }
        public int Framesize { get; set; }
        public int StartX { get; set; }
        public int StartY { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}

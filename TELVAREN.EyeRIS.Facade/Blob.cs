using System;
using System.Collections.Generic;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade
{
    public delegate void BlobEventHandler(object sender, BlobEventArgs args);

    /// <summary>
    /// A bright spot of one sensor's frame. Its ID stays the same from frame to frame while the
    /// spot is seen.
    /// </summary>
    public class Blob
    {
        public int ID { get; set; }

        public int SensorID { get; set; }

        public BlobAction Action { get; set; }

        /// <summary>
        /// The camera point: the centre of the spot's pixels, weighted by their brightness.
        /// </summary>
        public EVector Center { get; set; }

        /// <summary>
        /// The screen point, through the sensor's calibration; the camera point while the sensor
        /// has none.
        /// </summary>
        public double FilteredCenterX { get; set; }

        public double FilteredCenterY { get; set; }

        public EVector FilteredCenter
        {
            get { return new EVector(FilteredCenterX, FilteredCenterY); }
        }

        /// <summary>
        /// The size of the spot in camera pixels (its bounding box).
        /// </summary>
        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// The mean brightness of the spot's pixels, 0 to 255.
        /// </summary>
        public double Intensity { get; set; }

        /// <summary>
        /// Frames the tracked spot has been missing.
        /// </summary>
        internal int Missed;

        /// <summary>
        /// Whether the screen point lies outside a screen of that size.
        /// </summary>
        public bool IsOutOfScreen(int width, int height)
        {
            return FilteredCenterX < 0 || FilteredCenterY < 0 || FilteredCenterX >= width || FilteredCenterY >= height;
        }

        internal Blob Copy()
        {
            Blob copy = (Blob)MemberwiseClone();
            copy.Center = Center.Clone;
            return copy;
        }
    }

    /// <summary>
    /// One blob of a sensor's frame, with all the blobs of that frame (those that went up in it
    /// included, with Action Up). Each event gets its own copies, so a handler may change them.
    /// </summary>
    public class BlobEventArgs : EventArgs
    {
        public BlobEventArgs(Blob blob, List<Blob> blobList, int sensorID)
        {
            Blob = blob;
            BlobList = blobList;
            SensorID = sensorID;
        }

        /// <summary>
        /// The blob the event is about; for RawBlobs the first of the list (null when it is empty).
        /// </summary>
        public Blob Blob { get; private set; }

        public List<Blob> BlobList { get; private set; }

        public int SensorID { get; private set; }
    }
}

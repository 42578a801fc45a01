/*
 * A WPF user control that shows 8-bit grayscale video frames and passes brightness settings
 * through to a capture device. The constructor creates one fixed-size Gray8 bitmap and makes it
 * the source of PreviewImage. DrawFrame copies each raw frame into that bitmap on the UI thread.
 * IsFlipped turns the displayed image upside down. The brightness members read and write the
 * device's Min, Max and Cur values for Brightness.
 */
using TELVAREN.VideoDev.Enums;
using TELVAREN.VideoDev.VidDev;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TELVAREN.VideoDev.WPF
{
    /// <summary>
    /// Interaction logic for VideoPreview.xaml
    /// </summary>
    public partial class VideoPreview : UserControl
    {
        /// <summary>
        /// Writer for the target PreviewImage control.
        /// </summary>
        #region Private Data
        private WriteableBitmap FrameBitmapWriter;
        private bool IsRendering;
        private UvcVideoSource CurrentVideo;
        private VideoDevice CurrentDevice;
        private bool _IsFlipped = false;
        private BitmapSource _Image = null;
        #endregion

        #region Events and Properties
        /// <summary>
        /// Indicates if this control's video is paused.
        /// </summary>
        public bool IsPaused { get; private set; } = true;
        private volatile bool PauseTriggered;
        private volatile bool IsPausedDone;
        private volatile bool IsMutex;
        public bool IsFlipped { get => _IsFlipped;
            set { 
                _IsFlipped = value;
                // A 180° rotation turns the image upside down and mirrors it left to right.
                // Setting false removes the transform entirely.
                if (value)
                {
                    PreviewImage.RenderTransform = new RotateTransform(180);
                    // The relative origin (0.5, 0.5) rotates the image about its centre, so it
                    // stays in place. Rotating about the default top-left corner would swing it
                    // out of view.
                    PreviewImage.RenderTransformOrigin = new Point(0.5, 0.5);
                }
                else
                {
                   PreviewImage.RenderTransform = null;
                }
            }
        }
        public event EventHandler Paused;
        public BitmapSource ImageSource 
        { 
            get
            {
                // Returns the same live bitmap that PreviewImage shows, so later DrawFrame calls
                // change what callers hold.
                return FrameBitmapWriter;
            } 
        }
        public event EventHandler ImageCopied;
        private volatile bool ImageRequested;
        public BitmapSource Image
        {
            get => _Image;
        }
        #endregion

        /// <summary>
        /// constructor for use above camera settings devices.
        /// </summary>
        /// <param name="width">Horizontal output resolution.</param>
        /// <param name="height">Vertical output resolution.</param>
        public VideoPreview(int width, int height)
        {
            InitializeComponent();
           
            // Gray8 uses one byte per pixel, so a frame is width*height bytes and its stride
            // equals its width; for example, 640x480 gives 307200 bytes. At 96 dpi, Width and
            // Height in device-independent units equal the pixel counts, which DrawFrame relies
            // on.
            FrameBitmapWriter = new WriteableBitmap(width, height, 96, 96, PixelFormats.Gray8, null);
            // Nearest-neighbour scaling and aliased edges keep pixels sharp when the control is
            // resized.
            RenderOptions.SetBitmapScalingMode(this.PreviewImage, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetEdgeMode(this.PreviewImage, EdgeMode.Aliased);
            this.PreviewImage.Source = FrameBitmapWriter;
            IsRendering = false;
        }

        public void Play()
        {
            IsPaused = false;
        }

        public void Pause()
        {
            IsPaused = true;
        }

        /// <summary>
        /// Take a full grayscale frame and put it in a
        /// writable space for the control.
        /// </summary>
        /// <param name="img"></param>
        public void DrawFrame(IntPtr img)
        {
            
            Int32 h = 0;
            Int32 w = 0;
            // Invoke is synchronous, so the caller blocks until the copy finishes. The img buffer
            // only needs to stay valid until DrawFrame returns.
            this.Dispatcher.Invoke(new Action(() => {
                FrameBitmapWriter.Lock();
                w = (int)FrameBitmapWriter.Width;
                h = (int)FrameBitmapWriter.Height;
                // img must point to at least w*h bytes laid out with stride w, matching the size
                // given to the constructor.
                FrameBitmapWriter.WritePixels(new Int32Rect(0, 0, w, h), img, w * h, w);
                // Marking the whole area dirty makes WPF redraw the full image after Unlock.
                FrameBitmapWriter.AddDirtyRect(new Int32Rect(0, 0, w, h));
                FrameBitmapWriter.Unlock();
            }));
            
        }

        /// <summary>
        /// Each brightness member queries CurrentDevice directly on every access; none of them
        /// caches a value.
        /// </summary>
        public int MinBrightness => CurrentDevice.GetPropertyValue(PropertyValue.Brightness, PropertyType.Min);
        public int MaxBrightness => CurrentDevice.GetPropertyValue(PropertyValue.Brightness, PropertyType.Max);
        public int Brightness 
        { 
            get => CurrentDevice.GetPropertyValue(PropertyValue.Brightness, PropertyType.Cur);
            set => CurrentDevice.SetPropertyValue(PropertyValue.Brightness, value, PropertyType.Cur);
        } 
    }
}

/*
 * Base for controllers that turn emitter blob events into pointer input; subclasses supply
 * HandleDown, HandleMove and HandleUp. When built with an emitter, it subscribes to the emitter's
 * events and passes them on only while IsRunning, which Start sets and Stop and Dispose clear.
 * DownIDs and DownArgs track which blob IDs have had a down without an up. A move for an untracked
 * on-screen ID is turned into a down, and a move that leaves the screen ends in an up at a clamped
 * position. Stop sends an up for every tracked ID. Downs and ups for blobs outside the current
 * screen size are ignored.
 */
using System;
using System.Collections.Generic;
using TELVAREN.EyeRIS.UI;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Controller;

namespace TELVAREN.EyeRIS.UI
{
    public abstract class PointerController : IController, IDisposable
    {
        public event EventHandler CouldNotStart;

        public event EventHandler Started;

        public event EventHandler Stopped;

        public bool IsRunning
        {
            get { return m_IsRunning; }
            set { m_IsRunning = value; }
        }

        /// <summary>
        /// IDs that got a HandleDown here and no up yet.
        /// </summary>
        private List<int> DownIDs = new List<int>();

        /// <summary>
        /// The last event of each ID in DownIDs, so that Stop can release it where it was.
        /// </summary>
        private Dictionary<int, BlobEventArgs> DownArgs = new Dictionary<int, BlobEventArgs>();

        private IBlobEmitter Emitter;
        private bool m_IsRunning;

        public PointerController(IBlobEmitter emitter) 
        {
            IsRunning = false;
            if (emitter != null)
            {
                Console.WriteLine("start emitter ");
                this.Emitter = emitter;
                this.Emitter.BlobDown += new BlobEventHandler(emitter_BlobDown);
                this.Emitter.BlobMove += new BlobEventHandler(emitter_BlobMove);
                this.Emitter.BlobUp += new BlobEventHandler(emitter_BlobUp);
                
                this.Emitter.RawBlobs += new BlobEventHandler(Emitter_RawBlobs);
                
            }
                
    
        }

        void Emitter_RawBlobs(object sender, BlobEventArgs args)
        {
            if (!IsRunning)
                return;
            HandleRaw(args);
        }

        /// <summary>
        /// check is ignored, and the result is always true.
        /// </summary>
        public bool Start(bool check)
        {
            Start();
            return true;
        }
        public void Start()
        {
            Console.WriteLine("Pointer controller started.");
            this.IsRunning = true;
            // Started is raised with null event args.
            if (Started != null)
                Started(this, null);
        }

        public void Stop()
        {
            Console.WriteLine("Pointer Controller stopped");
            this.IsRunning = false;
            // Blobs still down get their up, so no pointer stays pressed and a blob still there
            // after a restart starts with a down.
            foreach (int id in DownIDs.ToArray())
                HandleUp(DownArgs[id]);
            DownIDs.Clear();
            DownArgs.Clear();
            if (Stopped != null)
                Stopped(this, null);
        }

        private void emitter_BlobUp(object sender, BlobEventArgs args)
        {
            if (!IsRunning || args.Blob.IsOutOfScreen((int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y))
                return;
            HandleUp(args);
            DownIDs.Remove(args.Blob.ID);
            DownArgs.Remove(args.Blob.ID);
        }
        public abstract void HandleDown(BlobEventArgs args);
        public abstract void HandleMove(BlobEventArgs args);
        public abstract void HandleUp(BlobEventArgs args);
        

        private void emitter_BlobMove(object sender, BlobEventArgs args)
        {
            if (!IsRunning)
                return;

            if (!args.Blob.IsOutOfScreen((int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y))
            {
                if (!DownIDs.Contains(args.Blob.ID))
                {
                    // The move is relabelled as a down and passed through emitter_BlobDown, which
                    // checks the bounds again and records the ID.
                    args.Blob.Action = BlobAction.Down;
                    emitter_BlobDown(this, args);
                }
                else
                {
                    HandleMove(args);
                    // Kept current so that a later Stop releases the blob at its last position.
                    DownArgs[args.Blob.ID] = args;
                }
            }
            else
            {
                if (DownIDs.Contains(args.Blob.ID))
                {
                    // Coordinates are pulled just inside the screen. Example on a 1920 x 1080
                    // screen: a blob at (-5, 2000) is sent up at (1, 1079).
                    if (args.Blob.FilteredCenterX < 0) args.Blob.FilteredCenterX = 1;
                    if (args.Blob.FilteredCenterY < 0) args.Blob.FilteredCenterY = 1;
                    if (args.Blob.FilteredCenterX >= QtInterface.Instance.ScreenSize.X) args.Blob.FilteredCenterX = QtInterface.Instance.ScreenSize.X - 1;
                    if (args.Blob.FilteredCenterY >= QtInterface.Instance.ScreenSize.Y) args.Blob.FilteredCenterY = QtInterface.Instance.ScreenSize.Y - 1;
                    args.Blob.Action = BlobAction.Up;
                    HandleUp(args);
                    DownIDs.Remove(args.Blob.ID);
                    DownArgs.Remove(args.Blob.ID);
                }
            }
        }

        /// <summary>
        /// HandleDown runs before the ID is recorded. DownArgs keeps the event so that Stop can
        /// release the blob if no move follows.
        /// </summary>
        private void emitter_BlobDown(object sender, BlobEventArgs args)
        {
            if (!IsRunning || args.Blob.IsOutOfScreen((int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y))
                return;
            HandleDown(args);
            DownIDs.Add(args.Blob.ID);
            DownArgs[args.Blob.ID] = args;
        }

    



        /// <summary>
        /// Also disposes the emitter, so the controller owns the emitter it subscribed to. Unlike
        /// Stop, it sends no up for blobs still down.
        /// </summary>
        public virtual void Dispose()
        {
            // A controller built without an emitter has nothing to unsubscribe.
            if (this.Emitter != null)
            {
                this.Emitter.BlobDown -= new BlobEventHandler(emitter_BlobDown);
                this.Emitter.BlobMove -= new BlobEventHandler(emitter_BlobMove);
                this.Emitter.BlobUp -= new BlobEventHandler(emitter_BlobUp);
                this.Emitter.RawBlobs -= new BlobEventHandler(Emitter_RawBlobs);
                Console.WriteLine("Dispose emitter ");
                Emitter.Dispose();
            }
            IsRunning = false;
        }

        /// <summary>
        /// Receives raw blob frames, but only while running. The base version does nothing.
        /// </summary>
        public virtual void HandleRaw(BlobEventArgs args)
        {
        
        }

    }
}

/*
 * Plays an animation stored as a horizontal strip of equally wide frames in one image (frame i
 * starts at x = i * FrameWidth). A Windows Forms timer, which ticks on the UI thread, moves to the
 * next frame every TimerInterval milliseconds and repaints; after the last frame it starts over.
 * Stop halts the timer and goes back to the first frame. The control does not own the image and
 * never disposes it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VpxClientCommon
{
   public class ImageAnimator : Control
   {
      private readonly Timer _timer = new Timer();
      private Image _image;
      private int _frameWidth;
      private int _numFrames = 1;
      private int _ditherOffset;
      private int _currentFrame;

      public ImageAnimator()
      {
         SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                  ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
                  ControlStyles.SupportsTransparentBackColor, true);

         _timer.Interval = 100;
         _timer.Tick += new EventHandler(OnTimerTick);
      }

      /// <summary>
      /// The strip of frames, or null to draw nothing.
      /// </summary>
      public Image Image
      {
         get { return _image; }
         set
         {
            _image = value;
            _currentFrame = 0;
            Invalidate();
         }
      }

      /// <summary>
      /// Width in pixels of one frame; zero means the whole image is one frame.
      /// </summary>
      public int FrameWidth
      {
         get { return _frameWidth; }
         set
         {
            _frameWidth = Math.Max(0, value);
            Invalidate();
         }
      }

      /// <summary>
      /// Number of frames in the strip (at least 1).
      /// </summary>
      public int NumFrames
      {
         get { return _numFrames; }
         set
         {
            _numFrames = Math.Max(1, value);
            _currentFrame = 0;
            Invalidate();
         }
      }

      /// <summary>
      /// Milliseconds between two frames (at least 1).
      /// </summary>
      public int TimerInterval
      {
         get { return _timer.Interval; }
         set { _timer.Interval = Math.Max(1, value); }
      }

      /// <summary>
      /// Distance in pixels from the control's top-left corner at which the frame is drawn.
      /// </summary>
      public int DitherOffset
      {
         get { return _ditherOffset; }
         set
         {
            _ditherOffset = value;
            Invalidate();
         }
      }

      public void Start()
      {
         _timer.Start();
      }

      public void Stop()
      {
         _timer.Stop();
         _currentFrame = 0;
         Invalidate();
      }

      private void OnTimerTick(object sender, EventArgs e)
      {
         _currentFrame = (_currentFrame + 1) % _numFrames;
         Invalidate();
      }

      protected override void OnPaint(PaintEventArgs e)
      {
         base.OnPaint(e);

         Image image = _image;
         if (image == null)
         {
            return;
         }

         int width = _frameWidth > 0 ? _frameWidth : image.Width;
         Rectangle source = new Rectangle(_currentFrame * width, 0, width, image.Height);
         Rectangle target = new Rectangle(_ditherOffset, _ditherOffset, width, image.Height);

         // A frame that lies past the image's right edge (NumFrames too large) is not drawn.
         if (source.Right <= image.Width)
         {
            e.Graphics.DrawImage(image, target, source, GraphicsUnit.Pixel);
         }
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing)
         {
            _timer.Stop();
            _timer.Dispose();
         }

         base.Dispose(disposing);
      }
   }
}

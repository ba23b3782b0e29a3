using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Timers;

namespace Valmeza
{
	public class Spinner : UserControl
	{
		/// <summary>
		/// Image must be a horizontal strip with transparent background
		/// The height and width of each animation frame will be it's height
		/// and the number of frames will be the length/height.
		/// </summary>
		public Image Image
		{
			get
			{
				return image;
			}
			set
			{
				image = value;
				calcElements();
				Invalidate();
			}
		}

		private Image image = null;

		/// <summary>
		/// Rotation interval in ms
		/// </summary>
		public Int64 Interval
		{
			get
			{
				return interval;
			}
			set
			{
				interval = value;
				// Setting the interval starts the timer even when no image is set. Ticks then only
				// advance the counter and repaint the red block.
				if (Timer != null) { Timer.Interval = interval; Timer.Start(); }
			}
		}

		private Int64 interval = 2000;

		// keeps track of what frame we are on in the animation
		private int currentFrame;

		// Number Of Frames in total for the animation
		private int numFrames;

		// Height of each frame
		private int frameHeight;

		// Width of each frame
		private int frameWidth;

		// Timer to control animation
		private System.Timers.Timer Timer;

		public Spinner()
		{
			// Double buffering with all painting in WM_PAINT keeps the frame changes from
			// flickering.
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			SetStyle(ControlStyles.DoubleBuffer, true);
			SetStyle(ControlStyles.UserPaint, true);

			BackColor = System.Drawing.Color.Transparent;

			// calc intital elements
			calcElements();

			//
			// timer
			//
			Timer = new System.Timers.Timer();
			// The timer is not started here. It starts only once Image or Interval is set.
			Timer.Interval = Interval;
			Timer.Elapsed += Timer_Elapsed;
			// Ticks are raised on the control's UI thread.
			Timer.SynchronizingObject = this;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Timer.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Calculates all needed elements for the frame animation based on image
		/// </summary>
		private void calcElements()
		{
			currentFrame = 0;

			// The constructor calls this before Timer exists and while Image is null, so neither
			// branch touches the timer there.
			if (Image != null)
			{
				// The timer is stopped while the frame data is recomputed and restarted
				// afterwards, so the new image always starts at frame 0.
				if (Timer != null) Timer.Stop();

				// my animation frames will be squares (height = width) so
				// the height and width of our frame is the height of the image
				frameHeight = Image.Height;
				// Frames are square, so the width comes from the image height, not the image
				// width.
				frameWidth = Image.Height;

				// the number of frames in the image will be equal to the length/height
				// as we are dealing with squares
				numFrames = Image.Width / frameWidth;

				// set the control to be the same size as the animation frames
				Width = frameWidth;
				// The control resizes itself to one frame. Any size set by the layout is
				// overwritten whenever Image changes.
				Height = frameHeight;

				if (Timer != null) Timer.Start();
			}
		}
		private void Timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Elapsed is raised on the UI thread through SynchronizingObject, so this counter and
			// the Invalidate call run there.
			currentFrame++;

			// Wraps back to the first frame. For a 320x32 strip, numFrames is 10 and frames run 0
			// to 9. If the strip is narrower than it is tall, numFrames is 0 and the frame stays
			// at 0.
			if (currentFrame >= numFrames) currentFrame = 0;

			// force a repaint
			Invalidate();
		}

		/// <summary>
		/// If we have user window background this function paints it for us
		/// for some reason (known to the .NET), the event PaintEventArgs.ClipRectangle
		/// does not get updated correctly, unless it is home Panel control and it is visible
		/// on the screen.
		/// The result: We're forcing the Graphics.Clip to use the otherwise correctly
		/// positioned mPaintRectangle, which was calculated at the time Paint Event was 
		/// being fired.
		/// listener - control that is listening to the message (draw background here)
		/// g - graphics context of listener which has been translated to coordinates relative
		/// to mPaintRectangle
		/// mPaintRectangle contains the rectangle in parent's coordinates that needs to be
		/// repainted. It's used as a clip rectangle for painting of the control's parent.
		/// The other way of solveing this problem is to override Invalidate() method of the 
		/// parent, so that it stores it's argument in class's property and then overrides
		/// OnPaint() to set up clip rectangle.
		/// </summary>
		private void PaintParentBackground(PaintEventArgs e, Graphics g)
		{
			// if we have a parent
			if (this.Parent != null)
			{
				// create a rectangle the size of where we are placed
				Rectangle myRectangle = new Rectangle(Left, Top, Width, Height);

				// translate graphics so matching part of parent
				// is drawn at the right place
				g.TranslateTransform(-myRectangle.X, -myRectangle.Y);

				// The finally block undoes the translation even if the parent's paint code throws,
				// so later drawing on g is not shifted.
				try
				{
					using (PaintEventArgs pea = new PaintEventArgs(g, myRectangle))
					{
						// set/update clip rectangle
						pea.Graphics.SetClip(myRectangle);

						// ask to paint our parents's background with this clip
						this.InvokePaintBackground(Parent, pea);
						// ask our parent to repaint itself with the same clip
						this.InvokePaint(Parent, pea);
					}
				}
				finally
				{
					// restore graphics to non-shifted
					g.TranslateTransform(myRectangle.X, myRectangle.Y);
				}
			}
			else
			{
				// Without a parent there is nothing to copy, so the control colour stands in for
				// the background.
				g.FillRectangle(SystemBrushes.Control, ClientRectangle);
			}
		}
		//
		// to draw a frame of the animation we must override OnPaint
		//
		protected override void OnPaint(PaintEventArgs pe)
		{
			if (Image != null)
			{
				// we only need to do this if we have a parent
				if (this.Parent != null)
				{
					// create a temp image and paint everything in
					// before drawing the spinner
					using (Bitmap temp = new Bitmap(this.Width, this.Parent.ClientRectangle.Height))
					using (Graphics g = Graphics.FromImage(temp))
					using (ImageAttributes attributes = new ImageAttributes())
					{
						// if we do not have a set background colour, get our parents
						// and use it for ourselves
						if (this.BackColor == System.Drawing.Color.Transparent)
							PaintParentBackground(pe, pe.Graphics);
						else
						{
							// draw our background colour to the backing store
							using (Brush b = new SolidBrush(BackColor))
							{
								// This fills only the control's area of the temporary bitmap,
								// which is as tall as the parent's client area.
								g.FillRectangle(b, 0, 0, Width, Height);
							}
						}

						// draw the image strip at the right spot
						// and the size of the frame we will show
						g.DrawImage(Image,
							this.ClientRectangle,
							currentFrame * frameWidth,
							0,
							frameWidth,
							frameHeight,
							GraphicsUnit.Pixel,
							attributes);

						// draw the backing store onto the control
						pe.Graphics.DrawImageUnscaled(temp, 0, 0);
					}
				}
			}
			else // else draw red background to make the control show up for debug purposes
			{
				// With no image the control paints a solid block so it stays visible.
				using (Brush b = new SolidBrush(Color.Crimson))
				{
					pe.Graphics.FillRectangle(b, ClientRectangle);
				}
			}
		}
		/// <summary>
		/// Left empty so the default background fill does not clear the frame that OnPaint draws.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{
			// Do Nothing, we don't want the tranparent background
			// colour to be drawn
		}
	}
}

/*
 * Draws and drives a horizontal slider whose value runs from 48 to 256 in steps of 10, and hosts
 * it as a tool strip item. Clicks beside the thumb step the value, and dragging maps the pointer
 * across the control's width. Each thumb update raises ValueChanged, which the tool strip host
 * re-raises with itself as sender.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Windows.Forms.VisualStyles;

namespace EvreMex.Plugin.Thumbnail
{
	public class SliderBox : UserControl {
		Rectangle track_rc = new Rectangle();
		Rectangle thumb_rc = new Rectangle();
		TrackBarThumbState thumbstate = TrackBarThumbState.Normal;
		bool thumbclicked = false;

		private int min=48;
		private int max=256;
		private	int step=10;
		private	int spos;

		const int twidth=14;

		public SliderBox() {
			spos = 128;
			this.BackColor = Color.Transparent;
			this.DoubleBuffered = true;
		}

		public int Value {
			get {
				return this.spos;
			}
			set {
				// Values outside 48..256 are clamped. Setting the value also moves the thumb,
				// which raises ValueChanged, and repaints.
				spos = value;
				if (this.min > spos) {
					this.spos = this.min;
				} else
				if (this.max < spos) {
					this.spos = this.max;
				}
				UpdateThumbRect();
				this.Invalidate();
			}
		}

		public int SliderStep {
			get {
				return this.step;
			}
			set {
				this.step = value;
			}
		}

		#region Event
		public event EventHandler ValueChanged;
		#endregion

		#region Override Event
		protected override void OnClientSizeChanged(EventArgs e) {
			base.OnClientSizeChanged(e);
			UpdateThumbRect();
		}

		/// <summary>
		/// The thumb's left edge scales the value over the client width less one thumb: an 80 px
		/// control gives 66/208 per unit, so 128 lands at x 25. ValueChanged fires on every call,
		/// resizes included.
		/// </summary>
		private void UpdateThumbRect() {
			Rectangle rc = this.ClientRectangle;
			rc.X = twidth;
			rc.Width -= twidth*2;
			double f = (double)rc.Right/(this.max - this.min);

			thumb_rc.X = (int)(f * (spos-this.min));
			thumb_rc.Y = 2;
			thumb_rc.Size = new System.Drawing.Size(twidth, rc.Height-4);
			if (this.ValueChanged != null)
				ValueChanged(this, new EventArgs());
		}

		protected override void OnEnter(EventArgs e) {
			thumbstate = TrackBarThumbState.Hot;
			this.Invalidate();
		}

		protected override void OnLeave(EventArgs e) {
			thumbstate = TrackBarThumbState.Normal;
			this.Invalidate();
		}

		protected override void OnMouseDown(MouseEventArgs e) {
			if (thumb_rc.Contains(e.Location)) {
				thumbclicked = true;
				thumbstate = TrackBarThumbState.Pressed;
			} else {
				thumbstate = TrackBarThumbState.Hot;
				// A click right of the thumb centre steps up and a click left of it steps down; a
				// click exactly on the centre starts a drag.
				int x = thumb_rc.X + thumb_rc.Width / 2;
				if (x < e.X) {
					this.Value += this.step;
				} else
				if (x > e.X) {
					this.Value -= this.step;
				} else {
					thumbstate = TrackBarThumbState.Pressed;
					thumbclicked = true;
				}
				UpdateThumbRect();
			}
			this.Invalidate();
		}

		protected override void OnMouseMove(MouseEventArgs e) {
			if (thumbclicked) {
				Rectangle rc = this.ClientRectangle;
				int np = e.X;
				if (np < rc.Left) {
					spos = min;
				} else
				if (np > rc.Right) {
					spos = this.max;
				} else {
					// Dragging spreads the range over the whole client width. At 80 px each pixel
					// is 2.6 units, so x 40 gives 48 + 104 = 152. Beyond either edge the value
					// pins to that end, and only this branch writes the value to the parent's
					// text.
					double f = (double)(this.min - this.max) / (rc.Left - rc.Right);
					this.spos = (int)(f * (np - rc.Left)) + this.min;
					this.Parent.Text = spos.ToString();
				}

				UpdateThumbRect();
			}
			this.Invalidate();
		}

		protected override void OnMouseUp(MouseEventArgs e) {
			if (thumbclicked) {
				Point p = e.Location;
				if (p.X > track_rc.X) {
					if (e.Location.X < track_rc.Right - thumb_rc.Width) {
						thumbclicked = false;
						thumbstate = TrackBarThumbState.Hot;
						this.Invalidate();
					}
				}
				thumbclicked = false;
			}
		}

		protected override void OnPaint(PaintEventArgs e) {
			base.OnPaint(e);
			Graphics g = e.Graphics;
			Rectangle rc = this.ClientRectangle;
			// The two polylines outline a wedge about 2 px tall on the left, widening to 6 px on
			// the right. It is dark on the left and top, light on the right and bottom.
			Point[] p1 = {
				new Point(twidth / 2, rc.Height/2 + 2),
				new Point(twidth / 2, rc.Height/2 ),
				new Point(rc.Right - twidth / 2, rc.Height/2 -4) };
			Point[] p2 = {
				p1[2],
				new Point(rc.Right - twidth / 2, rc.Height/2 + 2),
				p1[0]};
			g.DrawLines(SystemPens.ControlDark, p1);
			g.DrawLines(SystemPens.ControlLightLight, p2);
	
			// Without visual styles, a plain inset border and button stand in for the themed track
			// and thumb.
			if (TrackBarRenderer.IsSupported) {
				TrackBarRenderer.DrawHorizontalTrack(g, track_rc);
				TrackBarRenderer.DrawBottomPointingThumb(g, thumb_rc, thumbstate);
			} else {
				ControlPaint.DrawBorder(g, track_rc, SystemColors.Control, ButtonBorderStyle.Inset);
				ControlPaint.DrawButton(g, thumb_rc, ButtonState.Normal);
			}
		}
		#endregion
	}

	[ToolStripItemDesignerAvailability(ToolStripItemDesignerAvailability.All)]
	public class ToolStripTrackBar : ToolStripControlHost {
		/// <summary>
		/// The item keeps a fixed 80 px width and takes the owning strip's height when attached.
		/// </summary>
		public ToolStripTrackBar() : base(new SliderBox()) 
		{
			this.AutoSize = false;
			this.Width = 80;
		}

		public SliderBox TrackBar {
			get {
				return Control as SliderBox;
			}
		}

		protected override void OnOwnerChanged(EventArgs e) {
			base.OnOwnerChanged(e);
			// Owner is null once the item leaves its strip, as when the form is disposed.
			if (Owner != null)
				this.Height = Owner.Height;
		}

		protected override void OnSubscribeControlEvents(Control control) {
			base.OnSubscribeControlEvents(control);
			SliderBox sb = (SliderBox)control;
			sb.ValueChanged += new EventHandler(OnSBValueChanged);
		}

		protected override void OnUnsubscribeControlEvents(Control control) {
			base.OnUnsubscribeControlEvents(control);
			SliderBox sb = (SliderBox)control;
			sb.ValueChanged -= new EventHandler(OnSBValueChanged);
		}
		public event EventHandler ValueChanged;

		/// <summary>
		/// Handlers receive the tool strip item as sender, not the inner slider.
		/// </summary>
		void OnSBValueChanged(object sender, EventArgs e) {
			if(ValueChanged!=null)
				ValueChanged(this, e);
		}

		public int Value {
			get {
				return (Control as SliderBox).Value;
			}
			set {
				(Control as SliderBox).Value = value;
			}
		}
	}
}

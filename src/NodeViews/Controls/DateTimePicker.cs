/*
 * Draws a date and time as text inside a beveled box with an optional icon, and edits it by
 * placing a WinForms DateTimePicker over the box when the box is clicked. The overlay lives in one
 * static field, so only one edit can be open across all instances, and its Tag names the instance
 * that owns it. While the overlay is open, each picker change writes the value back with an Update
 * notification. Enter commits with End, Escape restores the value saved at open and reports
 * Cancel, and losing focus just closes the overlay. Clicks on the icon raise IconMouseDown instead
 * of opening the editor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dorvara.Gui.NodeViews.Controls
{
	public class DateTimePicker : Control
	{
		#region Constructor/Initialization

		const int DefaultWidth = 50;
		/// <summary>
		/// Static, so only one editing picker exists at a time across all instances; it stays null
		/// while no edit is open, and its Tag is the instance being edited.
		/// </summary>
		static System.Windows.Forms.DateTimePicker control;
		/// <summary>
		/// Holds the value at the moment the editor opened, because the live updates overwrite
		/// DateTimeValue before Escape can restore it.
		/// </summary>
		DateTime valueBeforeEdit;

		public Image Icon
		{
			get;
			set;
		}
		
		Rectangle IconBounds
		{
			get
			{
				// A fixed 14×14 square at (1, 2) in local space, used both to draw the icon and to
				// hit-test clicks on it.
				return new Rectangle(1, 2, 14, 14);
			}
		}
		
		public event Action<Control, MouseEventArgs, Control.ControlArguments> IconMouseDown;
		
		public DateTimePicker()
		{
			Width = DefaultWidth;
			OnColorChanged();
			DateTimeValue = DateTime.Now;
		}

		#endregion

		#region Drawing

		public override void OnDraw(GraphicsContext gfxUtils)
		{
			Graphics gfx = gfxUtils.Graphics;

			Rectangle bodyBounds = BodyBounds;
			
			// Erase background
			using (SolidBrush brushBack = new SolidBrush(Owner.Skin.BackgroundColor)) { gfx.FillRectangle(brushBack, bodyBounds); }
			
			using (Pen bevelBorder = new Pen(Owner.Skin.BorderShadowColor))
			using (Pen bevelBorderHighlight = new Pen(Owner.Skin.BorderHighlightColor))
			{
				Dorvara.Gui.Utilities.Draw3DRect(gfx, bevelBorder, bevelBorderHighlight, bodyBounds);
			}
			if (this.Icon != null)
			{
				gfx.DrawImage(this.Icon, this.IconBounds);
				// The text starts after the icon image, so a 16-pixel-wide image moves it 16
				// pixels right.
				bodyBounds.X += this.Icon.Width;
			}

			bodyBounds.Y += 1;
			
			// Draw labels
			using (SolidBrush textBrush = new SolidBrush(Owner.Skin.ForegroundColor)) { gfx.DrawString(DateTimeValue.ToString(), Font, textBrush, bodyBounds); }

			base.OnDraw(gfxUtils);
		}
		
		#endregion
		
		#region Control Handling

		void SetupAndShowControl()
		{
			UpdateControlPosition();
			control.Font = new Font(Font.FontFamily, Font.Size * (Owner != null ? Owner.Zoom : 1f), GraphicsUnit.Pixel);
			control.BackColor = Owner.Skin.BackgroundColor;
			control.ForeColor = Owner.Skin.ForegroundColor;
			if (control.Parent != Owner)
				control.Parent = Owner;
			control.Show();
		}

		void UpdateControlPosition()
		{
			// The overlay is shared, so only the instance named in its Tag may move it; for any
			// other instance this does nothing.
			if (control != null && control.Tag == this)
			{
				IControlNodeContainer controlNodeParent = Parent as IControlNodeContainer;
				// With a parent container, the rectangle comes from the parent's slot for this
				// control; without one, it comes from the control's own body mapped to view space.
				var rectControl = Parent != null ? Parent.LocalToControl(controlNodeParent.RectBodyControlNode(this)) : LocalToView(BodyBounds);
				
				if (Icon != null)
				{
					rectControl.X += Icon.Width;
					rectControl.Width -= Icon.Width;
				}
				
				// View coordinates are scaled by zoom and then shifted by 2 pixels, so at zoom 2 a
				// view X of 10 becomes 22.
				if (Owner != null)
				{
					rectControl.X *= Owner.Zoom;
					rectControl.Y *= Owner.Zoom;
					rectControl.Width *= Owner.Zoom;
					rectControl.Height *= Owner.Zoom;
				}
				control.SetBounds((int)rectControl.X + 2, (int)rectControl.Y + 2, (int)rectControl.Width, (int)rectControl.Height, BoundsSpecified.All);
			}
		}
		
		public override PointF Offset
		{
			set
			{
				// The base offset is stored before the overlay is repositioned, so it follows the
				// new offset value.
				base.Offset = value;
				UpdateControlPosition();
			}
		}

		protected override void OnColorChanged()
		{
			if (control != null && Owner != null)
				control.BackColor = Owner.Skin.BackgroundColor;
			base.OnColorChanged();
		}
		
		#endregion
		
		#region Input Handling

		public override void OnMouseDown(MouseEventArgs e, Control.ControlArguments args)
		{
			// Both the icon rectangle and the click point are converted to view space before the
			// containment test.
			if (Icon != null && ((RectangleF)LocalToView(IconBounds)).Contains(Owner.ClientToView(e.Location)))
			{
				if (IconMouseDown != null)
					IconMouseDown(this, e, args);
			}
			else
			{
				// A click opens a new editor only when no editor is open anywhere.
				if (control == null)
				{
					control = new System.Windows.Forms.DateTimePicker { Tag = this };
					
					SetupAndShowControl();
					
					valueBeforeEdit = DateTimeValue;
					// A DateTime.MinValue value is not copied because it lies below the picker's
					// minimum date, so the picker keeps its own default instead.
					if (DateTimeValue > DateTime.MinValue)
						control.Value = DateTimeValue;
					
					control.Parent = Owner;
					control.Focus();
					control.LostFocus += new EventHandler(Control_LostFocus);
					control.KeyPress += new KeyPressEventHandler(Control_KeyPress);
					control.ValueChanged += new EventHandler(Control_ValueChanged);
					OnEnter(e);
				}
			}
			
			base.OnMouseDown(e, args);
		}

		void Control_LostFocus(object sender, EventArgs e)
		{
			RemoveControl();
			OnLeave(e);
		}

		void Control_KeyPress(object sender, KeyPressEventArgs e)
		{
			switch (e.KeyChar)
			{
				case '\r':
					e.Handled = true;					
					UpdateValueFromControl();
					RemoveControl();
					OnLeave(e);
					break;
				// Escape closes the editor and puts back the value it had, which the live
				// updates changed, reporting Cancel instead of the End that Enter sends.
				case (char)Keys.Escape:
					e.Handled = true;
					RemoveControl();
					OnLeave(e);
					DateTimeValue = valueBeforeEdit;
					ControlNodeValueChanged(ChangeState.Cancel);
					break;
			}
		}

		void UpdateValueFromControl()
		{
			this.DateTimeValue = control.Value;
            ControlNodeValueChanged(ChangeState.End);
		}

		void RemoveControl()
		{
			// The handlers are detached before disposal so none of them runs during or after it;
			// in particular, a LostFocus cannot call RemoveControl a second time. Delegates
			// compare equal by target and method, so these new delegate instances remove the
			// originals.
			control.ValueChanged -= new EventHandler(Control_ValueChanged);
			control.LostFocus -= new EventHandler(Control_LostFocus);
			control.KeyPress -= new KeyPressEventHandler(Control_KeyPress);
			// The font was created in SetupAndShowControl for this overlay alone, so it is taken
			// before the overlay is disposed and then released with it.
			Font font = control.Font;
			control.Dispose();
			font.Dispose();
			control = null;
		}
		
		void Control_ValueChanged(object sender, EventArgs e)
		{
			// The write goes through Value, which casts to DateTime, and each change is reported
			// as an Update.
			Value = control.Value;
			ControlNodeValueChanged(ChangeState.Update);
		}

		public DateTime DateTimeValue
		{
			get;
			set;
		}
		
		#endregion
		
		#region Control

		public override object Value
		{
			get
			{
				return DateTimeValue;
			}
			set
			{
				DateTimeValue = (DateTime)value;
			}
		}		
		#endregion
	}
}

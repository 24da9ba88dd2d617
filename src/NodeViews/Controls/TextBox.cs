/*
 * A single-line text control drawn in a node view that, when clicked outside its optional icon,
 * floats one shared WinForms text box over itself for editing. BeginKeyboardEdit creates that box,
 * copies the value in and hooks its events. Each keystroke writes Value and, in
 * BeginUpdateEndCancel mode, reports an Update. Enter or loss of focus commits the text and
 * reports Once or End, while Escape restores the value saved at the start and reports Cancel in
 * that mode. RemoveTextBox unhooks the box, disposes it and its font, and clears the static field
 * so the next edit can begin.
 */
using System;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace Dorvara.Gui.NodeViews.Controls {
	public class TextBox : Control {
		private const int DefaultWidth = 80;
		/// <summary>
		/// One edit box is shared by every instance; a null field means no field in the whole view
		/// is being edited, so only one can be edited at a time. Its Tag is the field being edited.
		/// </summary>
		private static TabDetectingTextBox editLabel;
		
		/// <summary>
		/// Set when Tab is pressed in the edit box, so that after focus leaves and the edit is
		/// committed, the owner starts editing the next node; it is cleared once used.
		/// </summary>
		bool beginKeyboardEditForNextNode = false;
		private string value = string.Empty;
		/// <summary>
		/// Snapshot taken when editing starts, which Escape puts back.
		/// </summary>
		private string valueBeforeEdit;
		
		public Control.ControlValueChangeBehaviour ValueChangeBehaviour { get; set; }
		
		public Drawing.Image Icon { get; set; }
		
		Drawing.Rectangle IconBounds {
			get {
				// Fixed 14 by 14 hit area in local coordinates that OnMouseDown tests to tell an
				// icon click from an edit click.
				return new Drawing.Rectangle(1, 2, 14, 14);
			}
		}
		
		public event Action<Control, MouseEventArgs, Control.ControlArguments> IconMouseDown;
		
		public TextBox() {
			Width = DefaultWidth;
			ValueChangeBehaviour = ControlValueChangeBehaviour.Once;
			OnColorChanged();
		}

		public override void OnDraw(GraphicsContext graphicsContext) {
			var graphics = graphicsContext.Graphics;
			
			var bounds = BodyBounds;
			
			using (var backBrush = new Drawing.SolidBrush(Owner.Skin.BackgroundColor))
				graphics.FillRectangle(backBrush, bounds);
			using (var shadowPen = new Drawing.Pen(Owner.Skin.BorderShadowColor))
			using (var highlightPen = new Drawing.Pen(Owner.Skin.BorderHighlightColor))
				Utilities.Draw3DRect(graphics, shadowPen, highlightPen, bounds);
			
			if (Icon != null) {
				// The icon fills a Height by Height square at the origin, but the text is shifted
				// by the image's own pixel width.
				Utilities.Draw(graphics, Icon, Owner.Skin.IconColorMatrix, 0, 0, Height, Height, true);
				bounds.X += Icon.Width;
			}
			
			bounds.Y += 1;
			using (var brush = new Drawing.SolidBrush(Owner.Skin.ForegroundColor))
				graphics.DrawString(ValueString, Font, brush, bounds);
			base.OnDraw(graphicsContext);
		}

		void SetupAndShowTextbox() {
			UpdateTextboxPosition();
			// The font is scaled by the owner's zoom so the box's text matches the zoomed drawing;
			// RemoveTextBox disposes this Font.
			editLabel.Font = new Drawing.Font(Font.FontFamily, Font.Size * (Owner != null ? Owner.Zoom : 1), Drawing.GraphicsUnit.Pixel);
			editLabel.BackColor = Owner.Skin.BackgroundColor;
			editLabel.ForeColor = Owner.Skin.ForegroundColor;
			editLabel.BorderStyle = BorderStyle.None;
			if (editLabel.Parent != Owner)
				editLabel.Parent = Owner;
			editLabel.Show();
		}
		
		void UpdateTextboxPosition() {
			// Only the instance that owns the shared box moves it.
			if (editLabel != null && editLabel.Tag == this) {
				var container = Parent as IControlNodeContainer;
				
				// Inside a container the body rectangle comes from the container; otherwise
				// BodyBounds is mapped to view space. At zoom 2, x = 10 becomes 20, and SetBounds
				// then adds a 2-pixel inset.
				var rect = Parent != null ? Parent.LocalToControl(container.RectBodyControlNode(this)) : LocalToView(BodyBounds);
				if (Icon != null) {
					rect.X += Icon.Width;
					rect.Width -= Icon.Width;
				}
				if (Owner != null) {
					rect.X *= Owner.Zoom;
					rect.Y *= Owner.Zoom;
					rect.Width *= Owner.Zoom;
					rect.Height *= Owner.Zoom;
				}

				editLabel.SetBounds((int)rect.X + 2, (int)rect.Y + 2, (int)rect.Width, (int)rect.Height, BoundsSpecified.All);
			}
		}
		
		public override Drawing.PointF Offset {
			set {
				base.Offset = value;
				// Keeps the floating box over the control whenever the control is moved.
				UpdateTextboxPosition();
			}
		}
		
		protected override void OnColorChanged() {
			if (editLabel != null && Owner != null)
				editLabel.BackColor = Owner.Skin.BackgroundColor;
			base.OnColorChanged();
		}

		public override void OnMouseDown(MouseEventArgs e, ControlArguments args) {
			if (Icon != null && ((Drawing.RectangleF)LocalToView(IconBounds)).Contains(Owner.ClientToView(e.Location))) {
				if (IconMouseDown != null)
					IconMouseDown(this, e, args);
			} else {
				BeginKeyboardEdit();
			}
			base.OnMouseDown(e, args);
		}

		public override void BeginKeyboardEdit() {
			// While any instance is editing, no new box is made and only the base call runs.
			if (editLabel == null) {
				editLabel = new TabDetectingTextBox { Tag = this };
				
				SetupAndShowTextbox();
			
				editLabel.Text = valueBeforeEdit = value;
				// Selecting everything means the first keystroke replaces the old value.
				editLabel.SelectAll();
				editLabel.Parent = Owner;
				editLabel.Focus();
				editLabel.LostFocus += TextBoxEditLabel_LostFocus;
				editLabel.KeyPress += TextBox_KeyPress;
				editLabel.TextChanged += TextBox_TextChanged;
				editLabel.TabKeyDown += EditLabel_TabKeyDown;
				
				// Opens the change sequence that later ends with Update, End or Cancel.
				if (ValueChangeBehaviour == ControlValueChangeBehaviour.BeginUpdateEndCancel)
					ControlNodeValueChanged(ChangeState.Begin);
				
				OnEnter(EventArgs.Empty);
			}
			base.BeginKeyboardEdit();
		}
		
		void EditLabel_TabKeyDown(TabDetectingTextBox textBox) {
			beginKeyboardEditForNextNode = true;
		}

		void TextBoxEditLabel_LostFocus(object sender, EventArgs e) {
			UpdateValueFromTextBox();
			
			RemoveTextBox();
			OnLeave(e);
			
			// RemoveTextBox has already cleared the shared field, so the next node is free to open
			// its own edit.
			if (beginKeyboardEditForNextNode) {
				Owner.BeginKeyboardEditForNextNode(Parent);
				beginKeyboardEditForNextNode = false;
			}
		}

		void TextBox_KeyPress(object sender, KeyPressEventArgs e) {
			switch (e.KeyChar) {
				case '\r':
					e.Handled = true;
					// Must run before RemoveTextBox, because it reads the box's text.
					UpdateValueFromTextBox();
					RemoveTextBox();
					OnLeave(e);
					break;
				case '\x1b':
					e.Handled = true;
					// Escape disposes the box and puts back the value that TextChanged has been
					// overwriting with each keystroke.
					RemoveTextBox();
					value = valueBeforeEdit;
					OnLeave(e);
					if (ValueChangeBehaviour == ControlValueChangeBehaviour.BeginUpdateEndCancel)
						ControlNodeValueChanged(ChangeState.Cancel);
					break;
			}
		}
		
		void UpdateValueFromTextBox() {
			value = editLabel.Text;
			
			// With Once the commit reports ChangeState.Once; with BeginUpdateEndCancel it closes the Begin
			// sent when editing started by reporting End.
			ControlNodeValueChanged(ValueChangeBehaviour == ControlValueChangeBehaviour.Once ? ChangeState.Once : ChangeState.End);
		}

		void RemoveTextBox() {
			// LostFocus is unhooked before Dispose, so removing the box cannot run the commit
			// handler a second time.
			editLabel.TextChanged -= TextBox_TextChanged;
			editLabel.LostFocus -= TextBoxEditLabel_LostFocus;
			editLabel.KeyPress -= TextBox_KeyPress;
			
			var font = editLabel.Font;
			editLabel.Dispose();
			font.Dispose();
			editLabel = null;
		}

		void TextBox_TextChanged(object sender, EventArgs e) {
			Value = editLabel.Text;
			if (ValueChangeBehaviour == ControlValueChangeBehaviour.BeginUpdateEndCancel)
				ControlNodeValueChanged(ChangeState.Update);
		}

		public string ValueString {
			get { return value; }
			set { this.value = value; }
		}
		
		public override object Value {
			get { return ValueString; } 
			// Any non-string value becomes null through the as cast.
			set { ValueString = value as string; }
		}
	}
}

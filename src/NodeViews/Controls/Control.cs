using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Dorvara.Gui.NodeViews.Controls
{
	/// <summary>
	/// A control node: a widget that lives inside a node (a Tree column, a Schematic row) or in the
	/// top menu bar of a view. The view positions it by Offset, paints it through OnDraw and routes
	/// the mouse to it; a change of its value reaches the view through IControlNodeUser.
	/// </summary>
	public abstract class Control : NodeView.Node
	{
		const int DefaultHeight = 16;

		/// <summary>
		/// Passed with every mouse event. Capture comes in true while the control holds the mouse;
		/// the handler sets it to take or keep the mouse, or clears it to release it. Invalidate asks
		/// the view to repaint.
		/// </summary>
		public class ControlArguments
		{
			public bool Capture { get; set; }
			public bool Invalidate { get; set; }
		}

		public enum ControlValueChangeBehaviour
		{
			/// <summary>Each commit is reported once.</summary>
			Once,
			/// <summary>An edit reports Begin, an Update per change and End or Cancel.</summary>
			BeginUpdateEndCancel
		}

		Font font;
		NodeView owner;
		TabDetectingTextBox editor;
		bool editNextNode;

		protected Control()
		{
			Height = DefaultHeight;
		}

		public override NodeView Owner
		{
			get { return owner; }
			internal set
			{
				if (owner != null)
					owner.Skin.ColorChanged -= OnColorChanged;
				owner = value;
				if (owner != null)
					owner.Skin.ColorChanged += OnColorChanged;
			}
		}

		/// <summary>The font of the text, in pixels; the view skin's font unless set.</summary>
		public Font Font
		{
			get { return font ?? (Owner != null ? Owner.Skin.Font : null); }
			set { font = value; }
		}

		public abstract object Value { get; set; }

		/// <summary>The value as text; setting it parses the text as a value of the current type.</summary>
		public virtual string ValueString
		{
			get { return Value != null ? Value.ToString() : null; }
			set { Value = Value != null && !(Value is string) ? Convert.ChangeType(value, Value.GetType(), CultureInfo.CurrentCulture) : value; }
		}

		/// <summary>The text last typed for the value, before it was parsed.</summary>
		public string UnparsedStringValue { get; set; }

		public virtual void OnMouseDown(MouseEventArgs e, ControlArguments args)
		{
		}

		public virtual void OnMouseUp(MouseEventArgs e, ControlArguments args)
		{
		}

		public virtual void OnMouseMove(MouseEventArgs e, ControlArguments args)
		{
		}

		public virtual void OnMouseDoubleClick(MouseEventArgs e, ControlArguments args)
		{
		}

		/// <summary>
		/// Opens a box over the control in which the user types a new value. Enter or leaving the box
		/// commits it through ValueString, Esc leaves the value as it was, and Tab commits and moves
		/// to the next node's value. Nothing opens while another edit box is open in the view.
		/// </summary>
		public virtual void BeginKeyboardEdit()
		{
			if (Owner == null || Owner.Controls.OfType<TabDetectingTextBox>().Any())
				return;

			var container = Parent as IControlNodeContainer;
			var bounds = container != null ? Parent.LocalToControl(container.RectBodyControlNode(this)) : LocalToView((RectangleF)BodyBounds);
			float zoom = Owner.Zoom;
			editor = new TabDetectingTextBox() {
				BorderStyle = BorderStyle.None,
				Font = new Font(Font.FontFamily, Font.Size * zoom, GraphicsUnit.Pixel),
				BackColor = Owner.Skin.BackgroundColor,
				ForeColor = Owner.Skin.ForegroundColor,
				Text = ValueString,
				Parent = Owner,
			};
			editor.SetBounds((int)(bounds.X * zoom) + 2, (int)(bounds.Y * zoom) + 2, (int)(bounds.Width * zoom), (int)(bounds.Height * zoom));
			editor.KeyPress += Editor_KeyPress;
			editor.LostFocus += Editor_LostFocus;
			editor.TabKeyDown += box => editNextNode = true;
			editor.Show();
			editor.Focus();
			editor.SelectAll();
			OnEnter(EventArgs.Empty);
		}

		void Editor_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == '\r' || e.KeyChar == (char)Keys.Escape) {
				e.Handled = true;
				EndKeyboardEdit(e.KeyChar == '\r');
			}
		}

		void Editor_LostFocus(object sender, EventArgs e)
		{
			EndKeyboardEdit(true);
			if (editNextNode && Owner != null)
				Owner.BeginKeyboardEditForNextNode(Parent);
			editNextNode = false;
		}

		void EndKeyboardEdit(bool commit)
		{
			if (editor == null)
				return;
			var box = editor;
			editor = null;
			box.KeyPress -= Editor_KeyPress;
			box.LostFocus -= Editor_LostFocus;
			if (commit) {
				try {
					ValueString = box.Text;
					ControlNodeValueChanged(ChangeState.Once);
				} catch (TargetInvocationException) {
				} catch (FormatException) {
				} catch (InvalidCastException) {
				}
			}
			box.Dispose();
			OnLeave(EventArgs.Empty);
		}

		/// <summary>Called when the colours of the view's skin change.</summary>
		protected virtual void OnColorChanged()
		{
			if (editor != null && Owner != null)
				editor.BackColor = Owner.Skin.BackgroundColor;
		}

		/// <summary>Called when an edit box opens over the control.</summary>
		protected virtual void OnEnter(EventArgs e)
		{
		}

		/// <summary>Called when the edit box over the control closes.</summary>
		protected virtual void OnLeave(EventArgs e)
		{
		}

		/// <summary>Tells the view that hosts the control that its value changed, and repaints it.</summary>
		protected void ControlNodeValueChanged(ChangeState changeState)
		{
			if (Owner != null) {
				((IControlNodeUser)Owner).ControlNodeValueChanged(this, changeState);
				Owner.Invalidate();
			}
			OnValueChanged(changeState);
		}

		protected virtual void OnValueChanged(ChangeState changeState)
		{
		}

		/// <summary>
		/// True for a handler that a scripting host compiled at run time: such a method has no
		/// declaring type.
		/// </summary>
		protected static bool IsMaxScriptDelegateProxy(Delegate handler)
		{
			return handler.Method.DeclaringType == null;
		}
	}
}

/*
 * Shows the file name of a stored path inside a beveled box, or a gray prompt when the path is
 * empty. A click calls PickFileHandler, which defaults to an OpenFileDialog, and stores the chosen
 * path on success. The click then notifies the owner with a Once change.
 */
using System.IO;
using System.Drawing;
using System.Windows.Forms;

using Dorvara.Gui.Resources;

namespace Dorvara.Gui.NodeViews.Controls
{
	public class FilePicker : Control
	{
		/// <summary>
		/// Returns true and sets result to the chosen path on success; on false the caller keeps
		/// its current value.
		/// </summary>
		public delegate bool PickFileHandlerDelegate(string initialValue, string fileExtensions, out string result);
		
		public PickFileHandlerDelegate PickFileHandler
		{
			get;
			set;
		}
		
		public string ValueString
		{
			get;
			set;
		}
		
		public override object Value
		{
			get
			{
				return ValueString;
			}
			set
			{
				ValueString = value as string;
			}
		}
		
		readonly int defaultWidth = 80;

		public FilePicker()
		{
			Width = defaultWidth;

			// This is the default picker, and callers can replace it with any handler of the same
			// shape.
			PickFileHandler = PickFile;
		}

		#region Drawing
		public override void OnDraw(GraphicsContext gfxUtils)
		{
			Graphics gfx = gfxUtils.Graphics;

			Rectangle bodyBounds = BodyBounds;

			// Erase background
			using (SolidBrush brushBack = new SolidBrush(Owner.Skin.BackgroundColor))
			{
				gfx.FillRectangle(brushBack, bodyBounds);
			}
			using (Pen bevelBorder = new Pen(Owner.Skin.BorderShadowColor))
			using (Pen bevelBorderHighlight = new Pen(Owner.Skin.BorderHighlightColor))
			{
				Dorvara.Gui.Utilities.Draw3DRect(gfx, bevelBorder, bevelBorderHighlight, bodyBounds);
			}

            // Modify body bounds so we can print an offseted string.
            bodyBounds.Y += 1;

            // Print text
            if (ValueString != null && ValueString != string.Empty)
            {
                using (SolidBrush textBrush = new SolidBrush(Owner.Skin.ForegroundColor))
                {
                    // Only the last part of the path is drawn, so "dir/sub/a.txt" shows as
                    // "a.txt".
                    gfx.DrawString(Path.GetFileName(ValueString), Font, textBrush, bodyBounds);
                }
            }
            else
			{
				using (SolidBrush textBrush = new SolidBrush(Color.Gray))
				{
					gfx.DrawString(Strings.PickAFile, Font, textBrush, bodyBounds);
				}
			}

			base.OnDraw(gfxUtils);
		}
		#endregion
		
		#region Input Handling
		
		public override void OnMouseDown(MouseEventArgs e, Control.ControlArguments args)
		{
			if (PickFileHandler != null)
			{
				string result;
				if (PickFileHandler(ValueString, FileExtensions, out result))
				{
					ValueString = result;
				}
				// The Once notification goes out whether or not a file was chosen.
				if (Owner != null)
				{
					((IControlNodeUser)Owner).ControlNodeValueChanged(this, ChangeState.Once);
					this.OnValueChanged(ChangeState.Once);
				}
			}
			
			// Capture is released because the picking finishes inside this call.
			args.Capture = false;
			
			base.OnMouseDown(e, args);
		}
		#endregion
		
		static bool PickFile(string initialValue, string fileExtensions, out string result)
		{
			using (OpenFileDialog openFileDialog = new OpenFileDialog())
			{
				openFileDialog.FileName = initialValue;
	            openFileDialog.Title = Strings.PickFile;
	            // A null FileExtensions leaves the dialog's own filter; otherwise the string must
	            // use the dialog's "Label|*.ext" filter format.
	            if (fileExtensions != null)
					openFileDialog.Filter = fileExtensions;

				if (openFileDialog.ShowDialog() == DialogResult.OK)
				{
					result = openFileDialog.FileName;
					return true;
				}
				else
				{
					result = null;
					return false;
				}
			}
		}

		public string FileExtensions { get; set; }
	}
};

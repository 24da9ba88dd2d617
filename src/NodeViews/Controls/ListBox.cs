/*
 * A selector that holds label and value pairs and draws the selected label beside an optional
 * icon. A left click rebuilds one shared context menu from Items, checks the current entry and
 * shows the menu centered on the click. Choosing an entry stores its index and notifies the owner
 * with a Once change. Value converts between the selected index and the item values, matching
 * across numeric, bool and string types. BeforePopupShown lets subscribers refill Items before the
 * menu is built or a label is looked up.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;

using Dorvara.Gui.Resources;

namespace Dorvara.Gui.NodeViews.Controls
{
	public class ListBox : Control
	{
		static readonly int defaultWidth = 80;
		static readonly int defaultHeight = 14;
		
		public event Action<ListBox> BeforePopupShown;
		public event Action<ListBox> PopupShown;
		
		public ListBox()
		{
			Width = defaultWidth;
			Height = defaultHeight;
			
			Items = new List<Tuple<string, object>>();
			// -1 means nothing is selected; Value then reads null and no label is drawn.
			SelectedItemIndex = -1;
		}

		#region Drawing
		public override void OnDraw(GraphicsContext gfxUtils)
		{
			Graphics gfx = gfxUtils.Graphics;

			using (SolidBrush brushBack = new SolidBrush(Owner.Skin.BackgroundColor))
			{
				gfx.FillRectangle(brushBack, BodyBounds);
			}
			using (Pen bevelBorder = new Pen(Owner.Skin.BorderShadowColor))
			using (Pen bevelBorderHighlight = new Pen(Owner.Skin.BorderHighlightColor))
			{
				Dorvara.Gui.Utilities.Draw3DRect(gfx, bevelBorder, bevelBorderHighlight, BodyBounds);
			}
			
			if (Icon != null)
			{
				// The icon is drawn as a Height-by-Height square at the left edge, tinted with the
				// skin's color matrix.
				Dorvara.Gui.Utilities.Draw(gfx, Icon, Owner.Skin.IconColorMatrix, 0, 0, Height, Height, true);
			}

			if (SelectedItemIndex != -1 && SelectedItemIndex < Items.Count)
			{
				int indent = Icon != null ? Icon.Width + 2 : 0;

				Rectangle bodyBounds = BodyBounds;
				bodyBounds.X += indent;
				bodyBounds.Width -= indent;

				using (SolidBrush textBrush = new SolidBrush(Owner.Skin.ForegroundColor))
				{
					gfx.DrawString(SelectedItemName, Font, textBrush, bodyBounds, NodeView.GlobalStringFormat);
				}
			}
			
		}
		#endregion
		
		#region Input Handling

		/// <summary>
		/// One menu serves every instance and is emptied and refilled on each click.
		/// </summary>
		static ContextMenuStrip popUpMenu = new ContextMenuStrip();

		public override void OnMouseDown(MouseEventArgs e, Control.ControlArguments args)
		{
			//as a popup here each time, because we need to add check marks when it is open
			if(e.Button == MouseButtons.Left)
			{
				popUpMenu.SuspendLayout();
				
				if (BeforePopupShown != null)
					BeforePopupShown(this);
				
				// This check comes after BeforePopupShown because its subscribers may have shrunk
				// Items.
				if (SelectedItemIndex >= Items.Count) SelectedItemIndex = -1;
				
				popUpMenu.Items.Clear();
				ToolStripMenuItem selected = null;
				int index = 0;
				foreach(Tuple<string,object> item in Items)
				{
					ToolStripMenuItem menuItem = new ToolStripMenuItem(item.Item1, null, ContextMenuSelect);
					// Stores the entry's position in Items, which ContextMenuSelect reads back as
					// the new index.
					menuItem.Tag = index;
					popUpMenu.Items.Add(menuItem);
					
					if(index == SelectedItemIndex)
						selected = menuItem;

					index++;
				}
				
				if(selected != null)
				{
					selected.Select();
					selected.Checked = true;
				}
				
				popUpMenu.ResumeLayout();

				Point screenPoint = Owner.PointToScreen(e.Location);
				popUpMenu.BackColor = Owner.Skin.BackgroundColor;
                popUpMenu.ForeColor = Owner.Skin.ForegroundColor;
				// Centers the menu on the click: a 100×60 menu at screen point (500, 300) shows at
				// (450, 270).
				popUpMenu.Show(screenPoint.X - (popUpMenu.Width / 2), screenPoint.Y - (popUpMenu.Height / 2));
				popUpMenu.Focus();
				
				if (PopupShown != null)
					PopupShown(this);
			}
			base.OnMouseDown(e, args);
		}
		
		void ContextMenuSelect(object sender, EventArgs e)
		{
			ToolStripItem tsi = sender as ToolStripItem;
			SetSelectedItemIndex((int)tsi.Tag);
		}

		void SetSelectedItemIndex(int index)
		{
			SelectedItemIndex = index;
			// A value node also drops its root's image buffer and repaints the owner, so the
			// cached image shows the new label.
			if(Parent is Schematic.ValueNode)
			{
				((Schematic.ValueNode)Parent).Root.InvalidateImageBuffer();
				Owner.Invalidate();
			}
			
			if (Owner != null)
			{
				((IControlNodeUser)Owner).ControlNodeValueChanged(this, ChangeState.Once);
				this.OnValueChanged(ChangeState.Once);
			}
		}
		#endregion

		public List<Tuple<string,object>> Items
		{
			get;
			private set;
		}
		
		public int SelectedItemIndex
		{
			get;
			set;
		}

		public string SelectedItemName
		{
			get
			{
				// Reading this needs a valid index, because -1 makes the list indexer throw.
				return Items[SelectedItemIndex].Item1;
			}
			set
			{
				InvokeBeforePopupShown();
				// Takes the first exact label match; with no match the selection becomes -1 and a
				// change is still reported.
				var pair = Items.FirstOrDefault(item => item.Item1 == value);
				SetSelectedItemIndex(pair != null ? Items.IndexOf(pair) : -1);
			}
		}
		
		private void InvokeBeforePopupShown()
		{
			if(BeforePopupShown != null)
			{
				foreach(Action<ListBox> handler in BeforePopupShown.GetInvocationList())
				{
					// Handlers for which IsMaxScriptDelegateProxy returns true are skipped here.
					if(!IsMaxScriptDelegateProxy(handler))
						handler(this);
				}
			}
		}
		
		public override object Value
		{
			get
			{
				return SelectedItemIndex != -1 && SelectedItemIndex < Items.Count ? Items[SelectedItemIndex].Item2 : null;
			}
			set
			{
				SelectedItemIndex = -1;
				if (value == null) return;
				
				int index = 0;
				foreach(Tuple<string, object> item in Items)
				{
					Type type = item.Item2.GetType();
					// The incoming value is converted to the item's type before comparing, so an
					// item holding 1f matches an int 1 through Convert.ToSingle. Items of other
					// types fall back to Equals.
					if((type == typeof(float) && (float)item.Item2 == Convert.ToSingle(value)) ||
					   (type == typeof(int)   && (int)item.Item2   == Convert.ToInt32(value)) ||
					   (type == typeof(bool)  && (bool)item.Item2  == Convert.ToBoolean(value)) ||
					   (type == typeof(string)&& (string)item.Item2 == Convert.ToString(value)) ||
					   item.Item2.Equals(value))
					{
						SelectedItemIndex = index;
						break;
					}
						
					index++;
				}
			}
		}
		
		public Image Icon
		{
			get;
			set;
		}
	}
};

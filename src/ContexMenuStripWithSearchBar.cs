using System;
using System.Windows.Forms;
using System.Drawing;
using Dorvara.Gui.Resources;

namespace Dorvara.Gui
{
	public class ContexMenuStripWithSearchBar : ContexMenuStripWithAllImages
	{
		ListBox listbox = new ListBox();
		ToolTip toolTip = new ToolTip();
		ToolStripControlHost listBoxHost;
		SearchItem[] searchItems;
		
		bool showSearchBox = true;
		bool updateListBox = true;
		bool changingSelectedIndex = false;
		
		public ToolStripComboBox SearchBox { get; private set;}
		
		public ContexMenuStripWithSearchBar() : base()
		{
			SearchBox = new ToolStripComboBox();
			SearchBox.TextChanged += ComboBox_TextChanged;
			SearchBox.Leave += ComboBox_Leave;
			
			listBoxHost = new ToolStripControlHost(listbox);
			listBoxHost.Margin = Padding.Empty;
			listBoxHost.Padding = Padding.Empty;
			listBoxHost.AutoSize = false;
			
			listbox.BorderStyle = BorderStyle.FixedSingle;
			listbox.Visible = false; // Don't show it since we are adding it to the tool-window
			
			listbox.SelectedIndexChanged += Listbox_SelectedIndexChanged;
			listbox.MouseClick += Listbox_MouseClick;
			listbox.MouseMove += Listbox_MouseMove;
			
			Margin = Padding.Empty;
			Padding = Padding.Empty;
			
			SearchBox.Size = new Size(200, SearchBox.Size.Height);
			SearchBox.KeyPress += ComboBox_KeyPress;
			SearchBox.KeyDown += SearchBox_KeyDown;
			
			ClearItems();
		}

		void Listbox_MouseMove(object sender, MouseEventArgs e)
		{
			var source = (ListBox)sender;
			var itemIndex = -1;
			if(searchItems != null)
			{
				if(source.ItemHeight != 0)
				{
					// The hovered row comes from the pointer's height, offset by scrolling. For
					// example, with ItemHeight 13, Y 30 and TopIndex 4, this gives row 2 + 4 = 6.
					itemIndex = e.Y / source.ItemHeight;
					itemIndex += source.TopIndex;
				}					
				
				if(itemIndex >= 0 && itemIndex < searchItems.Length)
				{
					if(toolTip.GetToolTip(source) != searchItems[itemIndex].Description)
					{
						toolTip.SetToolTip(source, searchItems[itemIndex].Description);
					}
				}
				else
				{
					toolTip.Hide(source);
				}
			}
		}
		
		public bool ShowSearchBox
		{
			get { return showSearchBox; }
			set
			{
				// Items are rebuilt only when switching from hidden to shown, so setting true
				// again keeps the current entries.
				if(value && !showSearchBox)
				{
					// Set first, as ClearItems adds the box only while it is shown.
					showSearchBox = true;
					SearchBox.Visible = true;
					ClearItems();
				}
				else if(!value)
				{				
					SearchBox.Visible = false;
					Items.Clear();
				}
				showSearchBox = value;
			}
		}
		
		public void ClearItems()
		{
			Items.Clear();
			
			listbox.Items.Clear();
			
			if(ShowSearchBox)
			{
				Items.Add(SearchBox);
				Items.Add(listBoxHost);
				Items[0].Image = Images.Find;
				
				var bounds = SearchBox.Bounds;
				bounds.Y += SearchBox.Height;
				// The list starts with zero height directly below the search box and grows once
				// results arrive.
				bounds.Height = 0;
				listbox.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
			}			
		}
		
		void ClosePopupMenu(bool itemWasPicked)
		{
			if(itemWasPicked)
			{
				if(SearchItemSelected != null)
				{
					SearchItem searchItem;
					// With no row selected, the typed text itself is reported, with Description
					// and Tag left null.
					if(listbox.SelectedIndex == -1) {
						searchItem = new SearchItem() { Text = SearchBox.Text };
					} else {
						// The listbox rows were added in the same order as searchItems, so the
						// selected index points at the matching SearchItem.
						searchItem = searchItems[listbox.SelectedIndex];
					}
					SearchItemSelected(searchItem);
				}
			}
			// The list is hidden below rather than refilled for the empty text.
			SetSearchTextValue(String.Empty, false);
			listbox.Visible = false;
			Close(ToolStripDropDownCloseReason.ItemClicked);
		}

		void SearchBox_KeyDown(object sender, KeyEventArgs e)
		{
			switch(e.KeyCode)
			{
				case Keys.Up:
					if(listbox.SelectedIndex > 0)
					{
						// Raise the guard so that moving the selection from the keyboard is not
						// treated as a pick by Listbox_SelectedIndexChanged.
						changingSelectedIndex = true;
						--listbox.SelectedIndex;
						changingSelectedIndex = false;
					}
					break;
				case Keys.Down:
					if(listbox.SelectedIndex < listbox.Items.Count - 1)
					{
						changingSelectedIndex = true;
						++listbox.SelectedIndex;
						changingSelectedIndex = false;
					}
					break;
				case Keys.Right:
					if(listbox.SelectedIndex != -1 && SearchText != (string)listbox.Items[listbox.SelectedIndex])
					{
						SearchText = (string)listbox.Items[listbox.SelectedIndex];
						// Select the last character of the filled-in text.
						SearchBox.SelectionStart = SearchText.Length - 1;
						SearchBox.SelectionLength = 1;
					}
					break;
			}
		}
		
		void ComboBox_KeyPress(object sender, KeyPressEventArgs e)
		{
			switch(e.KeyChar)
			{
				case '\r':
					ClosePopupMenu(true);
					e.Handled = true;
					break;
				case '\u001B':
					ClosePopupMenu(false);
					e.Handled = true;
					break;
			}
		}

		void Listbox_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Any selection change not made by this class, such as a click, counts as picking an
			// entry and closes the menu. Once a pick has hidden the list, a late change is ignored.
			if(!changingSelectedIndex && listbox.Visible) {
				ClosePopupMenu(true);
			}
		}

		void Listbox_MouseClick(object sender, MouseEventArgs e)
		{
			// A click on the row that is already selected changes no selection, so it is picked
			// here. Whichever of the click and the selection change comes first picks the row.
			if(listbox.Visible) {
				ClosePopupMenu(true);
			}
		}

		void ComboBox_Leave(object sender, EventArgs e)
		{
			// Keep the list visible while focus moves into it, so a click on a row can still land.
			if(!listbox.Focused) {
				listbox.Visible = false;
			}
		}
		
		public event Func<ContexMenuStripWithSearchBar, SearchItem[]> UpdateSearchItems;
		public event Action<SearchItem> SearchItemSelected;
		
		public void SetSearchTextValue(string value, bool updateListBox)
		{
			try {
				this.updateListBox = updateListBox;
				SearchBox.Text = value;
			} finally {
				// Restore in finally so that later typing refreshes the list even if setting the
				// text throws.
				this.updateListBox = true;
			}
		}
		
		void ComboBox_TextChanged(object sender, EventArgs e)
		{
			if(!updateListBox)
				return;
			// Mono's ListBox throws when its items are cleared with a row selected, so the
			// selection goes first, under the pick guard.
			changingSelectedIndex = true;
			listbox.ClearSelected();
			changingSelectedIndex = false;
			listbox.Items.Clear();
			if(SearchBox.Text != String.Empty)
			{
				// This runs only for non-empty text, and it needs a handler that returns a
				// non-null array, or the loop below throws.
				searchItems = UpdateSearchItems(this);
				
				listbox.SuspendLayout();
				foreach(var searchItem in searchItems) {
					listbox.Items.Add(searchItem.Text);
				}
				listbox.ResumeLayout();
			}

			if(listbox.Items.Count > 0)
			{
				// Preselecting the first entry must not close the menu, so the pick guard is
				// raised around it.
				changingSelectedIndex = true;
				listbox.SelectedIndex = 0;
				changingSelectedIndex = false;
				
				// Height is capped at 200 pixels, so longer result lists scroll. Mono's PreferredHeight
				// leaves out the border, so it is added, or the list snaps to one row too few.
				listbox.Height = System.Math.Min(200, listbox.PreferredHeight + listbox.Height - listbox.ClientSize.Height);
				listbox.Width = listbox.PreferredSize.Width;
				listbox.Visible = true;
			}
			else
			{
				listbox.Visible = false;
			}
		}
		
		public string SearchText
		{
			get {
				return SearchBox.Text;
			}
			set {
				SearchBox.Text = value;
			}
		}
		
		public class SearchItem
		{			
			public string Text { get; set; }
			public string Description { get; set; }
			public object Tag { get; set; }
		}
		
		public void FocusSearchBox()
		{
			SearchBox.Focus();
		}
	}
}

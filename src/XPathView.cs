/*
 * A Windows Forms control that shows a meta XPath box and an instance XPath box above a hosted
 * child control, with back and forward navigation over a history of committed path pairs. Typing
 * in either box only recolors it for validity. Pressing Enter, or calling the Commit or Set
 * methods, appends a HistoryItem, dropping any forward entries. UpdateControlsFromHistory then
 * copies the current entry back into the boxes, fires the change hooks for subclasses, and
 * refreshes the navigation and meta button layout. History and the current index are saved through
 * ISerializable, and PostLoad must be called after deserialization to show the restored entry.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.Drawing;
using Dorvara.Modeling;
using Dorvara.Modeling.XPath;
using Dorvara.Utilities.Serialization;

namespace Dorvara.Gui
{
	[Serializable]
    public class XPathView : Control, ISerializable
    {
		#region History
		
		/// <summary>
		/// A pair of meta and instance paths. Only the two path strings are written by
		/// GetObjectData, so NeedsSaving comes back false after deserialization.
		/// </summary>
		[Serializable]
		public class HistoryItem : ISerializable
		{
			public HistoryItem()
			{
			}
			
			public string InstanceXPath { get; set; }
			
			public string MetaXPath { get; set; }
			
			public bool NeedsSaving { get; set; }
			
			private const string InstanceXPathToken = "instanceXPath";
			private const string MetaXPathToken = "metaXPath";
			
			public HistoryItem(string metaXPath, string instanceXPath)
			{
				InstanceXPath = instanceXPath;
				MetaXPath = metaXPath;
			}
			
			/// <summary>
			/// Reads the same keys that GetObjectData writes.
			/// </summary>
			protected HistoryItem(SerializationInfo info, StreamingContext context)
			{
				MetaXPath = info.GetString(MetaXPathToken);
				InstanceXPath = info.GetString(InstanceXPathToken);
			}
			
			#region ISerializable Members
			
			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValueChecked(MetaXPathToken, MetaXPath);
				info.AddValueChecked(InstanceXPathToken, InstanceXPath);
			}
			#endregion
		}
		
		private const string HistoryToken = "history";
		private const string CurrentIndexToken = "currentIndex";
		
		/// <summary>
		/// historyIndex is -1 while the list is empty; otherwise it is the index of the displayed
		/// entry, and any entries after it are forward entries reached by GoForward.
		/// </summary>
		private List<HistoryItem> history = new List<HistoryItem>();
		private int historyIndex = -1;
		
		#endregion
		
		/// <summary>
		/// Joins the two paths in FullXPath, e.g. meta "/a" and instance "/a[1]" give "/a,/a[1]".
		/// </summary>
		public const string FullXPathInstanceSeparator = ",";
		
		private Control activeControl;
		/// <summary>
		/// Reset to true each time a new control is attached, so clearing it affects only the next
		/// replacement.
		/// </summary>
		private bool needToDisposeActiveControl = true;
		private bool isXPathBarVisible = true;
		
        public XPathView()
        {
            InitializeComponent();
			Initialize();
        }
		
		/// <summary>
		/// Builds the child controls first so the boxes exist. The boxes stay empty here and are
		/// filled from the restored entry when PostLoad runs.
		/// </summary>
		protected XPathView(SerializationInfo info, StreamingContext context)
		{
			InitializeComponent();
			Initialize();
			
			try
			{
				history = (List<HistoryItem>)info.GetValue(HistoryToken, typeof(List<HistoryItem>));
			}
			catch(System.InvalidCastException)
			{
				history = new List<HistoryItem>();
				System.Diagnostics.Debug.WriteLine("Error loading XPathView, invalid cast exception caught when trying to de-serialize history");
			}
			// Read after the history so both describe the same saved position.
			historyIndex = info.GetInt32(CurrentIndexToken);
		}
		
		private void Initialize()
		{
			InvalidXPathTextboxBackgroundColor = Color.Red;
			MetaXPathTextboxBackgroundColor = Color.FromArgb(0xFF, 0xE0, 0xC0);
			// Takes the box's default color, so a valid instance path keeps the normal look.
			InstanceXPathTextboxBackgroundColor = instanceXPathBox.BackColor;
			
			metaXPathBox.BorderStyle = BorderStyle.FixedSingle;
			instanceXPathBox.BorderStyle = BorderStyle.FixedSingle;
		}
		/// <summary>
		/// The two text box colors are stored in the properties before being applied, so later
		/// validity recoloring by MarkMetaXPathBoxValid and MarkInstanceXPathBoxValid uses the new
		/// colors.
		/// </summary>
		protected void SetColors(Color background, Color buttonBackground, Color metaXPathBackground, Color metaXPathForeground, Color instanceXPathBackground, Color instanceXPathForeground)
		{
			MetaXPathTextboxBackgroundColor = metaXPathBackground;
			metaXPathBox.ForeColor = metaXPathForeground;
			InstanceXPathTextboxBackgroundColor = instanceXPathBackground;
			instanceXPathBox.ForeColor = instanceXPathForeground;
			backButton.BackColor = buttonBackground;
			forwardButton.BackColor = buttonBackground;
			metaXPathButton.BackColor = metaXPathButtonDropDown.BackColor = instanceXPathButton.BackColor = buttonBackground;
			splitContainer.BackColor = background;
			metaXPathBox.BackColor = MetaXPathTextboxBackgroundColor;
			instanceXPathBox.BackColor = InstanceXPathTextboxBackgroundColor;
		}
		
		/// <summary>
		/// Passes -1 with notifications off, so the restored entry is shown without firing
		/// OnMetaXPathChanged or OnInstanceXPathChanged.
		/// </summary>
		public virtual void PostLoad()
		{
			UpdateControlsFromHistory(-1, false);
		}
		
		#region ISerializable Members
		
		/// <summary>
		/// Writes the whole list and the index, so the back and forward position survives a save
		/// and load.
		/// </summary>
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValueChecked(HistoryToken, history);
			info.AddValue(CurrentIndexToken, historyIndex);
		}
		
		#endregion

		public bool ShowInstanceXPathBox
		{
			get
			{
				return !splitContainer.Panel2Collapsed;
			}
			set
			{
				splitContainer.Panel2Collapsed = !value;
			}
		}
		
		public bool ShowMetaXPathBox
		{
			get
			{
				return !splitContainer.Panel1Collapsed;
			}
			set
			{
				splitContainer.Panel1Collapsed = !value;
			}
		}
		
		/// <summary>
		/// Uses the trimmed meta text but the raw instance text.
		/// </summary>
		public string FullXPath
		{
			get
			{
				return MetaXPath + FullXPathInstanceSeparator + InstanceXPath;
			}
		}

        /// <summary>
        /// Setting this raises TextChanged, which recolors the box but adds no history entry.
        /// </summary>
        public string InstanceXPath
        {
            get
            {
                return instanceXPathBox.Text;
            }
            set
            {
				instanceXPathBox.Text = value;
            }
        }

		/// <summary>
		/// Adds an entry only when the box differs from the committed instance path. The pair
		/// stored is the current text of both boxes, so an edited meta box is committed too.
		/// Example: the entry is ("/m","/i") and the box holds "/j", which gives a new entry
		/// ("/m","/j"). Invoke runs the add on the control's UI thread.
		/// </summary>
		public void CommitInstanceXPath()
		{
			if (historyIndex == -1 || InstanceXPath != history[historyIndex].InstanceXPath)
			{
				if (InvokeRequired)
				{
					this.Invoke(new Action<string, string>(AddHistoryItem), MetaXPath, InstanceXPath);
				}
				else
				{
					AddHistoryItem(MetaXPath, InstanceXPath);
				}
			}
		}
		
		/// <summary>
		/// Redisplays both boxes from the current entry, discarding uncommitted edits in either
		/// box. No notifications are sent, and nothing happens while the history is empty.
		/// </summary>
		public void RevertInstanceXPath()
		{
			UpdateControlsFromHistory(-1, false);
		}

        public string MetaXPath
        {
            get
            {
                return metaXPathBox.Text.Trim();
            }
            set
            {
				metaXPathBox.Text = value;
            }
        }

		/// <summary>
		/// The committed meta path, as opposed to the text currently in the box. It is empty when
		/// there is no history.
		/// </summary>
		public string ActualMetaXPath
		{
			get
			{
				return (historyIndex != -1) ? history[historyIndex].MetaXPath : string.Empty;
			}
		}
		
		public void CommitMetaXPath()
		{
			if (historyIndex == -1 || MetaXPath != ActualMetaXPath)
			{
				if (InvokeRequired)
				{
					this.Invoke(new Action<string, string>(AddHistoryItem), MetaXPath, InstanceXPath);
				}
				else
				{
					AddHistoryItem(MetaXPath, InstanceXPath);
				}
			}
		}
		
		public void RevertMetaXPath()
		{
			UpdateControlsFromHistory(-1, false);
		}
		
		/// <summary>
		/// Compares the given values, not the box text, with the current entry, so setting the same
		/// pair again adds nothing.
		/// </summary>
		public void SetMetaAndInstanceXPaths(string meta, string instance)
		{
			if (historyIndex == -1 || meta != history[historyIndex].MetaXPath || instance != history[historyIndex].InstanceXPath)
			{
				if (InvokeRequired)
				{
					this.Invoke(new Action<string, string>(AddHistoryItem), meta, instance);
				}
				else
				{
					AddHistoryItem(meta, instance);
				}
			}
		}
		
		/// <summary>
		/// With alterHistory true, rewrites the current entry in place without a new entry or
		/// notifications. This needs a current entry, because the list indexer throws when
		/// historyIndex is -1.
		/// </summary>
		protected void SetInstanceXPathText(string value, bool alterHistory = false)
		{
			instanceXPathBox.Text = value;
			if (alterHistory)
				history[historyIndex].InstanceXPath = value;
		}
		protected void SetMetaXPathText(string value, bool alterHistory = false)
		{
			metaXPathBox.Text = value;
			if (alterHistory)
				history[historyIndex].MetaXPath = value;
		}
		
		/// <summary>
		/// Called by the ActiveControl setter after the old control has been removed from Controls
		/// but while the field still refers to it.
		/// </summary>
		protected virtual void DisposeActiveControl()
		{
			ActiveControl.Dispose();
		}
		
		protected bool NeedToDisposeActiveControl
		{
			get
			{
				return needToDisposeActiveControl;
			}
			set
			{
				needToDisposeActiveControl = value;
			}
		}
		
        public virtual Control ActiveControl
        {
            get
            {
                return this.activeControl;
            }
            set
            {
                // Assigning the control already shown does nothing, so it is not disposed.
                if (this.activeControl != value)
                {
                    if (this.activeControl != null)
                    {
                        this.Controls.Remove(this.activeControl);

                        if (NeedToDisposeActiveControl)
                            DisposeActiveControl();
					}
					activeControl = value;

                    // A disposed control is stored but not added or shown.
                    if (this.activeControl != null && !this.activeControl.IsDisposed)
                    {
                        this.Controls.Add(this.activeControl);
						
                        SetActiveControlBounds(this.activeControl);
                        // Anchoring on all four sides keeps the hosted control filling the area
                        // below the bar as the view resizes.
                        this.activeControl.Anchor = AnchorStyles.Bottom | AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                        this.activeControl.Show();
						
						NeedToDisposeActiveControl = true;
					}
				}
			}
		}
		
		/// <summary>
		/// Example: a 400x300 view with a 20-pixel bar places the control at (0,20) with size
		/// 400x280.
		/// </summary>
		protected void SetActiveControlBounds(Control control)
		{
			control.SetBounds(0, XPathBarHeight, Width, Height - XPathBarHeight);
		}

		public int XPathBarHeight
		{
			get
			{
				// Uses the instance box height even when only the meta box is shown.
				return IsXPathBarVisible ? instanceXPathBox.Height : 0;
			}
		}
		
		public bool IsXPathBarVisible
		{
			get
			{
				return this.isXPathBarVisible;
			}
			set
			{
				this.isXPathBarVisible = value;
				// Rebounds the hosted control, so hiding the bar gives it the full height.
				backButton.Visible = forwardButton.Visible = splitContainer.Visible = IsXPathBarVisible;
				
				if (ActiveControl != null)
				{
					SetActiveControlBounds(ActiveControl);
				}
			}
		}
		
		protected HistoryItem CurrentHistoryItem
		{
			get
			{
				return historyIndex != -1 ? history[historyIndex] : null;
			}
		}
		
		/// <summary>
		/// Works like browser history. Example: [A,B,C] at index 0 becomes [A] and then [A,D] at
		/// index 1. The old index is passed on, so notifications compare A with D. When the index
		/// is -1 nothing is removed.
		/// </summary>
		private void AddHistoryItem(string metaXPath, string instanceXPath)
		{
			if (historyIndex >= 0 && historyIndex < history.Count - 1)
			{
				history.RemoveRange(historyIndex + 1, history.Count - (historyIndex + 1));
			}
			
			int previousIndex = historyIndex;
			history.Add(new HistoryItem(metaXPath, instanceXPath));
			historyIndex = history.Count - 1;
			UpdateControlsFromHistory(previousIndex, true);
		}
		
		/// <summary>
		/// The property sets below raise TextChanged, which may run overridden Updated hooks before
		/// these explicit recolors. An empty meta path counts as valid. A previous index of -1
		/// means there is nothing to compare, so both change hooks fire.
		/// </summary>
		private void UpdateControlsFromHistory(int previousHistoryIndex, bool sendNotifications = true)
		{
			// An index of -1 or past the end leaves the controls untouched.
			if (historyIndex < 0 || historyIndex >= history.Count)
				return;

			HistoryItem historyItem = history[historyIndex];
			MetaXPath = historyItem.MetaXPath;
			InstanceXPath = historyItem.InstanceXPath;
			MarkMetaXPathBoxValid(historyItem.MetaXPath == string.Empty || historyItem.MetaXPath.IsXPathValid());
			MarkInstanceXPathBoxValid(historyItem.InstanceXPath.IsXPathValid());
			
			if (sendNotifications)
			{
				if (previousHistoryIndex != -1)
				{
					HistoryItem previousHistoryItem = history[previousHistoryIndex];
					if (historyItem.MetaXPath != previousHistoryItem.MetaXPath)
						OnMetaXPathChanged();
					if (historyItem.InstanceXPath != previousHistoryItem.InstanceXPath)
						OnInstanceXPathChanged();
				}
				else
				{
					OnMetaXPathChanged();
					OnInstanceXPathChanged();
				}
			}

			UpdateNavigationButtons();
			// Lays the meta buttons out again, keeping those the subclass set.
			UpdateMetaXPathButtons(CurrentMetaXPathButtons ?? new ButtonDescription[0]);
		}
		
		/// <summary>
		/// Example: with three entries, index 1 enables both buttons, index 0 enables only forward,
		/// and a single entry enables neither.
		/// </summary>
		private void UpdateNavigationButtons()
		{
			backButton.Enabled = forwardButton.Enabled = false;
			if (historyIndex > 0)
				backButton.Enabled = true;
			if (historyIndex < history.Count - 1)
				forwardButton.Enabled = true;
		}

		void ForwardButton_Click(object sender, EventArgs e)
		{
			GoForward();
		}
		
		void BackButton_Click(object sender, EventArgs e)
		{
			GoBack();
		}
		
		/// <summary>
		/// Passes the old index so only the parts that differ fire change hooks. Returns false at
		/// the first entry or when the history is empty.
		/// </summary>
		public bool GoBack()
		{
			if (historyIndex > 0)
			{
				--historyIndex;
				UpdateControlsFromHistory(historyIndex + 1);
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// With an empty list, -1 &lt; -1 is false, so this returns false.
		/// </summary>
		public bool GoForward()
		{
			if (historyIndex < history.Count - 1)
			{
				++historyIndex;
				UpdateControlsFromHistory(historyIndex - 1);
				return true;
			}
			return false;
		}
		
		protected TextBox InstanceXPathBox
		{
			get
			{
				return instanceXPathBox;
			}
		}
		
		protected TextBox MetaXPathBox
		{
			get
			{
				return metaXPathBox;
			}
		}
		
		/// <summary>
		/// The width subtracted from a panel's width when laying out its box and button.
		/// </summary>
		const int PanelHorizontalOffset = 95;
		
		/// <summary>
		/// Back and forward sit at x 0 and 20, and the split container starts at x 40. The closing
		/// calls lay out empty button sets, which hides the meta and instance buttons until a
		/// subclass supplies descriptions.
		/// </summary>
		private void InitializeComponent()
		{
			instanceXPathBox = new TextBox();
			backButton = new Button();
			forwardButton = new Button();
			metaXPathButton = new Button();
			metaXPathButtonDropDown = new Button();
			instanceXPathButton = new Button();
			splitContainer = new SplitContainer();
			metaXPathBox = new TextBox();
			( ( System.ComponentModel.ISupportInitialize )( splitContainer ) ).BeginInit();
			splitContainer.Panel1.SuspendLayout();
			splitContainer.Panel2.SuspendLayout();
			splitContainer.SuspendLayout();
			SuspendLayout();
			// 
			// backButton
			// 
			backButton.Location = new Point(0, 0);
			backButton.Name = "backButton";
			backButton.Size = new Size(20, 20);
			backButton.TabIndex = 0;
			backButton.Text = "<";
			backButton.UseVisualStyleBackColor = true;
			backButton.Click += new EventHandler(BackButton_Click);
			backButton.FlatStyle = FlatStyle.Flat;
			backButton.FlatAppearance.BorderSize = 0;
			backButton.Image = Resources.Images.Back;
			// 
			// forwardButton
			// 
			forwardButton.Location = new Point(20, 0);
			forwardButton.Name = "forwardButton";
			forwardButton.Size = new Size(20, 20);
			forwardButton.TabIndex = 0;
			forwardButton.Text = ">";
			forwardButton.UseVisualStyleBackColor = true;
			forwardButton.Click += new EventHandler(ForwardButton_Click);
			forwardButton.FlatStyle = FlatStyle.Flat;
			forwardButton.FlatAppearance.BorderSize = 0;
			forwardButton.Image = Resources.Images.Forward;
			// 
			// splitContainer
			// 
			splitContainer.Anchor = ( ( AnchorStyles )( ( ( AnchorStyles.Top | AnchorStyles.Left )
            | AnchorStyles.Right ) ) );
			splitContainer.Location = new Point(40, 0);
			splitContainer.Size = new Size(0, 20);
			splitContainer.Name = "splitContainer";
			splitContainer.TabIndex = 0;
			// 
			// metaXPathBox
			// 
			metaXPathBox.Anchor = ( ( AnchorStyles )( ( ( AnchorStyles.Top | AnchorStyles.Left )
            | AnchorStyles.Right ) ) );
			metaXPathBox.Location = new Point(0, 0);
			metaXPathBox.Name = "xPathMetaBox";
			metaXPathBox.Size = new Size(0, 20);
			metaXPathBox.TabIndex = 0;
			metaXPathBox.TextChanged += new EventHandler(metaXPathBox_TextChanged);
			metaXPathBox.KeyDown += new KeyEventHandler(metaXPathBox_KeyDown);
			// 
			// metaXPathButton
			// 
			metaXPathButton.Location = new Point(0, 0);
			metaXPathButton.Name = "metaXPathButton";
			metaXPathButton.Size = new Size(20, 20);
			metaXPathButton.TabIndex = 0;
			metaXPathButton.UseVisualStyleBackColor = true;
			metaXPathButton.Click += new EventHandler(metaXpathButton_Click);
			metaXPathButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			metaXPathButton.FlatStyle = FlatStyle.Flat;
			metaXPathButton.FlatAppearance.BorderSize = 0;
			// 
			// metaXPathButtonDropDown
			// 
			metaXPathButtonDropDown.Location = new Point(0, 0);
			metaXPathButtonDropDown.Name = "metaXPathButtonDropDown";
			metaXPathButtonDropDown.Size = new Size(10, 20);
			metaXPathButtonDropDown.TabIndex = 0;
			metaXPathButtonDropDown.UseVisualStyleBackColor = true;
			metaXPathButtonDropDown.FlatStyle = FlatStyle.Flat;
			metaXPathButtonDropDown.Click += new EventHandler(metaXpathButtonDropDown_Click);
			metaXPathButtonDropDown.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			metaXPathButtonDropDown.Text = "^";
			metaXPathButtonDropDown.Image = Resources.Images.MoreOptionsDropdown;
			metaXPathButtonDropDown.FlatStyle = FlatStyle.Flat;
			metaXPathButtonDropDown.FlatAppearance.BorderSize = 0;
			// 
			// instanceXPathBox
			// 
			instanceXPathBox.Anchor = ( ( AnchorStyles )( ( ( AnchorStyles.Top | AnchorStyles.Left )
            | AnchorStyles.Right ) ) );
			instanceXPathBox.Location = new Point(0, 0);
			instanceXPathBox.Name = "xPathBox";
			instanceXPathBox.Size = new Size(0, 20);
			instanceXPathBox.TabIndex = 0;
			instanceXPathBox.TextChanged += new EventHandler(instanceXPathBox_TextChanged);
			instanceXPathBox.KeyDown += new KeyEventHandler(instanceXPathBox_KeyDown);
			// 
			// instanceXPathButton
			// 
			instanceXPathButton.Location = new Point(0, 0);
			instanceXPathButton.Name = "xPathButton";
			instanceXPathButton.Size = new Size(20, 20);
			instanceXPathButton.TabIndex = 0;
			instanceXPathButton.UseVisualStyleBackColor = true;
			instanceXPathButton.Click += new EventHandler(instanceXPathButton_Click);
			instanceXPathButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			instanceXPathButton.FlatStyle = FlatStyle.Flat;
			instanceXPathButton.FlatAppearance.BorderSize = 0;
			// 
			// splitContainer.Panel1
			// 
			splitContainer.Panel1.Controls.Add(metaXPathBox);
			splitContainer.Panel1.Controls.Add(metaXPathButton);
			splitContainer.Panel1.Controls.Add(metaXPathButtonDropDown);
			splitContainer.Panel1.ResumeLayout(false);
			splitContainer.Panel1.PerformLayout();
			// 
			// splitContainer.Panel2
			// 
			splitContainer.Panel2.Controls.Add(instanceXPathBox);
			splitContainer.Panel2.Controls.Add(instanceXPathButton);
			splitContainer.Panel2.ResumeLayout(false);
			splitContainer.Panel2.PerformLayout();
			// 
			// XPathView
			// 
			Controls.Add(backButton);
			Controls.Add(forwardButton);
			Controls.Add(splitContainer);
			( ( System.ComponentModel.ISupportInitialize )( splitContainer ) ).EndInit();
			splitContainer.ResumeLayout(false);
			ResumeLayout(false);
			
			MarkMetaXPathBoxValid(true);
			UpdateXPathButtons();
			UpdateMetaXPathButtons();
		}
		Button backButton;
		Button forwardButton;
		TextBox instanceXPathBox;
		TextBox metaXPathBox;
		Button metaXPathButton;
		Button metaXPathButtonDropDown;
		Button instanceXPathButton;
		SplitContainer splitContainer;
		
		public Button MetaXPathButton
		{
			get
			{
				return metaXPathButton;
			}
		}

		/// <summary>
		/// This holds the most recent set of meta xpath buttons set in UpdateMetaXPathButtons() so context menus generate correctly
		/// </summary>
		public ButtonDescription[] CurrentMetaXPathButtons { get; private set; }
		
		/// <summary>
		/// The first description goes on the main button. More than one description also shows the
		/// drop-down, whose menu lists all of them including the first. The offset is subtracted
		/// only when the instance panel is collapsed. Example: a panel of width 300 with two
		/// buttons gives a box of 300-20-10=270, the button at 270 and the drop-down at 290. The
		/// array is kept for the Enter key and the menu.
		/// </summary>
		protected void UpdateMetaXPathButtons(params ButtonDescription[] buttons)
		{
			int panelWidth = this.splitContainer.Panel2Collapsed ? this.splitContainer.Panel1.Width - PanelHorizontalOffset : this.splitContainer.Panel1.Width;

			if (buttons.Length == 0)
			{
				metaXPathButtonDropDown.Hide();
				metaXPathButton.Hide();
				metaXPathBox.Width = panelWidth;
			}
			else
			{
				bool hasDropDownButton = buttons.Length > 1;
				metaXPathBox.Width = panelWidth - metaXPathButton.Width - (hasDropDownButton ? metaXPathButtonDropDown.Width : 0);

				buttons[0].SetupButtonControl(metaXPathButton);
				metaXPathButton.Show();
				metaXPathButton.Location = new Point(metaXPathBox.Width, 0);
				if (hasDropDownButton)
				{
					metaXPathButtonDropDown.Show();
					metaXPathButtonDropDown.Location = new Point(metaXPathBox.Width + metaXPathButton.Width, 0);
				}
				else
					metaXPathButtonDropDown.Hide();
			}
			
			CurrentMetaXPathButtons = buttons;
		}
		
		/// <summary>
		/// Only the first description is used, and the array is not stored. Example: a panel of
		/// width 200 gives 105, with the button at 85 and the box 85 wide.
		/// </summary>
		protected void UpdateXPathButtons(params ButtonDescription[] buttons)
		{
			int panelWidth = this.splitContainer.Panel2.Width - PanelHorizontalOffset;

			if (buttons.Length == 0)
			{
				instanceXPathButton.Hide();
				instanceXPathBox.Width = panelWidth;
			}
			else
			{
				buttons[0].SetupButtonControl(instanceXPathButton);
				
				instanceXPathButton.Show();
				instanceXPathButton.Location = new Point(panelWidth - instanceXPathButton.Width, 0);
				instanceXPathBox.Width = panelWidth - instanceXPathButton.Width;
			}
		}
		
		/// <summary>
		/// Fires on every keystroke and on programmatic sets, and only recolors.
		/// </summary>
		void instanceXPathBox_TextChanged(object sender, EventArgs e)
		{
			OnInstanceXPathUpdated();
		}
		
		void instanceXPathBox_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Return:
					CommitInstanceXPath();

					// Very important! Since pressing enter will generate a short beep, the keyPress event should
					// be eaten up by setting Handled to true, so windows will stop the beeping.
					e.Handled = true;
					break;
					
				case Keys.Escape:
					RevertInstanceXPath();
					e.Handled = true;
					break;
			}
		}
		
		void metaXPathBox_TextChanged(object sender, EventArgs e)
		{
			OnMetaXPathUpdated();
		}
		
		/// <summary>
		/// Enter does not commit the meta path itself; it presses the first meta button and leaves
		/// committing to that button's handler. With no buttons the key is left unhandled.
		/// </summary>
		void metaXPathBox_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Return:
					if (CurrentMetaXPathButtons != null && CurrentMetaXPathButtons.Length > 0)
					{
						OnMetaXPathButtonPress(CurrentMetaXPathButtons[0]);

						// Since pressing enter will generate a short beep, the keyPress event should
						// be eaten up by setting Handled to true, so windows will stop the beeping.
						e.Handled = true;
					}
					break;
					
				case Keys.Escape:
					RevertMetaXPath();
					e.Handled = true;
					break;
			}
		}

		/// <summary>
		/// Runs only after a commit or navigation changed the instance path, not while typing.
		/// </summary>
		protected virtual void OnInstanceXPathChanged()
		{
		}
		
		/// <summary>
		/// Overrides that skip the base call lose the validity recolor.
		/// </summary>
		protected virtual void OnInstanceXPathUpdated()
		{
			MarkInstanceXPathBoxValid(instanceXPathBox.Text.IsXPathValid());
		}
		
		protected virtual void OnMetaXPathChanged()
		{
		}

		protected virtual void OnMetaXPathUpdated()
		{
			MarkMetaXPathBoxValid(metaXPathBox.Text == string.Empty || metaXPathBox.Text.IsXPathValid());
		}
		
		private void MarkMetaXPathBoxValid(bool valid)
		{
			metaXPathBox.BackColor = valid ? MetaXPathTextboxBackgroundColor : InvalidXPathTextboxBackgroundColor;
		}
		
		private void MarkInstanceXPathBoxValid(bool valid)
		{
			instanceXPathBox.BackColor = valid ? InstanceXPathTextboxBackgroundColor : InvalidXPathTextboxBackgroundColor;
		}

		public Color InvalidXPathTextboxBackgroundColor { get; set; }
		public Color MetaXPathTextboxBackgroundColor { get; set; }
		public Color InstanceXPathTextboxBackgroundColor { get; set; }
		
		protected virtual void OnMetaXPathButtonPress(ButtonDescription button)
		{
		}

		protected virtual void OnInstanceXPathButtonPress(ButtonDescription button)
		{
		}
		
		/// <summary>
		/// The description comes from the Tag that SetupButtonControl set. Before any buttons were
		/// set up the Tag is null, and null is passed to the hook.
		/// </summary>
		public void PressMetaXPathButton()
		{
			OnMetaXPathButtonPress((ButtonDescription)metaXPathButton.Tag);
		}
		
		void metaXpathButton_Click(object sender, EventArgs e)
		{
			PressMetaXPathButton();
		}
		
		/// <summary>
		/// Each menu item's Tag holds its description.
		/// </summary>
		void metaXPathButtonDropDownPressed(object sender, EventArgs e)
		{
			ToolStripMenuItem clickedMenu = (ToolStripMenuItem)sender;
			OnMetaXPathButtonPress((ButtonDescription)clickedMenu.Tag);
		}
		
		/// <summary>
		/// The menu is reused, and its items are rebuilt on each click so they reflect the latest
		/// CurrentMetaXPathButtons. It opens just below the drop-down button.
		/// </summary>
		ContexMenuStripWithAllImages metaXpathButtonDropDownMenu = new ContexMenuStripWithAllImages();
		void metaXpathButtonDropDown_Click(object sender, EventArgs e)
		{
			metaXpathButtonDropDownMenu.ShowItemToolTips = true;
			metaXpathButtonDropDownMenu.Items.Clear();
			if (CurrentMetaXPathButtons != null)
			{
				foreach (ButtonDescription button in CurrentMetaXPathButtons)
				{
					var menuItem = new ToolStripMenuItem(button.Text, button.Image, metaXPathButtonDropDownPressed);
					menuItem.Tag = button;
					if (button.ToolTipText != null)
						menuItem.ToolTipText = button.ToolTipText;
					metaXpathButtonDropDownMenu.Items.Add(menuItem);
				}

				metaXpathButtonDropDownMenu.Show(metaXPathButtonDropDown, new Point(0, metaXPathButtonDropDown.Height));
			}
		}
		
		public void PressInstanceXPathButton()
		{
			OnInstanceXPathButtonPress((ButtonDescription)instanceXPathButton.Tag);
		}
		
		/// <summary>
		/// Marshals the press onto the UI thread when the click arrives from another thread.
		/// </summary>
		void instanceXPathButton_Click(object sender, EventArgs e)
		{
			if (InvokeRequired)
			{
				this.Invoke(new Action(PressInstanceXPathButton));
			}
			else
			{
				PressInstanceXPathButton();
			}
		}
		
		/// <summary>
		/// Holds what a button shows. SetupButtonControl copies only the image and stores the
		/// description in Tag so the click handlers can recover it. Text and ToolTipText feed the
		/// drop-down menu items.
		/// </summary>
		[System.Diagnostics.DebuggerDisplay("Button {Text}")]
		public class ButtonDescription
		{
			public ButtonDescription(Image image, string text = "", string toolTipText = null, bool pressedIn = false)
			{
				Image = image;
				PressedIn = pressedIn;
				Text = text;
				ToolTipText = toolTipText;
			}
			
			public Image Image { get; private set; }
			
			public bool PressedIn { get; private set; }
			
			public string Text { get; private set; }

			public string ToolTipText { get; private set; }
			
			public void SetupButtonControl(Button button)
			{
				button.Image = Image;
				button.Tag = this;
			}
		}
    }
}

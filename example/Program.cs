/*
 * Starts the example on the folder named by the first command-line argument, or on the current
 * directory, and builds a main form with one tab per control. Every tab works from that folder or
 * from the library itself: a FolderTree, a SkinSchematic, FileCategories, a NestedView that opens
 * a FolderTree for directory nodes, a graph of write times and an XPath view. A button above the
 * tabs asks a question through MessageBox.Show, passing a dictionary of remembered answers.
 * Right-clicking the tabs opens a menu that searches the library's public types by name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Dorvara.Gui.Example
{
	/// <summary>
	/// The host side of Dorvara.Gui: one tab per control, each filled from data the program finds or
	/// computes. The folder shown is the one given on the command line, or the current one.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Windows Forms needs a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.Run(new MainForm(args.Length > 0 ? args[0] : Environment.CurrentDirectory));
		}
	}

	class MainForm : Form
	{
		/// <summary>
		/// Lives as long as the form and is handed to each MessageBox.Show call made by the ask
		/// button.
		/// </summary>
		readonly Dictionary<string, DialogResult> rememberedAnswers = new Dictionary<string, DialogResult>();
		readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };

		public MainForm(string folder)
		{
			Text = "Dorvara.Gui example: " + folder;
			Width = 1000;
			Height = 700;
			Controls.Add(tabs);

			var ask = new Button { Text = "Ask through MessageBox", Dock = DockStyle.Top, Height = 28 };
			ask.Click += (sender, e) => {
				var answer = MessageBox.Show("Close the example?", "Dorvara.Gui", rememberedAnswers);
				if (answer == DialogResult.Yes)
					Close();
			};
			// The Top button is added after the Fill tabs, so docking gives the button its strip
			// first and the tabs fill the rest.
			Controls.Add(ask);

			AddTab("Tree", new FolderTree(folder));
			AddTab("Schematic", new SkinSchematic());
			AddTab("Categories", new FileCategories(folder));
			var nested = new NestedView();
			// Only directory nodes open a view, titled with the directory's name; any other node
			// returns null.
			nested.GetViewFromNode += (caller, node) => node.Tag is DirectoryInfo ? new FolderTree(((DirectoryInfo)node.Tag).FullName) { Text = ((DirectoryInfo)node.Tag).Name } : null;
			AddTab("Nested", nested);
			nested.CurrentView = new FolderTree(folder) { Text = Path.GetFileName(folder) };
			AddTab("Graph", GraphTab.Create(folder));
			AddTab("XPath", new FolderXPathView(folder));

			var menu = new TypeSearchMenu();
			tabs.MouseUp += (sender, e) => {
				if (e.Button == MouseButtons.Right) {
					menu.Show(tabs, e.Location);
					// Focusing the search box lets typing filter the menu at once.
					menu.FocusSearchBox();
				}
			};
			menu.SearchItemSelected += item => {
				// Items without a Tag are ignored; a tagged item carries the Type found by the
				// search.
				if (item.Tag != null)
					Text = "Picked " + ((Type)item.Tag).FullName;
			};
		}

		void AddTab(string name, Control content)
		{
			var page = new TabPage(name);
			content.Dock = DockStyle.Fill;
			page.Controls.Add(content);
			tabs.TabPages.Add(page);
		}
	}

	/// <summary>Right-click on a tab: searches the types of Dorvara.Gui by name.</summary>
	class TypeSearchMenu : ContexMenuStripWithSearchBar
	{
		/// <summary>
		/// The public types of the assembly that declares ContexMenuStripWithSearchBar, sorted by
		/// name and computed once per menu.
		/// </summary>
		readonly Type[] types = typeof(ContexMenuStripWithSearchBar).Assembly.GetTypes().Where(type => type.IsPublic).OrderBy(type => type.Name).ToArray();

		public TypeSearchMenu()
		{
			Items.Add(new ToolStripMenuItem("Public types: " + types.Length, SystemIcons.Information.ToBitmap()));
			// A case-insensitive substring match: "bar" finds ScrollBar and
			// ContexMenuStripWithSearchBar, and empty search text matches every type.
			UpdateSearchItems += menu => types
				.Where(type => type.Name.IndexOf(menu.SearchText, StringComparison.OrdinalIgnoreCase) >= 0)
				.Select(type => new SearchItem { Text = type.Name, Description = type.FullName, Tag = type })
				.ToArray();
		}
	}
}

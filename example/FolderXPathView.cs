/*
 * Writes every file under the folder to an XML file in the temp directory, loads it into an
 * XmlDocument and lets the XPathView navigate it. The meta path picks a single context node with
 * SelectSingleNode, and the instance path is evaluated relative to that node. ShowSelection lists
 * the result whenever either path changes. The meta buttons switch the instance path between all
 * files and those over 10240 bytes, and the instance button reports how many nodes are selected.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace Dorvara.Gui.Example
{
	/// <summary>
	/// Writes the folder's files as XML and navigates that document: the meta path picks the
	/// context nodes, the instance path the nodes below them, which a list shows.
	/// </summary>
	class FolderXPathView : XPathView
	{
		readonly XmlDocument document = new XmlDocument();
		/// <summary>
		/// Its path tests size &gt; 10240 bytes, which XPath compares as numbers.
		/// </summary>
		readonly ButtonDescription largest = new ButtonDescription(Icon(SystemIcons.Warning), "Largest", "Files over 10 kB");
		readonly ButtonDescription all = new ButtonDescription(Icon(SystemIcons.Application), "All", "Every file");
		readonly ButtonDescription count = new ButtonDescription(Icon(SystemIcons.Question), "#", "Count the selection");

		static Image Icon(Icon icon)
		{
			return new Bitmap(icon.ToBitmap(), 16, 16);
		}

		public FolderXPathView(string folder)
		{
			// A fixed name, so each new view overwrites the file the previous one wrote.
			var path = Path.Combine(Path.GetTempPath(), "dorvara-gui-example-files.xml");
			using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true })) {
				writer.WriteStartElement("folder");
				writer.WriteAttributeString("path", folder);
				foreach (var file in new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories)) {
					writer.WriteStartElement("file");
					writer.WriteAttributeString("name", file.Name);
					writer.WriteAttributeString("extension", file.Extension);
					// The length is written as a bare integer so that XPath can convert it to a
					// number.
					writer.WriteAttributeString("size", file.Length.ToString());
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			// Loading happens after the using block has closed the writer, so the file is
			// complete.
			document.Load(path);
			// Sized before the first path, so the buttons are laid out across the full width.
			Size = new Size(960, 600);
			// "/folder" as context and the relative "file" select every file element.
			SetMetaAndInstanceXPaths("/folder", "file");
		}

		protected override void OnMetaXPathChanged()
		{
			UpdateMetaXPathButtons(largest, all);
			ShowSelection();
		}

		protected override void OnInstanceXPathChanged()
		{
			UpdateXPathButtons(count);
			ShowSelection();
		}

		protected override void OnMetaXPathButtonPress(ButtonDescription button)
		{
			// Keeps the current meta path and replaces only the instance path.
			SetMetaAndInstanceXPaths(MetaXPath, button == largest ? "file[@size > 10240]" : "file");
		}

		protected override void OnInstanceXPathButtonPress(ButtonDescription button)
		{
			System.Windows.Forms.MessageBox.Show(Select().Length + " nodes", FullXPath);
		}

		XmlNode[] Select()
		{
			try {
				// An empty meta path uses the whole document as context; otherwise only the first
				// match of the meta path is used.
				var context = MetaXPath == string.Empty ? document : document.SelectSingleNode(MetaXPath);
				return context == null ? new XmlNode[0] : context.SelectNodes(InstanceXPath).Cast<XmlNode>().ToArray();
			} catch (System.Xml.XPath.XPathException) {
				return new XmlNode[0];
			}
		}

		void ShowSelection()
		{
			// Elements with a name attribute show as "name (size bytes)", for example "a.txt (2048
			// bytes)", and every other node shows its OuterXml.
			ActiveControl = new TextBox {
				Multiline = true,
				ReadOnly = true,
				ScrollBars = ScrollBars.Vertical,
				Lines = Select().Select(node => node.Attributes != null && node.Attributes["name"] != null ? node.Attributes["name"].Value + " (" + node.Attributes["size"].Value + " bytes)" : node.OuterXml).ToArray(),
			};
		}
	}
}

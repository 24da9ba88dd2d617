/*
 * Tests drive XPathView through PathView, a serializable subclass that logs every virtual callback
 * in Calls and exposes protected members to the tests. Each test builds a fresh 400 by 300 view,
 * sets meta and instance XPaths, then checks box colours, history, cross-thread calls, button
 * routing, active-control layout or a binary round trip. Keys reach the unsubclassed text boxes
 * through User's reflection helpers. Several tests assert the exact order of Calls, so any new
 * callback entry changes their expected lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Dorvara.Gui.Tests
{
	public class XPathViewTests
	{
		/// <summary>A host's subclass: it answers the view's virtuals and records what reached it.</summary>
		[Serializable]
		class PathView : XPathView
		{
			public readonly List<string> Calls = new List<string>();
			public readonly ButtonDescription Open = new ButtonDescription(null, "Open");
			public readonly ButtonDescription Close = new ButtonDescription(null, "Close");
			public readonly ButtonDescription Select = new ButtonDescription(null, "Select");

			/// <summary>
			/// The fixed size lets tests compute bounds, e.g. bar height h gives Rectangle(0, h,
			/// 400, 300 - h) for the active control.
			/// </summary>
			public PathView() { Width = 400; Height = 300; }

			/// <summary>
			/// BinaryFormatter needs this constructor to rebuild the view in
			/// SavedViewLoadsWithTheSameHistory.
			/// </summary>
			protected PathView(SerializationInfo info, StreamingContext context) : base(info, context) { }

			protected override void OnMetaXPathChanged()
			{
				Calls.Add("meta " + MetaXPath);
				// Open comes first, and ButtonsSetByTheSubclassSurviveCommitsAndReachIt expects it
				// as MetaXPathButton.Tag, the button a press reports.
				UpdateMetaXPathButtons(Open, Close);
			}

			protected override void OnInstanceXPathChanged()
			{
				Calls.Add("instance " + InstanceXPath);
				UpdateXPathButtons(Select);
			}

			protected override void OnMetaXPathButtonPress(ButtonDescription button) { Calls.Add("meta button " + button.Text); }

			protected override void OnInstanceXPathButtonPress(ButtonDescription button) { Calls.Add("instance button " + button.Text); }

			/// <summary>
			/// Only the first two colours vary; SetColorsGivesTheButtonsTheirOwnBackground expects
			/// the fifth, Beige, on the instance box.
			/// </summary>
			public void Colors(Color background, Color button) { SetColors(background, button, Color.White, Color.Black, Color.Beige, Color.Black); }

			public void MetaButtons(params ButtonDescription[] buttons) { UpdateMetaXPathButtons(buttons); }

			/// <summary>
			/// TextBox is not subclassed, so its protected OnKeyDown is raised by reflection;
			/// Return commits and Escape reverts.
			/// </summary>
			public void Key(bool meta, Keys key)
			{
				var box = meta ? MetaXPathBox : InstanceXPathBox;
				User.Raise(box, "OnKeyDown", new KeyEventArgs(key));
			}

			public TextBox Meta { get { return MetaXPathBox; } }
			public TextBox Instance { get { return InstanceXPathBox; } }
			/// <summary>
			/// Setting false keeps a replaced active control alive instead of disposing it.
			/// </summary>
			public bool Disposes { set { NeedToDisposeActiveControl = value; } }
		}

		[Fact]
		public void BoxesTurnRedWhileTheirTextIsNoXPath()
		{
			var view = new PathView();
			view.SetMetaAndInstanceXPaths("/Project", "ItemGroup");
			Color instanceColour = view.Instance.BackColor;

			view.InstanceXPath = "ItemGroup[";
			Assert.Equal(view.InvalidXPathTextboxBackgroundColor, view.Instance.BackColor);
			view.InstanceXPath = "ItemGroup[1]";
			Assert.Equal(instanceColour, view.Instance.BackColor);
			view.MetaXPath = "/(";
			Assert.Equal(view.InvalidXPathTextboxBackgroundColor, view.Meta.BackColor);
			// An empty meta path keeps the normal colour, and FullXPath still joins both parts
			// with a comma, giving ",ItemGroup[1]".
			view.MetaXPath = "";
			Assert.Equal(view.MetaXPathTextboxBackgroundColor, view.Meta.BackColor);
			Assert.Equal("," + "ItemGroup[1]", view.FullXPath);

			view.ShowMetaXPathBox = false;
			view.IsXPathBarVisible = false;
			Assert.False(view.ShowMetaXPathBox);
			Assert.Equal(0, view.XPathBarHeight);
		}

		[Fact]
		public void SetColorsGivesTheButtonsTheirOwnBackground()
		{
			var view = new PathView();
			view.Colors(Color.Navy, Color.Orange);
			Assert.Equal(Color.Orange, view.MetaXPathButton.BackColor);
			Assert.Equal(Color.Beige, view.Instance.BackColor);
		}

		[Fact]
		public void HistoryStepsBackAndForwardAndKeysCommitOrRevert()
		{
			var view = new PathView();
			view.SetMetaAndInstanceXPaths("/Project", "PropertyGroup");
			view.InstanceXPath = "ItemGroup";
			view.Key(false, Keys.Return);
			view.InstanceXPath = "Target";
			// Escape drops the uncommitted "Target", which never appears in Calls.
			view.Key(false, Keys.Escape);
			Assert.Equal("ItemGroup", view.InstanceXPath);

			Assert.True(view.GoBack());
			Assert.Equal("PropertyGroup", view.InstanceXPath);
			Assert.False(view.GoBack());
			Assert.True(view.GoForward());
			Assert.Equal("ItemGroup", view.InstanceXPath);
			// Two entries come from SetMetaAndInstanceXPaths, one from committing ItemGroup, one
			// each from GoBack and GoForward; the failed GoBack adds none.
			Assert.Equal(new[] { "meta /Project", "instance PropertyGroup", "instance ItemGroup", "instance PropertyGroup", "instance ItemGroup" }, view.Calls);

			view.GoBack();
			view.MetaXPath = "/Other";
			// Committing a new meta path from the back position discards the forward entry, so
			// GoForward fails.
			view.CommitMetaXPath();
			Assert.False(view.GoForward());
			Assert.Equal("/Other,PropertyGroup", view.FullXPath);
		}

		[Fact]
		public void CallsFromAnotherThreadAreMarshalled()
		{
			var view = new PathView();
			// The handle must exist before another thread's call can be marshalled onto this one.
			view.CreateControl();
			var call = Task.Run(() => view.SetMetaAndInstanceXPaths("/Project", "Target"));
			// DoEvents pumps this thread's messages so a marshalled call can run; Wait then
			// rethrows any task exception.
			while (!call.IsCompleted)
				Application.DoEvents();
			call.Wait();
			Assert.Equal("/Project,Target", view.FullXPath);
		}

		[Fact]
		public void ButtonsSetByTheSubclassSurviveCommitsAndReachIt()
		{
			var view = new PathView();
			view.SetMetaAndInstanceXPaths("/Project", "Target");
			view.InstanceXPath = "ItemGroup";
			view.CommitInstanceXPath();

			Assert.Same(view.Open, view.MetaXPathButton.Tag);
			view.PressMetaXPathButton();
			// Return in the meta box presses the meta button again, giving the second "Open"
			// entry.
			view.Key(true, Keys.Return);
			view.PressInstanceXPathButton();
			Assert.Equal(new[] { "meta button Open", "meta button Open", "instance button Select" }, view.Calls.GetRange(view.Calls.Count - 3, 3));

			using (var form = new Form { Controls = { view } }) {
				// Showing the form lets Visible report the drop-down's real state; it shows with
				// two meta buttons and hides with one.
				form.Show();
				var dropDown = view.Meta.Parent.Controls.OfType<Button>().Single(button => button.Name == "metaXPathButtonDropDown");
				Assert.True(dropDown.Visible);
				view.MetaButtons(view.Close);
				Assert.False(dropDown.Visible);
				Assert.Same(view.Close, view.MetaXPathButton.Tag);
			}
		}

		[Fact]
		public void ActiveControlFillsTheViewBelowTheBarAndTheOldOneIsDisposed()
		{
			var view = new PathView();
			var first = new Label();
			var second = new Label();
			view.ActiveControl = first;
			Assert.Equal(new Rectangle(0, view.XPathBarHeight, 400, 300 - view.XPathBarHeight), first.Bounds);

			view.ActiveControl = second;
			// Replacing the active control disposes the previous one while Disposes is left at its
			// default.
			Assert.True(first.IsDisposed);
			view.Disposes = false;
			view.ActiveControl = new Label();
			Assert.False(second.IsDisposed);
			Assert.DoesNotContain(second, view.Controls.Cast<System.Windows.Forms.Control>());
		}

		[Fact]
		public void SavedViewLoadsWithTheSameHistory()
		{
			var view = new PathView();
			view.SetMetaAndInstanceXPaths("/Project", "PropertyGroup");
			view.SetMetaAndInstanceXPaths("/Project", "ItemGroup");
			view.GoBack();

			var formatter = new BinaryFormatter();
			var stream = new MemoryStream();
			formatter.Serialize(stream, view);
			stream.Position = 0;
			var loaded = (PathView)formatter.Deserialize(stream);
			// PostLoad runs before any read; the forward entry to ItemGroup must survive the round
			// trip.
			loaded.PostLoad();

			Assert.Equal("/Project,PropertyGroup", loaded.FullXPath);
			Assert.True(loaded.GoForward());
			Assert.Equal("/Project,ItemGroup", loaded.FullXPath);
		}
	}
}

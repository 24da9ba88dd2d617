using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Dorvara.Gui.NodeViews;

namespace Dorvara.Gui
{
	// Like a tab control that displays a node view, the nodes of which can lead to showing another view. A set of link buttons is shown at the top to navigate between the views.
	public class NestedView : Control
	{
		private static int pathBarHeight = 20;

		private NodeView currentView;
		/// <summary>
		/// Views are never popped. Going back leaves later views in the stack, so they stay in the
		/// trail.
		/// </summary>
		private Stack<NodeView> views = new Stack<NodeView>();

		private List<Control> pathBarControls = new List<Control>();

		public NestedView()
		{
		}

		public NodeView CurrentView
		{
			get { return currentView; }

			set
			{
				// Null and the already-current view are ignored.
				if (value != null && CurrentView != value)
				{
					if (CurrentView != null)
					{
						CurrentView.Hide();
						// Only the visible view's NodeJump drives navigation, so each view is
						// detached when hidden.
						CurrentView.NodeJump -= CurrentView_NodeJump;
					}

					// A view already in the trail is shown again as it is, not pushed a second
					// time.
					if (views.Contains(value))
					{
						currentView = value;
					}
					else
					{
						views.Push(value);
						currentView = value;
						Controls.Add(value);
					}

					// Bounds are set before Show so the view never appears over the path bar.
					UpdateCurrentViewBounds();

					UpdatePathBar();

					CurrentView.Show();
					CurrentView.NodeJump += CurrentView_NodeJump;
				}
			}
		}

		private void UpdateCurrentViewBounds()
		{
			// With Height 300 the view takes y 20 to 300, a height of 280.
			CurrentView.SetBounds(0, pathBarHeight, Width, Height - pathBarHeight);
		}

		private void UpdatePathBar()
		{
			foreach (Control control in pathBarControls)
			{
				// The links are rebuilt on every change, so the old ones are removed and disposed.
				Controls.Remove(control);
				control.Dispose();
			}
			pathBarControls.Clear();

			int left = 4;

			//reverse the stack of views so the oldest comes first
			List<NodeView> revList = new List<NodeView>(views);
			revList.Reverse();

			// Becomes true at the current view. Links after it are the views left behind and are
			// greyed.
			bool pastCurrentView = false;
			foreach (NodeView view in revList)
			{
				LinkLabel button = new LinkLabel();
				button.Text = view.Text;
				button.Click += new EventHandler(ViewButton_Click);
				button.Tag = view;

				if (view == CurrentView)
				{
					// The current view's link is disabled, so clicking it cannot re-select that
					// view.
					button.Enabled = false;
					pastCurrentView = true;
				}
				else if (pastCurrentView)
				{
					//breadcrumbs after the current view
					button.LinkColor = Color.DarkGray;
				}

				Controls.Add(button);
				pathBarControls.Add(button);

				button.SetBounds(left, 0, -1, -1, BoundsSpecified.Location);

				// Each link starts 4 px after the previous one.
				left += button.Width + 4;
			}
		}

		private void ViewButton_Click(object sender, EventArgs e)
		{
			// Changing the view disposes the clicked link, so it waits until the link's own mouse
			// handling has returned.
			BeginInvoke((Action<NodeView>)(view => CurrentView = view), ((LinkLabel)sender).Tag);
		}

		protected override void OnResize(EventArgs e)
		{
			if (CurrentView != null)
			{
				UpdateCurrentViewBounds();
			}
			base.OnResize(e);
		}

		void CurrentView_NodeJump(NodeView.Node node)
		{
			// A null from the handler, or no handler at all, leaves the current view unchanged.
			NodeView view = OnGetViewFromNode(node);
			if (view != null)
			{
				CurrentView = view;
			}
		}


		public delegate NodeView GetViewFromNodeHandler(NestedView caller, NodeView.Node node);

		public event GetViewFromNodeHandler GetViewFromNode;
		protected virtual NodeView OnGetViewFromNode(NodeView.Node node)
		{
			if (GetViewFromNode != null)
			{
				return GetViewFromNode(this, node);
			}
			else
			{
				return null;
			}
		}
	}
}

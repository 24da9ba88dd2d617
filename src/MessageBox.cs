/*
 * A yes/no dialog with a "do not show again" checkbox, whose answers are remembered in a
 * caller-owned dictionary keyed by the message text. Every Show overload looks the message up
 * first and, if it is found, returns the stored answer without showing anything. Otherwise it
 * shows the form modally and stores the result only when the checkbox was ticked. The static
 * overloads build, show and dispose their own instance.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Windows.Forms;

namespace Dorvara.Gui
{
	public class MessageBox : Form
	{
		System.Windows.Forms.Label message;
		CheckBox doNotShowAgain;
		Button yes;
		Button no;
		private System.ComponentModel.IContainer components = null;

		public MessageBox(string message, string title)
		{
			InitializeComponent();
			Text = title;
			this.message.Text = message;
		}

		/// <summary>
		/// Play SystemSounds.Asterisk sound
		/// </summary>
		/// <param name="e"></param>
		protected override void OnShown(System.EventArgs e)
		{
			base.OnShown(e);
			// OnShown runs only when the form is actually displayed, so answers returned from the
			// dictionary make no sound.
			SystemSounds.Asterisk.Play();
		}

		/// <summary>
		/// A stored answer is returned without showing the dialog.
		/// </summary>
		public DialogResult Show(Dictionary<string, DialogResult> messageStates)
		{
			if (!messageStates.ContainsKey(message.Text))
			{
				DialogResult result = ShowDialog();
				// The key is checked again because Dictionary.Add throws on a duplicate key, and
				// other code can run while the modal dialog is open.
				if (doNotShowAgain.Checked && !messageStates.ContainsKey(message.Text))
				{
					messageStates.Add(message.Text, result);
				}
				return result;
			}
			else
			{
				// If "No" was stored for this text, "No" comes back at once.
				return messageStates[message.Text];
			}
		}

		public static DialogResult Show(string message, string title, Dictionary<string, DialogResult> messageStates)
		{
			if (!messageStates.ContainsKey(message))
			{
				MessageBox msgBox = new MessageBox(message, title);
				DialogResult result = msgBox.ShowDialog();
				if (msgBox.doNotShowAgain.Checked && !messageStates.ContainsKey(message))
				{
					messageStates.Add(message, result);
				}
				// The checkbox is read before disposal, because disposing the form also disposes
				// it.
				msgBox.Dispose();
				return result;
			}
			else
			{
				return messageStates[message];
			}
		}

		public static DialogResult Show(string message, string title, Color backColor, Color foreColor, Dictionary<string, DialogResult> messageStates)
		{
			if (!messageStates.ContainsKey(message))
			{
				MessageBox msgBox = new MessageBox(message, title);
				msgBox.BackColor = backColor;
				msgBox.ForeColor = foreColor;
				DialogResult result = msgBox.ShowDialog();
				if (msgBox.doNotShowAgain.Checked && !messageStates.ContainsKey(message))
				{
					messageStates.Add(message, result);
				}
				msgBox.Dispose();
				return result;
			}
			else
			{
				return messageStates[message];
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MessageBox));
			this.message = new System.Windows.Forms.Label();
			this.doNotShowAgain = new System.Windows.Forms.CheckBox();
			this.yes = new System.Windows.Forms.Button();
			this.no = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// message
			// 
			resources.ApplyResources(this.message, "message");
			this.message.MaximumSize = new System.Drawing.Size(390, 100);
			this.message.Name = "message";
			// 
			// doNotShowAgain
			// 
			resources.ApplyResources(this.doNotShowAgain, "doNotShowAgain");
			this.doNotShowAgain.Name = "doNotShowAgain";
			this.doNotShowAgain.UseVisualStyleBackColor = true;
			// 
			// yes
			// 
			resources.ApplyResources(this.yes, "yes");
			this.yes.DialogResult = System.Windows.Forms.DialogResult.Yes;
			this.yes.Name = "yes";
			this.yes.UseVisualStyleBackColor = true;
			// 
			// no
			// 
			resources.ApplyResources(this.no, "no");
			this.no.DialogResult = System.Windows.Forms.DialogResult.No;
			this.no.Name = "no";
			this.no.UseVisualStyleBackColor = true;
			// 
			// MessageBox
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ControlBox = false;
			this.Controls.Add(this.no);
			this.Controls.Add(this.yes);
			this.Controls.Add(this.doNotShowAgain);
			this.Controls.Add(this.message);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "MessageBox";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
	}
}

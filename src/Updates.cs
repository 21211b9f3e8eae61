using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace IxteTix
{
	/// <summary>
	/// The updater's status window: one line per status message, and a Close button that the
	/// updater enables once it is done.
	/// </summary>
	public class Updates : Form
	{
		private TextBox status;
		private Button close;

		public Updates()
		{
			InitializeComponent();
			Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("IxteTixController.Running.ico"));
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			status = new TextBox();
			close = new Button();
			SuspendLayout();
			// 
			// status
			// 
			status.BackColor = SystemColors.Window;
			status.Location = new Point(12, 12);
			status.Multiline = true;
			status.Name = "status";
			status.ReadOnly = true;
			status.ScrollBars = ScrollBars.Both;
			status.Size = new Size(468, 250);
			status.TabIndex = 0;
			status.WordWrap = false;
			// 
			// close
			// 
			close.Location = new Point(208, 272);
			close.Name = "close";
			close.Size = new Size(75, 23);
			close.TabIndex = 1;
			close.Text = "Close";
			close.Click += CloseClick;
			// 
			// Updates
			// 
			AutoScaleBaseSize = new Size(5, 13);
			ClientSize = new Size(492, 307);
			Controls.Add(status);
			Controls.Add(close);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			Name = "Updates";
			StartPosition = FormStartPosition.CenterScreen;
			Text = "IxteTix Updater";
			ResumeLayout(false);
		}
		#endregion

		void CloseClick(object sender, EventArgs e)
		{
			Close();
		}

		public void UpdateStatus(string line)
		{
			status.AppendText(line + Environment.NewLine);
			status.SelectionStart = status.TextLength;
			status.ScrollToCaret();
		}

		public void EnableClose(bool enable)
		{
			close.Enabled = enable;
			ControlBox = enable;
		}
	}
}

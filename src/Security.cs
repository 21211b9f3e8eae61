using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace IxteTix
{
	/// <summary>
	/// Edits the security settings under Software\IxteTix\configuration: DoLogin,
	/// allowRemoteSecurity and SkipLogon. OK writes them back, Cancel leaves them as they are.
	/// It goes through the monitor's own open key: under Mono, closing another writable handle
	/// to that key would cut the monitor's handle off.
	/// </summary>
	public class Security : Form
	{
		private CheckBox doLogin;
		private CheckBox allowRemoteSecurity;
		private Label skipLogonLabel;
		private TextBox skipLogon;
		private Button ok;
		private Button cancel;

		public Security()
		{
			InitializeComponent();
			Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("IxteTixController.Running.ico"));

			doLogin.Checked = Convert.ToBoolean(modMain.regKey.GetValue("DoLogin", "false"));
			allowRemoteSecurity.Checked = Convert.ToBoolean(modMain.regKey.GetValue("allowRemoteSecurity", "true"));
			skipLogon.Text = Convert.ToString(modMain.regKey.GetValue("SkipLogon", ""));
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			doLogin = new CheckBox();
			allowRemoteSecurity = new CheckBox();
			skipLogonLabel = new Label();
			skipLogon = new TextBox();
			ok = new Button();
			cancel = new Button();
			SuspendLayout();
			// 
			// doLogin
			// 
			doLogin.Location = new Point(12, 12);
			doLogin.Name = "doLogin";
			doLogin.Size = new Size(270, 20);
			doLogin.TabIndex = 0;
			doLogin.Text = "Require login";
			// 
			// allowRemoteSecurity
			// 
			allowRemoteSecurity.Location = new Point(12, 38);
			allowRemoteSecurity.Name = "allowRemoteSecurity";
			allowRemoteSecurity.Size = new Size(270, 20);
			allowRemoteSecurity.TabIndex = 1;
			allowRemoteSecurity.Text = "Allow remote security changes";
			// 
			// skipLogonLabel
			// 
			skipLogonLabel.Location = new Point(12, 67);
			skipLogonLabel.Name = "skipLogonLabel";
			skipLogonLabel.Size = new Size(90, 20);
			skipLogonLabel.Text = "Skip logon for";
			// 
			// skipLogon
			// 
			skipLogon.Location = new Point(102, 64);
			skipLogon.Name = "skipLogon";
			skipLogon.Size = new Size(180, 20);
			skipLogon.TabIndex = 2;
			// 
			// ok
			// 
			ok.Location = new Point(126, 98);
			ok.Name = "ok";
			ok.Size = new Size(75, 23);
			ok.TabIndex = 3;
			ok.Text = "OK";
			ok.Click += OkClick;
			// 
			// cancel
			// 
			cancel.Location = new Point(207, 98);
			cancel.Name = "cancel";
			cancel.Size = new Size(75, 23);
			cancel.TabIndex = 4;
			cancel.Text = "Cancel";
			cancel.Click += CancelClick;
			// 
			// Security
			// 
			AcceptButton = ok;
			AutoScaleBaseSize = new Size(5, 13);
			CancelButton = cancel;
			ClientSize = new Size(294, 133);
			Controls.Add(doLogin);
			Controls.Add(allowRemoteSecurity);
			Controls.Add(skipLogonLabel);
			Controls.Add(skipLogon);
			Controls.Add(ok);
			Controls.Add(cancel);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "Security";
			StartPosition = FormStartPosition.CenterScreen;
			Text = "IxteTix Security";
			ResumeLayout(false);
		}
		#endregion

		void OkClick(object sender, EventArgs e)
		{
			modMain.regKey.SetValue("DoLogin", doLogin.Checked ? "true" : "false");
			modMain.regKey.SetValue("allowRemoteSecurity", allowRemoteSecurity.Checked ? "true" : "false");
			modMain.regKey.SetValue("SkipLogon", skipLogon.Text);
			Close();
		}

		void CancelClick(object sender, EventArgs e)
		{
			Close();
		}
	}
}

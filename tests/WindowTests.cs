/*
 * Tests drive the Updates and Security forms by clicking and editing their controls, which are
 * looked up by name. Host.Init runs before every test, since xUnit builds a new instance of the
 * class for each test method. The Security test seeds three settings, saves new values with OK,
 * and reads them back through the monitor's "regKey" field. It then reopens the form and cancels
 * to show that edits are discarded.
 */
using System.Windows.Forms;
using IxteTix;
using Microsoft.Win32;
using Xunit;

namespace EvdeTra.Tests
{
	public class WindowTests
	{
		public WindowTests()
		{
			Host.Init();
		}

		/// <summary>
		/// Only direct children of the form are searched. A name that is not found gives null,
		/// which makes the later use fail.
		/// </summary>
		static T Find<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls[name];
		}

		[Fact]
		public void UpdatesShowsEachStatusLineAndEnableCloseSwitchesTheButton()
		{
			Updates updates = new Updates();
			updates.Show();
			TextBox status = Find<TextBox>(updates, "status");
			Button close = Find<Button>(updates, "close");

			updates.UpdateStatus("CHECKING FOR UPDATES");
			updates.UpdateStatus("Checking File Manifest");
			// The trailing empty entry shows that every status line is written with a newline
			// after it.
			Assert.Equal(new[] { "CHECKING FOR UPDATES", "Checking File Manifest", "" }, status.Lines);
			// The caret is left at the end of the text.
			Assert.Equal(status.TextLength, status.SelectionStart);

			updates.EnableClose(false);
			Assert.False(close.Enabled);
			// Disabling close also removes the title-bar box, so the form cannot be closed from
			// there either.
			Assert.False(updates.ControlBox);
			updates.EnableClose(true);
			Assert.True(close.Enabled);

			close.PerformClick();
			Assert.True(updates.IsDisposed);
		}

		static Security OpenSecurity()
		{
			Security security = new Security();
			security.Show();
			return security;
		}

		[Fact]
		public void SecurityOkWritesTheThreeSettingsAndCancelWritesNone()
		{
			Host.Monitor();
			// Each seeded value differs from the one the dialog saves, so every check after OK
			// proves a write.
			Host.SetConfig("DoLogin", "false");
			Host.SetConfig("allowRemoteSecurity", "true");
			Host.SetConfig("SkipLogon", "");

			Security security = OpenSecurity();
			Find<CheckBox>(security, "doLogin").Checked = true;
			Find<CheckBox>(security, "allowRemoteSecurity").Checked = false;
			Find<TextBox>(security, "skipLogon").Text = "192.168.";
			Find<Button>(security, "ok").PerformClick();
			Assert.True(security.IsDisposed);

			// Read through the monitor's own key, which its Stop and Start go on using.
			RegistryKey config = (RegistryKey)Host.Field("regKey");
			Assert.Equal("true", config.GetValue("DoLogin"));
			Assert.Equal("false", config.GetValue("allowRemoteSecurity"));
			Assert.Equal("192.168.", config.GetValue("SkipLogon"));

			// A fresh form is built here, so its values can only come from the stored settings.
			security = OpenSecurity();
			Assert.True(Find<CheckBox>(security, "doLogin").Checked);
			Assert.False(Find<CheckBox>(security, "allowRemoteSecurity").Checked);
			Assert.Equal("192.168.", Find<TextBox>(security, "skipLogon").Text);
			Find<CheckBox>(security, "doLogin").Checked = false;
			Find<TextBox>(security, "skipLogon").Text = "";
			Find<Button>(security, "cancel").PerformClick();
			Assert.True(security.IsDisposed);

			// Cancel left the store unchanged, despite the edits made above.
			Assert.Equal("true", config.GetValue("DoLogin"));
			Assert.Equal("192.168.", config.GetValue("SkipLogon"));
		}
	}
}

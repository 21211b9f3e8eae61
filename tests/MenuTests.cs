/*
 * Checks what the tray menu built by Host.Monitor opens: browser pages through rundll32.exe, files
 * in notepad.exe or the httpGet program, the live log viewer, and Exit. The programs in stubs/
 * that Host puts first on PATH append their command lines to a log, and Host.StandIns waits for
 * that log, sorts its lines and deletes it. Each test compares those lines with an expected list
 * sorted the same way. Every test gets a new menu and a cleared Host.Folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace EvdeTra.Tests
{
	/// <summary>The tray menu's pages, files, logs and Exit, with stubs/ first on PATH.</summary>
	public class MenuTests
	{
		ContextMenu menu;

		/// <summary>
		/// Host.Folder is static and shared by every test class, so the constructor deletes its
		/// files to keep logs from earlier tests out of the counts.
		/// </summary>
		public MenuTests()
		{
			Host.Init();
			menu = Host.Monitor();
			// SetConfig writes through the monitor's open key, so the menu sees these values at
			// once.
			Host.SetConfig("wirnsip", "localhost:8080");
			Host.SetConfig("httpGet", "");
			foreach (string file in Directory.GetFiles(Host.Folder)) File.Delete(file);
		}

		/// <summary>
		/// Sorts ordinally, as StandIns does. For example Opened("p", "x/", "b", "a") gives "p x/a"
		/// then "p x/b".
		/// </summary>
		static string[] Opened(string program, string prefix, params string[] pages)
		{
			return pages.Select(page => program + " " + prefix + page).OrderBy(line => line, StringComparer.Ordinal).ToArray();
		}

		/// <summary>What notepad.exe is given for a file of the monitor's folder: Mono splits the argument
		/// string by shell rules, which drop the backslash.</summary>
		static string[] Notepad(string file)
		{
			// With Host.Folder "/tmp/evdetra-1" and "shellcmds", this gives "notepad.exe
			// /tmp/evdetra-1shellcmds".
			return new[] { "notepad.exe " + Host.Folder + file };
		}

		[Fact]
		public void ConfigurationPagesOpenOnThisMachine()
		{
			foreach (MenuItem item in menu.Item("Configuration").MenuItems) item.PerformClick();

			Assert.Equal(Opened("rundll32.exe", "url.dll,FileProtocolHandler http://127.0.0.1:8923/manage/Configure",
				"Ixtetix", "Replays", "DataDirect", "PPV", "Remap", "Updater"), Host.StandIns(6));
		}

		[Fact]
		public void AdministrationAndGuidePagesOpenTheServerAddress()
		{
			foreach (MenuItem item in menu.Item("Administration").MenuItems) item.PerformClick();
			// Positional: these are the nine top-level items from index 16 on, so adding or
			// removing an item before them changes which items are clicked. Together with the
			// eight Administration items, that makes the 17 lines expected.
			foreach (MenuItem item in menu.MenuItems.Cast<MenuItem>().Skip(16).Take(9)) item.PerformClick();

			Assert.Equal(Opened("rundll32.exe", "url.dll,FileProtocolHandler http://localhost:8080/",
				"manage/RestartIxtetixServer", "manage/RestartConfigServer", "manage/RotateLogs", "manage/ViewLogFile",
				"manage/GuideUpdate", "manage/ForceNetConnects", "manage/RebuildToDo", "manage/ReplayGuideUpdate",
				"manage/GuideServer", "manage/ReplayGuide", "manage/ToDoList", "manage/RecordingSchedule",
				"manage/DoShowSearch", "manage/RddnsLookup", "remote/ShowRemote", "manage/DoIVSTracker", "manage/index"), Host.StandIns(17));
		}

		[Fact]
		public void HttpGetRunsTheActionsAndTheOtherPagesStillOpenInTheBrowser()
		{
			// Host.Monitor copies httpGet into a field when it builds the menu, so the menu must
			// be built again after the value changes.
			Host.SetConfig("httpGet", "notepad.exe");
			menu = Host.Monitor();

			foreach (MenuItem item in menu.Item("Administration").MenuItems) item.PerformClick();
			menu.Item("Channel Guide").PerformClick();

			// Zip pairs each page with the program expected for it. The httpGet program gets the
			// plain URL for five action pages, while the other pages, Channel Guide's GuideServer
			// among them, still go through rundll32.exe.
			Assert.Equal(new[] { "rundll32.exe url.dll,FileProtocolHandler", "rundll32.exe url.dll,FileProtocolHandler", "notepad.exe", "rundll32.exe url.dll,FileProtocolHandler",
					"notepad.exe", "notepad.exe", "notepad.exe", "notepad.exe", "rundll32.exe url.dll,FileProtocolHandler" }
				.Zip(new[] { "RestartIxtetixServer", "RestartConfigServer", "RotateLogs", "ViewLogFile", "GuideUpdate", "ForceNetConnects", "RebuildToDo", "ReplayGuideUpdate", "GuideServer" },
					(program, page) => program + " http://localhost:8080/manage/" + page).OrderBy(line => line, StringComparer.Ordinal), Host.StandIns(9));
		}

		[Fact]
		public void EditCreatesAMissingFileEmptyAndOpensItInNotepad()
		{
			// An existing file must keep its content; only a missing one is created.
			File.WriteAllText(Path.Combine(Host.Folder, "IVSProvider.conf"), "kept");

			// Each StandIns(1) call deletes the log, so the next click's line is counted by
			// itself.
			menu.Item("Edit shellcmds").PerformClick();
			Assert.Equal(Notepad("shellcmds"), Host.StandIns(1));
			menu.Item("Edit IVSProvider.conf").PerformClick();
			Assert.Equal(Notepad("IVSProvider.conf"), Host.StandIns(1));

			Assert.Equal("", File.ReadAllText(Path.Combine(Host.Folder, "shellcmds")));
			Assert.Equal("kept", File.ReadAllText(Path.Combine(Host.Folder, "IVSProvider.conf")));
		}

		[Fact]
		public void ViewLogfileOpensOnlyALogThatExistsInTheFileViewer()
		{
			// No log exists yet, so these two clicks must open nothing.
			menu.Item("View Logfile").PerformClick();
			menu.Item("View DEBUG Logfile").PerformClick();
			File.WriteAllText(Path.Combine(Host.Folder, "ixtetix.log"), "");
			File.WriteAllText(Path.Combine(Host.Folder, "ixtetix.debug.log"), "");
			// Gives any viewer started wrongly by the first two clicks time to write its line, so
			// the single-line checks below would see it.
			Thread.Sleep(500);
			menu.Item("View Logfile").PerformClick();
			Assert.Equal(Notepad("ixtetix.log"), Host.StandIns(1));
			menu.Item("View DEBUG Logfile").PerformClick();
			Assert.Equal(Notepad("ixtetix.debug.log"), Host.StandIns(1));
		}

		[Fact]
		public void LiveLogShowsReloadsAndLaysOutTheThreeLogs()
		{
			File.WriteAllText(Path.Combine(Host.Folder, "ixtetix.log"), "main 1");
			File.WriteAllText(Path.Combine(Host.Folder, "ixtetix.debug.log"), "debug 1");
			File.WriteAllText(Path.Combine(Host.Folder, "ixtetix.jit.log"), "jit 1");
			// The jit log is held open with FileShare.None while the viewer loads, so that one tab
			// shows the error text.
			using (new FileStream(Path.Combine(Host.Folder, "ixtetix.jit.log"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				menu.Item("Live Logfile Viewer").PerformClick();
			}
			Form viewer = (Form)Host.Field("LL1");
			Control tabs = viewer.Controls["tabControl1"];
			// Each tab page's first control holds the log text, in the order main, debug, jit.
			Control[] logs = tabs.Controls.Cast<Control>().Select(tab => tab.Controls[0]).ToArray();
			Assert.Equal("main 1", logs[0].Text);
			Assert.Equal("debug 1", logs[1].Text);
			Assert.Contains("Unable to view ixtetix.jit", logs[2].Text);

			// Controls touched from the watcher's thread throw while this is set, as they do on Windows.
			Control.CheckForIllegalCrossThreadCalls = true;
			// Only the debug log changes, so only its tab should show new text.
			File.AppendAllText(Path.Combine(Host.Folder, "ixtetix.debug.log"), "\ndebug 2");
			bool reloaded = Host.WaitFor(() => logs[1].Text.EndsWith("debug 2"));
			// Reset before asserting, so that a failure does not leave the check on for later
			// tests.
			Control.CheckForIllegalCrossThreadCalls = false;
			Assert.True(reloaded);
			Assert.Equal("main 1", logs[0].Text);

			File.WriteAllText(Path.Combine(Host.Folder, "ixtetix.log"), "main 2");
			((Button)viewer.Controls["refresh"]).PerformClick();
			// Checked without waiting, so Refresh reloads before PerformClick returns.
			Assert.Equal("main 2", logs[0].Text);

			viewer.Width = 800;
			// The form is 800 wide; the tabs must be 25 narrower (775) and each log box a further
			// 20 narrower (755).
			Assert.Equal(775, tabs.Width);
			Assert.Equal(755, logs[0].Width);
		}

		[Fact]
		public void ExitRemovesTheIconAndStopsTheTimer()
		{
			NotifyIcon icon = (NotifyIcon)Host.Field("mobNotifyIcon");
			// Made visible first so that Exit's hiding it can be seen.
			icon.Visible = true;
			// Starts mobTimer, which Exit must stop.
			Host.Call("SetUpTimer");

			menu.Item("Exit").PerformClick();

			Assert.False(icon.Visible);
			Assert.False(((System.Timers.Timer)Host.Field("mobTimer")).Enabled);
		}
	}
}

/*
 * Runs installed copies of the monitor with update, updatequiet, refresh and downgrade against
 * stubs/updateserver.py, reached through http_proxy. The server serves the files that Publish
 * writes, and each line it writes to stderr is collected into requests, which Requests filters by
 * status. Installed files are dated 2020, so the server's copies are newer, and the update
 * registry says the last check was long ago. xUnit builds a new instance for each test, so each
 * gets a fresh install, registry and update folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace EvdeTra.Tests
{
	/// <summary>The updater, run as EvdeTra.exe with its arguments against stubs/updateserver.py.</summary>
	public class UpdateTests : IDisposable
	{
		readonly string folder = Host.Install();
		readonly string registry = Host.NewFolder();
		readonly string updates = Host.NewFolder();
		readonly List<string> requests = new List<string>();
		readonly Process server;
		readonly string proxy;

		public UpdateTests()
		{
			Host.Init();
			// Port 0 asks the system for a free port; the listener is stopped so that the Python
			// server can bind it.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			proxy = "http://127.0.0.1:" + port;
			ProcessStartInfo info = new ProcessStartInfo("python3", "\"" + Host.Stubs + "/updateserver.py\" \"" + updates + "\" " + port);
			info.UseShellExecute = false;
			info.RedirectStandardError = true;
			server = Process.Start(info);
			// The handler runs on another thread, so requests is locked here and in Requests.
			server.ErrorDataReceived += (sender, e) => { lock (requests) if (e.Data != null) requests.Add(e.Data); };
			server.BeginErrorReadLine();
			// Waits until the server accepts connections before any test runs the monitor.
			Assert.True(Host.WaitFor(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }));
			// A recent LastCheck makes the update do nothing, as
			// CheckWithinAMinuteOfTheLastDoesNothing shows.
			CheckedLongAgo();
		}

		public void Dispose()
		{
			server.Kill();
			server.WaitForExit();
			Host.KillServers();
		}

		void CheckedLongAgo(params string[] more)
		{
			// Host.Write replaces the key's values.xml, so every value the test needs must be
			// passed in this one call.
			Host.Write(registry, "updates", new[] { "LastCheck", "2005-07-10 23:59:59" }.Concat(more).ToArray());
		}

		/// <summary>Serves files.txt with the given lines, and each named file with its name as content.</summary>
		void Publish(bool header, string lines, params string[] files)
		{
			// Without the header line the manifest is ignored, as
			// ManifestWithoutItsHeaderInstallsNothing shows.
			File.WriteAllText(Path.Combine(updates, "files.txt"), (header ? "# List of current IxteTix files\n" : "") + lines);
			foreach (string file in files)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(updates, file)));
				// The content names the file, for example "new Plugins/b.txt", so each assertion
				// can tell which download landed where.
				File.WriteAllText(Path.Combine(updates, file), "new " + file);
			}
		}

		/// <summary>A file of the installation, older than anything the server has.</summary>
		void Installed(string file, string content)
		{
			string path = Path.Combine(folder, file);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, content);
			File.SetLastWriteTime(path, new DateTime(2020, 1, 1));
		}

		string Local(string file)
		{
			string path = Path.Combine(folder, file);
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}

		string[] Requests(string status)
		{
			// Keeps lines that contain the status between spaces, takes their seventh
			// space-separated field, and returns the part after its last '/', so "/Plugins/b.txt"
			// gives "b.txt".
			lock (requests) return requests.Where(r => r.Contains(" " + status + " ")).Select(r => r.Split(' ')[6].Split('/').Last()).ToArray();
		}

		[Fact]
		public void UpdateInstallsDeletesTakesOptionsBacksUpAndRestartsTheServer()
		{
			// MaxBackup 2 with two backups already present means one must go when the update adds
			// a third.
			CheckedLongAgo("MaxBackup", "2");
			Directory.CreateDirectory(Path.Combine(folder, "Backup 2020-01-01 00.00.00"));
			Directory.CreateDirectory(Path.Combine(folder, "Backup 2021-01-01 00.00.00"));
			Installed("a.txt", "old a");
			Installed("Plugins/b.txt", "old b");
			Installed("gone.txt", "old gone");
			Installed("marker.txt", "");
			// c.txt is installed because marker.txt exists; d.txt is not, because absent.txt does
			// not.
			Publish(true, "a.txt\nPlugins/b.txt\ndelete gone.txt\noption c.txt marker.txt\noption d.txt absent.txt\n", "a.txt", "Plugins/b.txt", "c.txt", "d.txt");
			Host.StartServer(folder, registry);
			int old = Host.Servers().Single().Id;
			Assert.True(Host.WaitFor(() => Host.Read(registry, "configuration", "running") == "1"));

			Host.Run(folder, registry, proxy, "update");

			Assert.Equal("new a.txt", Local("a.txt"));
			Assert.Equal("new Plugins/b.txt", Local("Plugins/b.txt"));
			Assert.Null(Local("gone.txt"));
			Assert.Equal("new c.txt", Local("c.txt"));
			Assert.Null(Local("d.txt"));
			string[] backups = Directory.GetDirectories(folder, "Backup *").Select(Path.GetFileName).OrderBy(b => b).ToArray();
			Assert.Equal(2, backups.Length);
			// The 2020 backup was removed, and the new backup sorts after 2021.
			Assert.Equal("Backup 2021-01-01 00.00.00", backups[0]);
			// The new backup holds the replaced and deleted files as they were before the update.
			Assert.Equal("old b", File.ReadAllText(Path.Combine(folder, backups[1], "Plugins/b.txt")));
			Assert.Equal("old gone", File.ReadAllText(Path.Combine(folder, backups[1], "gone.txt")));
			Assert.True(Host.WaitFor(() => Host.Servers().Length == 1 && Host.Servers()[0].Id != old));
		}

		[Fact]
		public void ManifestWithoutItsHeaderInstallsNothing()
		{
			Installed("a.txt", "old a");
			Publish(false, "a.txt\n", "a.txt");

			Host.Run(folder, registry, proxy, "update");

			Assert.Equal("old a", Local("a.txt"));
			// The manifest itself is not saved into the install.
			Assert.Null(Local("files.txt"));
			Assert.DoesNotContain("a.txt", Requests("200"));
		}

		[Fact]
		public void NothingNewerDownloadsNothingAndRefreshDownloadsEverythingAgain()
		{
			Installed("a.txt", "old a");
			Publish(true, "a.txt\n", "a.txt");
			Host.Run(folder, registry, proxy, "update");
			Assert.Equal("new a.txt", Local("a.txt"));
			requests.Clear();

			// The previous run recorded a new LastCheck, so it is set back to allow another check.
			CheckedLongAgo();
			Host.Run(folder, registry, proxy, "update");
			Assert.Empty(Requests("200"));
			// With nothing newer, the server answers both requests with 304.
			Assert.Equal(new[] { "files.txt", "a.txt" }, Requests("304"));

			CheckedLongAgo();
			Host.Run(folder, registry, proxy, "refresh");
			// With refresh, the manifest and a.txt each come with 200, twice each, in this order.
			Assert.Equal(new[] { "files.txt", "files.txt", "a.txt", "a.txt" }, Requests("200"));
		}

		[Fact]
		public void UpdateQuietInstalls()
		{
			Installed("a.txt", "old a");
			Publish(true, "a.txt\n", "a.txt");

			Host.Run(folder, registry, proxy, "updatequiet");

			Assert.Equal("new a.txt", Local("a.txt"));
		}

		[Fact]
		public void CheckWithinAMinuteOfTheLastDoesNothing()
		{
			// Thirty seconds ago, in the same format that CheckedLongAgo uses.
			Host.Write(registry, "updates", "LastCheck", DateTime.Now.AddSeconds(-30).ToString("yyyy-MM-dd HH:mm:ss"));
			Installed("a.txt", "old a");
			Publish(true, "a.txt\n", "a.txt");

			Host.Run(folder, registry, proxy, "update");

			Assert.Equal("old a", Local("a.txt"));
			// Not even the manifest is requested.
			Assert.Empty(requests);
		}

		[Fact]
		public void DowngradeRestoresABackupAndRestartsTheServer()
		{
			Installed("a.txt", "new a");
			Installed("Plugins/b.txt", "new b");
			Installed("Backup 2021-01-01 00.00.00/a.txt", "old a");
			Installed("Backup 2021-01-01 00.00.00/Plugins/b.txt", "old b");
			Host.StartServer(folder, registry);
			int old = Host.Servers().Single().Id;
			Assert.True(Host.WaitFor(() => Host.Read(registry, "configuration", "running") == "1"));

			// The backup's folder name is passed as the second argument.
			Host.Run(folder, registry, proxy, "downgrade", "Backup 2021-01-01 00.00.00");

			Assert.Equal("old a", Local("a.txt"));
			Assert.Equal("old b", Local("Plugins/b.txt"));
			Assert.True(Host.WaitFor(() => Host.Servers().Length == 1 && Host.Servers()[0].Id != old));
		}
	}
}

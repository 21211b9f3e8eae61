/*
 * Tests the Start, Stop and Restart items, the timer that enables them, and the restart argument,
 * against the IxteTix program in stubs/. That program writes running = 1 into the registry and
 * sleeps until it is killed. The constructor and Dispose kill every IxteTix process, so each test
 * starts and ends with none.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EvdeTra.Tests
{
	public class ServerTests : IDisposable
	{
		readonly string registry;
		readonly ContextMenu menu;

		public ServerTests()
		{
			Host.Init();
			// The registry folder Host's static constructor set; a server started with it writes
			// where Host.Config reads.
			registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
			Host.KillServers();
			menu = Host.Monitor();
		}

		public void Dispose()
		{
			Host.KillServers();
		}

		static string Running()
		{
			using (var config = Host.Config()) return (string)config.GetValue("running");
		}

		[Fact]
		public void StopKillsTheRunningServer()
		{
			Host.StartServer(Host.Output, registry);
			// Written at once, so the test need not wait for the server's own write.
			Host.SetConfig("running", "1");

			menu.Item("Stop").PerformClick();

			Assert.True(Host.WaitFor(() => Host.Servers().Length == 0));
			Assert.Equal("0", Running());
		}

		[Fact]
		public void StartRunsTheServerFromStopped()
		{
			Host.SetConfig("running", "0");

			menu.Item("Start").PerformClick();

			// Start writes "-1" before returning, before the server process shows up.
			Assert.Equal("-1", Running());
			Assert.True(Host.WaitFor(() => Host.Servers().Length == 1));
		}

		[Fact]
		public void RestartStopsThenStartsTheServer()
		{
			Host.StartServer(Host.Output, registry);
			int old = Host.Servers().Single().Id;
			Host.SetConfig("running", "1");

			menu.Item("Restart").PerformClick();

			// A different process id tells a restarted server from the old one.
			Assert.True(Host.WaitFor(() => Host.Servers().Length == 1 && Host.Servers()[0].Id != old));
			Assert.Equal("-1", Running());
		}

		[Fact]
		public void TheTimerKeepsTheMenuInStepWithProcessAndSetting()
		{
			Host.Call("SetUpTimer");
			// With no server running and running unset, only Start is enabled.
			Assert.True(Host.WaitFor(() => menu.Item("Start").Enabled && !menu.Item("Stop").Enabled && !menu.Item("Configuration").Enabled));

			Host.StartServer(Host.Output, registry);
			Host.SetConfig("running", "1");
			Assert.True(Host.WaitFor(() => menu.Item("Stop").Enabled && !menu.Item("Start").Enabled && menu.Item("Channel Guide").Enabled));

			Host.SetConfig("running", "-1");
			// While running is "-1", Restart stays enabled and both Start and Stop are disabled.
			Assert.True(Host.WaitFor(() => menu.Item("Restart").Enabled && !menu.Item("Start").Enabled && !menu.Item("Stop").Enabled));

			((System.Timers.Timer)Host.Field("mobTimer")).Stop();
		}

		[Fact]
		public void RestartArgumentReplacesTheServerAndExits()
		{
			// Its own install and registry, because "restart" is handled by a separate monitor
			// process.
			string folder = Host.Install();
			string own = Host.NewFolder();
			Host.StartServer(folder, own);
			int old = Host.Servers().Single().Id;
			// Waits for the server's own write of running, which the restart depends on.
			Assert.True(Host.WaitFor(() => Host.Read(own, "configuration", "running") == "1"));

			Host.Run(folder, own, "", "restart");

			Assert.True(Host.WaitFor(() => Host.Servers().Length == 1 && Host.Servers()[0].Id != old));
		}
	}
}

using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EvdeTra.Tests
{
	public class ServerTests : IDisposable
	{
		readonly string registry = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
		readonly ContextMenu menu;

		public ServerTests()
		{
			Host.Init();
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

			Assert.True(Host.WaitFor(() => Host.Servers().Length == 1 && Host.Servers()[0].Id != old));
			Assert.Equal("-1", Running());
		}

		[Fact]
		public void CheckIsRunningSetsTheMenuFromProcessAndSetting()
		{
			Host.StartServer(Host.Output, registry);
			Host.SetConfig("running", "1");
			Host.Call("CheckIsRunning");
			Assert.True(menu.Item("Stop").Enabled);
			Assert.False(menu.Item("Start").Enabled);
			Assert.True(menu.Item("Channel Guide").Enabled);

			Host.SetConfig("running", "-1");
			Host.Call("CheckIsRunning");
			Assert.False(menu.Item("Stop").Enabled);
			Assert.False(menu.Item("Start").Enabled);
			Assert.True(menu.Item("Restart").Enabled);

			Host.KillServers();
			Host.Call("CheckIsRunning");
			Assert.False(menu.Item("Stop").Enabled);
			Assert.True(menu.Item("Start").Enabled);
			Assert.False(menu.Item("Configuration").Enabled);
		}

		[Fact]
		public void RestartArgumentReplacesTheServerAndExits()
		{
			string folder = Host.Install();
			string own = Host.NewFolder();
			Host.StartServer(folder, own);
			int old = Host.Servers().Single().Id;
			Assert.True(Host.WaitFor(() => Host.Read(own, "configuration", "running") == "1"));

			Host.Run(folder, own, "", "restart");

			Assert.True(Host.WaitFor(() => Host.Servers().Length == 1 && Host.Servers()[0].Id != old));
		}
	}
}

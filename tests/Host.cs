using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using IxteTix;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdeTra.Tests
{
	/// <summary>
	/// What the tests share: a temporary registry and folder, stubs/ first on PATH, and the
	/// monitor's statics set up as its Main sets them.
	/// </summary>
	public static class Host
	{
		public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
		public static readonly string Stubs = Path.GetFullPath(Path.Combine(Output, "../../../../stubs"));
		public static readonly string Folder = NewFolder();

		static Host()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
			Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
			Environment.CurrentDirectory = Folder;
			typeof(CheckRegistry).GetField("aPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Folder);
			modMain.aPath = Folder;
		}

		/// <summary>Called first by every test class, so that no registry is read before the temporary one is set.</summary>
		public static void Init()
		{
		}

		public static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "evdetra-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		public static RegistryKey Config(bool writable = false)
		{
			return Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration", writable);
		}

		/// <summary>Sets a value through the monitor's own open key: under Mono, closing another writable
		/// handle to the key would cut the monitor's handle off.</summary>
		public static void SetConfig(string name, string value)
		{
			((RegistryKey)Field("regKey")).SetValue(name, value);
		}

		public static object Field(string name)
		{
			return typeof(modMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}

		static void SetField(string name, object value)
		{
			typeof(modMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
		}

		public static void Call(string method)
		{
			typeof(modMain).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null).Invoke(null, null);
		}

		/// <summary>The part of modMain.Main that the menu needs, on the process path.</summary>
		public static ContextMenu Monitor()
		{
			CheckRegistry.CheckReg(false);
			RegistryKey regKey = Config(true);
			SetField("regKey", regKey);
			SetField("regKeyUpdates", Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\updates", true));
			SetField("fileViewer", Convert.ToString(regKey.GetValue("fileViewer", "notepad.exe")));
			SetField("httpGet", Convert.ToString(regKey.GetValue("httpGet", "")));
			Process server = new Process();
			server.StartInfo.FileName = Output + "\\StartIxtetixMinimized.bat";
			server.StartInfo.UseShellExecute = true;
			server.StartInfo.WorkingDirectory = Output;
			SetField("IxteTixProcess", server);
			SetField("LastisRunning", 9);
			ContextMenu menu = new ContextMenu();
			SetField("mobContextMenu", menu);
			SetField("mobNotifyIcon", new NotifyIcon { ContextMenu = menu });
			Call("CreateMenu");
			return menu;
		}

		public static MenuItem Item(this ContextMenu menu, params string[] path)
		{
			Menu parent = menu;
			foreach (string text in path)
			{
				parent = parent.MenuItems.Cast<MenuItem>().Single(item => item.Text == text);
			}
			return (MenuItem)parent;
		}

		/// <summary>The lines that the rundll32.exe and notepad.exe stand-ins wrote, once count are there, sorted:
		/// the stand-ins run side by side.</summary>
		public static string[] StandIns(int count)
		{
			string log = Path.Combine(Folder, "stand-ins.log");
			WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length >= count);
			string[] lines = File.ReadAllLines(log);
			File.Delete(log);
			return lines.OrderBy(line => line, StringComparer.Ordinal).ToArray();
		}

		public static bool WaitFor(Func<bool> condition, int seconds = 15)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.Now > end) return false;
				Application.DoEvents();
				Thread.Sleep(100);
			}
			return true;
		}

		public static Process[] Servers()
		{
			return Process.GetProcessesByName("IxteTix");
		}

		/// <summary>Starts the server stand-in from the test output and waits until it runs.</summary>
		public static void StartServer(string folder, string registry)
		{
			ProcessStartInfo info = new ProcessStartInfo(folder + "/StartIxtetixMinimized.bat") { UseShellExecute = false };
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			Process.Start(info);
			Assert.True(WaitFor(() => Servers().Length > 0));
		}

		/// <summary>A copy of the built monitor with the server stand-in beside it, as the start command lays it out.</summary>
		public static string Install()
		{
			string folder = NewFolder();
			foreach (string file in new[] { "EvdeTra.exe", "Ixtetix_Main.dll", "StartIxtetixMinimized.bat" })
			{
				File.Copy(Path.Combine(Output, file), Path.Combine(folder, file));
			}
			return folder;
		}

		/// <summary>Runs the monitor in folder as its own process, on the registry in the folder registry.</summary>
		public static void Run(string folder, string registry, string proxy, params string[] args)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "EvdeTra.exe \"" + string.Join("\" \"", args) + "\"");
			info.UseShellExecute = false;
			info.WorkingDirectory = folder;
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			info.EnvironmentVariables["http_proxy"] = proxy;
			using (Process monitor = Process.Start(info))
			{
				Assert.True(monitor.WaitForExit(120000));
			}
		}

		static string ValuesFile(string registry, string key)
		{
			return Path.Combine(registry, "LocalMachine/software/ixtetix", key, "values.xml");
		}

		/// <summary>A value that another process wrote to Mono's registry files, or null.</summary>
		public static string Read(string registry, string key, string name)
		{
			string file = ValuesFile(registry, key);
			if (!File.Exists(file)) return null;
			try
			{
				return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>Writes a key's string values, name then value, into Mono's registry files before a process of the monitor reads them.</summary>
		public static void Write(string registry, string key, params string[] namesAndValues)
		{
			string file = ValuesFile(registry, key);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			XElement values = new XElement("values");
			for (int i = 0; i < namesAndValues.Length; i += 2)
			{
				values.Add(new XElement("value", new XAttribute("name", namesAndValues[i]), new XAttribute("type", "string"), namesAndValues[i + 1]));
			}
			new XDocument(values).Save(file);
		}

		public static void KillServers()
		{
			foreach (Process server in Servers())
			{
				server.Kill();
				server.WaitForExit();
			}
		}
	}
}

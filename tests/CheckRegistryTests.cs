/*
 * Tests CheckRegistry.CheckReg against Mono's registry, which Host redirects into a temporary
 * folder. Most tests call CheckReg in this process and read the keys back through Host.Config. The
 * time zone test instead runs an installed copy of the monitor as its own process, on a registry
 * folder of its own. Every test rebuilds the IxteTix tree it needs, so the order of the tests does
 * not matter.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using IxteTix;
using Microsoft.Win32;
using Xunit;

namespace EvdeTra.Tests
{
	public class CheckRegistryTests
	{
		/// <summary>
		/// Host.Init runs Host's static constructor, which points MONO_REGISTRY_PATH at a fresh
		/// folder before this class touches Registry.LocalMachine.
		/// </summary>
		public CheckRegistryTests()
		{
			Host.Init();
		}

		static void Set(string name, string value)
		{
			using (RegistryKey config = Host.Config(true)) config.SetValue(name, value);
		}

		/// <summary>
		/// Deletes the whole Software\IxteTix tree, with false so that a missing tree does not
		/// throw, and returns the recreated configuration key still open; the caller must close it.
		/// </summary>
		static RegistryKey Empty()
		{
			Registry.LocalMachine.DeleteSubKeyTree("Software\\IxteTix", false);
			return Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\configuration");
		}

		[Fact]
		public void CheckRegFillsTheDefaultsOfAnEmptyRegistryAndLogs()
		{
			// With no IxteTix keys left, every value CheckReg writes below comes from its
			// defaults.
			Registry.LocalMachine.DeleteSubKeyTree("Software\\IxteTix", false);

			Assert.True(CheckRegistry.CheckReg(false));

			using (RegistryKey config = Host.Config())
			using (RegistryKey updates = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\updates"))
			{
				Assert.Equal("false", config.GetValue("configured"));
				Assert.Equal("80", config.GetValue("wirnsport"));
				Assert.Equal("pool.ntp.org", config.GetValue("ntpip"));
				Assert.Equal("satellite", config.GetValue("FlagAntenna"));
				Assert.Equal("", config.GetValue("SkipLogon"));
				// This follows the machine's own time zone, so only its presence is checked.
				Assert.NotEmpty((string)config.GetValue("UserTimeZone"));
				Assert.Equal("5", updates.GetValue("MaxBackup"));
			}
			// CheckReg logs to ixtetix.startup.log in Host.Folder, the path that Host's static
			// constructor set in CheckRegistry.
			Assert.Contains("Checking IxteTix Registry complete", File.ReadAllText(Path.Combine(Host.Folder, "ixtetix.startup.log")));
		}

		[Fact]
		public void CheckRegKeepsSetValuesAndAppliesItsRewrites()
		{
			// These values exist before CheckReg runs, so each assertion below shows either a
			// value kept or a value rewritten.
			using (RegistryKey config = Empty())
			{
				config.SetValue("debug", "true");
				config.SetValue("StartupPath", "elsewhere");
				config.SetValue("wirnsip", "192.0.2.7");
				config.SetValue("ntpip", "192.0.2.7");
				config.SetValue("FlagLocalBroadcast", "TRUE");
			}
			using (RegistryKey email = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\email"))
			{
				email.SetValue("Password", "secret");
				email.SetValue("CheckMail", "true");
			}

			CheckRegistry.CheckReg(false);

			using (RegistryKey config = Host.Config())
			using (RegistryKey email = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\email"))
			{
				Assert.Equal("true", config.GetValue("debug"));
				// StartupPath is replaced with the monitor's folder even when it is already set.
				Assert.Equal(Host.Folder, config.GetValue("StartupPath"));
				// ntpip is reset to its default, while wirnsip, set to the same address, is left
				// alone.
				Assert.Equal("pool.ntp.org", config.GetValue("ntpip"));
				// FlagLocalBroadcast set to "TRUE" turns FlagAntenna into "antenna"; an empty
				// registry gets "satellite".
				Assert.Equal("antenna", config.GetValue("FlagAntenna"));
				// Unlike an empty registry, a configuration key that already has values gets no
				// configured value.
				Assert.Null(config.GetValue("configured"));
				// Password and CheckMail are removed from the email key, and EPassword is created
				// empty.
				Assert.Null(email.GetValue("Password"));
				Assert.Null(email.GetValue("CheckMail"));
				Assert.Equal("", email.GetValue("EPassword"));
			}
		}

		/// <summary>Whatever the date, one of the two zones is on daylight saving time.</summary>
		[Theory]
		[InlineData("Australia/Sydney", "A-10A")]
		[InlineData("America/New_York", "E5E")]
		public void UserTimeZoneCarriesTheStandardOffset(string zone, string expected)
		{
			// Runs in a separate process so that TZ takes effect; the new registry folder keeps
			// this process's registry out of it.
			string folder = Host.Install();
			string registry = Host.NewFolder();
			string before = Environment.GetEnvironmentVariable("TZ");
			// ProcessStartInfo copies this process's environment when Host.Run creates it, so the
			// child inherits TZ.
			Environment.SetEnvironmentVariable("TZ", zone);
			Host.Run(folder, registry, "", "updatequiet");
			// If TZ was unset, passing null removes it again.
			Environment.SetEnvironmentVariable("TZ", before);

			// The expected strings do not change with the date, so on any day the value must be
			// built from the zone's standard offset.
			Assert.Equal(expected, Host.Read(registry, "configuration", "UserTimeZone"));
		}

		[Fact]
		public void CheckRegTrueChecksTheServerAddressAgainstThisHost()
		{
			// The first IPv4 address this host resolves to; First throws if there is none.
			string own = Dns.GetHostEntry("").AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();

			// A fresh configuration key has no wirnsip, and CheckReg(true) returns false for it.
			Empty().Close();
			Assert.False(CheckRegistry.CheckReg(true));

			Set("wirnsip", own);
			Assert.True(CheckRegistry.CheckReg(true));

			Set("wirnsip", "192.0.2.7");
			Assert.False(CheckRegistry.CheckReg(true));
		}
	}
}

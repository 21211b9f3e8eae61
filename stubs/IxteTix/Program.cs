// Stand-in for the IxteTix server, which these machines lack. It only does what the monitor
// sees of the server: it reports itself running in the registry and stays up until it is killed.
using System.Threading;
using Microsoft.Win32;

namespace IxteTix
{
	public class Program
	{
		public static void Main()
		{
			RegistryKey TheKey = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\configuration");
			TheKey.SetValue("running", "1");
			TheKey.Close();
			Thread.Sleep(Timeout.Infinite);
		}
	}
}

/*
 * Runs a tray-icon controller for a background program that can run either as a Windows service or
 * as a plain process, and updates that program's files over HTTP. Main opens the registry keys,
 * works out whether the service controller can be used and builds the menu; a one-shot timer then
 * re-reads the shared "running" registry flag every second to swap the icon and enable menu items.
 * Menu handlers start, stop or restart the program, open its web pages and open its files in an
 * editor. DoUpdates relies on CheckForUpdates to stage downloads in tempPath and to fill
 * DeleteList, DoBackup and MaxBackup before it installs anything. A command-line verb runs a
 * single action and exits without showing the tray.
 */
using  System;
using  System.IO;
using  System.Net;
using  System.Runtime.InteropServices;
using  System.Text;
using  System.Timers;
using  System.Windows.Forms;
using  Microsoft.Win32;
using  Process   = System.Diagnostics.Process;
using  ProcessWindowStyle = System.Diagnostics.ProcessWindowStyle;

using  System.ServiceProcess;

using   System.Collections;
using  System.Threading;
using  System.Reflection;

namespace  IxteTix
{
	/// <summary>
	/// All state is static and shared by the menu handlers, the timer callback and the update code;
	/// Main must open regKey and regKeyUpdates before any of them run.
	/// </summary>
	public class modMain
	{
		/// <summary>
		/// Tray icon whose Icon is replaced by CheckIsRunning (and blinked by StopService) to show
		/// the running, stopped or transitional state.
		/// </summary>
		static NotifyIcon mobNotifyIcon;
		static ContextMenu mobContextMenu;
		 /// <summary>
		 /// One-shot timer: AutoReset is false, and mobTimer_Elapsed resets Interval to arm the
		 /// next tick, so one poll finishes before the next one is scheduled.
		 /// </summary>
		 static System.Timers.Timer mobTimer;
		/// <summary>
		/// Used only while iDoService is true; the timer callback closes it and replaces it with a
		/// new one on every tick.
		/// </summary>
		static ServiceController mobServiceController;

		/// <summary>
		/// Set by CheckServiceAllowed on NT platforms and cleared in Main if querying the service
		/// throws; when false, starting and stopping go through the batch file and Process.Kill.
		/// </summary>
		static bool iDoService;
		/// <summary>
		/// Records whether the last stop went through the service (true) or killed a process
		/// (false), so StartService brings the program back the same way.
		/// </summary>
		static bool iWasService = true;

		/// <summary>
		/// Both values are loaded from the updates key inside CheckForUpdates and read afterwards
		/// by DoUpdates, so they hold nothing useful before the first check.
		/// </summary>
		static bool DoBackup;
		 static int MaxBackup;

		static string vbCrLf = "\r\n";

		static string sAppPath;

		/// <summary>
		/// Launcher for the batch file; Main fills its StartInfo and StartService calls Start on it
		/// in process mode.
		/// </summary>
		static Process IxteTixProcess = new Process();

		/// <summary>
		/// Writable configuration key; its "running" value is read as 1 for running, 0 for stopped
		/// and -1 for starting or stopping.
		/// </summary>
		internal static RegistryKey regKey;
		static RegistryKey regKeyUpdates;

		public static string aPath = Application.StartupPath;
		public static string IxteTixPath = Application.StartupPath;
		/// <summary>
		/// Starts outside the -1..1 range, so the first CheckIsRunning call always sets an icon and
		/// the menu state.
		/// </summary>
		static int LastisRunning = 9;
		 /// <summary>
		 /// Base address for every manifest entry; a manifest path such as "plugins/x.dll" is
		 /// appended to it as it stands, and Main may swap in a different folder.
		 /// </summary>
		 static  string UpdateServerPath = "http://www.mediaserver.example/Updater3/";
		 /// <summary>
		 /// Staging folder ending in a separator, so relative names are appended directly;
		 /// CheckForUpdates deletes and recreates it on every check.
		 /// </summary>
		 static  string tempPath = (Application.StartupPath + "\\temppath\\");

		 /// <summary>
		 /// Full local paths marked by "delete" manifest lines; filled by CheckForUpdates and
		 /// consumed by DoUpdates after any backup.
		 /// </summary>
		 static ArrayList DeleteList = new ArrayList();

		 /// <summary>
		 /// Used both to write dates to the registry and to parse them back, so stored values
		 /// round-trip on the same machine.
		 /// </summary>
		 static System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name, true);
		 /// <summary>
		 /// Baseline date that is old enough for the server to treat every file as newer; it is
		 /// used for a full refresh, a missing manifest and as the fallback for failed date reads.
		 /// </summary>
		 static DateTime startDate = new DateTime(2005, 7, 10);

		private static string fileViewer;
		private static string httpGet;
		/// <summary>
		/// Shared by every openURL call; FileName is reset at the start of each call so a previous
		/// httpGet choice does not carry over.
		/// </summary>
		private static Process process = new Process();

		/// <summary>
		/// Indexes into the top-level items in the order CreateMenu adds them: 0–2
		/// Stop/Start/Restart, 4 Configuration, 6 Administration, and 16–24 the page links; adding
		/// or moving a menu item shifts these positions.
		/// </summary>
		static int[] MenuList = new int[] {0, 1, 2, 4, 6, 16, 17, 18, 19, 20, 21, 22, 23, 24};
		/// <summary>
		/// Kept in a static field so the named mutex stays alive and owned for the life of the tray
		/// instance.
		/// </summary>
		private static Mutex objMutex;

		/// <summary>
		/// Status window of the current update or restore; UpdateStatus calls go to it even when it
		/// has not been shown.
		/// </summary>
		static Updates frm1;
		static LiveLog LL1;

		[STAThread]
		public static void  Main(string[] args)
		{
			// Only the tray instance takes the single-instance mutex; runs with a command-line
			// verb skip it, so they can run next to a tray instance.
			if (args.GetLength(0) == 0)
			{
				objMutex = new Mutex(false, "IxteTix_Service_Monitor");

				// A zero timeout makes this a non-blocking test: false means another process
				// already owns the mutex.
				if (! objMutex.WaitOne(0, false))
				{
					objMutex.Close();
					objMutex = null;

					MessageBox.Show("IxteTix Service Monitor is already running");
					Environment.Exit(0);
				}
			}

            CheckRegistry.CheckReg(false);

			Application.ApplicationExit += new EventHandler(OnApplicationExit);

			regKey = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration", true);
			regKeyUpdates = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\updates", true);

            if (System.IO.File.Exists(aPath + "\\Plugins\\RDDNSServer.dll"))
            {
                UpdateServerPath = "http://www.mediaserver.example/RDDNSUpdater3/";
            }

			// The default viewer is used for the log files; a registry value can replace it.
			fileViewer = System.Convert.ToString(regKey.GetValue("fileViewer", "notepad.exe".ToLower()));
			// An empty httpGet means page actions open in the default browser through rundll32; a
			// non-empty value names a program that receives the URL instead.
			httpGet = System.Convert.ToString(regKey.GetValue("httpGet", ""));
			


			CheckServiceAllowed();

			string running = "0";
			
			try 
			{
				if (iDoService)
				{
					mobServiceController = new ServiceController("IxteTix");
				
					try 
					{
						mobServiceController.Refresh();
						// Maps the service status to the registry encoding: Running gives "1",
						// Stopped gives "0", and either pending state gives "-1".
						if (mobServiceController.Status == ServiceControllerStatus.Running)
						{
							running ="1";
						}
						else if (mobServiceController.Status == ServiceControllerStatus.Stopped)
						{
							running ="0";
						}
						else if (mobServiceController.Status == ServiceControllerStatus.StartPending)
						{
							running ="-1";
						}
						else if (mobServiceController.Status == ServiceControllerStatus.StopPending)
						{
							running ="-1";
						}
					}
					catch (Exception)
					{
						// If the service can't be queried (for example, it is not installed), the
						// rest of the session falls back to process mode.
						iDoService = false;
					}
				}

				// Reached in process mode or when the service is stopped; the program may still be
				// running as a plain process, so that process is adopted if one exists.
				if (! iDoService | running == "0") 
				{
					running = "1";
					Process[] IxteTixProcesses = Process.GetProcessesByName("IxteTix");
					
					if (IxteTixProcesses.GetLength(0) > 0) 
					{
						// Only the first matching process is kept; StopService later kills the
						// first match it finds again.
						IxteTixProcess = IxteTixProcesses[0];
					}
					else 
					{
						running = "0";
					}

					// The launcher is always pointed at the batch file beside this executable, so
					// StartService can start the program whether or not a process was adopted.
					sAppPath = Application.StartupPath + "\\StartIxtetixMinimized.bat";

					IxteTixProcess.StartInfo.FileName = sAppPath;
					IxteTixProcess.StartInfo.UseShellExecute = true;
					IxteTixProcess.StartInfo.CreateNoWindow = false;
					IxteTixProcess.StartInfo.WorkingDirectory = Application.StartupPath;
					IxteTixProcess.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
				}

				// Each verb runs one action and then exits without creating the tray; "downgrade"
				// needs a folder as its second argument. The timer and icon do not exist yet on
				// these paths, and ExitController's catch absorbs the resulting exception.
				if ((args.GetLength(0) > 0))
				{
					if (args[0].ToLower() == "update")
					{
						DoUpdates(true, false);
						ExitController();
						Application.Exit();
						Environment.Exit(0);
					}
					else if (args[0].ToLower() == "refresh")
					{
						DoUpdates(true, true);
						ExitController();
						Application.Exit();
						Environment.Exit(0);
					}
					else if (args[0].ToLower() == "updatequiet")
					{
						DoUpdates(false, false);
						ExitController();
						Application.Exit();
						Environment.Exit(0);
					}
					else if (args[0].ToLower() == "downgrade")
					{
						Downgrade(args[1]);
						ExitController();
						Application.Exit();
						Environment.Exit(0);
					}
					else if (args[0].ToLower() == "restart")
					{
						RestartService(new System.Object(), System.EventArgs.Empty);
						ExitController();
						Application.Exit();
						Environment.Exit(0);
					}
				}
				mobNotifyIcon = new NotifyIcon();
				mobNotifyIcon.Text = "IxteTix Service Controller";

				mobContextMenu = new ContextMenu();
				CreateMenu();
				mobNotifyIcon.ContextMenu = mobContextMenu;

				mobNotifyIcon.Visible = true;

				// The timer is armed before the first direct CheckIsRunning call, so the icon is
				// also refreshed about a second later from the timer thread.
				SetUpTimer();

				CheckIsRunning();

				// Resets a stale "running" flag when no service or process was found, so later
				// Start clicks pass StartService's check for 0.
				if (running == "0")
				{
					regKey.SetValue("running", running);
				}

				// Runs a message loop with no main form; it ends when ExitController calls
				// Application.Exit.
				Application.Run();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
				System.Environment.Exit(0);
			}
		}

		/// <summary>
		/// Sets up a single tick one second after start; mobTimer_Elapsed re-arms it after each
		/// poll.
		/// </summary>
		private static void SetUpTimer()
		{
			try
			{
				mobTimer = new System.Timers.Timer();
				mobTimer.AutoReset = false;
				mobTimer.Interval = 1000;
				mobTimer.Elapsed += new ElapsedEventHandler(mobTimer_Elapsed);
				mobTimer.Start();
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		#region Menu
		/// <summary>
		/// The position of each top-level item matters: SetMenuState and CheckIsRunning address
		/// items by index (1 is Start, 2 is Restart), so the order here must match MenuList.
		/// </summary>
		private static void CreateMenu()
		{
			try
			{
				mobContextMenu.MenuItems.Add(new MenuItem("Stop", new EventHandler(StopService)));
				mobContextMenu.MenuItems.Add(new MenuItem("Start", new EventHandler(StartService)));
				mobContextMenu.MenuItems.Add(new MenuItem("Restart", new EventHandler(RestartService)));
				mobContextMenu.MenuItems.Add("-");

				// Every page item shares openURL, which picks the page by matching the item's
				// text, so renaming an item changes which page it opens.
				MenuItem subIxtetixConfig = new MenuItem("IxteTix", new EventHandler(openURL));
				MenuItem subReplaysConfig = new MenuItem("Replays", new EventHandler(openURL));
				MenuItem subSDConfig = new MenuItem("Schedules Direct", new EventHandler(openURL));
				MenuItem subPPVConfig = new MenuItem("PPV", new EventHandler(openURL));
				MenuItem subRemapConfig = new MenuItem("Channel Remap", new EventHandler(openURL));
                MenuItem subUpdaterConfig = new MenuItem("Updater", new EventHandler(openURL));

				mobContextMenu.MenuItems.Add("Configuration", new MenuItem[] {subIxtetixConfig, subReplaysConfig, subSDConfig, subPPVConfig, subRemapConfig, subUpdaterConfig});

				mobContextMenu.MenuItems.Add("-");

				MenuItem restartIxtetixServer = new MenuItem("Restart IxteTix Server", new EventHandler(openURL));
				MenuItem restartConfigServer = new MenuItem("Restart Config", new EventHandler(openURL));
				MenuItem rotateLogs = new MenuItem("Rotate Logs", new EventHandler(openURL));
				MenuItem viewLogFile = new MenuItem("View Log", new EventHandler(openURL));
				MenuItem updateGuide = new MenuItem("Update Guide", new EventHandler(openURL));
				MenuItem forceConnect = new MenuItem("Force Net Connect(s)", new EventHandler(openURL));
				MenuItem rebuildToDo = new MenuItem("Rebuild ToDo", new EventHandler(openURL));
				MenuItem rebuildReplayGuide = new MenuItem("Rebuild ReplayGuide", new EventHandler(openURL));
				
				mobContextMenu.MenuItems.Add("Administration", new MenuItem[] {restartIxtetixServer, restartConfigServer, rotateLogs, viewLogFile, updateGuide, forceConnect, rebuildToDo, rebuildReplayGuide});
				
				mobContextMenu.MenuItems.Add("-");

				mobContextMenu.MenuItems.Add(new MenuItem("Edit shellcmds", new EventHandler(EditShellCmds)));
				mobContextMenu.MenuItems.Add(new MenuItem("Edit IVSProvider.conf", new EventHandler(EditIVSProviderConf)));
				mobContextMenu.MenuItems.Add(new MenuItem("View DEBUG Logfile", new EventHandler(ShowDebugLog)));
				mobContextMenu.MenuItems.Add(new MenuItem("View Logfile", new EventHandler(ShowLog)));
				mobContextMenu.MenuItems.Add(new MenuItem("Live Logfile Viewer", new EventHandler(LiveLog)));

				mobContextMenu.MenuItems.Add("-");

				mobContextMenu.MenuItems.Add(new MenuItem("Security", new EventHandler(DoSecurity)));

				mobContextMenu.MenuItems.Add("-");

				mobContextMenu.MenuItems.Add(new MenuItem("Channel Guide", new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("Replay Guide", new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("To Do", new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("Recording Schedule", new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("Show Search", new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("ISN Lookup", new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("Remote Control", new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("IVSTracker", new EventHandler(openURL)));
                mobContextMenu.MenuItems.Add(new MenuItem("Index", new EventHandler(openURL)));

				mobContextMenu.MenuItems.Add("-");

				mobContextMenu.MenuItems.Add(new MenuItem("Check for Updates", new EventHandler(RequestUpdate)));
				mobContextMenu.MenuItems.Add(new MenuItem("Refresh All Components", new EventHandler(RequestRefresh)));

				mobContextMenu.MenuItems.Add("-");

				mobContextMenu.MenuItems.Add(new MenuItem("About", new EventHandler(AboutBox)));
				mobContextMenu.MenuItems.Add(new MenuItem("Exit", new EventHandler(ExitController)));
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Reads the registry flag only while a process with the program's name exists; otherwise
		/// the state is 0. The icon and menu are redrawn only when the state differs from the last
		/// one shown.
		/// </summary>
		private static void CheckIsRunning()
		{
			Int32 isRunning = 0;

			Process[] IxteTixProcesses;
			IxteTixProcesses = Process.GetProcessesByName("IxteTix");
			if (IxteTixProcesses.Length > 0)
			{
				RegistryKey TheKey;

				TheKey = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration", false);
				// If the key or value is missing, the default "0" applies; a non-numeric value
				// throws into the caller.
				isRunning = Convert.ToInt16(TheKey.GetValue("running", "0"));

				TheKey.Close();
			}
			
			if (isRunning != LastisRunning)
			{
				LastisRunning = isRunning;
				if (isRunning == 1) 
				{
					mobNotifyIcon.Icon = new System.Drawing.Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("IxteTixController.Running.ico"));
					SetMenuState(true);
				}
				else if (isRunning == 0) 
				{
					mobNotifyIcon.Icon = new System.Drawing.Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("IxteTixController.Stopped.ico"));
					SetMenuState(false);
				}
				else if (isRunning == -1) 
				{
					// For the transitional state, SetMenuState(false) first disables the listed
					// items and enables Start; Start is then disabled again and Restart enabled,
					// so only Restart can be used mid-transition.
					mobNotifyIcon.Icon = new System.Drawing.Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("IxteTixController.Starting.ico"));
					SetMenuState(false);
					mobContextMenu.MenuItems[1].Enabled = false; //start
					mobContextMenu.MenuItems[2].Enabled = true; //restart
				}
				mobNotifyIcon.Visible = true;
			}
		}

		/// <summary>
		/// Builds a URL from the clicked item's text and opens it; text that matches no case falls
		/// through to the index page.
		/// </summary>
		private static void openURL(object sender, System.EventArgs e)
		{
			process.StartInfo.FileName = "rundll32.exe";
			process.StartInfo.UseShellExecute = true;

			MenuItem theItem = (MenuItem)sender;

			string openThis = "/manage/index";

			switch (theItem.Text.ToLower())
			{
				case "ixtetix": 
					openThis = "/manage/ConfigureIxtetix";
					break;
				case "replays": 
					openThis = "/manage/ConfigureReplays";
					break;
				case "schedules direct": 
					openThis = "/manage/ConfigureDataDirect";
					break;
				case "ppv": 
					openThis = "/manage/ConfigurePPV";
					break;
				case "channel remap": 
					openThis = "/manage/ConfigureRemap";
					break;
				case "updater": 
					openThis = "/manage/ConfigureUpdater";
					break;
				case "restart ixtetix server": 
					openThis = "/manage/RestartIxtetixServer";
					break;
				case "restart config": 
					openThis = "/manage/RestartConfigServer";
					break;
				case "rotate logs": 
					openThis = "/manage/RotateLogs";
					// These action pages are sent to the httpGet program when one is configured,
					// which fetches the URL instead of opening a browser window.
					if (httpGet != "")
					{
						process.StartInfo.FileName = httpGet;
					}
					break;
				case "view log": 
					openThis = "/manage/ViewLogFile";
					break;
				case "update guide": 
					openThis = "/manage/GuideUpdate";
					if (httpGet != "")
					{
						process.StartInfo.FileName = httpGet;
					}
					break;
				case "force net connect(s)": 
					openThis = "/manage/ForceNetConnects";
					if (httpGet != "")
					{
						process.StartInfo.FileName = httpGet;
					}
					break;
				case "rebuild todo": 
					openThis = "/manage/RebuildToDo";
					if (httpGet != "")
					{
						process.StartInfo.FileName = httpGet;
					}
					break;
				case "rebuild replayguide": 
					openThis = "/manage/ReplayGuideUpdate";
					if (httpGet != "")
					{
						process.StartInfo.FileName = httpGet;
					}
					break;

				case "channel guide": 
					openThis = "/manage/GuideServer";
					break;
				case "replay guide": 
					openThis = "/manage/ReplayGuide";
					break;
				case "to do": 
					openThis = "/manage/ToDoList";
					break;
				case "recording schedule": 
					openThis = "/manage/RecordingSchedule";
					break;
				case "show search": 
					openThis = "/manage/DoShowSearch";
					break;
				case "isn lookup": 
					openThis = "/manage/RddnsLookup";
					break;
				case "remote control": 
					openThis = "/remote/ShowRemote";
					break;
				case "ivstracker": 
					openThis = "/manage/DoIVSTracker";
					break;
                case "index": 
					openThis = "/manage/index";
					break;

			}

			try 
			{
				string OpenIxteTix = "http://" + getwiRNSip() + openThis;

				// Every Configure page is sent to a fixed loopback host and port instead of the
				// wirnsip host.
				if (openThis.Contains("Configure")) 
				{
					OpenIxteTix = "http://127.0.0.1:8923" + openThis;
				}

				// This comparison decides the argument format: the httpGet program gets the bare
				// URL, while rundll32 gets "url.dll,FileProtocolHandler" followed by the URL,
				// which opens it with the default handler.
				if (process.StartInfo.FileName == httpGet)
				{
					process.StartInfo.Arguments = OpenIxteTix;
				}
				else
				{
					process.StartInfo.Arguments = "url.dll,FileProtocolHandler " + OpenIxteTix;
				}
				process.Start();
			}
			catch (Exception) 
			{
			}

		}

		/// <summary>
		/// Opens the log in the configured viewer only if the file exists; launch failures are
		/// ignored.
		/// </summary>
		private static void ShowLog(object sender, System.EventArgs e)
		{
			try 
			{
				if (File.Exists(aPath + "\\ixtetix.log")) 
				{
					Process.Start(fileViewer, aPath + "\\ixtetix.log");
				}
			}
			catch (Exception) 
			{
			}
		}

		private static void ShowDebugLog(object sender, System.EventArgs e)
		{
			try 
			{
				if (File.Exists(aPath + "\\ixtetix.debug.log")) 
				{
					Process.Start(fileViewer, aPath + "\\ixtetix.debug.log");
				}
			}
			catch (Exception) 
			{
			}
		}

		/// <summary>
		/// Creates an empty file when it is missing so the editor opens an existing file; Close
		/// releases the handle that File.Create returns before the editor starts.
		/// </summary>
		private static void EditShellCmds(object sender, System.EventArgs e)
		{
			try 
			{
				if (File.Exists(aPath + "\\shellcmds")) 
				{
					Process.Start("notepad.exe", aPath + "\\shellcmds");
				}
				else
				{
					File.Create(aPath + "\\shellcmds").Close();
					Process.Start("notepad.exe", aPath + "\\shellcmds");
				}
			}
			catch (Exception) 
			{
			}
		}

		private static void EditIVSProviderConf(object sender, System.EventArgs e)
		{
			try 
			{
				if (File.Exists(aPath + "\\IVSProvider.conf")) 
				{
					Process.Start("notepad.exe", aPath + "\\IVSProvider.conf");
				}
				else
				{
					File.Create(aPath + "\\IVSProvider.conf").Close();
					Process.Start("notepad.exe", aPath + "\\IVSProvider.conf");
				}
			}
			catch (Exception) 
			{
			}
		}

		/// <summary>
		/// Every branch sets "running" to -1 while stopping and to 0 afterwards, and records in
		/// iWasService which route was used so StartService can match it.
		/// </summary>
		private static void StopService(object sender, System.EventArgs e)
		{
			try 
			{
				if (iDoService) 
				{
					Process[] IxteTixProcesses;
					IxteTixProcesses = Process.GetProcessesByName("IxteTix");

					mobServiceController.Refresh();

					// A stopped or stopping service with a live process means the program runs
					// outside the service, so that process is killed rather than stopping the
					// service.
					if (mobServiceController.Status.Equals(ServiceControllerStatus.Stopped) | mobServiceController.Status.Equals(ServiceControllerStatus.StopPending))
					{
						regKey.SetValue("running", "-1");
						IxteTixProcesses[0].Kill();
						Thread.Sleep(1000);
						regKey.SetValue("running", "0");
						iWasService = false;
					}
					else 
					{
						// Waits up to 25 rounds of 200 ms (5 seconds) for the service to accept a
						// stop, blinking the icon between two states while it waits; this blocks
						// the calling thread.
						for (int i = 0; ! mobServiceController.CanStop & i <25; i++)
						{
							mobNotifyIcon.Icon = new System.Drawing.Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("IxteTixController.Running.ico"));
							Thread.Sleep(100);
							mobNotifyIcon.Icon = new System.Drawing.Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("IxteTixController.Starting.ico"));
							Thread.Sleep(100);
						}

						if (mobServiceController.CanStop)
						{
							regKey.SetValue("running", "-1");
							mobServiceController.Stop();

							// Polls once a second until no process with the program's name is
							// left, so "running" is set to 0 only after the process has actually
							// gone.
							while (IxteTixProcesses.GetLength(0) > 0)
							{
								IxteTixProcesses = Process.GetProcessesByName("IxteTix");
								Thread.Sleep(1000);
							}

							regKey.SetValue("running", "0");
							mobServiceController.Refresh();

							iWasService = true;
						}
						else
						{
							regKey.SetValue("running", "-1");
							IxteTixProcesses[0].Kill();
							Thread.Sleep(1000);
							regKey.SetValue("running", "0");

							iWasService = false;
						}
					}
				}
				else if (Convert.ToInt16(regKey.GetValue("running", "0")) == 1)
				{

					Process[] IxteTixProcesses;
					IxteTixProcesses = Process.GetProcessesByName("IxteTix");
					regKey.SetValue("running", "-1");
					IxteTixProcesses[0].Kill();
					Thread.Sleep(1000);
					regKey.SetValue("running", "0");

					iWasService = false;
				}
			}
			catch (Exception) {}
		}

		/// <summary>
		/// Chooses the service when the last stop went through it, otherwise runs the batch file;
		/// the process route runs only when "running" reads 0.
		/// </summary>
		private static void StartService(object sender, System.EventArgs e)
		{
			try 
			{
				if (iDoService & iWasService)
				{
					mobServiceController.Refresh();

					if (mobServiceController.Status.Equals(ServiceControllerStatus.Stopped))
					{
						mobServiceController.Start();
						// The flag is set to the transitional value here; CheckIsRunning shows
						// that state until the value changes again.
						regKey.SetValue("running", "-1");
						mobServiceController.Refresh();
					}
				}
				else if (Convert.ToInt16(regKey.GetValue("running", "0")) == 0)
				{
					regKey.SetValue("running", "-1");
						
					IxteTixProcess.Refresh();

					if (! IxteTixProcess.Start()) 
					{
						MessageBox.Show("Not started");
						// The repeated call now finds "running" at -1, so its process branch does
						// not run and the retry ends without launching again.
						StartService(sender, e);
					}
				}
			}
			catch (Exception) {}
		}

		/// <summary>
		/// The order matters: StopService leaves "running" at 0 and sets iWasService, which
		/// StartService then uses to pick the route.
		/// </summary>
		private static void RestartService(object sender, System.EventArgs e)
		{
			try 
			{
				StopService(sender, e);

				StartService(sender, e);
			}
			catch (Exception) {}
		}

		private static void AboutBox(object sender, System.EventArgs e)
		{
			try 
			{
				Assembly assm;
				// The main assembly is loaded from the application folder only to read its version
				// number for the dialog.
				assm = Assembly.LoadFrom(aPath + "\\Ixtetix_Main.dll");
				string ixtetixVersion;
				ixtetixVersion = assm.GetName().Version.ToString();

				StringBuilder sb = new StringBuilder();

				sb.Append("IxteTix Service Controller/Monitor");
				sb.Append(vbCrLf);
				sb.Append(vbCrLf);
				sb.Append("(c) 2007 Alex Sample, Jordan Example");
				sb.Append(vbCrLf);
				sb.Append(vbCrLf);
				sb.Append("http://www.mediaserver.example");
				sb.Append(vbCrLf);
				sb.Append(vbCrLf);
				sb.Append("IxteTix Version: ");
				sb.Append(ixtetixVersion);
				sb.Append(vbCrLf);
				sb.Append(vbCrLf);
				sb.Append("EvdeTra Version: ");
				sb.Append(Assembly.GetEntryAssembly().GetName().Version);
				sb.Append(vbCrLf);
				sb.Append(vbCrLf);
				sb.Append(".Net Version: ");
				sb.Append(System.Environment.Version.ToString());

				MessageBox.Show(sb.ToString(), "About EvdeTra", MessageBoxButtons.OK, MessageBoxIcon.Information);
				sb = null;
			}
			catch (Exception) {}
		}

		private static void DoSecurity(object sender, System.EventArgs e)
		{
			try 
			{
				// Shown modeless, so the tray stays usable while the form is open.
				new Security().Show();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			}
		}

		private static void ExitController(Object sender, System.EventArgs e)
		{
			ExitController();
		}

		/// <summary>
		/// Hides the icon before disposing it so it leaves the notification area, then ends
		/// Application.Run in Main; any failure during teardown is ignored.
		/// </summary>
		private static void ExitController()
		{
			try 
			{
				mobTimer.Stop();
				mobTimer.Dispose();
				mobNotifyIcon.Visible = false;
				mobNotifyIcon.Dispose();
				if (iDoService)
				{
					mobServiceController.Dispose();
				}
				Application.Exit();
			}
			catch (Exception) {}

		}
		#endregion


		#region LiveLog

		private static void LiveLog(object sender, System.EventArgs e) 
		{
			DoLiveLog();
		}

		/// <summary>
		/// Reuses the open viewer while its window handle exists. On the first call LL1 is null, so
		/// reading IsHandleCreated throws and the catch creates the form; a new form is also
		/// created after the old window's handle is gone.
		/// </summary>
		private static void DoLiveLog() 
		{
			try 
			{ 
				if (LL1.IsHandleCreated == false ) 
				{ 
					LL1 = new LiveLog(); 
				} 
			}
			catch 
			{ 
				LL1 = new LiveLog(); 
			} 

			LL1.ControlBox = true;
			LL1.AllResize();
			LL1.RefreshDisplay();
			LL1.Show();
		}

		#endregion


		private static void RequestUpdate(object sender, System.EventArgs e)
		{
			DoUpdates(true, false);
		}

		private static void RequestRefresh(Object sender, System.EventArgs e)
		{
			DoUpdates(true, true);
		}

		/// <summary>
		/// Runs only if the last check was at least one minute ago; example: last check at 10:00:30
		/// and now 10:01:00 gives a compare of 10:00:00 against 10:00:30, which is negative, so
		/// nothing happens, not even a window.
		/// </summary>
		private static void DoUpdates(bool ForeGround, bool allComponents)
		{
            DateTime LastChecked = getRegistryDate("LastCheck");

			bool doRestart;
			int isRunning;

				if (DateTime.Compare(DateTime.Now.AddMinutes(-1), LastChecked) >= 0)
				{

					// The timestamp is saved before any work, so a failed run also counts toward
					// the one-minute limit.
					regKeyUpdates.SetValue("LastCheck", DateTime.Now.ToString(culture.DateTimeFormat));

					doRestart = false;

					// A background run (ForeGround false) still builds the status form but never
					// shows it, and closes it at the end.
					frm1 = new Updates();
					
					if (ForeGround)
					{
						frm1.Show();
						frm1.MaximizeBox = false;
						frm1.MinimizeBox = false;
						frm1.ControlBox = false;
						frm1.EnableClose(false);
						frm1.Enabled = true;
					}

					if (allComponents)
					{
						frm1.UpdateStatus("REFRESHING ALL COMPONENTS");
					}
					else
					{
						frm1.UpdateStatus("CHECKING FOR UPDATES");
					}

					frm1.UpdateStatus("Updater Version: " + Assembly.GetEntryAssembly().GetName().Version.ToString());
					frm1.UpdateStatus(".Net Version: " + RuntimeEnvironment.GetSystemVersion());
					frm1.UpdateStatus("Last Update Check: " + LastChecked.ToString("G", culture.DateTimeFormat));
					frm1.Refresh();

					try 
					{
						// Nothing is installed unless CheckForUpdates reports true; any exception
						// it throws is reported by the outer catch, and installation is skipped.
						if (CheckForUpdates(frm1, allComponents))
						{
							frm1.UpdateStatus("New Updates Found");
							frm1.Refresh();
			
							isRunning = Convert.ToInt16(regKey.GetValue("running", "0"));

							// Only a program the flag marks as running is stopped, and only then
							// is it restarted at the end.
							if (isRunning == 1)
							{
								frm1.UpdateStatus("Stopping IxteTix");
								frm1.Refresh();
								StopService(null, EventArgs.Empty);
								doRestart = true;
							}

							if (DoBackup)
							{
								string aBackupPath;
								// Each backup goes into a new timestamped folder whose name sorts
								// in date order; the pruning step below depends on that.
								aBackupPath = aPath + "\\Backup " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + "\\";
								Directory.CreateDirectory(aBackupPath);

								string aFileList;
								// The manifest read here is the one CheckForUpdates may just have
								// replaced, so the backup covers the files the new manifest lists.
								aFileList = aPath + "\\files.txt";

								if (File.Exists(aFileList))
								{
									StreamReader objReader = new StreamReader(aFileList);

									try 
									{
										frm1.UpdateStatus("Backing up current installation");
										frm1.Refresh();

										string sLine = objReader.ReadLine();
										string aFile;
										string[] UpdateMethod;

										do
										{
											if ((sLine.Length > 0) & (! sLine.StartsWith("#")))
											{
												// For "delete" and "option" lines the path is the
												// second space-separated word; any other non-comment
												// line is the path itself.
												if ((sLine.ToLower().IndexOf("delete") == 0) | (sLine.ToLower().IndexOf("option") == 0))
												{
													UpdateMethod = sLine.Split(' ');
													aFile = UpdateMethod[1];
												}
												else
												{
													aFile = sLine;
												}
												string aFile2 = aFile.Replace("/", "\\");

                                                string fromMe;
                                                fromMe = aPath + "\\" + aFile2;

                                                string toMe;
                                                toMe = aBackupPath + aFile2;

                                                // Only files that exist and whose source and target
                                                // both resolve inside their folders are copied;
                                                // missing files are skipped.
                                                if (File.Exists(fromMe) && IsInsideFolder(aPath, fromMe) && IsInsideFolder(aBackupPath, toMe))
                                                {
                                                    // Only the first folder level of a path like
                                                    // "plugins/x.dll" is created under the backup
                                                    // folder.
                                                    if (aFile.IndexOf("/") > 0)
                                                    {
                                                        string aSubPath;
                                                        aSubPath = aBackupPath + aFile.Substring(0, aFile.IndexOf("/"));
                                                        if (!Directory.Exists(aSubPath))
                                                        {
                                                            Directory.CreateDirectory(aSubPath);
                                                        }
                                                    }
                                                    File.Copy(fromMe, toMe);
                                                }
											}
											sLine = objReader.ReadLine();

										} while (sLine != null);
									}
									catch (Exception ex)
									{
										frm1.UpdateStatus("ERROR Backing up current installation: " + vbCrLf + ex.Message.ToString());
										frm1.Refresh();
									}

									objReader.Close();
								}

								if (MaxBackup > 0)
								{
									//Delete older backups
									string[] backupDirList = Directory.GetDirectories(aPath);
									SortedList sortedBackups = new SortedList();
									int i;

									foreach (string backupPath in backupDirList)
									{
										// Matches folders named like the backups created above,
										// including the one just made, which sorts last and is
										// kept.
										if (backupPath.IndexOf("Backup 20") > 0)
										{
											sortedBackups.Add(backupPath, backupPath);
										}
									}

									for (i = 0; i < (sortedBackups.Count - MaxBackup); i++)
									{
										frm1.UpdateStatus("Deleting old backup " + sortedBackups.GetByIndex(i));
										frm1.Refresh();
										Directory.Delete((string)sortedBackups.GetByIndex(i), true);
									}
								}

							}
							
							if (DeleteList.Count > 0)
							{
								// The inner guard skips the extra pass when i equals Count, so
								// each entry is deleted once, and a failure on one file does not
								// stop the others.
								for (int i = 0; i<= DeleteList.Count; i++)
								{
									if (i < DeleteList.Count)
									{
										frm1.UpdateStatus("Deleting: " + DeleteList[i]);
										frm1.Refresh();
										try 
										{
											File.Delete(DeleteList[i].ToString());
										}
										catch(Exception ex)
										{
											frm1.UpdateStatus("ERROR Deleting " + DeleteList[i] + " : " + vbCrLf + ex.Message.ToString());
											frm1.Refresh();
										}
									}
								}
							}

							frm1.Refresh();
							
							// Files in each first-level subfolder of the staging area go to the
							// folder of the same name under the application path; deeper levels
							// are not visited.
							string[] dirList = Directory.GetDirectories(tempPath);

							foreach(string dirPath in dirList)
							{
								DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
							
								foreach(FileInfo fileInfo in dirInfo.GetFiles("*.*"))
								{
									string destPath = aPath + "\\" + dirInfo.Name + "\\" + fileInfo.Name;

									if (File.Exists(destPath))
									{
										bool fileAvailable = false;
										int tries = 0;
										// Tries to open the existing file for writing up to 120
										// times, 500 ms apart (about 60 seconds), so a file still
										// held by the stopping program has time to be released
										// before it is deleted.
										while (! fileAvailable && tries++ < 120)
										{
											try
											{
												FileStream curFile = new FileStream(destPath, FileMode.Append, FileAccess.Write);
												curFile.Close();
												fileAvailable = true;
											}
											catch
											{
												System.Threading.Thread.Sleep(500);
											}
										}
									}
									try 
									{
										if (File.Exists(destPath))
										{
											File.Delete(destPath);
										}
									}
									catch (Exception ex)
									{
										frm1.UpdateStatus("ERROR deleting " + destPath + " : " + vbCrLf + ex.Message.ToString());
										frm1.Refresh();
									}

									try 
									{
										frm1.UpdateStatus("Updating " + destPath);
										frm1.Refresh();
										// The staged file's write time is the server's
										// Last-Modified time set by DownloadUpdatedFile; Move
										// keeps it, so the next check asks the server for changes
										// after that time.
										DateTime downloadDate = getFileDate(fileInfo.FullName);
										File.Move(fileInfo.FullName, destPath);
										// Records the installed date under the manifest-style key
										// "folder/file".
										regKeyUpdates.SetValue(dirInfo.Name + "/" + fileInfo.Name, downloadDate.ToString(culture.DateTimeFormat));
									}
									catch (Exception ex)
									{
										frm1.UpdateStatus("ERROR updating " + destPath + " : " +vbCrLf + ex.Message.ToString());
										frm1.Refresh();
									}
								}
							}

							frm1.Refresh();

							DirectoryInfo tempInfo = new DirectoryInfo(tempPath);

							foreach(FileInfo fileInfo in tempInfo.GetFiles("*.*"))
							{
								string destPath;
								// Two named files are written under names ending in "~" instead of
								// their real names; the AboutBox labels the entry assembly with
								// the same base name, so the running executable's file is not
								// replaced directly.
								if (fileInfo.Name == "EvdeTra.exe")
								{
									destPath = aPath + "\\EvdeTra.ex~";
								}
								else
								{
									destPath = aPath + "\\" + fileInfo.Name;
								}
								if (fileInfo.Name == "EvdeTra.pdb")
								{
									destPath = aPath + "\\EvdeTra.pd~";
								}

								try 
								{
									if (File.Exists(destPath))
									{
										File.Delete(destPath);
									}
								}
								catch (Exception ex)
								{
									frm1.UpdateStatus("ERROR deleting " + destPath + " : " + vbCrLf + ex.Message.ToString());
									frm1.Refresh();
								}

								frm1.UpdateStatus("Updating " + destPath);
								frm1.Refresh();

								try 
								{
									DateTime downloadDate = getFileDate(fileInfo.FullName);
									File.Move(fileInfo.FullName, destPath);
									regKeyUpdates.SetValue(fileInfo.Name, downloadDate.ToString(culture.DateTimeFormat));
								}
								catch (Exception ex)
								{
									frm1.UpdateStatus("ERROR updating " + destPath + " : " + vbCrLf + ex.Message.ToString());
								}
							}
						}
					}
					catch (Exception ex)
					{
						frm1.UpdateStatus("ERROR in doUpdates - ABORTING : " + vbCrLf + ex.Message.ToString());
					}

					// Restarts only what this run stopped, even if an error aborted part of the
					// installation.
					if (doRestart)
					{
						frm1.UpdateStatus("Starting IxteTix");
						StartService(null, EventArgs.Empty);
					}

					frm1.UpdateStatus("UPDATE CHECK COMPLETE");

					frm1.EnableClose(true);

					if (! ForeGround)
					{
						frm1.Close();
					}
				}

		}

		/// <summary>
		/// Restores files from a folder laid out like the staging area, for example a backup
		/// folder. Unlike DoUpdates it copies, so the source stays intact; it always stops the
		/// program first and starts it at the end.
		/// </summary>
		private static void Downgrade(string folder)
		{
			frm1 = new Updates();

			frm1.UpdateStatus("Attempting to restore IxteTix from " + folder);

			frm1.UpdateStatus("Stopping IxteTix...");
			System.Threading.Thread.Sleep(1000);
			StopService(null, EventArgs.Empty);

			string[] dirList = Directory.GetDirectories(folder);

			foreach(string dirPath in dirList)
			{
				DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
							
				foreach(FileInfo fileInfo in dirInfo.GetFiles("*.*"))
				{
					string destPath = aPath + "\\" + dirInfo.Name + "\\" + fileInfo.Name;

					if (File.Exists(destPath))
					{
						bool fileAvailable = false;
						int tries = 0;
						while (! fileAvailable && tries++ < 120)
						{
							try
							{
								FileStream curFile = new FileStream(destPath, FileMode.Append, FileAccess.Write);
								curFile.Close();
								fileAvailable = true;
							}
							catch
							{
								System.Threading.Thread.Sleep(500);
							}
						}
					}
					try 
					{
						if (File.Exists(destPath))
						{
							File.Delete(destPath);
						}
					}
					catch (Exception ex)
					{
						frm1.UpdateStatus("ERROR deleting " + destPath + " : " + vbCrLf + ex.Message.ToString());
					}

					try 
					{
						frm1.UpdateStatus("Updating " + destPath);
						DateTime downloadDate = getFileDate(fileInfo.FullName);
						// The destination was deleted above; if that failed, Copy without
						// overwrite fails too, and the catch reports it.
						File.Copy(fileInfo.FullName, destPath);
						regKeyUpdates.SetValue(dirInfo.Name + "/" + fileInfo.Name, downloadDate.ToString(culture.DateTimeFormat));
						try 
						{
							// Sets the restored file's dates to the source's write time, so the
							// next update check compares against the restored version's date.
							File.SetCreationTime(destPath, downloadDate);
							File.SetLastWriteTime(destPath, downloadDate);
						}
						catch (Exception ex)
						{
							frm1.UpdateStatus("ERROR setting file dates for " + destPath + " : " + vbCrLf + ex.Message.ToString());
						}
					}
					catch (Exception ex)
					{
						frm1.UpdateStatus("ERROR updating " + destPath + " : " +vbCrLf + ex.Message.ToString());
					}
				}
			}

			DirectoryInfo tempInfo = new DirectoryInfo(folder);

			foreach(FileInfo fileInfo in tempInfo.GetFiles("*.*"))
			{
				string destPath;
				if (fileInfo.Name == "EvdeTra.exe")
				{
					// Top-level files go to IxteTixPath while subfolder files above use aPath; the
					// two are the same unless GetIxteTixPath has changed IxteTixPath.
					destPath = IxteTixPath + "\\EvdeTra.ex~";
				}
				else
				{
					destPath = IxteTixPath + "\\" + fileInfo.Name;
				}
				if (fileInfo.Name == "EvdeTra.pdb")
				{
					destPath = IxteTixPath + "\\EvdeTra.pd~";
				}

				try 
				{
					if (File.Exists(destPath))
					{
						File.Delete(destPath);
					}
				}
				catch (Exception ex)
				{
					frm1.UpdateStatus("ERROR deleting " + destPath + " : " + vbCrLf + ex.Message.ToString());
				}

				frm1.UpdateStatus("Restoring " + destPath);
				try 
				{
					DateTime downloadDate = getFileDate(fileInfo.FullName);
					File.Copy(fileInfo.FullName, destPath);
					regKeyUpdates.SetValue(fileInfo.Name, downloadDate.ToString(culture.DateTimeFormat));
					File.SetCreationTime(destPath, downloadDate);
					File.SetLastWriteTime(destPath, downloadDate);
				}
				catch (Exception ex)
				{
					frm1.UpdateStatus("ERROR Restoring " + destPath + " : " + vbCrLf + ex.Message.ToString());
				}
			}


			frm1.UpdateStatus("Starting IxteTix");
			StartService(null, EventArgs.Empty);

			frm1.UpdateStatus("RESTORE COMPLETE");

			frm1.Close();
		}

		private static string getwiRNSip()	
		{
			return Convert.ToString(regKey.GetValue("wirnsip", " "));
		}

		/// <summary>
		/// Enables or disables every MenuList item together, then sets Start to the opposite state
		/// so it can be used only while stopped.
		/// </summary>
		private static void SetMenuState(bool Running)
		{
			for (int i = 0; i <= MenuList.GetUpperBound(0); i++)
			{
				mobContextMenu.MenuItems[MenuList[i]].Enabled = Running;
			}

			if (Running)
			{
				mobContextMenu.MenuItems[1].Enabled = false; //start
			}
			else
			{
				mobContextMenu.MenuItems[1].Enabled = true; //start
			}
		}

		/// <summary>
		/// The service route is allowed only on NT-family platforms. The performance-counter value
		/// is set to 0 there, and a failed write (for example, without the rights to open the key)
		/// is ignored.
		/// </summary>
		private static void CheckServiceAllowed()
		{
			PlatformID platform = Environment.OSVersion.Platform;
			
			iDoService = false;	

			if (platform == PlatformID.Win32NT)
			{
				iDoService = true;
				try
				{
					RegistryKey TheKey;
					TheKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\PerfProc\\Performance", true);
					TheKey.SetValue("Disable Performance Counters", 0);
					TheKey.Close();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Runs on a timer thread: it updates the state, replaces the service controller so the
		/// next status read is fresh, and re-arms the one-shot timer by setting Interval.
		/// </summary>
		public static void mobTimer_Elapsed(Object sender, ElapsedEventArgs e)
		{
			CheckIsRunning();

			try 
			{
				if (iDoService)
				{
					mobServiceController.Refresh();
					mobServiceController.Close();
					mobServiceController = new ServiceController("IxteTix"); 
				}
				mobTimer.Interval = 1000;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
			}
		}

		/// <summary>
		/// Replaces IxteTixPath only when a string "StartupPath" value exists; otherwise it keeps
		/// the startup folder.
		/// </summary>
		public static void GetIxteTixPath()
		{
			RegistryKey softwareKey;

			softwareKey = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration");
			if ((string)softwareKey.GetValue("StartupPath") != null)
			{
				IxteTixPath = (string)softwareKey.GetValue("StartupPath", aPath);

			}
			softwareKey.Close();
		}

		/// <summary>
		/// Returns true only when a manifest entry was downloaded or marked for deletion; a new
		/// manifest alone does not count. Any error while reading entries returns false, so
		/// DoUpdates installs nothing from a partial run.
		/// </summary>
		private static bool CheckForUpdates(Updates frm1, bool allComponents)
		{
            bool updatesFound = false;
			// The staging folder is emptied before each check, so DoUpdates only installs what
			// this run downloaded.
			if (Directory.Exists(tempPath)) 
			{
				Directory.Delete(tempPath, true);
			}

			if (!Directory.Exists(tempPath)) 
			{
				Directory.CreateDirectory(tempPath);
			}
			DeleteList.Clear();

			DoBackup = Convert.ToBoolean(regKeyUpdates.GetValue("DoBackup", "true"));
			MaxBackup = Convert.ToInt32(regKeyUpdates.GetValue("MaxBackup", "0"));

			frm1.UpdateStatus("Checking File Manifest");

			string file = "files.txt";
			string aFile;
			string aFileName;

			aFileName = aPath + "\\" + file;

			DateTime lastCheck;

			// A missing manifest or a full refresh uses the baseline date, so the server's copy
			// counts as newer; otherwise the local manifest's write time is used.
			if (! File.Exists(aFileName))
			{
				lastCheck = startDate;
			}
			else
			{
				if (allComponents)
				{
					lastCheck = startDate;
				}
				else
				{
					lastCheck = getFileDate(aFileName);
				}
			}

			updatesFound = GetUpdatedFile(file, ref lastCheck, frm1, aFileName);

			if (updatesFound) 
			{
				// Reset so that only the entry checks below can report updates.
				updatesFound = false;

				frm1.UpdateStatus("New File Manifest found");
				frm1.Refresh();

				try 
				{
					StreamReader objReader = new StreamReader(tempPath + file);
					string sLine = objReader.ReadLine();

					// A downloaded manifest is used only if its first line is the expected header
					// comment; otherwise the old local manifest stays and the check ends.
					if (sLine == null || ! sLine.StartsWith("# List of current IxteTix files")) 
					{
						frm1.UpdateStatus("Invalid new File Manifest found");
						frm1.Refresh();

						objReader.Close();
						return false;
					}
					else
					{
						objReader.Close();
					}
				}
				catch (Exception ex)
				{
					frm1.UpdateStatus("ERROR Validating File Manifest: " + vbCrLf + ex.Message.ToString());
					frm1.Refresh();
					return false;
				}

				try 
				{
					if (File.Exists(aFileName)) 
					{
						File.Delete(aFileName);
					}
					File.Move(tempPath + file, aFileName);
				}
				catch(Exception ex)
				{
					frm1.UpdateStatus("ERROR Getting File Manifest: " + vbCrLf + ex.Message.ToString());
					frm1.Refresh();
					return false;
				}
				// lastCheck now holds the server time that GetUpdatedFile set through ref.
				regKeyUpdates.SetValue(file, lastCheck.ToString(culture.DateTimeFormat));
			}

			if (File.Exists(aFileName))
			{
                StreamReader objReader = null;
                try
                {
                    objReader = new StreamReader(aFileName);

                    Int32 NCount = 0;
                    string sLine = objReader.ReadLine();
                    do
                    {
                        if ((sLine.Length > 0) & (!sLine.StartsWith("#")))
                        {
                            if (sLine.ToLower().IndexOf("delete") == 0)
                            {
                                // Substring(7) drops the six-letter keyword and its space;
                                // example: "delete plugins/old.dll" becomes aPath +
                                // "\plugins\old.dll", which is queued only if it exists inside the
                                // application folder.
                                aFile = aPath + "\\" + sLine.Substring(7).Replace("/", "\\");
                                if (IsInsideFolder(aPath, aFile) && File.Exists(aFile))
                                {
                                    DeleteList.Add(aFile);
                                    frm1.UpdateStatus(aFile + " marked for DELETE");
                                    frm1.Refresh();
                                    NCount += 1;
                                    updatesFound = true;
                                }
                            }
                            else
                            {
                                if (sLine.ToLower().IndexOf("option") == 0)
                                {
                                    string[] UpdateMethod;
                                    UpdateMethod = sLine.Split(' ');

                                    string checkFile;
                                    // An "option" line applies only when its check file exists
                                    // locally: with three words the third is checked, with two
                                    // words the file itself. Example: "option plugins/a.dll
                                    // plugins/b.dll" fetches a.dll only if b.dll is present.
                                    checkFile = UpdateMethod.Length > 2 ? UpdateMethod[2] : UpdateMethod[1];

                                    checkFile = aPath + "\\" + checkFile.Replace("/", "\\");

                                    if (File.Exists(checkFile))
                                    {
                                        sLine = UpdateMethod[1];
                                    }
                                    else
                                    {
                                        sLine = "skip";
                                    }
                                }

                                if (sLine != "skip")
                                {
                                    aFile = sLine;

                                    String bFile;
                                    string cFileName;

                                    bFile = aFile.Replace("/", "\\");
                                    cFileName = aPath + "\\" + bFile;

                                    // An entry whose path resolves outside the application folder
                                    // or the staging folder (for example through "..") is reported
                                    // and skipped.
                                    if (!IsInsideFolder(aPath, cFileName) || !IsInsideFolder(tempPath, tempPath + bFile))
                                    {
                                        frm1.UpdateStatus("Skipping " + bFile);
                                        frm1.Refresh();
                                    }
                                    else
                                    {
                                        frm1.UpdateStatus("Checking " + bFile);
                                        frm1.Refresh();

                                        if (allComponents)
                                        {
                                            lastCheck = startDate;
                                        }
                                        else
                                        {
                                            // File.GetLastWriteTime returns a fixed early time
                                            // rather than throwing for a file that does not exist,
                                            // so a missing file is always fetched.
                                            lastCheck = getFileDate(cFileName);
                                        }

                                        if (GetUpdatedFile(aFile, ref lastCheck, frm1, cFileName))
                                        {
                                            frm1.UpdateStatus("New Version of " + bFile + " received");
                                            frm1.Refresh();
                                            updatesFound = true;
                                        }
                                    }
                                }
                            }
                        }

                        sLine = objReader.ReadLine();
                    } while (sLine != null);

                    objReader.Close();
                }
                catch (Exception ex)
                {
                    if (objReader != null)
                    {
                        objReader.Close();
                    }
                    frm1.UpdateStatus("ERROR during Update.  ABORTING : " + vbCrLf + ex.Message.ToString());
                    frm1.Refresh();
                    updatesFound = false;
                }
			}
			return updatesFound;
		}

		/// <summary>
		/// Compares fully resolved paths against the base with exactly one trailing separator,
		/// ignoring case. Example: base "C:\App" gives root "C:\App\"; "C:\App\..\x" resolves
		/// outside it and "C:\AppX\y" does not share the prefix, so both return false. A path that
		/// can't be resolved also returns false.
		/// </summary>
		private static bool IsInsideFolder(string baseFolder, string path)
		{
			try
			{
				string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Checks first, and downloads only when the server copy is newer; the server time written
		/// into lastCheck is passed on to become the downloaded file's timestamps.
		/// </summary>
		private static bool GetUpdatedFile(string FileName, ref DateTime lastCheck, Updates frm1, string FullFileName)
		{
			bool returnVal = false;
			if (CheckUpdatedFile(FileName, ref lastCheck, frm1, FullFileName) )
			{
				DownloadUpdatedFile(FileName, lastCheck, frm1, FullFileName);
				returnVal = true;
			}

			return returnVal;
		}

		private static bool CheckUpdatedFile(string FileName, ref DateTime lastCheck,Updates frm1, string FullFileName)
		{

			return CheckUpdatedFile(FileName, ref lastCheck, frm1, FullFileName, true);

		}

		/// <summary>
		/// Sends a conditional GET carrying lastCheck as If-Modified-Since. A success counts only
		/// if Last-Modified is later than lastCheck, which then becomes that time; example:
		/// lastCheck 10:00 and server 10:05 returns true with lastCheck set to 10:05.
		/// </summary>
		private static bool CheckUpdatedFile(string FileName, ref DateTime lastCheck, Updates frm1, string FullFileName, bool retry)
		{

			Uri remoteUri = new Uri(UpdateServerPath + FileName);
			HttpWebRequest objRequest;
			objRequest = (HttpWebRequest)WebRequest.Create(remoteUri);

			objRequest.Method = "GET";
			objRequest.UserAgent = "Mozilla/5.0 (X11; U; Linux i786; en-US; rv:1.5) Gecko/20040130 Firebox/0.8";
			objRequest.Accept = "text/html";
			objRequest.KeepAlive = false;

			objRequest.Headers.Add("Cache-Control", "no-cache");

			objRequest.IfModifiedSince = lastCheck.ToUniversalTime();

			HttpWebResponse objResponse;

			try 
			{
				objResponse = (HttpWebResponse)objRequest.GetResponse();

				if (DateTime.Compare(lastCheck, objResponse.LastModified.ToLocalTime()) < 0)
				{
					lastCheck = objResponse.LastModified.ToLocalTime();
					objResponse.Close();
					return true;
				}
				else
				{
					objResponse.Close();
					return false;
				}
			}
			catch (Exception ex)
			{
				// A 304 reply arrives as a WebException; it means the file is unchanged, so it
				// returns false rather than counting as an error.
				if (((ex is WebException) && (((WebException)ex).Response != null)) 
					&& ((HttpWebResponse)((WebException)ex).Response).StatusCode == HttpStatusCode.NotModified)
				{
					((WebException)ex).Response.Close();
					return false;
				}
				else
				{
					frm1.UpdateStatus("ERROR checking: " + FileName + " : " + vbCrLf + ex.Message.ToString());
					frm1.Refresh();
					// Any other failure is retried once after a one-second pause; a second failure
					// throws and aborts the caller's manifest loop.
					if (retry)
					{
						Thread.Sleep(1000);
						frm1.UpdateStatus("Attemping checking: " + FileName + " one more time.");
						frm1.Refresh();
						return CheckUpdatedFile(FileName, ref lastCheck, frm1, FullFileName, false);
					}
					else
					{
						throw new Exception("Couldn't check file");
					}
				}
			}

		}

		private static void DownloadUpdatedFile(string FileName, DateTime lastCheck, Updates frm1, string FullFileName)
		{
			DownloadUpdatedFile(FileName, lastCheck, frm1, FullFileName, true);
		}

		/// <summary>
		/// Downloads into the matching path under the staging folder, then stamps all three file
		/// times with the server's Last-Modified time so later checks and installs can use the
		/// file's date. It retries once and then throws.
		/// </summary>
		private static void DownloadUpdatedFile(string FileName, DateTime lastCheck, Updates frm1, string FullFileName, bool retry)
		{
			try 
			{
				WebClient Updater;
				Updater = new WebClient();
				
				// With BaseAddress set, DownloadFile resolves the relative manifest path against
				// the update server folder.
				Updater.BaseAddress = UpdateServerPath;
			
				string destPath;

				if (FileName.IndexOf("/") > 0)
				{
					// Only the first folder level of the name is created, matching what DoUpdates
					// scans when installing.
					destPath = tempPath + FileName.Substring(0, FileName.IndexOf("/"));
					if (!Directory.Exists(destPath))
					{
						Directory.CreateDirectory(destPath);
					}
				}
			
				destPath = tempPath + FileName.Replace("/", "\\");
				
				if (File.Exists(destPath))
				{
					File.Delete(destPath);
				}

				frm1.UpdateStatus("Downloading: " + FileName);
				frm1.Refresh();

				Updater.DownloadFile(FileName, destPath);

				File.SetCreationTime(destPath, lastCheck);
				File.SetLastAccessTime(destPath, lastCheck);
				File.SetLastWriteTime(destPath, lastCheck);
			}
			catch (Exception ex)
			{
				frm1.UpdateStatus("ERROR Downloading: " + FileName + " : " + vbCrLf + ex.Message.ToString());
				frm1.Refresh();
				if (retry)
				{
					Thread.Sleep(1000);
					frm1.UpdateStatus("Attemping download for: " + FileName + " one more time.");
					frm1.Refresh();
					DownloadUpdatedFile(FileName, lastCheck, frm1, FullFileName, false);
				}
				else
				{
					throw new Exception("Couldn't download file");
				}
			}
		}

		/// <summary>
		/// Tries to parse the stored date with the saved culture, then with the current culture,
		/// then with DateTime.Parse, and falls back to the baseline date if all three fail; a
		/// missing value uses the built-in default string.
		/// </summary>
		private static DateTime getRegistryDate(string regValue)
		{
			DateTime val = DateTime.Now;
			string aString = (string)regKeyUpdates.GetValue(regValue, "2005-07-10 23:59:59");
			try 
			{
				val = Convert.ToDateTime(aString, culture.DateTimeFormat);
			}
			catch 
			{
				try 
				{
					val = Convert.ToDateTime(aString);
				}
				catch 
				{
					try 
					{
						val = DateTime.Parse(aString);
					}
					catch 
					{
						val = startDate;
					}
				}
			}
			return val;
		}

		/// <summary>
		/// Returns the baseline date only if reading the write time throws.
		/// </summary>
		private static DateTime getFileDate(string file)
		{
			DateTime val = startDate;
			try 
			{
				val = File.GetLastWriteTime(file);
			}
			catch {}
			return val;
		}

		public static void OnApplicationExit(object sender, EventArgs e)
		{
			try 
			{
				// In process mode the controller was never created; the empty catch absorbs that
				// case.
				mobServiceController.Close();
			}
			catch {}
		}
	}
}

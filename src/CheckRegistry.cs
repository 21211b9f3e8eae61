/*
 * Prepares the IxteTix settings tree under HKEY_LOCAL_MACHINE at startup. CheckReg opens or
 * creates each key and writes a default for every value it handles that is missing, and it can
 * also check the configured server address. CheckIP compares that address with the local host's
 * IPv4 addresses and uses PortAvailable to try binding the configured port. GetDNS asks WMI for
 * the DNS servers of the adapter holding that address, which seeds a missing dnsserver value, and
 * GetUnixTimeZone builds the default UserTimeZone string. Every step reports through Log, which
 * writes to the console and to the shared static logWriter; CheckReg opens that writer at its
 * start and closes it at its end, so unless other code assigns it, Log calls outside that window
 * reach only the console.
 */
using System;
using System.Windows.Forms;
using System.Management;
using Microsoft.Win32;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace IxteTix
{
    /// <summary>
    /// Makes sure every IxteTix registry key and value exists, filling in defaults, and checks the
    /// configured server address. Existing values are left as they are, except StartupPath, which
    /// is always rewritten, the entries that are deleted, and ntpip when it equals the server
    /// address.
    /// </summary>
    public class CheckRegistry
    {
        /// <summary>
        /// Folder of the running executable, read once when the class is first used. It names the
        /// startup log file, is written to StartupPath on every run, and becomes the default Photos
        /// Directory.
        /// </summary>
        static String aPath = Application.StartupPath;
        /// <summary>
        /// Null until CheckReg opens it. After CheckReg closes it, the field still holds the closed
        /// writer, so later Log writes to it throw inside Log's catch and the line goes only to the
        /// console.
        /// </summary>
        static public System.IO.StreamWriter logWriter = null;

        /// <summary>
        /// All members are static, so an instance carries no state of its own.
        /// </summary>
        public CheckRegistry() { }

        /// <summary>
        /// Call this before anything reads the IxteTix settings. It returns the address check result
        /// when checkip is true, and true otherwise. Every default is written only when its value
        /// is absent, so running this again changes nothing the user has set.
        /// </summary>
        public static bool CheckReg(bool checkip) 
        {
            try
            {
                // The true argument appends, so each run adds to the same file, and
                // Encoding.Default is the system's default code page. If the file cannot be
                // opened, for example because the folder is not writable, logWriter stays null and
                // logging goes to the console only.
                logWriter = new System.IO.StreamWriter(aPath + "\\ixtetix.startup.log", true, System.Text.Encoding.Default);
            }
            catch { }

            Log("Checking IxteTix Registry settings");
            
            // The key is opened writable. No registry call in CheckReg is wrapped in a try, so a
            // permission or access failure here or below propagates to the caller of CheckReg.
            RegistryKey registryKeySoftware = Registry.LocalMachine.OpenSubKey("Software\\IxteTix", true);
            if (registryKeySoftware == null)
            {
                registryKeySoftware = Registry.LocalMachine.CreateSubKey("Software\\IxteTix");
            }

            // configured is set to "false" only at the moment the configuration key is created.
            // Nothing else in this method defaults it, so an existing configuration key that lacks
            // configured keeps lacking it.
            RegistryKey registryKeyConfig = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\configuration", true);
            if (registryKeyConfig == null)
            {
                registryKeyConfig = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\configuration");
                registryKeyConfig.SetValue("configured", "false");
            }

            // Stays empty unless the adapter lookup below yields a first DNS server, and it is
            // written only when dnsserver is absent.
            string dns = "";

            // 80 is both the fallback port used for the address check and the value written back
            // when wirnsport cannot be read.
            int ixtetixServerPort = 80;
            try 
            {
                // An absent value makes GetValue return null and ToString throw
                // NullReferenceException, while text such as "abc" throws FormatException and a
                // number too large for int throws OverflowException. Each of these lands in the
                // catch, which overwrites wirnsport with "80" and leaves the port at 80. A stored
                // "8080" parses to 8080 and is left untouched.
                ixtetixServerPort = int.Parse(registryKeyConfig.GetValue("wirnsport").ToString());
            }
            catch { registryKeyConfig.SetValue("wirnsport", "80"); }
            
            // Null when wirnsip is absent. The cast throws InvalidCastException if the value was
            // stored as a non-string registry type.
            string tmpIP = (string)registryKeyConfig.GetValue("wirnsip");   
            if (checkip)
            {
                try
                {
                    // CheckIP returns false at once for a null or empty address. If the call
                    // throws instead, checkip keeps its incoming value true, so the caller sees
                    // success.
                    checkip = CheckIP(tmpIP, ixtetixServerPort, registryKeyConfig);
                }
                catch { }
            }
            else
            {
                // With the check turned off, the method reports true no matter what address is
                // stored.
                checkip = true;
            }

            // The lookup runs only when dnsserver is absent. When no adapter matches, GetDNS
            // leaves dnses null, so dnses[0] throws NullReferenceException, the catch swallows it,
            // and an empty string is stored. Because an empty string is not null, later runs keep
            // that empty value and do not repeat the lookup.
            if ((string)registryKeyConfig.GetValue("dnsserver") == null)
            {
                try
                {
                    string[] ipAdresses;
                    string[] dnses;

                    // A match guarantees dnses is non-empty, so indexing element 0 is valid on the
                    // success path.
                    GetDNS(tmpIP, out ipAdresses, out dnses);
                    dns = dnses[0];
                }
                catch (Exception)
                {

                }
                registryKeyConfig.SetValue("dnsserver", dns);      
            }

            // From here on, each default is skipped whenever GetValue returns any string,
            // including an empty one; only a truly absent value counts as missing. Every (string)
            // cast in these checks throws InvalidCastException out of CheckReg if a value was
            // stored as a DWORD or another non-string type.
            if ((string)registryKeyConfig.GetValue("dnsttl") == null)
            {
                registryKeyConfig.SetValue("dnsttl", "86400");
            }

            // Written on every run, unlike the defaults around it, so the value always names the
            // folder the program is running from now, even after the program is moved.
            registryKeyConfig.SetValue("StartupPath", aPath);

            if ((string)registryKeyConfig.GetValue("debug") == null)
            {
                registryKeyConfig.SetValue("debug", "false");
            }

            if (((string)registryKeyConfig.GetValue("ntpip", "") == (string)registryKeyConfig.GetValue("wirnsip", "")) || (string)registryKeyConfig.GetValue("ntpip") == null)
            {
                registryKeyConfig.SetValue("ntpip", "pool.ntp.org");
            }

            if ((string)registryKeyConfig.GetValue("doNTP") == null)
            {
                registryKeyConfig.SetValue("doNTP", "1");
            }
        
            if ((string)registryKeyConfig.GetValue("doNTPproxy") == null)
            {
                registryKeyConfig.SetValue("doNTPproxy", "1");
            }

            if ((string)registryKeyConfig.GetValue("doPhotoGuide") == null)
            {
                registryKeyConfig.SetValue("doPhotoGuide", "1");
            }

            if ((string)registryKeyConfig.GetValue("doDbCheck") == null)
            {
                registryKeyConfig.SetValue("doDbCheck", "1");
            }

            if ((string)registryKeyConfig.GetValue("doDNS") == null)
            {
                registryKeyConfig.SetValue("doDNS", "1");
            }

            if ((string)registryKeyConfig.GetValue("UserTimeZone") == null)
            {
                // Computed only on the first run. A later change of the machine's time zone does
                // not update the stored string.
                registryKeyConfig.SetValue("UserTimeZone", GetUnixTimeZone());
            }

            if ((string)registryKeyConfig.GetValue("doUserTimeZone") == null)
            {
                registryKeyConfig.SetValue("doUserTimeZone", "false");
            }

            if ((string)registryKeyConfig.GetValue("datadirectdays") == null)
            {
                registryKeyConfig.SetValue("datadirectdays", "14");
            }

            if ((string)registryKeyConfig.GetValue("SerialControl") == null)
            {
                registryKeyConfig.SetValue("SerialControl", "false");
            }

            if ((string)registryKeyConfig.GetValue("GuideTimer") == null)
            {
                // Today's local date with a fixed time of 10:15:00. The "yyy" specifier prints the
                // year with at least three digits, so a four-digit year appears in full.
                registryKeyConfig.SetValue("GuideTimer", String.Format("{0:yyy-MM-dd} 10:15:00", DateTime.Now));
            }

            if ((string)registryKeyConfig.GetValue("GetNextCall") == null)
            {
                registryKeyConfig.SetValue("GetNextCall", "02:00");
            }

            if ((string)registryKeyConfig.GetValue("NextCallStartTime") == null)
            {
                registryKeyConfig.SetValue("NextCallStartTime", "45");
            }

            if ((string)registryKeyConfig.GetValue("ForceGetNextCall") == null)
            {
                registryKeyConfig.SetValue("ForceGetNextCall", "false");
            }

            if ((string)registryKeyConfig.GetValue("DownloadTimer") == null)
            {
                registryKeyConfig.SetValue("DownloadTimer", "23:00");
            }

            if ((string)registryKeyConfig.GetValue("DownloadPowerOff") == null)
            {
                registryKeyConfig.SetValue("DownloadPowerOff", "true");
            }

            if ((string)registryKeyConfig.GetValue("PreferIVSProvider") == null)
            {
                registryKeyConfig.SetValue("PreferIVSProvider", "false");
            }

            if ((string)registryKeyConfig.GetValue("DownloadAll") == null)
            {
                registryKeyConfig.SetValue("DownloadAll", "false");
            }

            if ((string)registryKeyConfig.GetValue("ConfirmDelete") == null)
            {
                registryKeyConfig.SetValue("ConfirmDelete", "true");
            }

            if ((string)registryKeyConfig.GetValue("SimpleInterface") == null)
            {
                registryKeyConfig.SetValue("SimpleInterface", "false");
            }

            if ((string)registryKeyConfig.GetValue("SuppressTimes") == null)
            {
                registryKeyConfig.SetValue("SuppressTimes", "true");
            }

            if ((string)registryKeyConfig.GetValue("ispport") == null)
            {
                registryKeyConfig.SetValue("ispport", "0");
            }

            if ((string)registryKeyConfig.GetValue("ispForDVA") == null)
            {
                registryKeyConfig.SetValue("ispForDVA", "false");
            }

            if ((string)registryKeyConfig.GetValue("DoLogin") == null)
            {
                registryKeyConfig.SetValue("DoLogin", "false");
            }

            if ((string)registryKeyConfig.GetValue("allowRemoteSecurity") == null)
            {
                registryKeyConfig.SetValue("allowRemoteSecurity", "true");
            }
            
            if ((string)registryKeyConfig.GetValue("backupDB") == null)
            {
                registryKeyConfig.SetValue("backupDB", "false");
            }

            if ((string)registryKeyConfig.GetValue("NetConnect") == null)
            {
                registryKeyConfig.SetValue("NetConnect", "false");
            }

            if ((string)registryKeyConfig.GetValue("netPowerDown") == null)
            {
                registryKeyConfig.SetValue("netPowerDown", "true");
            }

            if ((string)registryKeyConfig.GetValue("LocalShowsReadOnly") == null)
            {
                registryKeyConfig.SetValue("LocalShowsReadOnly", "true");
            }

            if ((string)registryKeyConfig.GetValue("NetConnectTime") == null)
            {
                registryKeyConfig.SetValue("NetConnectTime", "1|01:15");
            }

            if ((string)registryKeyConfig.GetValue("awayMode") == null)
            {
                registryKeyConfig.SetValue("awayMode", "false");
            }
            
            if ((string)registryKeyConfig.GetValue("upnpServer") == null)
            {
                registryKeyConfig.SetValue("upnpServer", "true");
            }

            if ((string)registryKeyConfig.GetValue("ur") == null)
            {
                registryKeyConfig.SetValue("ur", "false");
            }

            if ((string)registryKeyConfig.GetValue("up") == null)
            {
                registryKeyConfig.SetValue("up", "false");
            }

            if ((string)registryKeyConfig.GetValue("PutXact") == null)
            {
                registryKeyConfig.SetValue("PutXact", "true");
            }

            if ((string)registryKeyConfig.GetValue("RefreshInterval") == null)
            {
                registryKeyConfig.SetValue("RefreshInterval", "4");
            }

            if ((string)registryKeyConfig.GetValue("Offset1") == null)
            {
                registryKeyConfig.SetValue("Offset1", "0");
            }

            if ((string)registryKeyConfig.GetValue("Offset2") == null)
            {
                registryKeyConfig.SetValue("Offset2", "1000");
            }

            if ((string)registryKeyConfig.GetValue("Offset3") == null)
            {
                registryKeyConfig.SetValue("Offset3", "2000");
            }

            if ((string)registryKeyConfig.GetValue("IVSTracker") == null)
            {
                registryKeyConfig.SetValue("IVSTracker", "false");
            }

            if ((string)registryKeyConfig.GetValue("ThrottleRate") == null)
            {
                registryKeyConfig.SetValue("ThrottleRate", "921600");
            }

            if ((string)registryKeyConfig.GetValue("VacationMode") == null)
            {
                registryKeyConfig.SetValue("VacationMode", "false");
            }

            if ((string)registryKeyConfig.GetValue("serialNumber") == null)
            {
                Random rnd = new Random();
                // Random.Next excludes its upper bound, so the number runs from 0 to 9999998, and
                // the "0000000" format pads it to seven digits: 42 becomes "0000042". The serial
                // is written once and kept on later runs, so it does not change between restarts.
                string newSerial = "RTV5516A5AA" + rnd.Next(0, 9999999).ToString("0000000");
                registryKeyConfig.SetValue("serialNumber", newSerial.ToUpper());
            }

            if ((string)registryKeyConfig.GetValue("IVSMagic") == null)
            {
                registryKeyConfig.SetValue("IVSMagic", "not_found:8080");
            }

            if ((string)registryKeyConfig.GetValue("rtvVer") == null)
            {
                registryKeyConfig.SetValue("rtvVer", "3"); 
            }

            if ((string)registryKeyConfig.GetValue("uuid") == null)
            {
                // Generated once. Later runs find the value present, so the identifier stays fixed
                // for this machine.
                registryKeyConfig.SetValue("uuid", Guid.NewGuid().ToString());
            }

            if ((string)registryKeyConfig.GetValue("upnpHost") == null)
            {
                // Captures the host name at first run. Renaming the computer later does not update
                // this value.
                registryKeyConfig.SetValue("upnpHost", Dns.GetHostName());
            }

            if ((string)registryKeyConfig.GetValue("showPriorities") == null)
            {
                registryKeyConfig.SetValue("showPriorities", "false");
            }

            if ((string)registryKeyConfig.GetValue("DoServeGuideData") == null)
            {
                registryKeyConfig.SetValue("DoServeGuideData", "true");
            }

            if ((string)registryKeyConfig.GetValue("ServeMaxDescription") == null)
            {
                registryKeyConfig.SetValue("ServeMaxDescription", "false");
            }

            if ((string)registryKeyConfig.GetValue("ServeMaxAvailDescription") == null)
            {
                registryKeyConfig.SetValue("ServeMaxAvailDescription", "false");
            }

            if ((string)registryKeyConfig.GetValue("ProxyZap2itChannels") == null)
            {
                registryKeyConfig.SetValue("ProxyZap2itChannels", "false");
            }

            if ((string)registryKeyConfig.GetValue("IxteTixStartTime") == null)
            {
                // SetValue given a DateTime stores its ToString text as a string value, in the
                // current culture's format, so the (string) cast succeeds on later runs.
                registryKeyConfig.SetValue("IxteTixStartTime", DateTime.Now);
            }

            if ((string)registryKeyConfig.GetValue("RepeatDays") == null)
            {
                registryKeyConfig.SetValue("RepeatDays", "0");
            }

            if ((string)registryKeyConfig.GetValue("RepeatHasEpTitle") == null)
            {
                registryKeyConfig.SetValue("RepeatHasEpTitle", "false");
            }

            if ((string)registryKeyConfig.GetValue("FlagAntenna") == null)
            {
                // FlagLocalBroadcast is not defaulted anywhere here. When it is absent, the
                // "false" fallback selects "satellite". Convert.ToBoolean accepts "true" or
                // "false" in any case, but any other text throws FormatException, which is not
                // caught and ends CheckReg.
                if(Convert.ToBoolean((string)registryKeyConfig.GetValue("FlagLocalBroadcast", "false")))
                    registryKeyConfig.SetValue("FlagAntenna", "antenna");
                else
                    registryKeyConfig.SetValue("FlagAntenna", "satellite");
            }

            if ((string)registryKeyConfig.GetValue("poopHDTVflag") == null)
            {
                registryKeyConfig.SetValue("poopHDTVflag", "false");
            }

            if ((string)registryKeyConfig.GetValue("SmartDownload") == null)
            {
                registryKeyConfig.SetValue("SmartDownload", "true");
            }

            if ((string)registryKeyConfig.GetValue("GuideUpdated") == null)
            {
                registryKeyConfig.SetValue("GuideUpdated", "Failed");
            }

            if ((string)registryKeyConfig.GetValue("ToDoUpdated") == null)
            {
                registryKeyConfig.SetValue("ToDoUpdated", "");
            }

            if ((string)registryKeyConfig.GetValue("GuideRefreshed") == null)
            {
                registryKeyConfig.SetValue("GuideRefreshed", "");
            }

            if ((string)registryKeyConfig.GetValue("ShowSendProtection") == null)
            {
                registryKeyConfig.SetValue("ShowSendProtection", "false");
            }

            if ((string)registryKeyConfig.GetValue("SkipLogon") == null)
            {
                registryKeyConfig.SetValue("SkipLogon", "");
            }

            if ((string)registryKeyConfig.GetValue("OnlyWiRNSforDVA") == null)
            {
                registryKeyConfig.SetValue("OnlyWiRNSforDVA", "false");
            }

            if ((string)registryKeyConfig.GetValue("AddISN") == null)
            {
                registryKeyConfig.SetValue("AddISN", "true");
            }

            if ((string)registryKeyConfig.GetValue("Favorite") == null)
            {
                registryKeyConfig.SetValue("Favorite", "All Channels");
            }

            if ((string)registryKeyConfig.GetValue("GuideReplay") == null)
            {
                registryKeyConfig.SetValue("GuideReplay", "");
            }

            if ((string)registryKeyConfig.GetValue("GroupReplayGuide") == null)
            {
                registryKeyConfig.SetValue("GroupReplayGuide", "false");
            }

            if ((string)registryKeyConfig.GetValue("TotalReplayGuide") == null)
            {
                registryKeyConfig.SetValue("TotalReplayGuide", "false");
            }

            if ((string)registryKeyConfig.GetValue("ReplayGuideSort") == null)
            {
                registryKeyConfig.SetValue("ReplayGuideSort", "program,episode,startTimeGMT,Category");
            }

            if ((string)registryKeyConfig.GetValue("ReplayGuideDays") == null)
            {
                registryKeyConfig.SetValue("ReplayGuideDays", "0");
            }

            if ((string)registryKeyConfig.GetValue("DateFormat") == null)
            {
                registryKeyConfig.SetValue("DateFormat", "");
            }

            if ((string)registryKeyConfig.GetValue("TimeFormat") == null)
            {
                registryKeyConfig.SetValue("TimeFormat", "");
            }

            if ((string)registryKeyConfig.GetValue("IVSTrackerFrequency") == null)
            {
                registryKeyConfig.SetValue("IVSTrackerFrequency", "60");
            }

            if ((string)registryKeyConfig.GetValue("IVSThrottleRate") == null)
            {
                registryKeyConfig.SetValue("IVSThrottleRate", "0");
            }

            if ((string)registryKeyConfig.GetValue("DDblockedTime") == null)
            {
                DateTime now = DateTime.Now;
                // The same moment is formatted twice, once for the date part and once for the time
                // part, giving text of the form yyyy-MM-dd HH:mm:ss.
                registryKeyConfig.SetValue("DDblockedTime", String.Format("{0:yyyy-MM-dd} {1:HH:mm:ss}", now, now));
            }

            if ((string)registryKeyConfig.GetValue("DDsuggestedTime") == null)
            {
                DateTime now = DateTime.Now;
                // Takes its own reading of the clock, so on a first run this value and
                // DDblockedTime can differ slightly.
                registryKeyConfig.SetValue("DDsuggestedTime", String.Format("{0:yyyy-MM-dd} {1:HH:mm:ss}", now, now));
            }

            if ((string)registryKeyConfig.GetValue("ToDoZones") == null)
            {
                registryKeyConfig.SetValue("ToDoZones", "true");
            }

            if ((string)registryKeyConfig.GetValue("DoStreaming") == null)
            {
                registryKeyConfig.SetValue("DoStreaming", "true");
            }

            if ((string)registryKeyConfig.GetValue("UseVLC") == null)
            {
                registryKeyConfig.SetValue("UseVLC", "false");
            }

            if ((string)registryKeyConfig.GetValue("JITdays") == null)
            {
                registryKeyConfig.SetValue("JITdays", "14");
            }

            if ((string)registryKeyConfig.GetValue("JITFactor") == null)
            {
                registryKeyConfig.SetValue("JITFactor", "1");
            }

            if ((string)registryKeyConfig.GetValue("DisableNTP") == null)
            {
                registryKeyConfig.SetValue("DisableNTP", "true");
            }

            if ((string)registryKeyConfig.GetValue("DisableDNS") == null)
            {
                registryKeyConfig.SetValue("DisableDNS", "true");
            }

            if ((string)registryKeyConfig.GetValue("NTPListenAll") == null)
            {
                registryKeyConfig.SetValue("NTPListenAll", "false");
            }

            if ((string)registryKeyConfig.GetValue("DNSListenAll") == null)
            {
                registryKeyConfig.SetValue("DNSListenAll", "false");
            }

            if ((string)registryKeyConfig.GetValue("IVSAutoReceive") == null)
            {
                registryKeyConfig.SetValue("IVSAutoReceive", "false");
            }

            if ((string)registryKeyConfig.GetValue("MaxReceives") == null)
            {
                registryKeyConfig.SetValue("MaxReceives", "3");
            }

            if ((string)registryKeyConfig.GetValue("IVSCategory") == null)
            {
                registryKeyConfig.SetValue("IVSCategory", "Uncategorized");
            }

            if ((string)registryKeyConfig.GetValue("MaxLogBackups") == null)
            {
                registryKeyConfig.SetValue("MaxLogBackups", "5");
            }

            if ((string)registryKeyConfig.GetValue("doFileWatcher") == null)
            {
                registryKeyConfig.SetValue("doFileWatcher", "true");
            }

            if ((string)registryKeyConfig.GetValue("doPoopliUpdate") == null)
            {
                registryKeyConfig.SetValue("doPoopliUpdate", "true");
            }

            if ((string)registryKeyConfig.GetValue("GuideHours") == null)
            {
                registryKeyConfig.SetValue("GuideHours", "6");
            }

            if ((string)registryKeyConfig.GetValue("GuideHourSegments") == null)
            {
                registryKeyConfig.SetValue("GuideHourSegments", "4");
            }

            if ((string)registryKeyConfig.GetValue("GuideSnap") == null)
            {
                registryKeyConfig.SetValue("GuideSnap", "false");
            }

            if ((string)registryKeyConfig.GetValue("PersonalToDo") == null)
            {
                registryKeyConfig.SetValue("PersonalToDo", "true");
            }

            if ((string)registryKeyConfig.GetValue("ShowRecentRec") == null)
            {
                registryKeyConfig.SetValue("ShowRecentRec", "true");
            }

            if ((string)registryKeyConfig.GetValue("UpdateFlags") == null)
            {
                registryKeyConfig.SetValue("UpdateFlags", "true");
            }

            if ((string)registryKeyConfig.GetValue("globalNum") == null)
            {
                registryKeyConfig.SetValue("globalNum", "(800) 555-0100");
            }

            if ((string)registryKeyConfig.GetValue("localNum") == null)
            {
                registryKeyConfig.SetValue("localNum", "(123) 555-0100");
            }

            // pageformat and splash are opened relative to the configuration key, so they live
            // beneath Software\IxteTix\configuration.
            RegistryKey registryKeyPage = registryKeyConfig.OpenSubKey("pageformat", true);
            // Like the other subkeys, pageformat is opened writable and created only when absent.
            if (registryKeyPage == null)
            {
                registryKeyPage = registryKeyConfig.CreateSubKey("pageformat");
            }

            if ((string)registryKeyPage.GetValue("Background") == null)
            {
                // Every pageformat default passes through ToUpper. Here "transparent" is stored as
                // "TRANSPARENT". The hex colours below are already uppercase and do not change.
                registryKeyPage.SetValue("Background", "transparent".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("Text") == null)
            {
                registryKeyPage.SetValue("Text", "#000000".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("LightRow") == null)
            {
                registryKeyPage.SetValue("LightRow", "#CCCCFF".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("DarkRow") == null)
            {
                registryKeyPage.SetValue("DarkRow", "#9999FF".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("PageHeader") == null)
            {
                registryKeyPage.SetValue("PageHeader", "#29414A".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("PageHeaderText") == null)
            {
                registryKeyPage.SetValue("PageHeaderText", "#FFFFFF".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("Duplicate") == null)
            {
                registryKeyPage.SetValue("Duplicate", "#FFCC33".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("dlLater") == null)
            {
                registryKeyPage.SetValue("dlLater", "#66FF33".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("Downloading") == null)
            {
                registryKeyPage.SetValue("Downloading", "#CCFF99".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("Downloaded") == null)
            {
                registryKeyPage.SetValue("Downloaded", "#99CC66".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("DuplicateDL") == null)
            {
                registryKeyPage.SetValue("DuplicateDL", "#FFCCFF".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("Deleted") == null)
            {
                registryKeyPage.SetValue("Deleted", "#FF0000".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("MenuLabelOn") == null)
            {
                registryKeyPage.SetValue("MenuLabelOn", "#73A2FF".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("MenuLabelOff") == null)
            {
                registryKeyPage.SetValue("MenuLabelOff", "#336699".ToUpper());
            }
                
            if ((string)registryKeyPage.GetValue("MenuItemOn") == null)
            {
                registryKeyPage.SetValue("MenuItemOn", "#D69A18".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("MenuItemOff") == null)
            {
                registryKeyPage.SetValue("MenuItemOff", "#336699".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("MenuText") == null)
            {
                registryKeyPage.SetValue("MenuText", "#FFFFFF".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("CustomToDo") == null)
            {
                // Stored as "FALSE". Convert.ToBoolean and bool.Parse ignore case and accept it,
                // but an ordinal comparison with "false" would not match.
                registryKeyPage.SetValue("CustomToDo", "false".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("todoNo") == null)
            {
                registryKeyPage.SetValue("todoNo", "#FF0000".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("todoAlready") == null)
            {
                registryKeyPage.SetValue("todoAlready", "#64FA0A".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("todoEarlier") == null)
            {
                registryKeyPage.SetValue("todoEarlier", "#F9972B".ToUpper());
            }

            if ((string)registryKeyPage.GetValue("todoMaybe") == null)
            {
                registryKeyPage.SetValue("todoMaybe", "#FFFF00".ToUpper());
            }

            RegistryKey registryKeySplash = registryKeyConfig.OpenSubKey("splash", true);
            if (registryKeySplash == null)
            {
                registryKeySplash = registryKeyConfig.CreateSubKey("splash");
            }

            if ((string)registryKeySplash.GetValue("Increment") == null)
            {
                // Kept as text, so a reader has to parse it as a decimal number.
                registryKeySplash.SetValue("Increment", "0.0015");
            }

            if ((string)registryKeySplash.GetValue("Percents") == null)
            {
                // An empty string counts as present, so an empty Percents survives every later run
                // unchanged.
                registryKeySplash.SetValue("Percents", "");
            }

            if ((string)registryKeySplash.GetValue("showsplash") == null)
            {
                registryKeySplash.SetValue("showsplash", "false");
            }

            // updates, email, WebProxy and Photos are opened by their full path from
            // HKEY_LOCAL_MACHINE, not relative to the configuration key, so they sit beside it
            // under Software\IxteTix.
            RegistryKey registryKeyUpdates = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\updates", true);
            if (registryKeyUpdates == null)
            {
                registryKeyUpdates = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\updates");
            }

            if ((string)registryKeyUpdates.GetValue("LastCheck") == null)
            {
                // DateTime.ToString uses the current culture's format, so anything that parses
                // LastCheck has to use a matching culture.
                registryKeyUpdates.SetValue("LastCheck", DateTime.Now.ToString());
            }

            if ((string)registryKeyUpdates.GetValue("CheckInterval") == null)
            {
                registryKeyUpdates.SetValue("CheckInterval", "0");
            }

            if ((string)registryKeyUpdates.GetValue("TimeToCheck") == null)
            {
                registryKeyUpdates.SetValue("TimeToCheck", "03:00");
            }

            if ((string)registryKeyUpdates.GetValue("DoBackup") == null)
            {
                registryKeyUpdates.SetValue("DoBackup", "true");
            }

            if ((string)registryKeyUpdates.GetValue("MaxBackup") == null)
            {
                registryKeyUpdates.SetValue("MaxBackup", "5");
            }

            if ((string)registryKeyUpdates.GetValue("SuppressStatus") == null)
            {
                registryKeyUpdates.SetValue("SuppressStatus", "false");
            }                        

            RegistryKey registryKeyEmail = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\email", true);
            if (registryKeyEmail == null)
            {
                registryKeyEmail = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\email");             
            }

            // CheckMail is deleted whenever it is present, and CheckEmail is defaulted just below,
            // so after a run only CheckEmail remains. The old value is not carried over.
            if ((string)registryKeyEmail.GetValue("CheckMail") != null)
            {
                registryKeyEmail.DeleteValue("CheckMail");
            }

            if ((string)registryKeyEmail.GetValue("CheckEmail") == null)
            {
                registryKeyEmail.SetValue("CheckEmail", "false");
            }

            if ((string)registryKeyEmail.GetValue("Method") == null)
            {
                registryKeyEmail.SetValue("Method", "pop3");
            }

            if ((string)registryKeyEmail.GetValue("Delete") == null)
            {
                registryKeyEmail.SetValue("Delete", "false");
            }

            if ((string)registryKeyEmail.GetValue("MarkAsRead") == null)
            {
                registryKeyEmail.SetValue("MarkAsRead", "false");
            }

            if ((string)registryKeyEmail.GetValue("CheckInterval") == null)
            {
                registryKeyEmail.SetValue("CheckInterval", "0");
            }           

            if ((string)registryKeyEmail.GetValue("Account") == null)
            {
                registryKeyEmail.SetValue("Account", "");
            }

            // Password is deleted whenever it is present, and EPassword gets an empty default.
            // Nothing is copied from Password into EPassword before the deletion.
            if ((string)registryKeyEmail.GetValue("Password") != null)
            {
                registryKeyEmail.DeleteValue("Password");
            }

            if ((string)registryKeyEmail.GetValue("EPassword") == null)
            {
                registryKeyEmail.SetValue("EPassword", "");
            }

            if ((string)registryKeyEmail.GetValue("Server") == null)
            {
                registryKeyEmail.SetValue("Server", "");
            }

            if ((string)registryKeyEmail.GetValue("Poopli") == null)
            {
                registryKeyEmail.SetValue("Poopli", "false");
            }

            if ((string)registryKeyEmail.GetValue("useSSL") == null)
            {
                registryKeyEmail.SetValue("useSSL", "false");
            }

            if ((string)registryKeyEmail.GetValue("SendEmail") == null)
            {
                registryKeyEmail.SetValue("SendEmail", "false");
            }        

            if ((string)registryKeyEmail.GetValue("SMTPServer") == null)
            {
                registryKeyEmail.SetValue("SMTPServer", "");
            }

            if ((string)registryKeyEmail.GetValue("SMTPAccount") == null)
            {
                registryKeyEmail.SetValue("SMTPAccount", "");
            }

            if ((string)registryKeyEmail.GetValue("SMTPPassword") == null)
            {
                registryKeyEmail.SetValue("SMTPPassword", "");
            }

            if ((string)registryKeyEmail.GetValue("SMTPFrom") == null)
            {
                registryKeyEmail.SetValue("SMTPFrom", "monitor@mailhost.example");
            }

            if ((string)registryKeyEmail.GetValue("SMTPTo") == null)
            {
                registryKeyEmail.SetValue("SMTPTo", "");
            }

            // The VLC key is only ensured to exist. No values are defaulted in it.
            RegistryKey registryKeyVlc = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\VLC", true);
            if (registryKeyVlc == null)
            {
                registryKeyVlc = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\VLC");
            }

            RegistryKey registryKeyWebProxy = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\WebProxy", true);
            if (registryKeyWebProxy == null)
            {
                registryKeyWebProxy = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\WebProxy");
            }

            if ((string)registryKeyWebProxy.GetValue("UseProxy") == null)
            {
                registryKeyWebProxy.SetValue("UseProxy", "false");
            }


            if ((string)registryKeyWebProxy.GetValue("winProxy") == null)
            {
                registryKeyWebProxy.SetValue("winProxy", "false");
            }

            if ((string)registryKeyWebProxy.GetValue("ProxyHost") == null)
            {
                registryKeyWebProxy.SetValue("ProxyHost", "");
            }

            if ((string)registryKeyWebProxy.GetValue("ProxyPort") == null)
            {
                registryKeyWebProxy.SetValue("ProxyPort", "8080");
            }

            if ((string)registryKeyWebProxy.GetValue("ProxyUser") == null)
            {
                registryKeyWebProxy.SetValue("ProxyUser", "");
            }

            if ((string)registryKeyWebProxy.GetValue("ProxyPassword") == null)
            {
                registryKeyWebProxy.SetValue("ProxyPassword", "");
            }

            if ((string)registryKeyWebProxy.GetValue("ProxyDomain") == null)
            {
                registryKeyWebProxy.SetValue("ProxyDomain", "");
            }

            RegistryKey registryKeyPhotos = Registry.LocalMachine.OpenSubKey("Software\\IxteTix\\Photos", true);
            if (registryKeyPhotos == null)
            {
                registryKeyPhotos = Registry.LocalMachine.CreateSubKey("Software\\IxteTix\\Photos");
            }

            if ((string)registryKeyPhotos.GetValue("Directory") == null)
            {
                // Unlike StartupPath, this value is set only when absent, so it keeps the folder
                // from the first run even if the program later moves.
                registryKeyPhotos.SetValue("Directory", aPath);
            }

            if ((string)registryKeyPhotos.GetValue("LastReplay") == null)
            {
                registryKeyPhotos.SetValue("LastReplay", "");
            }

            if ((string)registryKeyPhotos.GetValue("LastReplayPath") == null)
            {
                registryKeyPhotos.SetValue("LastReplayPath", "");
            }

            if ((string)registryKeyPhotos.GetValue("photoHeight") == null)
            {
                registryKeyPhotos.SetValue("photoHeight", "20");
            }

            if ((string)registryKeyPhotos.GetValue("leftShowFolder") == null)
            {
                registryKeyPhotos.SetValue("leftShowFolder", "");
            }

            if ((string)registryKeyPhotos.GetValue("rightShowFolder") == null)
            {
                registryKeyPhotos.SetValue("rightShowFolder", "");
            }

            if ((string)registryKeyPhotos.GetValue("FolderHeight") == null)
            {
                registryKeyPhotos.SetValue("FolderHeight", "20");
            }

            // The subkeys are closed before their parent Software\IxteTix key. A failure on one
            // Close skips the remaining closes, and the error is ignored.
            try
            {
                if (registryKeyConfig != null) registryKeyConfig.Close();
                if (registryKeyPage != null) registryKeyPage.Close();
                if (registryKeySplash != null) registryKeySplash.Close();
                if (registryKeyUpdates != null) registryKeyUpdates.Close();
                if (registryKeyEmail != null) registryKeyEmail.Close();
                if (registryKeyVlc != null) registryKeyVlc.Close();
                if (registryKeyWebProxy != null) registryKeyWebProxy.Close();
                if (registryKeyPhotos != null) registryKeyPhotos.Close();
                if (registryKeySoftware != null) registryKeySoftware.Close();
            }
            catch { }

            Log("Checking IxteTix Registry complete");
            // If the writer never opened, logWriter is null here, Close throws
            // NullReferenceException, and the catch hides it. The field is not reset to null
            // afterwards.
            try {logWriter.Close();}
            catch { }
            // Either CheckIP's result, or true when the check was skipped or threw.
            return checkip;
        }

        /// <summary>
        /// Queries WMI for each network adapter's configuration and stops at the first adapter
        /// whose first IP address equals hostIP and that has a non-empty DNS search order. Only
        /// element 0 of each adapter's address list is compared. The out arrays hold that adapter's
        /// values, and both are null when no adapter matches.
        /// </summary>
        private static void GetDNS(string hostIP, out string[] ipAdresses, out string[] dnses)
        {
            Log("Getting DNS Server");
            ipAdresses = null;
            dnses = null;

            // Win32_NetworkAdapterConfiguration has one instance per network adapter. For adapters
            // without IP settings, the IPAddress and DNSServerSearchOrder properties come back
            // null.
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moReturn = mc.GetInstances();

            foreach (ManagementObject mo in moReturn)
            {
                // Both out arrays are overwritten for each adapter, so they point at the values of
                // whichever adapter was read most recently.
                ipAdresses = (string[])mo["IPAddress"];
                dnses = (string[])mo["DNSServerSearchOrder"];

                // We are only concerned with the IP address in passed as parameter
                if (ipAdresses != null && ipAdresses[0] == hostIP)
                {           
                    // An adapter with the right address but no DNS servers does not end the
                    // search; later adapters are still examined.
                    if ((dnses != null) && (dnses.Length > 0))
                    {
                        return;
                    }
                }
            }       
            // Reset because the loop may have left a non-matching adapter's arrays in the outputs.
            // Callers can rely on null meaning that no adapter matched.
            ipAdresses = null;
            dnses = null;
        }

        /// <summary>
        /// Returns false at once for a null or empty address, and otherwise true only when the
        /// address equals the text of one of the local IPv4 addresses. It also returns true when
        /// anything in the lookup throws. The port bind result is logged but does not change the
        /// return value, and registryKeyConfig is written only in the branch that replaces wirnsip.
        /// </summary>
        private static bool CheckIP(string wirnsip, int port, RegistryKey registryKeyConfig)
        {
            bool ipGood = false;
            bool setIP = false;
           
            if ((wirnsip == null) || (wirnsip.Length == 0)) 
            {
                return ipGood;
            }

            Log("Validating ip address");
            try
            {
                // An empty host name makes Dns.GetHostEntry return the addresses of the local
                // computer.
                IPHostEntry ipHostEntry = Dns.GetHostEntry("");
            
                foreach (IPAddress address in ipHostEntry.AddressList)
                {
                    // Only IPv4 addresses take part; IPv6 entries are skipped without logging.
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {    
                        Log("Found: " + address.ToString());

                        // When setIP is already set, the current IPv4 address replaces wirnsip
                        // both in the local variable and in the registry.
                        if (setIP || String.IsNullOrEmpty(wirnsip))
                        {
                            wirnsip = address.ToString();
                            registryKeyConfig.SetValue("wirnsip", wirnsip);
                            setIP = true;
                        }

                        if (wirnsip == address.ToString()) 
                        {
                            ipGood = true;
                            Log("Configured ip " + wirnsip + " is valid.");
                            
                            // After a match, a successful bind ends the loop. A failed bind is
                            // logged and also ends the loop unless setIP is set; in that case the
                            // next IPv4 address is written as wirnsip and tried.
                            if (PortAvailable(wirnsip, port)) 
                            {
                                setIP = false;
                                break;
                            }
                            else
                            {
                                Log("Could not bind " + wirnsip + " to port "  + port + " at this time.  This may not be a problem.");
                                if (!setIP)
                                    break;
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Any failure, such as a failed host lookup or a failed registry write, is logged
                // with its full text and treated as a valid address, so CheckIP returns true.
                Log(e.ToString());
                ipGood = true;
            }

            // Reached only when no IPv4 address matched the configured text, or when the address
            // list was empty.
            if (!ipGood)
            {
                Log("Configured ip " + wirnsip + " is NOT valid.");
            }

            return ipGood;                    
        }

        /// <summary>
        /// Binds a TCP socket to the given address and port without listening, then closes it at
        /// once; true means the bind succeeded at that moment. The catch returns false for an
        /// unparsable address (FormatException), a port outside 0 to 65535
        /// (ArgumentOutOfRangeException), or an address that is in use or not local
        /// (SocketException). Port 0 lets the system pick a free port, so it returns true.
        /// </summary>
        private static bool PortAvailable(string IP, int port)
        {
            Socket socket = null;
            try
            {
                socket =
                    new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(IP), port);
                socket.Bind(endPoint);
                socket.Close();

                return true;
            }
            catch 
            {
                if (socket != null)
                {
                    socket.Close();
                }
                return false;
            }
        }


        /// <summary>
        /// Builds a POSIX-style zone string: the first letter of each word of the standard name,
        /// then the negated whole-hour UTC offset, then the first letter of each word of the
        /// daylight name. For example, "Eastern Standard Time" at UTC-5 with daylight name "Eastern
        /// Daylight Time" gives "EST" + "5" + "EDT" = "EST5EDT". Empty words, such as those of an
        /// empty name or of two spaces in a row, are skipped.
        /// </summary>
        private static string GetUnixTimeZone()
        {
            StringBuilder builder = new StringBuilder();
            // The zone names come from System.TimeZone, while the hour offset comes from
            // TimeZoneInfo.Local in getMyTimeZoneOffset.
            TimeZone zone = System.TimeZone.CurrentTimeZone;
            string[] standardWords = zone.StandardName.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            string[] daylightWords = zone.DaylightName.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < standardWords.Length; i++)
            {
                // RemoveEmptyEntries ensures every word has at least one character, so taking the
                // first character cannot fail.
                builder.Append(standardWords[i].Substring(0, 1));
            }
            // The offset is negated, so a base offset of +1 hour writes "-1" between the two
            // letter groups, and an offset of 0 writes "0".
            builder.Append((-getMyTimeZoneOffset()).ToString());
            for (int j = 0; j < daylightWords.Length; j++)
            {
                builder.Append(daylightWords[j].Substring(0, 1));
            }
            return builder.ToString();
        }

        /// <summary>
        /// The zone's standard offset, whether or not daylight saving is in effect, so UTC-5 in
        /// winter and UTC-4 in summer both give "EST5EDT". TimeSpan.Hours drops the minutes, so an
        /// offset of +5:30 gives 5, and the string carries -5.
        /// </summary>
        private static int getMyTimeZoneOffset()
        {
            return TimeZoneInfo.Local.BaseUtcOffset.Hours;
        }

        /// <summary>
        /// Formats each message as "[yyyy-MM-dd HH:mm:ss.fff] message" in local time. The line
        /// always goes to the console first, so it is shown even when the file write fails.
        /// </summary>
        private static void Log(string message)
        {
            string time, date, line;
            DateTime now = DateTime.Now;
            time = now.ToString("HH:mm:ss.fff");
            date = now.ToString("yyyy-MM-dd");
            line = String.Format("[{0} {1}] {2}", date, time, message);
            Console.WriteLine(line);

            if (logWriter != null)
            {
                try
                {
                    logWriter.WriteLine(line);
                    // Flushing after every line puts each entry on disk right away, so the file
                    // keeps what was logged even if the process stops before CheckReg closes the
                    // writer.
                    logWriter.Flush();
                }
                catch { }
            }
        }
    }
}

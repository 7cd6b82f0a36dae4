/*
 * Writes a printer's connectivity record to its registry key. It reads Location and ProductType
 * from the key, checks whether an XML job file in the device folder is at least as new as the last
 * scan time stored under a local-machine key, and classifies Location as a USB port or a network
 * address. The record is serialized, its commas are replaced by "^", and it is stored as the key's
 * Connectivity value. IsConnectInternet separately wraps the WinINet connection check.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Service.Utilities;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ProductConfig
{
    public class PrinterConnectivity
    {
        /// <summary>
        /// Only the returned bool is used, by IsConnectInternet.
        /// </summary>
        [DllImport("wininet.dll")] private extern static bool InternetGetConnectedState
              (int Description, int ReservedValue);
        /// <summary>
        /// deviceKey must be open for writing so SetValue can work. Any exception is logged and
        /// leaves the Connectivity value unchanged.
        /// </summary>
        public static void SetPrinterConnectivityInfos(RegistryKey deviceKey, string serialNo)
        {
            ConnectivityInfos connectivityInfos = new ConnectivityInfos();
            try
            {
                var deviceFolder = ConstantPaths.Device_ProgramData;

                connectivityInfos.Status = "0";  //track whether there is new job from printer
                bool newJobExist = false;
                string location = (string)deviceKey.GetValue("Location", "");
                // A missing ProductType defaults to "1", so the job check runs unless the key says
                // otherwise, and it also needs a non-empty Location.
                string productType = (string)deviceKey.GetValue("ProductType", "1");
                if (productType == "1" && !string.IsNullOrEmpty(location))
                {
                    // The folder path is Device_ProgramData joined directly to serialNo, so the
                    // constant has to end with a path separator.
                    DirectoryInfo deviceDirectory = new DirectoryInfo(deviceFolder + serialNo);
                    if (deviceDirectory.Exists)
                    {
                        FileInfo[] fileInfos = deviceDirectory.GetFiles("*.xml");
                        if (fileInfos.Length > 0)
                        {
                            // A single XML file whose name starts with "Specification" counts as
                            // no job.
                            if (fileInfos.Length == 1 && fileInfos[0].Name.StartsWith("Specification"))
                            {
                                newJobExist = false;
                            }
                            else
                            {
                                // Takes the latest UTC write time among the non-Specification XML
                                // files. If all of them are Specification files, DefaultIfEmpty
                                // yields DateTime.MinValue, which will not be later than a parsed
                                // scan time.
                                DateTime fileLastModifyTime = fileInfos.Where(f => !f.Name.StartsWith("Specification")).Select(f => f.LastWriteTimeUtc).DefaultIfEmpty().Max();
                                bool newTimeLater = CompareLastRunScanDate(fileLastModifyTime);
                                if (newTimeLater) newJobExist = true;
                            }
                        }
                    }
                }
                if (newJobExist) connectivityInfos.Status = "1";
                                               
                var deviceType = (string)deviceKey.GetValue("DeviceType", "");

                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("printer IP address:" + location);
                if (!string.IsNullOrEmpty(location))
                {
                    // Case-insensitive test: a Location such as "USB001" is reported as a Local
                    // port address, and any other text is reported as a network IP.
                    if (location.ToUpperInvariant().Contains("USB")) //SFP report Port for USB
                    {
                        connectivityInfos.ConnectionType = ConnectionType.Local.ToString();
                        connectivityInfos.PortAddress = location;
                        connectivityInfos.LocalIP = null;
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("USB port Address:" + location);

                    }
                    else //report IP address
                    {
                        connectivityInfos.ConnectionType = ConnectionType.Network.ToString();
                        connectivityInfos.LocalIP = location;
                        connectivityInfos.PortAddress = null;
                    }
                }
                else
                {
                    // Without a Location, no connection type or address is reported.
                    connectivityInfos.ConnectionType = null;
                    connectivityInfos.LocalIP = null;
                    connectivityInfos.PortAddress = null;
                }

                var connectivity = SerializeUtils.Serialize<ConnectivityInfos>(connectivityInfos);
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage($"final connectivityInfos is:{connectivity}");
                // Stored with "^" in place of commas, the same substitution GetPreviousEvents
                // undoes for event reports.
                connectivity = connectivity.Replace(",", "^");
                deviceKey.SetValue("Connectivity", connectivity);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage($"Exception in GetPrinterConnectivityInfo {e.Message}");
            }
        }
        /// <summary>
        /// Returns true when fileModifyTime is at or after the last scan time. It returns false
        /// when the key is absent, the value is empty, or the value has fewer than six parts. A
        /// part that cannot be parsed throws into the caller's catch.
        /// </summary>
        private static bool CompareLastRunScanDate(DateTime fileModifyTime)
        {
            bool newTimeIsLater = false;
            using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPHC_HKLM))
            {
                if (rootKey != null)
                {
                    //lastRunScanTime should not NULL here
                    string lastRunScanTime = rootKey.GetValue("LastRunScanMessage", "").ToString();
                    if (!string.IsNullOrEmpty(lastRunScanTime))
                    {
                        // The value is split on "+" and reassembled as part2-part0-part1
                        // part3:part4:part5. It is parsed with en-US rules, and since the result
                        // has unspecified kind, ToUniversalTime treats it as local time.
                        string[] dateParts = lastRunScanTime.Split('+');
                        if (dateParts.Length >= 6)
                        {
                            DateTimeFormatInfo dtFormat = new CultureInfo("en-US", true).DateTimeFormat;
                            string strConvertDate = dateParts[2] + "-" + dateParts[0] + "-" + dateParts[1] + " " + dateParts[3] + ":" + dateParts[4] + ":" + dateParts[5];
                            DateTime lastRunUTCDate = Convert.ToDateTime(strConvertDate, dtFormat).ToUniversalTime();

                            if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Last run date is:" + lastRunUTCDate.ToLocalTime() + ", file modify date is:" + fileModifyTime.ToLocalTime());

                            // Both sides are UTC. Equal times count as later, because zero seconds
                            // passes the test.
                            TimeSpan sp = fileModifyTime - lastRunUTCDate;
                            if (sp.TotalSeconds >= 0)
                            {
                                newTimeIsLater = true;
                            }
                        }
                    }
                }
            }
            return newTimeIsLater;
        }
        /// <summary>
        /// Returns WinINet's connected-state result. Description is passed by value, so the
        /// connection flags are not read.
        /// </summary>
        public static bool IsConnectInternet()
        {
            int Description = 0;
            return InternetGetConnectedState(Description, 0);
        }
    }
    /// <summary>
    /// Serialized record: Status is "0" or "1", and at most one of LocalIP and PortAddress is set.
    /// </summary>
    public sealed class ConnectivityInfos
    {
        public string Status { get; set; }
        public string ConnectionType { get; set; }
        public string LocalIP { get; set; }
        //local port address, like USB001
        public string PortAddress { get; set; }
    }

    /// <summary>
    /// Enum names are written as text into ConnectivityInfos.ConnectionType.
    /// </summary>
    public enum ConnectionType
    {
        Local,
        Network
    }
}

/*
 * Builds query strings that describe the host machine and each registered device, then sends them
 * as GET pings to a report server. Ping is the entry point: it decides whether to report using the
 * scan type, the LastRun date, the Scanreport value and, in product-config mode, the parent
 * process. It then makes sure a session id exists, builds the host query with GetURL and sends it
 * through PingWebServer. When Common.IsHPSA8OrLater holds, it also sends one GetDeviceInfoURL
 * query per active local or remote device. PingWebServer first tries the signed report module's
 * SendReport and falls back to a plain HTTP GET in OnlineReport. The static fields m_error,
 * m_updTry and m_updErr are filled by SetUnzipPatchInfo and ReportUpdateInfo before Ping runs, and
 * SaveReportFields stores them in the targeting key so that a later product-config run can replay
 * them through AppendGhostReport.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Globalization;
using System.Web;
using IXVEVO.SupportFramework.Common.Security;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Management;
using System.Linq;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Reflection;
using ProductConfig;

namespace ProdConfig
{
    /// <summary>
    /// Holds only static members plus the nested DateTimeSpan struct, so every field is shared by
    /// all calls in the process and lasts as long as the process does.
    /// </summary>
    class PingHP
    {
        /// <summary>
        /// Semicolon-joined error text built by SetUnzipPatchInfo, for example "A" then "B" gives
        /// "A;B"; it goes out as &amp;error in non-product-config host queries and is saved as
        /// Report_error.
        /// </summary>
        private static string m_error;
        /// <summary>
        /// Set by ReportUpdateInfo; in the shown code it is only written to the Report_updtry
        /// registry value by SaveReportFields and never appended to a query.
        /// </summary>
        private static string m_updTry;
        /// <summary>
        /// Set by ReportUpdateInfo; appended as &amp;UpdErr by GetURL and saved as Report_UpdErr
        /// for later replay.
        /// </summary>
        private static string m_updErr;
        /// <summary>
        /// Starts true; Ping sets it false for scan type "S" when LastRun is today or later, and
        /// PingWebServer then returns before sending. Nothing in this class sets it back to true,
        /// so later Ping calls in the same process also send nothing.
        /// </summary>
        private static bool needSendReport = true;
        /// <summary>
        /// Evaluated once, when the type is initialized, by CheckWarrantyOpt, so later changes to
        /// the Optin registry values are not seen. GetURL sends it as &amp;wtyopt, and
        /// GetDeviceInfoURL includes serial numbers only when it equals "1".
        /// </summary>
        private static string optinStr = CheckWarrantyOpt();
        /// <summary>
        /// Exact-match reject list that IsValidUUId checks first. List.Contains compares strings
        /// ordinally and case-sensitively, so a candidate matches only in this uppercase,
        /// hyphenated form.
        /// </summary>
        private static List<string> invalidUUIdList = new string[] {
            "03000200-0400-0500-0006-000700080009",
            "A6A75089-7EFB-4B19-9F7D-1BF3FC5115A9",
            "34444335-3331-3134-4233-4A1121213785",
            "672774C8-485E-E311-921C-A01D4808C4EE",
            "34444335-3031-5433-3636-A01D48E7E84B",
            "36343531-3634-3634-3436-00296E416300",
            "1F1B4BA0-F2BD-E311-B737-A02BB83BF7B3",
            "34444335-3331-3933-3457-A02BB84B7087",
            "33444335-3534-3736-3639-134567890548",
            "33444335-3234-3132-5353-A0481C25A74E",
            "186360E7-705D-E311-8437-A01D4807FCD6",
            "454E4956-3159-4138-3031-A0481B547ED8",
            "34444335-3031-3133-4859-A01D48E78D94",
            "34444335-3031-5433-434D-A01D48E78E61",
            "802774C8-485E-E311-921C-A01D4808C507",
            "12828DFB-EB34-DE11-B27E-00235A9DD9D3",
            "34444335-3031-5433-3539-A01D48E7E800",
            "562774C8-485E-E311-921C-A01D4808C4DD",
            "34444335-3031-5433-3447-A01D48E6EEE4",
            "942774C8-485E-E311-921C-A01D4808C51B",
            "34444335-3031-3133-5954-A01D48E7E6BA",
            "34444335-3031-3133-4A31-A01D48E78DF6",
            "A918E3FB-1040-D4CE-3C9A-D92B0C6B6D10",
            "E063FEFA-5E94-E311-B737-A01D48136659",
            "0E40D5CF-705D-E311-8437-A01D4807FC8E",
            "34444335-3031-5433-3634-A01D48E7E814",
            "661B4BA0-F2BD-E311-B737-A02BB83BF7FA",
            "A8872B5C-9981-E311-B737-A01D480F1F8E",
            "662774C8-485E-E311-921C-A01D4808C4ED",
            "34444335-3131-4831-474D-A01D48E89485",
            "00000007-5222-8014-BF5A-7071BC6181E2",
            "06E7B77E-1615-DE8D-F724-32B58E82D88D",
            "982774C8-485E-E311-921C-A01D4808C51F",
            "34444335-3031-3133-444D-A01D48E78D01",
            "BF2774C8-485E-E311-921C-A01D4808C546",
            "383E7CD5-0B9E-E311-B737-A01D4815226D",
            "8A9063FF-4AED-11E3-B70E-5A349A27FCFF",
            "34444335-3031-3133-4B35-A01D48E78DCB",
            "C92774C8-485E-E311-921C-A01D4808C550",
             "34444335-3331-3134-384E-4216C67B8463",
            "34444335-3031-5433-3238-A01D48E8726F",
            "E563FEFA-5E94-E311-B737-A01D4813665E",
            "34444335-3330-4433-3939-A01D48D9CE54",
            "64E83662-9981-E311-B737-A01D480F21CA",
            "313E7CD5-0B9E-E311-B737-A01D48152266",
            "1A3E7CD5-0B9E-E311-B737-A01D4815224F",
            "34444335-3031-5433-3156-A01D48E8724B",
            "201B4BA0-F2BD-E311-B737-A02BB83BF7B4",
            "00000012-3355-8015-BF5A-888888888788",
            "B52774C8-485E-E311-921C-A01D4808C53C",
            "506360E7-705D-E311-8437-A01D4807FD0E",
            "6AB5B300-538D-1014-9FB5-B0684D007B53",
            "00000010-0834-8000-BF5A-888888888788",
            "34444335-3031-3133-594E-A01D48E7E6F4",
            "360AEE25-3245-E311-B737-A0481CD3012B",
            "241C4BA0-F2BD-E311-B737-A02BB83BF8B8",
            "5D3E7CD5-0B9E-E311-B737-A01D48152292",
            "7D2774C8-485E-E311-921C-A01D4808C504",
            "34444335-3031-3133-4B51-A01D48E78DC3",
            "34444335-3330-4433-3448-A01D48D9C115",
            "3963FEFA-5E94-E311-B737-A01D481365B2",
            "34444335-3031-3133-5853-A01D48E6EEF9",
            "BF8559E7-4942-4EF8-AC3B-087F0E029AA1",
            "0000000A-3414-8010-BF5A-7071BC35CE1B",
            "E23FD5CF-705D-E311-8437-A01D4807FC62",
            "CE863F31-227C-E311-9384-A01D480EA98F",
            "34444335-3031-3133-4A48-A01D48E78DA7",
            "B3863F31-227C-E311-9384-A01D480EA974",
            "34444335-3031-3133-464D-A01D48E78C5B",
            "34444335-3031-3133-4A31-A01D48EBFA89",
            "535965B6-AFEC-11E2-B963-5C8CB3000071",
            "2BCAAFF1-A029-11E2-8D03-04C65900807E",
            "34444335-3331-3134-4237-4A3113237A31",
            "34444335-3331-3933-3532-A02BB84B7067",
            "28893C15-C0BC-BEEC-F697-FF6271584B6F",
            "E465D6FF-FBD8-0800-FCBA-11D47A9D7EED",
            "391B4BA0-F2BD-E311-B737-A02BB83BF7CD",
            "F1291A2B-277C-E311-B737-A01D480EAEE4",
            "519A3759-F0D3-030B-41D7-78B3B11FE84F",
            "34444335-3031-3133-3451-A01D48E76DAC",
            "499D3282-3875-DFA9-AF66-6002921B7F37",
            "D8DE465D-79AE-23E7-229E-F5244BA2BEC7",
            "34444335-3031-5433-3258-A01D48E70936",
            "34444335-3331-3933-315A-A02BB84B7075",
            "E1D14D98-A709-0D0F-CB11-E1933B2D5F53",
            "384E17C2-9FF0-11E2-AB03-048657010067",
            "E163FEFA-5E94-E311-B737-A01D4813665A",
            "97986CB0-2243-1870-8898-694553A563AF",
            "34444335-3531-3030-5A37-A02BB84D7DD5",
            "04C11DC7-1296-A55D-E21B-A7829BE0B868",
            "13216011-CAB0-4324-BDD7-F9A2D74C0112",
            "1F1D0B14-A0CE-11E2-B301-02C3AB00001F",
            "6D9A2F56-9E64-97BA-12BB-09F175480DB2",
            "A339DB0F-1649-CED8-56B0-06C62385CE88",
            "133E893A-E372-D94D-3466-54BEF76A214C",
            "34444335-3131-5430-4A57-A01D48E853DC",
            "34444335-3031-3133-3933-A01D48E77189",
            "F086864A-6C09-E411-B2A0-645106B1D768",
            "34444335-3432-5730-4739-1EA36893AD12",
            "34444335-3131-4831-4833-A01D48E894B5",
            "8FBDD060-247C-E311-B737-A01D480EAE0E"
        }.ToList<string>();
        /// <summary>
        /// Errors at any step are caught by the outer catch and logged only in debug mode, so
        /// callers never see a failure. capacity feeds the &amp;bcN parameters, isProductConfig
        /// selects the report page and the ghost-report path, and flags and isChannelClosed are
        /// passed through to SaveReportFields and GetURL.
        /// </summary>
        public static void Ping(bool locationUpdated, ref bool isChannelClosed, Dictionary<string, bool> flags = null, Dictionary<string, CapacityInfo> capacity = null, bool isProductConfig = false)
        {
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("begin Send IIS Report", DebugLog.IndentType.None);
                }
                string baseUrl = string.Empty;
                string reportUrl = string.Empty;
                // This branch does not return. Session ids, report fields and device UUIDs are
                // still read and written below, and only the actual sending is skipped through
                // needSendReport.
                if (Common.GetScantype() == "S" && !NeedReportToday())
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Not send IIS report!", DebugLog.IndentType.None);
                    }
                    needSendReport = false;
                }
                // Product-config mode marks Scanreport as "PC" when it is empty, before the
                // process check. Once marked, StopReporting makes the other mode return without
                // sending.
                if (isProductConfig)
                {
                    SetScanreport();
                    // Continues only when ScanIsRunning accepts the parent process or a running
                    // process; otherwise nothing is sent and the session id is left untouched.
                    if (!ScanIsRunning())
                        return;

                    // baseUrl is the full page URL used by the online fallback, while reportUrl is
                    // the short page name handed to the report module's SendReport.
                    baseUrl = "https://support-reports.example/helpandsupport/ScanCfg.html";
                    reportUrl = "ScanCfg.html";
                }
                else
                {
                    // Runs before the StopReporting check, so the current error, update and
                    // country fields are stored even when this run sends nothing. A later
                    // product-config run replays them.
                    SaveReportFields(flags);

                    if (StopReporting())
                    {
                        return;
                    }

                    baseUrl = "https://support-reports.example/helpandsupport/ScanDtl.html";
                    reportUrl = "ScanDtl.html";
                }

                // The Install value gates everything below. A missing key or value reads as "",
                // which is not "0", so reporting continues; only an explicit "0" stops it.
                RegistryKey tempKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPHC_HKLM);
                string ScheduleState = tempKey == null ? "" : (string)tempKey.GetValue("Install", "");
                if (tempKey != null) tempKey.Close();
                if (ScheduleState != "0")
                {
                    // A stored id is reused across runs. When GetSessionId returns empty, a new
                    // uppercase GUID is generated and stored so the host ping and every device
                    // ping in this run carry the same id.
                    string sessionId = GetSessionId();
                    if (string.IsNullOrEmpty(sessionId))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("session id is not in targeting key", DebugLog.IndentType.None);
                        }
                        sessionId = Guid.NewGuid().ToString().ToUpper();
                        SetSessionId(sessionId);
                    }

                    // The returned query starts with "?", so PingWebServer can append it directly
                    // to baseUrl.
                    string hostQueryUrl = GetURL(locationUpdated, sessionId, isProductConfig, ref isChannelClosed, capacity);
                    PingWebServer(baseUrl, hostQueryUrl, reportUrl);

                    //Start HPSA 8.0 or later region
                    //Send Report for local and remote devices in registry
                    if (Common.IsHPSA8OrLater)
                    {
                        // One try covers both device loops. An exception on any device skips the
                        // remaining devices, including all remote ones, but the host ping has
                        // already gone out.
                        try
                        {
                            string deviceQueryUrl = "https://support-reports.example/helpandsupport/HpsaActiveDevices.html";
                            // Each device subkey is opened writable because GetDeviceUuid may
                            // store a newly derived UUID and UUIDSource in it.
                            using (RegistryKey localMachineCEEDeviceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM))
                            {
                                if (localMachineCEEDeviceKey != null)
                                {
                                    foreach (string localPrinter in localMachineCEEDeviceKey.GetSubKeyNames())
                                    {
                                        using (RegistryKey localPrinterRegKey = localMachineCEEDeviceKey.OpenSubKey(localPrinter, true))
                                        {
                                            // Local devices without a NickName value count as
                                            // inactive and get no ping.
                                            string localPrinterNickName = (string)localPrinterRegKey.GetValue("NickName", "");
                                            if (string.IsNullOrEmpty(localPrinterNickName))
                                            {
                                                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Local device [" + localPrinterRegKey + "] not active: No nick name or nick name empty.", DebugLog.IndentType.None);
                                                continue;
                                            }
                                            // The subkey name is passed as the serial number;
                                            // GetDeviceInfoURL may replace it with
                                            // FullSerialNumber.
                                            string urlToPost = GetDeviceInfoURL(sessionId, localPrinter, false, localPrinterRegKey);
                                            PingWebServer(deviceQueryUrl, urlToPost, "HpsaActiveDevices.html");
                                        }
                                    }
                                }
                            }
                            // Remote devices come from the current user's hive rather than HKLM,
                            // and are also skipped when IsRemoved equals "TRUE" in any letter
                            // case.
                            using (RegistryKey remoteCEEDeviceKey = Registry.CurrentUser.OpenSubKey(Common.GetValidHPRegPath(true) + "\\HPSF\\Devices"))
                            {
                                if (remoteCEEDeviceKey != null)
                                {
                                    foreach (string remotePrinter in remoteCEEDeviceKey.GetSubKeyNames())
                                    {
                                        using (RegistryKey remotePrinterRegKey = remoteCEEDeviceKey.OpenSubKey(remotePrinter, true))
                                        {
                                            string remotePrinterNickName = (string)remotePrinterRegKey.GetValue("NickName", "");
                                            string remotePrinterIsRemoved = (string)remotePrinterRegKey.GetValue("IsRemoved", "FALSE");
                                            if ((string.IsNullOrEmpty(remotePrinterNickName)) || (remotePrinterIsRemoved.ToUpper() == "TRUE"))
                                            {
                                                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Remote device [" + remotePrinterRegKey + "] not active: No nick name or nick name empty or been removed.", DebugLog.IndentType.None);
                                                continue;
                                            }
                                            // isRemote true makes GetDeviceInfoURL add
                                            // &IsRemote=1.
                                            string urlToPost = GetDeviceInfoURL(sessionId, remotePrinter, true, remotePrinterRegKey);
                                            PingWebServer(deviceQueryUrl, urlToPost, "HpsaActiveDevices.html");
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e) { if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Exception in Device Ping:" + e.Message, DebugLog.IndentType.None); }
                    }
                    //end HPSA 8.0 or later region
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in Ping:" + ex.Message, DebugLog.IndentType.None);
                }
            }

        }

        /// <summary>
        /// The full URL is built first so that every fallback path, whether an unsigned module, a
        /// null result or an exception, can reach OnlineReport with the same target.
        /// </summary>
        private static void PingWebServer(string baseUrl, string queryUrl, string reportUrl)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("begin PingWebServer", DebugLog.IndentType.None);
            }

            // queryUrl begins with "?", so plain concatenation gives, for example,
            // ".../ScanDtl.html?hpsa=...&end".
            string reportUrlToBeUsed = baseUrl + queryUrl;
            string mainModulepath = string.Empty;
            int hpsaMajorVersion = Common.GetHPSAMajorVersion;
            try
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("PostIISLog: " + reportUrlToBeUsed, DebugLog.IndentType.None);
                }
                // The URL is logged before this check, so debug logs show queries even on days
                // when nothing is sent.
                if (!needSendReport)
                {
                    return;
                }
                // The module path depends on the major version: 7 and 8 use fixed ConstantPaths
                // folders, and anything above 8 uses MainAppPath plus Modules. Lower versions
                // leave the path empty.
                if (hpsaMajorVersion == 7)
                {
                    mainModulepath = ConstantPaths.Resources_MainApp + "\\HPSFReport.exe";
                }
                else if (hpsaMajorVersion == 8)
                {
                    mainModulepath = ConstantPaths.Modules_Framework + "\\HPSFReport.exe";
                }
                else if (hpsaMajorVersion > 8)
                {
                    mainModulepath = ConstantPaths.MainAppPath + "\\Modules\\HPSFReport.exe";
                }

                // The report module is loaded only when WinTrust accepts its signature; otherwise
                // the query is sent directly over HTTP.
                if (!WinTrust.VerifyHPSignature(mainModulepath))
                {
                    OnlineReport(reportUrlToBeUsed);
                    return;
                }
                // return value: send report result, not need to parse this result.
                var reportResult = DynamicInvoke.Invoke(mainModulepath, "HPSFReport.ReportEngine", "SendReport", new object[] { reportUrl, queryUrl });
                if (reportResult == null)
                {
                    // Add this call for compatible with older HPSFReport, the real report action performed here
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("HPSFReport.exe doesn't support offline engine.", DebugLog.IndentType.None);
                    }
                    OnlineReport(reportUrlToBeUsed);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Error when dynamic invoke offlie line API in HPSFReport.exe: " + e.Message, DebugLog.IndentType.None);
                }
                // Any failure while invoking the module, such as a missing type or method, falls
                // back to a direct request. An exception thrown by OnlineReport itself propagates
                // to Ping's catch.
                OnlineReport(reportUrlToBeUsed);
            }
        }

        /// <summary>
        /// Sends one GET and ignores the response body. Request failures are only logged, so the
        /// caller cannot tell whether the server was reached.
        /// </summary>
        private static void OnlineReport(string url)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("begin OnlineReport", DebugLog.IndentType.None);
            }
            // WebRequest.Create runs outside the try, so an unusable URL throws to the caller
            // instead of being logged here.
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            WebResponse webResponse = null;
            webRequest.Proxy = WebRequest.DefaultWebProxy;
            // Timeout is in milliseconds: 10000 means the request waits at most 10 seconds for a
            // response.
            webRequest.Timeout = 10000;
            try
            {
                webResponse = webRequest.GetResponse();
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Error in OnlineReport: " + e.Message, DebugLog.IndentType.None);
                }
            }
            finally
            {
                // The response is closed in finally so that the connection is released whether or
                // not GetResponse succeeded.
                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }
        }

        /// <summary>
        /// Returns false only when the stored LastRun date is today or later. A missing key, a
        /// missing value, a malformed value or any exception returns true, so reporting errs toward
        /// sending.
        /// </summary>
        private static bool NeedReportToday()
        {
            try
            {
                using (RegistryKey pRegKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPHC_HKLM))
                {
                    if (pRegKey != null)
                    {
                        string tmpDate = pRegKey.GetValue("LastRun", "").ToString();
                        if (!string.IsNullOrEmpty(tmpDate))
                        {
                            // LastRun is split on '+'. Part 0 is the month, part 1 the day and
                            // part 2 the year; fewer than three parts counts as not yet reported.
                            string[] dateArray = tmpDate.Split(new char[] { '+' });
                            if (dateArray.Length >= 3)
                            {
                                // DateTime takes year, month and day in that order, so the array
                                // indexes are reordered here. Non-numeric parts throw and are
                                // caught below, which returns true.
                                DateTime lastMeasuredDay = new DateTime(Convert.ToInt32(dateArray[2]), Convert.ToInt32(dateArray[0]), Convert.ToInt32(dateArray[1]));
                                DateTime today = DateTime.Today;
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("Last run date is:" + lastMeasuredDay.ToShortDateString() + ", Current date is:" + today.ToShortDateString(), DebugLog.IndentType.None);
                                }
                                // Both values are midnight dates, so a LastRun equal to today
                                // suppresses the report for the rest of the day.
                                if (lastMeasuredDay >= today)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in DoesReportedToday method" + e.Message, DebugLog.IndentType.None);
                }
                return true;
            }
        }

        //If the scanreport is not set, set Scanreport to "PC"
        private static void SetScanreport()
        {
            // Opens HPSF_HKLM writable; if the key is absent nothing is written and StopReporting
            // later finds no "PC" value.
            RegistryKey rkHPSF = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSF_HKLM, true);
            if (rkHPSF != null)
            {
                string strscanreport = (string)rkHPSF.GetValue("Scanreport", "");

                // An existing non-empty value, "PC" or anything else, is left as it is; only an
                // empty or missing value becomes "PC".
                if (string.IsNullOrEmpty(strscanreport))
                {
                    rkHPSF.SetValue("Scanreport", "PC");
                }
            }

        }

        // get the stored session ID
        private static string GetSessionId()
        {
            // Returns an empty string whenever the framework version cannot be read or is not
            // above the threshold, so Ping then generates and stores a fresh id on every call.
            string sessionId = string.Empty;

            try
            {
                // new Version() is 0.0, so a missing HPSSF key keeps the version below the
                // threshold and the stored session id is not read.
                Version currentVersion = new Version();
                using (RegistryKey HPSFKey = Registry.LocalMachine.OpenSubKey(Common.GetValidHPRegPath(false) + "\\HPSSF"))
                {
                    if (HPSFKey != null)
                    {
                        string patchVer = (string)HPSFKey.GetValue("PatchVersion", "");
                        string strVer = (string)HPSFKey.GetValue("Version", "");
                        // PatchVersion wins over Version when present. If both are empty, new
                        // Version("") throws, the catch logs it, and an empty id is returned.
                        currentVersion = (!string.IsNullOrEmpty(patchVer)) ? new Version(patchVer) : new Version(strVer);
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("current framework version is:" + currentVersion, DebugLog.IndentType.None);
                        }
                    }
                    if (currentVersion > (new Version("12.13.42.1")))
                    {
                        using (RegistryKey pTargetingRegKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM, true))
                        {
                            if (pTargetingRegKey != null)
                            {
                                sessionId = (string)pTargetingRegKey.GetValue("SessionId", "");
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("Successfully get SessionID under targeting key.", DebugLog.IndentType.None);
                                }
                            }
                            else
                            {
                                if (DebugLog.IsDebug)
                                {
                                    DebugLog.LogDebugMessage("No Targeting key, can't set session Id.", DebugLog.IndentType.None);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in SetSessionId method:" + e.Message, DebugLog.IndentType.None);
                }
            }

            return sessionId;
        }

        // store a new session ID
        private static void SetSessionId(string sessionId)
        {
            try
            {
                // Writes regardless of framework version, so older versions store an id that
                // GetSessionId will not read back.
                using (RegistryKey pTargetingRegKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM, true))
                {
                    if (pTargetingRegKey != null)
                    {
                        pTargetingRegKey.SetValue("SessionId", sessionId);
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Successfully save SessionID under targeting key.", DebugLog.IndentType.None);
                        }
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("No Targeting key, can't set session Id.", DebugLog.IndentType.None);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in SetSessionId method:" + e.Message, DebugLog.IndentType.None);
                }
            }

        }

        /// <summary>
        /// Looks up this process's parent id through WMI and returns that process, or null when the
        /// query yields nothing, the parent has exited or any other error occurs.
        /// </summary>
        private static Process GetParentProcess()
        {

            try
            {
                int pid = Process.GetCurrentProcess().Id;
                // Create a ManagementObjectSearcher that will return the parent process ID
                // of the process whose ID exactly matches the selected process.
                string query = string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}", pid);
                // The query string embeds the integer pid of this process, so exactly one
                // Win32_Process row is expected.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", query);
                // Return just the first process where the process id is the pid we want.
                ManagementObjectCollection.ManagementObjectEnumerator enumerator = searcher.Get().GetEnumerator();

                // The MoveNext result is not checked; with no row, reading Current or its property
                // throws and the catch returns null.
                enumerator.MoveNext();
                ManagementBaseObject mbo = enumerator.Current;

                // ParentProcessId is a uint32 in Win32_Process and arrives boxed as uint, so it is
                // unboxed as uint before the int cast.
                uint parentProcessId = (uint)mbo["ParentProcessId"];

                // Find the process using this pid
                return Process.GetProcessById((int)parentProcessId);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetParentProcess" + e.Message, DebugLog.IndentType.None);
                }

            }
            return null;
        }
        /// <summary>
        /// Decides whether product-config reporting may run. The parent process is checked first;
        /// when it cannot be found, running processes are searched instead.
        /// </summary>
        private static bool ScanIsRunning()
        {
            Process parentProcess = GetParentProcess();
            if (parentProcess != null)
            {
                string parentProcessName = parentProcess.ProcessName;

                // A parent named HPResources counts only if its executable path ends in
                // \Resources\HPResources.exe, so a same-named process elsewhere is rejected.
                if (parentProcessName == "HPResources")
                {
                    string filePath = parentProcess.MainModule.FileName;
                    if (!string.IsNullOrEmpty(filePath) && filePath.EndsWith(@"\Resources\HPResources.exe"))
                    {
                        return true;
                    }
                    else
                        return false;
                }
                else if (parentProcessName == "HPSSFUpdater")
                {
                    // A parent named HPSSFUpdater is accepted without any path check.
                    return true;
                }
                else
                    return false;
            }
            else
            {
                // Fallback when the parent is unknown. Only the first HPResources process returned
                // is examined, and if it exists but fails the path test the result is false even
                // when an updater is running.
                Process[] hpResources = Process.GetProcessesByName("HPResources");
                if (hpResources != null && hpResources.Length != 0)
                {
                    Process hpResource = hpResources[0];

                    string filePath = hpResource.MainModule.FileName;
                    if (!string.IsNullOrEmpty(filePath) && filePath.EndsWith(@"\Resources\HPResources.exe"))
                    {
                        return true;
                    }
                    else
                        return false;
                }
                else
                {
                    // Only reached when no HPResources process exists; any HPSSFUpdater process is
                    // enough.
                    Process[] hpsfUpdater = Process.GetProcessesByName("HPSSFUpdater");
                    if (hpsfUpdater != null && hpsfUpdater.Length != 0)
                    {
                        return true;
                    }
                    else
                        return false;
                }
            }
        }

        // get url of ping
        private static string GetURL(bool locationUpdated, string sessionId, bool isProductConfig, ref bool isChannelClosed, Dictionary<string, CapacityInfo> capacity = null)
        {
            // Builds the host query in a fixed order. Parameters read through FormatURLParameter
            // vanish entirely when their registry value is missing, while several others are
            // always appended, possibly with an empty value. Values are appended raw apart from
            // pn, and the string always ends in "&end".
            StringBuilder url = new StringBuilder();
            // The first parameter, hpsa, is written without a leading "&". If its value is
            // missing, the next parameter starts the query as "?&...".
            url.Append("?");
            int hpsaMajorVersion = Common.GetHPSAMajorVersion;
            // start to get data from registry
            url.Append(FormatURLParameter("hpsa", ConstantPaths.HPSA_HKLM, "Version", false));

            string productlineCode = Common.GetTwoCodeProuctLineFromRegistry();
            if (!string.IsNullOrEmpty(productlineCode))
            {
                url.Append("&productline=" + productlineCode);
            }

            string osVersion = Common.GetOSVersion();
            if (!string.IsNullOrEmpty(osVersion))
            {
                url.Append("&os=" + osVersion);
            }
            url.Append(FormatURLParameter("&lng", ConstantPaths.HPHC_HKLM, "Lang", false));

            // ConfigVersion comes from an XML resource embedded in a config assembly; null or
            // empty adds nothing.
            string configVersion = GetConfigVersion();
            if (!string.IsNullOrEmpty(configVersion))
            {
                url.Append("&configfile=" + configVersion);
            }
            url.Append(FormatURLParameter("&resource", ConstantPaths.HPSF_HKLM, "ResourceVersion", false));

            //Get updater and hpsfreport version
            string commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Default updater location, used for major versions other than 7 and 8.
            string path_updater = commonApplicationData + "\\MellaDor\\HP Support Framework\\Resources\\Updater\\HPSFUpdater.exe";

            // installLocation stays "1" unless major version 8 reads InstallSource; it is sent
            // later as &installSource for 8 and above.
            string installLocation = "1";
            if (hpsaMajorVersion == 7)
            {
                path_updater = commonApplicationData + "\\MellaDor\\HP Support Framework\\Resources\\Updater7\\HPSFUpdater.exe";
            }
            else if (hpsaMajorVersion == 8)
            {
                // For major 8 the updater path is the registry Path with
                // "Modules\HPSSFUpdater.exe" appended without a separator. An empty Path leaves
                // path_updater empty, so no &updater parameter is sent.
                using (RegistryKey hpsfKey = Registry.LocalMachine.OpenSubKey(Common.GetValidHPRegPath(false) + "\\HPSSF"))
                {
                    if (hpsfKey != null)
                    {
                        path_updater = (string)hpsfKey.GetValue("Path", "");
                        installLocation = (string)hpsfKey.GetValue("InstallSource", "1");
                        if (!string.IsNullOrEmpty(path_updater))
                        {
                            path_updater += "Modules\\HPSSFUpdater.exe";
                        }
                    }
                }
            }
            // The FileVersion of whichever updater file exists is sent; a missing file simply
            // omits &updater.
            if (File.Exists(path_updater))
            {
                FileVersionInfo updaterinfo = FileVersionInfo.GetVersionInfo(path_updater);
                url.Append("&updater=" + updaterinfo.FileVersion);
            }

            // get asset and objectversion version
            string cpssPath = Common.GetCPSSPath();

            // &objectversion is reported only for versions below 8.5.0.0.
            if (new Version(Common.GetHPSAVersion) < new Version("8.5.0.0"))
            {
                url.Append(FormatURLParameter("&objectversion", cpssPath + "\\ActiveCheck", "Object_Version", false));
            }
            if (hpsaMajorVersion == 7)
            {
                url.Append(FormatURLParameter("&asset", cpssPath + "\\HPAsset", "Version", false));
            }
            else if (hpsaMajorVersion == 8 && new Version(Common.GetHPSAVersion) < new Version("8.5.0.0"))
            {
                string asset = ConstantPaths.Modules_Framework + "\\ActiveCheck\\HPAsset.exe";
                try
                {
                    FileVersionInfo assetInfo = FileVersionInfo.GetVersionInfo(asset);
                    string assetVersion = assetInfo.FileVersion;
                    if (!string.IsNullOrEmpty(assetVersion))
                    {
                        url.Append("&asset=" + assetVersion);
                    }
                }
                catch (Exception e)
                {
                    // GetVersionInfo throws for a missing file, so a missing asset executable
                    // lands here and the parameter is skipped.
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception in GetURL-asset:" + e.Message + " doesn't exist.", DebugLog.IndentType.None);
                    }
                }
            }

            // find the path of hpsfreport.exe
            RegistryKey tempKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM);
            // Path is read from HPSA_HKLM. Major 7 appends \Resources, major 8 replaces the path's
            // tail, and other versions use Path unchanged.
            string hpsfreport = (string)tempKey.GetValue("Path");
            if (hpsaMajorVersion == 7)
                hpsfreport += @"\Resources";
            else if (hpsaMajorVersion == 8)
            {
                hpsfreport = hpsfreport.Substring(0, hpsfreport.Length - 22);
                hpsfreport += @"\HP Support Solutions\Modules";
            }
            // The FileVersion is sent only when the report executable exists in the derived
            // folder.
            if (File.Exists(hpsfreport + "\\HPSFReport.exe"))
            {
                FileVersionInfo hpsfreportinfo = FileVersionInfo.GetVersionInfo(hpsfreport + "\\HPSFReport.exe");
                url.Append("&hpsfreport=" + hpsfreportinfo.FileVersion);
            }

            // install state
            url.Append(FormatURLParameter("&install", ConstantPaths.HPHC_HKLM, "Install", false));
            // last run date
            url.Append(FormatURLParameter("&lastrun", ConstantPaths.HPHC_HKLM, "LastRun", false));
            // type of scan
            url.Append("&typescan=" + Common.GetScantype());
            // Home country -- Two letter country code eg US
            url.Append(FormatURLParameter("&hpsacc", ConstantPaths.HPSF_HKLM, "Country", false));

            //ws -- Warranty IN/OUT
            {
                // Derives warranty status from WED stored as yyyyMMdd: characters 0–3 are the
                // year, 4–5 the month and 6 onward the day.
                try
                {
                    RegistryKey warrantyKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Warranty_HKLM);
                    if (warrantyKey != null)
                    {
                        // An empty WED sends "UN", while a missing Warranty key sends no &ws at
                        // all.
                        string wed = (string)warrantyKey.GetValue("WED", string.Empty);
                        if (string.IsNullOrEmpty(wed))
                        {
                            url.Append("&ws=UN");
                        }
                        else
                        {
                            // A value that does not parse, or a short one, throws and is caught
                            // below, leaving &ws out.
                            DateTime warrantyEndDate = new DateTime(Convert.ToInt16(wed.Substring(0, 4)), Convert.ToInt16(wed.Substring(4, 2)), Convert.ToInt16(wed.Substring(6)));
                            // The end date is midnight and is compared with DateTime.Now, so on
                            // the end date itself the status is already "OW".
                            url.Append("&ws=" + ((warrantyEndDate > DateTime.Now) ? "IW" : "OW"));
                        }
                    }
                }
                catch (Exception exception)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception in GetURL when trying to get ws:" + exception.Message, DebugLog.IndentType.None);
                    }
                }
            }
            // Born On Date
            DateTime bodDate = GetBODFromServiceId();
            // GetBODFromServiceId returns DateTime.MinValue, year 1, when the file value is
            // missing or unparsable; only then is the registry Born_On_Date used, converted from
            // yyyyMMdd to MM/dd/yyyy.
            if (bodDate.Year == 1)
            {
                url.Append(FormatURLParameter("&bod", ConstantPaths.Warranty_HKLM, "Born_On_Date", true));
            }
            else
            {
                // use the correct formatted date from serviceId instead of HPsysDRV
                url.Append("&bod=" + bodDate.ToString("MM/dd/yyyy"));
            }
            // Warranty Start Date
            url.Append(FormatURLParameter("&wsd", ConstantPaths.Warranty_HKLM, "WSD", true));
            // Warranty End Date
            url.Append(FormatURLParameter("&wed", ConstantPaths.Warranty_HKLM, "WED", true));
            // Care Expiration Date
            url.Append(FormatURLParameter("&ced", ConstantPaths.Warranty_HKLM, "CED", true));

            //cip enabled -- will be either 0 or 1 based on the CIP.INI value
            if (getCIP()) url.Append("&cip=1");

            // UUID 
            string uuid = GetRegUUId();
            // The registry UUID is sent raw; IsValidUUId is not applied on this path.
            if (!string.IsNullOrEmpty(uuid))
            {
                url.Append("&uuid=" + uuid);
            }
            // UUID source
            url.Append(FormatURLParameter("&hpsauuid", Common.GetValidHPRegPath(false) + "\\System Properties", "HPSAUUID", false));

            // Update Fail Counter
            if (!string.IsNullOrEmpty(GetUFC()))
            {
                // The value is the FailCount text from the updater XML; GetUFC reads the file once
                // for the test above and again here.
                url.Append("&ufc=" + GetUFC());
            }
            // update error message
            if (!string.IsNullOrEmpty(m_updErr))
            {
                // In product-config mode AppendGhostReport may also add the stored Report_UpdErr,
                // so the parameter can appear twice.
                url.Append("&UpdErr=" + m_updErr);
            }
            // devage
            {
                // Computes device age in whole months since the warranty start. A start 1 year, 1
                // month and 20 days ago gives 1*12 + 1 = 13, and the days are dropped.
                try
                {
                    RegistryKey warrantyKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Warranty_HKLM);
                    if (warrantyKey != null)
                    {
                        string wsd = (string)warrantyKey.GetValue("WSD", string.Empty);
                        if (!string.IsNullOrEmpty(wsd))
                        {
                            // Uses the same yyyyMMdd slicing as ws; a bad value throws and &devage
                            // is omitted.
                            DateTime warrantyStartDate = new DateTime(Convert.ToInt16(wsd.Substring(0, 4)), Convert.ToInt16(wsd.Substring(4, 2)), Convert.ToInt16(wsd.Substring(6)));
                            // A start date in the future sends no &devage instead of a negative
                            // age.
                            if (DateTime.Today >= warrantyStartDate)
                            {
                                // CompareDates swaps its arguments if needed, but the check above
                                // already makes today the later date.
                                DateTimeSpan dateTimeSpan = DateTimeSpan.CompareDates(DateTime.Today, warrantyStartDate);
                                int monthDiff = dateTimeSpan.Years * 12 + dateTimeSpan.Months;
                                url.Append("&devage=" + monthDiff);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception in GetURL when trying to get devage:" + exception.Message, DebugLog.IndentType.None);
                    }
                }
            }

            // get ghost report strings
            if (isProductConfig)
            {
                // Product-config mode replays fields stored by an earlier run instead of this
                // process's m_error and current-user country.
                AppendGhostReport(ref url, locationUpdated);
            }
            else
            {
                // error
                if (!string.IsNullOrEmpty(m_error))
                {
                    // m_error is only filled in this process through SetUnzipPatchInfo, so it must
                    // have been called before Ping for the text to appear.
                    url.Append("&error=" + m_error);
                }
                try
                {
                    // country code of this PC
                    WarrantyObjectChecker.LangCountry lc = new WarrantyObjectChecker.LangCountry();
                    // If the country lookup throws, the catch logs it and &wcc is omitted.
                    url.Append("&wcc=" + lc.GetCountryCodeForCurrentUser());
                }
                catch (Exception exception)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception getting country code: " + exception.Message, DebugLog.IndentType.None);
                    }
                }
            }

            // country code from user location engine
            try
            {
                string home_location = string.Empty;
                if (new Version(Common.GetHPSAVersion) < new Version("8.4.0.0"))
                {
                    using (RegistryKey rkHPSF = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSF_HKLM))
                    {
                        if (rkHPSF != null)
                        {
                            home_location = (string)rkHPSF.GetValue("Country", "");
                        }
                    }
                    if (string.IsNullOrEmpty(home_location))
                    {
                        home_location = UserLocation.GetLocation();
                    }
                }
                else
                {
                    home_location = UserLocation.GetLocation();
                }
                // &cc is appended even when the location is empty, so the server receives "&cc="
                // rather than no parameter.
                url.Append("&cc=" + home_location);
            }
            catch (Exception exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception getting country code: " + exception.Message, DebugLog.IndentType.None);
                }
            }

            // Get product number
            string productNumber = Common.GetProductNumber();
            if (!string.IsNullOrEmpty(productNumber))
            {
                //Product number may contain '#', this may truncate the data in IIS, so use UrlEncode
                url.Append("&pn=" + HttpUtility.UrlEncode(productNumber));
            }

            // oid
            try
            {
                // Major 8 and above read ProductNameOid from the Devices key, major 7 reads it
                // from Contact_Option Parameters, and other versions send no &oid.
                if (!(hpsaMajorVersion < 8))
                {
                    url.Append(FormatURLParameter("&oid", ConstantPaths.Devices_HKLM, "ProductNameOid", false));
                }
                if (hpsaMajorVersion == 7)
                {
                    using (RegistryKey rkCEEParam = Registry.LocalMachine.OpenSubKey(ConstantPaths.Contact_Option_HKLM + "\\Parameters"))
                    {
                        if (rkCEEParam != null)
                        {
                            string oid = (string)rkCEEParam.GetValue("ProductNameOid", "");
                            if (!string.IsNullOrEmpty(oid))
                            {
                                url.Append("&oid=" + oid);
                            }
                        }
                    }
                }

            }
            catch (Exception exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetURL when trying to get ProductNameOid:" + exception.Message, DebugLog.IndentType.None);
                }
            }

            // wtyopt -- warranty check (Optin) null if AUTO
            if (!string.IsNullOrEmpty(optinStr))
            {
                // optinStr was read once at type initialization, so this shows the option as it
                // stood then.
                url.Append("&wtyopt=" + optinStr);
            }
            // hpwsd version
            string hpwsdVersion = GetHPWSDVersion();
            // ProductVersion of the warranty executable; omitted when the file is missing.
            if (!string.IsNullOrEmpty(hpwsdVersion))
            {
                url.Append("&hpwsd=" + hpwsdVersion);
            }

            // Read once here; it gates mfr, winbod, the battery list, disk status, disk space and
            // security status below.
            bool isHPMachine = Common.IsHPMachine;

            if (isHPMachine)
            {
                //mfr is taken from characters 4 to 6 of the serial number
                string serial = GetSerialNumber();
                // A serial shorter than 6 characters, or none at all, still sends "&mfr=" with an
                // empty value.
                if (!(string.IsNullOrEmpty(serial) || (serial.Length < 6)))
                {
                    // Takes three characters starting at index 3: serial "ABCDEFGH" gives "DEF".
                    url.Append(@"&mfr=" + serial.Substring(3, 3));
                }
                else
                {
                    url.Append(@"&mfr=");
                }

                //The OOBE timestamp is reported as hex.
                String OOBE_timestamp = string.Empty;
                //winbod
                var osVer = new Version(Common.GetOSVersion());
                // The OS version string must parse as a Version; if it does not, the constructor
                // throws out of GetURL into Ping's catch and no host ping is sent.
                var osVerW8 = new Version("3.0");
                if (osVer.CompareTo(osVerW8) >= 0)
                {
                    using (RegistryKey timestampKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\OOBE\Stats"))
                    {
                        if (timestampKey != null)
                        {
                            // EndTimeStamp is read as a binary value; a missing value leaves
                            // OOBE_timestamp empty.
                            byte[] timestampBinary = (byte[])timestampKey.GetValue("EndTimeStamp");
                            if (timestampBinary != null)
                            {
                                // Bytes become uppercase hex with no separators: bytes 0x0A and
                                // 0xFF give "0AFF".
                                OOBE_timestamp = System.BitConverter.ToString(timestampBinary).Replace("-", "");
                            }
                        }
                    }
                }
                // &winbod is always appended on these machines, with an empty value when the OS
                // version is below 3.0 or the timestamp is absent.
                url.Append("&winbod=" + OOBE_timestamp);
            }


            //session Id  "GUID"
            url.Append("&sessionId=" + sessionId);
            //ProductConfig file version  (eg: 9.2.2.1)
            url.Append("&pconfig=" + GetProductConfigVersion());
            //Serial Screen file version  (eg: 1.5.25.0)
            url.Append("&ssf=" + GetSSFVersion());
            //ie browser version (10)
            url.Append("&ie=" + Common.GetIEVersion());

            //build -- OS Build number (eg: 7601)
            url.Append("&build=" + GetOSBuildNumber());


            if (!(hpsaMajorVersion < 8))
            {
                // Covers an empty InstallSource value read from the registry, which would
                // otherwise send an empty installSource.
                if (string.IsNullOrEmpty(installLocation))
                {
                    installLocation = "1";
                }
                // Only major version 8 reads InstallSource, so versions above 8 always send "1".
                url.Append("&installSource=" + installLocation);
            }

            // bc - battery capacity list

            if (isHPMachine && (Common.GetProductTypeforHostPC().ToUpper() == "NOTEBOOK"))
            {
                // With no capacity dictionary, no &bc parameters are sent even on notebooks.
                if (capacity != null)
                {
                    // Numbers start at 1 and follow the dictionary's enumeration order: two
                    // batteries give &bc1=...&bc2=....
                    int i = 1;
                    foreach (KeyValuePair<string, CapacityInfo> item in capacity)
                    {
                        url.Append("&bc" + i + "=" + item.Value.Capacity);
                        i++;
                    }
                }
            }

            // FusionCaps:  if "FusionCaps" value exists in the devices key with a value of "True"
            using (RegistryKey CEEDevicesLocalMachineKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM))
            {
                if (CEEDevicesLocalMachineKey != null)
                {
                    // Only the exact, case-sensitive string "True" adds &fc=1; "true" or other
                    // values add nothing.
                    string IsFusionCaps = (string)CEEDevicesLocalMachineKey.GetValue("FusionCaps", "");
                    if (!String.IsNullOrEmpty(IsFusionCaps))
                    {
                        if (IsFusionCaps == "True")
                            url.Append("&fc=1");
                    }
                }
            }

            if (isHPMachine)
            {
                // disk status entries, appended as key=value pairs
                IDictionary<string, string> diskStatus = Common.GetDiskStatus();
                // Each disk status entry is appended as its own key=value pair, so the parameter
                // names come entirely from Common.GetDiskStatus.
                foreach (KeyValuePair<string, string> item in diskStatus)
                {
                    url.Append("&" + item.Key + "=" + item.Value);
                }
            }

            // Get disk space
            //Free space per disk, query parameter format is disk1sp / disk2sp

            if (isHPMachine)
            {
                IDictionary<string, string> diskSpace = Common.GetDiskSpace();
                foreach (KeyValuePair<string, string> item in diskSpace)
                {
                    // Keys containing "disk1" in any case become disk1sp. Every other key becomes
                    // disk2sp, so a third disk adds a second disk2sp parameter.
                    if (item.Key.ToLowerInvariant().Contains("disk1"))
                    {
                        url.Append("&disk1sp=" + item.Value);
                    }
                    else
                    {
                        url.Append("&disk2sp=" + item.Value);
                    }
                }
            }

            // Get security inforamtion
            if (isHPMachine)
            {
                String securityStr = Common.GetSecurityStatus();
                // Appended even when the status string is empty.
                url.Append("&Sec=" + securityStr);
            }

            //wd32 = HP_WDM 32bit version Example: wd32=1.0.0.20
            String ver32 = Common.GetWindiagVersion(false);
            //wdu = HP_WDM UWP version Example: wdu=1.0.0.17
            String verUwp = Common.GetWindiagVersion(true);

            // Both versions are always appended, with empty values when Common.GetWindiagVersion
            // finds nothing.
            url.Append("&wd32=" + ver32);
            url.Append("&wdu=" + verUwp);

            //IsProfile - Profile was signed in when IIS.exe is running
            bool IsUserSignIn = Common.IsUserSignIn();
            if (IsUserSignIn)
            {
                url.Append("&IsProfile=1");
            }


            // Append the END
            url.Append("&end");

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("url for hostpc:" + url.ToString(), DebugLog.IndentType.None);
            }

            // Example shape: "?hpsa=...&productline=...&os=...&sessionId=...&end".
            return url.ToString();
        }
        // get browser settings as error info
        private static string GetBrowserErrorInfo()
        {
            // Encodes browser state as one compact token: "B_", the NotifyPersonalizedOffers
            // value, the default-browser digit, offer_value and the extension-state digit. Value
            // "1", browser 1, offer "0" and state 2 give "B_1102". It returns "" when the value is
            // empty or on any exception.
            StringBuilder errorInfo = new StringBuilder();
            try
            {
                using (RegistryKey rkCEE = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSF_HKLM))
                {
                    if (rkCEE != null)
                    {

                        // Every other part depends on this value; when it is missing or empty the
                        // result is "".
                        string bingValue = rkCEE.GetValue("NotifyPersonalizedOffers", "").ToString();
                        if (!string.IsNullOrEmpty(bingValue))
                        {
                            // B_ecomm value
                            errorInfo.Append("B_" + bingValue);

                            //default browser
                            int defaultBrowser = GetDefaultBrowser();
                            // GetDefaultBrowser returns 0, 1 or 2, which becomes a single digit in
                            // the token.
                            errorInfo.Append(defaultBrowser);

                            // BingSearch value
                            string path = @"Software\" + Common.Set64BitPath() + @"HP\BingSearch";
                            RegistryKey BingSearch = Registry.LocalMachine.OpenSubKey(path);
                            // Defaults to "0" when the key or its offer_value is missing, so this
                            // position is never empty.
                            string bingSearchValue = "0";
                            if (BingSearch != null)
                            {
                                bingSearchValue = BingSearch.GetValue("offer_value", "0").ToString();
                            }
                            errorInfo.Append(bingSearchValue);

                            // The extension state adds one more digit, 0 to 3.
                            int state = GetBingCheckBoxAcceptedStatus(defaultBrowser);
                            errorInfo.Append(state);
                        }
                    }
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("the browser info " + errorInfo.ToString(), DebugLog.IndentType.None);
                }
                return errorInfo.ToString();
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("the exception in GetBrowserErrorInfo " + e.Message, DebugLog.IndentType.None);
                }

            }

            return "";
        }

        /// <summary>
        /// Maps the current user's http UserChoice ProgId to a code: 1 when it contains "chrome", 2
        /// when it contains "firefox", in any case, and 0 otherwise or when the key or value is
        /// missing.
        /// </summary>
        private static int GetDefaultBrowser()
        {
            int defaultBrowser = 0;
            using (RegistryKey userchoiceKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice"))
            {
                if (userchoiceKey != null)
                {
                    object progId = userchoiceKey.GetValue("Progid");
                    if (progId != null)
                    {
                        // The "chrome" test comes first, so a ProgId containing both substrings
                        // yields 1.
                        if (progId.ToString().ToLower().Contains("chrome"))
                        {
                            defaultBrowser = 1;
                        }
                        else if (progId.ToString().ToLower().Contains("firefox"))
                        {
                            defaultBrowser = 2;
                        }
                    }
                }

                return defaultBrowser;
            }
        }




        /// <summary>
        /// Returns the first match in a fixed order: three specific extension subkeys give 1, 2 and
        /// 3. Failing those, the first browser profile's prefs.js and an extension .xpi file are
        /// checked, and the result is 0 when nothing matches.
        /// </summary>
        private static int GetBingCheckBoxAcceptedStatus(int defaultBrowser)
        {


            int extensionState = 0;

            using (RegistryKey ieKey = Registry.CurrentUser.OpenSubKey("Software\\Google\\Chrome\\Extensions\\cdldbgojabdbiapkfeldpfmbecmcaoec"))
            {

                // Presence of the subkey alone counts; its contents are not read.
                if (ieKey != null)
                {
                    extensionState = 1;
                    return extensionState;
                }
                using (RegistryKey chromeKey = Registry.CurrentUser.OpenSubKey("Software\\Google\\Chrome\\Extensions\\bmkckgpgekmanipelfidlhmkfcjicion"))
                {

                    if (chromeKey != null)
                    {
                        extensionState = 2;
                        return extensionState;
                    }

                    using (RegistryKey offerInstallerKey = Registry.CurrentUser.OpenSubKey("Software\\Google\\Chrome\\Extensions\\nfedoihopcjdfjihhhojdclnfdgomdho"))
                    {

                        if (offerInstallerKey != null)
                        {
                            extensionState = 3;
                            return extensionState;
                        }



                        // Reaching this point means none of the three extension subkeys exists.
                        string iniFile = Common.GetLoggedOnUserAppDataPath() + "\\Mozilla\\Firefox\\profiles.ini";

                        if (File.Exists(iniFile))
                        {
                            // Only the Profile0 section of profiles.ini is consulted, so
                            // additional profiles are never checked.
                            string firefoxProfilePath = Common.ReadINISetting(iniFile, "Profile0", "Path");
                            string persFilename = Common.GetLoggedOnUserAppDataPath() + "\\Mozilla\\Firefox\\" + firefoxProfilePath + "\\prefs.js";

                            if (File.Exists(persFilename))
                            {
                                StreamReader sr = new StreamReader(persFilename);
                                string line = string.Empty;
                                while (!sr.EndOfStream)
                                {
                                    line = sr.ReadLine();
                                    // A single prefs.js line must contain both the homepage
                                    // preference name and the specific start page URL; the first
                                    // such line sets state 1 and stops the scan.
                                    if (line.Contains("browser.startup.homepage") && line.Contains("https://www.bing.com/?pc=HIBF"))
                                    {
                                        extensionState = 1;
                                        break;
                                    }
                                }
                                sr.Close();
                            }

                            string xpiFilename = Common.GetLoggedOnUserAppDataPath() + "\\Mozilla\\Firefox\\" + firefoxProfilePath + "\\extensions\\bingsearchwebinline_HIBF@microsoft.com.xpi";
                            if (File.Exists(xpiFilename))
                            {
                                // When the .xpi file exists, a matching homepage as well gives 3
                                // and the file alone gives 2.
                                if (extensionState == 1)
                                {
                                    extensionState = 3;
                                }
                                else
                                {
                                    extensionState = 2;
                                }

                                return extensionState;

                            }
                        }

                        // Without the .xpi file, the result is 1 if the homepage matched and 0
                        // otherwise.
                        return extensionState;

                    }
                }
            }



        }

        /// <summary>
        /// Counts PIDSRetry values equal to "3" on the Devices key itself and on each device
        /// subkey. Root "3" plus two devices at "3" gives "P_3"; a count of zero returns "".
        /// </summary>
        private static string GetPIDSRetry()
        {
            StringBuilder pidsRetryStr = new StringBuilder();
            int pidsRetryCounter = 0;

            using (RegistryKey rkCEE = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM))
            {
                if (rkCEE != null)
                {
                    //check HKLM
                    string tempStr = (string)rkCEE.GetValue("PIDSRetry", "");
                    // The comparison is exact string equality, so other counts or numeric registry
                    // types are not counted.
                    if (tempStr == "3")
                    {
                        pidsRetryCounter++;
                    }
                    //check devices
                    foreach (string deviceName in rkCEE.GetSubKeyNames())
                    {
                        // Subkeys are opened read-only, since only values are read.
                        using (RegistryKey device = rkCEE.OpenSubKey(deviceName))
                        {
                            string pidsValue = (string)device.GetValue("PIDSRetry", "");
                            if (pidsValue == "3")
                            {
                                ++pidsRetryCounter;
                            }
                        }
                    }
                }
            }
            if (pidsRetryCounter != 0)
            {
                pidsRetryStr.Append("P_" + pidsRetryCounter);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("the pidsRetry info " + pidsRetryStr.ToString(), DebugLog.IndentType.None);
            }

            return pidsRetryStr.ToString();


        }

        /// <summary>
        /// Replays the Report_* values that SaveReportFields stored during an earlier
        /// non-product-config run. A missing targeting key appends nothing at all.
        /// </summary>
        private static void AppendGhostReport(ref StringBuilder url, bool locationUpdated)
        {
            try
            {
                // error
                RegistryKey tempKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM);
                if (tempKey == null) return;
                // Stored error text takes the place of m_error, which belongs to the other
                // reporting mode.
                string error = (string)tempKey.GetValue("Report_error", string.Empty);
                if (!string.IsNullOrEmpty(error))
                {
                    url.Append("&error=" + error);
                }

                Version hpsaVersion = new Version(Common.GetHPSAVersion);
                if ((hpsaVersion >= new Version("8.8.0.0")) && (hpsaVersion < new Version("8.9.0.0")))
                {
                    //call this method to append browser & pids error to the error string if error string is not null or empty.
                    string browserErrorInfo = GetBrowserErrorInfo();
                    if (!string.IsNullOrEmpty(browserErrorInfo))
                    {


                        // With no stored error the browser token opens the &error parameter
                        // itself; otherwise it is joined with ";" onto the &error value appended
                        // just above. This relies on nothing being appended in between.
                        if (string.IsNullOrEmpty(error))
                        {
                            url.Append("&error=" + browserErrorInfo);

                        }
                        else
                        {
                            url.Append(";" + browserErrorInfo);

                        }
                        // Updating the local error makes the retry check below see a non-empty
                        // error. Stored "E1", browser "B_1102" and retry "P_2" give
                        // "&error=E1;B_1102;P_2".
                        error += browserErrorInfo;
                    }

                    string pidsRetryErrorInfo = GetPIDSRetry();
                    if (!string.IsNullOrEmpty(pidsRetryErrorInfo))
                    {

                        // Uses the same rule, so with neither a stored error nor browser info the
                        // retry token starts its own &error parameter.
                        if (string.IsNullOrEmpty(error))
                        {
                            url.Append("&error=" + pidsRetryErrorInfo);

                        }
                        else
                        {
                            url.Append(";" + pidsRetryErrorInfo);

                        }
                    }
                }




                // update error
                string updErr = (string)tempKey.GetValue("Report_UpdErr", string.Empty);
                // The value comes from a previous run's m_updErr as saved in Report_UpdErr.
                if (!string.IsNullOrEmpty(updErr))
                {
                    url.Append("&UpdErr=" + updErr);
                }
                // country code of this PC
                string strCC = (string)tempKey.GetValue("Report_wcc", string.Empty);
                // Sends the country code that SaveReportFields captured for the user at that time,
                // not a fresh lookup.
                if (!string.IsNullOrEmpty(strCC))
                {
                    url.Append("&wcc=" + strCC);
                }
            }
            catch (Exception exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GAppendGhostReport:" + exception.Message, DebugLog.IndentType.None);
                }
            }


        }

        /// <summary>
        /// Returns "paramName=value", or "" when the key or value is missing or empty or any step
        /// throws; callers append the result either way. paramName carries its own "&amp;" except
        /// for the first parameter.
        /// </summary>
        private static string FormatURLParameter(string paramName, string HKLMSubKeyName, string valueName, bool isHPSADateStr = false)
        {
            try
            {
                RegistryKey tempKey = Registry.LocalMachine.OpenSubKey(HKLMSubKeyName);
                if (tempKey == null) return "";
                // A non-string registry value fails this cast and the catch returns "".
                string tempValue = (string)tempKey.GetValue(valueName);
                tempKey.Close();
                if (!string.IsNullOrEmpty(tempValue))
                {
                    if (isHPSADateStr)
                    {
                        // Converts YYYYMMDD to MM/DD/YYYY by slicing characters 4–5, 6–7 and 0–3;
                        // a value shorter than 8 characters throws and yields "".
                        return paramName + "=" + tempValue.Substring(4, 2) + "/" + tempValue.Substring(6, 2) + "/" + tempValue.Substring(0, 4);
                    }
                    else
                    {
                        return paramName + "=" + tempValue;
                    }
                }
            }
            catch (Exception exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in FormatURLParameter:" + exception.Message, DebugLog.IndentType.None);
                }
            }
            return "";
        }

        /// <summary>
        /// Builds one device query. It opens with "?&amp;SessionId=" and ends with "&amp;end",
        /// mixing raw registry values with values derived by GetDeviceUuid, GetDeviceType and
        /// GetDeviceConnectionType.
        /// </summary>
        private static string GetDeviceInfoURL(string sessionId, string serialNo, bool isRemote, RegistryKey deviceKey)
        {
            StringBuilder url = new StringBuilder();
            url.Append("?");
            // Computed first because the type gates the serial number here and the Type parameter
            // below.
            string type = GetDeviceType(deviceKey);
            url.Append("&SessionId=" + sessionId);
            // The serial is sent only when the warranty option is exactly "1" and the device type
            // is "1".
            if ((optinStr == "1") && (type == "1"))
            {
                // UseFullSerial "TRUE" in any case swaps in FullSerialNumber, which may be empty
                // if that value is missing.
                if (deviceKey.GetValue("UseFullSerial", "").ToString().ToUpper() == "TRUE")
                {
                    url.Append("&sn=" + deviceKey.GetValue("FullSerialNumber", "").ToString());
                }
                else
                {
                    url.Append("&sn=" + serialNo);
                }
            }
            //Product number may contain '#', this may truncate the data in IIS, so use UrlEncode
            string productNumber = Common.GetDeviceRegValue(deviceKey, "ProductNumber");
            if (!string.IsNullOrEmpty(productNumber))
            {
                url.Append("&Pn=" + HttpUtility.UrlEncode(productNumber));
            }
            // GetDeviceUuid may derive and store a UUID, so UuidSrc below can read the "1" it
            // writes on the same call.
            url.Append("&Uuid=" + GetDeviceUuid(deviceKey, serialNo));
            url.Append("&UuidSrc=" + Common.GetDeviceRegValue(deviceKey, "UUIDSource"));
            url.Append("&Pl=" + Common.GetDeviceRegValue(deviceKey, "ProductLineCode"));
            url.Append("&Type=" + type);
            // Sends 0, 1 or 2 according to the Location value.
            url.Append("&ConType=" + GetDeviceConnectionType(deviceKey));
            //Support Status
            string masl = Common.GetDeviceRegValue(deviceKey, "Masl");
            if (!string.IsNullOrEmpty(masl))
            {
                url.Append("&Masl=" + masl);
            }

            //full serial flag
            string useFullSerial = Common.GetDeviceRegValue(deviceKey, "UseFullSerial");
            if (!string.IsNullOrEmpty(useFullSerial))
            {
                // Values other than TRUE or FALSE, in any case, send no &fs.
                if (useFullSerial.ToUpper() == "TRUE")
                    url.Append("&fs=1");
                else if (useFullSerial.ToUpper() == "FALSE")
                    url.Append("&fs=0");
            }

            //Detection Method
            string detectMethod = Common.GetDeviceRegValue(deviceKey, "DetectMethod");
            if (!string.IsNullOrEmpty(detectMethod))
            {
                url.Append("&Det=" + detectMethod);
            }
            // Remote device
            if (isRemote)
            {
                url.Append("&IsRemote=1");
            }

            //EventCodes
            string eventCodes = Common.GetDeviceRegValue(deviceKey, "EventCodes");
            if (!string.IsNullOrEmpty(eventCodes))
            {
                url.Append("&EventCodes=" + eventCodes);
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("EventCodes in IIS for printer:" + serialNo, DebugLog.IndentType.None);
            }

            // Warranty Start Date
            string deviceSerialNo = serialNo;
            // Uses the same full-serial rule as above but falls back to the subkey name when
            // FullSerialNumber is missing, so the warranty lookup always has a key name.
            if ((deviceKey.GetValue("UseFullSerial") != null) && (deviceKey.GetValue("UseFullSerial").ToString().ToUpper() == "TRUE"))
            {
                deviceSerialNo = deviceKey.GetValue("FullSerialNumber", serialNo).ToString();
            }
            // The serial is appended straight onto ConstantPaths.Warranty_HKLM with no separator
            // added, giving each device its own warranty subkey; missing dates drop their
            // parameters.
            url.Append(FormatURLParameter("&wsd", ConstantPaths.Warranty_HKLM + deviceSerialNo, "WSD", true));

            // Warranty End Date
            url.Append(FormatURLParameter("&wed", ConstantPaths.Warranty_HKLM + deviceSerialNo, "WED", true));
            // Care Expiration Date
            url.Append(FormatURLParameter("&ced", ConstantPaths.Warranty_HKLM + deviceSerialNo, "CED", true));


            // only send ink levels when device type = 1 (Printer)
            if (deviceKey.GetValue("ProductType", "1").ToString() == "1")
            {
                // ink level
                string ink = ProductUsage.GetInkLevel(deviceKey);
                // ProductUsage.GetInkLevel returns text already in name=value form, so only "&" is
                // added.
                if (!string.IsNullOrEmpty(ink))
                {
                    url.Append("&" + ink);
                }

                // page counter
                string pCounter = deviceKey.GetValue("pCount", "0").ToString();
                // A missing pCount or one equal to "0" omits the page counter.
                if (pCounter != "0")
                {
                    url.Append("&pcount=" + pCounter);
                }
            }

            url.Append("&end");
            return url.ToString();
        }

        // find the bod from ServiceId
        private static DateTime GetBODFromServiceId()
        {
            // The file sits under the system drive root, taken from the system directory's path
            // root.
            string sourceFilename = Path.GetPathRoot(Environment.SystemDirectory) + @"hp\support\HPsysdrv.dat";
            // getINIValue returns everything after the "BFirst" prefix on the first matching line,
            // or "" when there is none.
            string sTemp = getINIValue(sourceFilename, "BFirst");
            if (sTemp != string.Empty)
            {
                try
                {
                    // " UTC" is replaced with "Z" so the text parses as UTC under en-US rules; a
                    // parse failure is logged and MinValue is returned.
                    return DateTime.Parse(sTemp.Replace(" UTC", "Z"), new CultureInfo("en-US"));
                }
                catch (Exception exception)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception in GetBODFromServiceId:" + exception.Message, DebugLog.IndentType.None);
                    }
                }
            }
            // MinValue has Year 1, which GetURL tests to fall back to the registry date.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Performs a line-prefix search rather than INI section parsing: the first line starting
        /// with searchStr, ignoring case, wins, and the remainder after that prefix is returned.
        /// </summary>
        private static string getINIValue(string iniFile, string searchStr)
        {
            string retStr = string.Empty;
            try
            {
                if (File.Exists(iniFile))
                {
                    StreamReader sr = new StreamReader(iniFile);
                    string line = string.Empty;
                    while (!sr.EndOfStream)
                    {
                        line = sr.ReadLine();
                        // Both sides are lowercased, so "bfirst" and "BFirst" match the same line.
                        if (line.ToLower().StartsWith(searchStr.ToLower()))
                        {
                            // Only the prefix length is removed, so any separator right after the
                            // prefix stays in the returned text.
                            retStr = line.Substring(searchStr.Length);
                            break;
                        }
                    }
                    sr.Close();
                    //Remove extra character at the end of the string
                    if (retStr != string.Empty)
                    {
                        // Cuts at an embedded carriage return only when it is not the first
                        // character.
                        int carriageReturnIndex = retStr.IndexOf("\r");
                        if (carriageReturnIndex > 0)
                        {
                            retStr = retStr.Substring(0, carriageReturnIndex);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in getINIValue:" + exception.Message, DebugLog.IndentType.None);
                }
            }
            return retStr;
        }

        // get config version
        public static string GetConfigVersion()
        {
            // Returns null on every failure: a missing HPSA key, a missing config file, a missing
            // resource or node, or any exception.
            try
            {
                RegistryKey CEEkey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM);
                if (CEEkey == null) return null;
                // The config assembly is expected in a Resources folder under the registered Path.
                string path = (string)CEEkey.GetValue("Path") + "\\Resources";

                if (!File.Exists(path + "\\HPSF_Config.dll")) return null;
                // Assembly.LoadFile loads the file into the current AppDomain, where it stays
                // after resourceAss is cleared.
                Assembly resourceAss = Assembly.LoadFile(path + "\\HPSF_Config.dll");

                Stream stream = resourceAss.GetManifestResourceStream("HPSF_Config.HPSF_CONFIG.xml");
                StreamReader reader = new StreamReader(stream);
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(reader.ReadToEnd());
                reader.Close();
                reader.Dispose();
                stream.Close();
                stream.Dispose();
                resourceAss = null;
                XmlNodeList list;
                XmlNode node;
                // Only the first GENERAL node is used; if there is none, list[0] is null, the next
                // line throws and the catch returns null.
                list = xml.SelectNodes("/HPSF_CONFIG/GENERAL");
                node = list[0];
                return node["ConfigVersion"] != null ? node["ConfigVersion"].InnerText : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // get the serial number of this PC
        private static string GetSerialNumber()
        {
            // Returns "" when WMI fails; the value is also written to the debug log.
            string serialNo = string.Empty;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("\\\\localhost\\root\\cimv2", "Select * from Win32_BIOS");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // If several Win32_BIOS instances exist, the last one's serial wins.
                    serialNo = queryObj["SerialNumber"].ToString();
                }
            }
            catch (Exception exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetSerialNumber method:" + exception.Message, DebugLog.IndentType.None);
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("The serial number of this PC is:" + serialNo, DebugLog.IndentType.None);
            }
            return serialNo;
        }

        // find out cip is enable or not
        private static bool getCIP()
        {
            // Returns true only when the stored opt-in parses to 1; a missing value, a non-numeric
            // value or any exception returns false.
            try
            {
                int majorVer = Common.GetHPSAMajorVersion;
                if (majorVer == 8)
                {
                    using (RegistryKey rkCEE = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSF_HKLM))
                    {
                        // Major version 8 reads CIPOptin from the registry, and a missing or empty
                        // value is false.
                        if ((rkCEE == null) || (String.IsNullOrEmpty((string)rkCEE.GetValue("CIPOptin", "")))) return false;
                        return (Convert.ToInt32((string)rkCEE.GetValue("CIPOptin", "")) == 1);
                    }
                }
                else
                {
                    var filePath = (System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\HP Ceement\CIP.ini");
                    // Other versions read the whole ini file as one integer. Convert.ToInt32
                    // allows surrounding whitespace, so "1" followed by a newline is true, while
                    // any other text throws and the catch returns false.
                    if (File.Exists(filePath)) return (Convert.ToInt32(File.ReadAllText(filePath, Encoding.UTF8)) == 1);
                    return false;
                }
            }
            catch
            {
                return false;
            }

        }

        // get HPWSD version
        private static string GetHPWSDVersion()
        {
            // MainAppPath is concatenated without a separator. ProductVersion, not FileVersion, is
            // reported, and the result is "" when the file is missing.
            string wsdPath = ConstantPaths.MainAppPath + @"Warranty\HPWSD.exe";
            String version = string.Empty;
            if (File.Exists(wsdPath))
            {
                version = FileVersionInfo.GetVersionInfo(wsdPath).ProductVersion;
            }

            return version;
        }

        // get option of warranty check
        public static string CheckWarrantyOpt()
        {
            // Tries three places in order and the first non-empty Optin wins: the user's hive
            // under HKEY_USERS, then Warranty_HKLM, then the HPSF\Warranty key under the valid
            // HKLM path. The result is "" when none is set.
            string strWarrantyOption = string.Empty;
            // Falls back to resolving the logged-on user's SID when Common.GetSIDValue returns
            // nothing.
            string SID = Common.GetSIDValue();
            if (string.IsNullOrEmpty(SID))
            {
                SID = Common.getSID(Common.getLoggedOnUser());
            }
            string hkcuPath = SID + @"\\Software\MellaDor\HPSF\Warranty";
            // get current warranty option first
            using (RegistryKey tempWarrantyKey = Registry.Users.OpenSubKey(@hkcuPath))
            {
                if (tempWarrantyKey != null)
                {
                    strWarrantyOption = (string)tempWarrantyKey.GetValue("Optin", "");
                }
            }
            // Reached when the user key is missing or its Optin is empty.
            if (string.IsNullOrEmpty(strWarrantyOption))
            {
                //then try HKLM
                using (RegistryKey tempWarrantyKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Warranty_HKLM))
                {
                    if (tempWarrantyKey != null)
                    {
                        strWarrantyOption = (string)tempWarrantyKey.GetValue("Optin", "");
                    }
                }
            }
            if (string.IsNullOrEmpty(strWarrantyOption))
            {
                string hklmPath = Common.GetValidHPRegPath(false) + "\\HPSF\\Warranty";
                using (RegistryKey tempWarrantyKey = Registry.LocalMachine.OpenSubKey(@hklmPath))
                {
                    if (tempWarrantyKey != null)
                    {
                        strWarrantyOption = (string)tempWarrantyKey.GetValue("Optin", "");
                    }
                }
            }

            return strWarrantyOption;
        }

        /// <summary>
        /// Returns the stored UUID as is, or "" when the key or value is absent; no validity check
        /// is made.
        /// </summary>
        private static string GetRegUUId()
        {
            RegistryKey pSystemPropertiesKey = Registry.LocalMachine.OpenSubKey(Common.GetValidHPRegPath(false) + "\\System Properties");
            if (pSystemPropertiesKey != null)
            {
                return (string)pSystemPropertiesKey.GetValue("UUID", "");
            }
            else
                return string.Empty;
        }

        private static string GetSSFVersion()
        {
            // Returns the HPSSF Version value, or "" when the key is missing or on error.
            string ssfVersion = string.Empty;
            try
            {
                using (RegistryKey HPSFKey = Registry.LocalMachine.OpenSubKey(Common.GetValidHPRegPath(false) + "\\HPSSF"))
                {
                    if (HPSFKey != null)
                    {
                        ssfVersion = (string)HPSFKey.GetValue("Version", "");
                    }
                    return ssfVersion;
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GEtSSFVersion method:" + e.Message, DebugLog.IndentType.None);
                }
                return ssfVersion;
            }
        }

        private static string GetProductConfigVersion()
        {
            // The FileVersion of ProductConfig.exe in Resources_MainApp, or "" when the file is
            // absent.
            string smartPath = ConstantPaths.Resources_MainApp + "\\ProductConfig.exe";
            string smartVersion = string.Empty;
            try
            {
                if (File.Exists(smartPath))
                {
                    smartVersion = FileVersionInfo.GetVersionInfo(smartPath).FileVersion;
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetProductConfigVersion:" + e.Message, DebugLog.IndentType.None);
                }
            }
            return smartVersion;
        }

        private static string GetOSBuildNumber()
        {
            string osBuildNumber = string.Empty;
            try
            {
                using (RegistryKey osKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (osKey != null)
                    {
                        // CurrentBuildNumber is reported as text, for example "7601"; "" when
                        // missing.
                        osBuildNumber = osKey.GetValue("CurrentBuildNumber", "").ToString();
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetOSBuildNumber method:" + e.Message, DebugLog.IndentType.None);
                }
            }
            return osBuildNumber;
        }

        /// <summary>
        /// Appends instead of replacing: calls with "A" and then "B" leave m_error as "A;B". Only
        /// calls made before Ping reach the report.
        /// </summary>
        public static void SetUnzipPatchInfo(string unzipPatchInfo)
        {
            if (string.IsNullOrEmpty(m_error))
            {
                m_error = unzipPatchInfo;
            }
            else
                m_error = m_error + ";" + unzipPatchInfo;
        }
        /// <summary>
        /// Each call overwrites both fields, so only the last update attempt is reported or saved.
        /// </summary>
        public static void ReportUpdateInfo(string updTry, string updErr)
        {
            m_updTry = updTry;
            m_updErr = updErr;
        }
        // get UFC
        private static string GetUFC()
        {
            // Returns the FailCount text from the updater XML, or "" when the file or node is
            // missing or the XML fails to load.
            string UFC = "";

            try
            {
                string updaterConfig = ConstantPaths.Resources_MainApp + @"\Updater8\HPSA_Upgrade.xml";
                if (File.Exists(updaterConfig))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(updaterConfig);
                    XmlNode tempNode = doc.SelectSingleNode("HPSA_Upgrade/FailCount");
                    if (tempNode != null)
                    {
                        UFC = tempNode.InnerText;
                    }
                }
            }
            catch (Exception exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetUFC method:" + exception.Message, DebugLog.IndentType.None);
                }
            }
            return UFC;
        }
        /// <summary>
        /// Returns the device's stored UUID or, when it is empty, derives one from the serial
        /// number and stores it back, so the same serial always maps to the same UUID.
        /// </summary>
        public static string GetDeviceUuid(RegistryKey deviceKey, string serialNo)
        {
            string uuid = string.Empty;
            try
            {
                uuid = (string)deviceKey.GetValue("UUID", "");
                if (string.IsNullOrEmpty(uuid))
                {
                    //calculate uuid according to serial no
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Device UUID in registry is empty, start to create a new UUID based on serial number hash", DebugLog.IndentType.None);
                    }
                    Encoding utf8 = Encoding.UTF8;
                    // The serial's UTF-8 bytes are hashed with SHA-1, giving 20 bytes.
                    byte[] orgByte = utf8.GetBytes(serialNo);
                    SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
                    byte[] sha1Hash = sha1.ComputeHash(orgByte);
                    // Truncates to the first 16 bytes, the exact length the Guid byte constructor
                    // needs.
                    Array.Resize(ref sha1Hash, 16);
                    // Guid(byte[]) reads its first three fields little-endian, so the string's
                    // first 8, 4 and 4 hex digits show those bytes reversed. The result is
                    // uppercased to match other UUIDs.
                    uuid = (new Guid(sha1Hash)).ToString().ToUpper();
                    // If the key is not writable these writes throw, but uuid is already set, so
                    // the derived value is still returned.
                    deviceKey.SetValue("UUID", uuid);
                    deviceKey.SetValue("UUIDSource", "1");
                }
            }
            catch (Exception exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetDeviceUuid method:" + exception.Message, DebugLog.IndentType.None);
                }
            }
            return uuid;

        }

        /// <summary>
        /// A missing ProductType is "1"; a non-string value fails the cast and "" is returned.
        /// </summary>
        public static string GetDeviceType(RegistryKey deviceKey)
        {
            string type = string.Empty;
            try
            {
                type = (string)deviceKey.GetValue("ProductType", "1");
            }
            catch (Exception exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetDeviceType method:" + exception.Message, DebugLog.IndentType.None);
                }
            }
            return type;
        }

        /// <summary>
        /// Maps Location to a code: missing or empty gives "0", any value containing "USB" in any
        /// case gives "2", anything else gives "1", and errors give "0".
        /// </summary>
        public static string GetDeviceConnectionType(RegistryKey deviceKey)
        {
            string connectionType = string.Empty;
            try
            {
                connectionType = (string)deviceKey.GetValue("Location", "");
                if (string.IsNullOrEmpty(connectionType))
                {
                    return "0";
                }
                else
                {
                    if (connectionType.ToUpper().Contains("USB"))
                        return "2";
                    else
                        return "1";
                }
            }
            catch (Exception exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetDeviceConnectionType method:" + exception.Message, DebugLog.IndentType.None);
                }
                return "0";
            }
        }

        /// <summary>
        /// True only when Scanreport is exactly "PC", the value SetScanreport writes in
        /// product-config mode.
        /// </summary>
        private static bool StopReporting()
        {
            //Don't create a IIS report if scanreport equals "PC" 
            using (RegistryKey rkHPSF = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSF_HKLM))
            {
                if (rkHPSF != null)
                {
                    string strscanreport = (string)rkHPSF.GetValue("Scanreport", "");
                    if (strscanreport == "PC")
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Stores the current report fields under the targeting key for AppendGhostReport to
        /// replay. Only non-empty values are written, so a value from an earlier run stays until a
        /// new non-empty value replaces it.
        /// </summary>
        private static void SaveReportFields(Dictionary<string, bool> flags = null)
        {
            try
            {
                // Save fields assoc with report
                RegistryKey regkey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM, true);

                // Creates the key when it is missing; CreateSubKey returns it writable, so the
                // writes below can proceed.
                if (regkey == null)
                {
                    regkey = Registry.LocalMachine.CreateSubKey(ConstantPaths.Targeting_HKLM);
                }

                if (!string.IsNullOrEmpty(m_error))
                {
                    regkey.SetValue("Report_error", m_error);
                }

                if (!string.IsNullOrEmpty(m_updTry))
                {
                    regkey.SetValue("Report_updtry", m_updTry);
                }

                if (!string.IsNullOrEmpty(m_updErr))
                {
                    regkey.SetValue("Report_UpdErr", m_updErr);
                }

                // The country code is looked up now and stored, so a product-config run reports
                // the country seen at this time.
                WarrantyObjectChecker.LangCountry lc = new WarrantyObjectChecker.LangCountry();
                string strCC = lc.GetCountryCodeForCurrentUser();

                if (!string.IsNullOrEmpty(strCC))
                {
                    regkey.SetValue("Report_wcc", strCC);
                }


            }
            catch (Exception exception)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception when SaveReportFields: " + exception.Message, DebugLog.IndentType.None);
                }
            }
        }

        /// <summary>
        /// Returns the UUID of the first Win32_ComputerSystemProduct instance, "" when there are
        /// none, and null on any error.
        /// </summary>
        private static string GetMachineUUID()
        {
            try
            {
                string ret = string.Empty;
                ManagementClass mc = new ManagementClass("Win32_ComputerSystemProduct");
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    ret = mo.Properties["UUID"].Value.ToString();
                    break;
                }
                return ret;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <returns>
        /// A integer value indicates the count of report in disk.
        /// </returns>
        private static int GetOfflineReportCount()
        {
            // Counts *.rpt files in the Offline folder under ProgramData; a missing folder or an
            // error counts as 0.
            int count = 0;
            string iisReportPath = System.Environment.GetEnvironmentVariable("ProgramData") + @"\MellaDor\HP Support Framework\Data\Offline";
            try
            {
                if (Directory.Exists(iisReportPath))
                {
                    count = Directory.GetFiles(iisReportPath, "*.rpt").Length;
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in GetOfflineReportCount:" + e.Message, DebugLog.IndentType.None);
                }
            }

            return count;
        }

        /// <summary>
        /// Writes a new UUID to System Properties. The candidate is a random uppercase GUID or,
        /// when toReadWMIUUID is set, the machine's WMI UUID; if IsValidUUId rejects it, random
        /// GUIDs are drawn until one passes.
        /// </summary>
        private static void FixUUIdReg(bool toReadWMIUUID, RegistryKey systemPropertiesKey)
        {
            string newUUID = Guid.NewGuid().ToString().ToUpper();
            // A WMI failure returns null, which IsValidUUId rejects, so a random GUID is used
            // instead.
            if (toReadWMIUUID)
                newUUID = GetMachineUUID();
            if (!IsValidUUId(newUUID))
            {
                try
                {
                    int loopCount = 0;
                    // The loop exits only through break, once a generated GUID passes IsValidUUId.
                    while (true)
                    {
                        newUUID = Guid.NewGuid().ToString().ToUpper();
                        if (IsValidUUId(newUUID))
                        {
                            if (DebugLog.IsDebug)
                            {
                                DebugLog.LogDebugMessage("[Ceement Status] New GUID is created. Send C7.", DebugLog.IndentType.None);
                            }
                            break;
                        }
                        loopCount++;
                    }

                }
                catch (Exception exception)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("Exception in Generate UUID:" + exception.Message, DebugLog.IndentType.None);
                    }
                }
            }
            else
            {
                // The debug message is logged only for random GUIDs; a valid WMI UUID is stored
                // silently.
                if (!toReadWMIUUID)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Ceement Status] New GUID is created. Send C7.", DebugLog.IndentType.None);
                    }
                }
            }
            // A supplied key is written directly; otherwise System Properties is created under
            // HP_HKLM and reopened writable.
            if (systemPropertiesKey != null)
            {
                systemPropertiesKey.SetValue("UUID", newUUID);
            }
            else
            {
                RegistryKey tempKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HP_HKLM, true);
                if (tempKey != null)
                {
                    tempKey.CreateSubKey("System Properties");
                    systemPropertiesKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HP_HKLM + "\\System Properties", true);
                    systemPropertiesKey.SetValue("UUID", newUUID);
                }
            }
        }


        /// <summary>
        /// Rejects UUIDs that look like placeholders. A UUID fails when it is listed, empty, made
        /// of one repeated character, uses 3 or fewer distinct characters, contains a 10-character
        /// run from the fixed hex sequence or its reverse, or repeats any single hex character 12
        /// times.
        /// </summary>
        private static bool IsValidUUId(string uuid)
        {
            // The list lookup runs before hyphens are removed and case is changed, so it matches
            // only the exact listed form.
            if (invalidUUIdList.Contains(uuid))
                return false;

            // The digits run 1 to 9 and then 0, so the runs tested below follow this exact order,
            // for example "1234567890" and "7890ABCDEF".
            String Hex = @"1234567890ABCDEF";
            var HexArray = new List<char>(Hex.ToCharArray());

            // basic check
            if (string.IsNullOrEmpty(uuid))
                return false;

            // remove all "-" characters
            uuid = uuid.Replace("-", "").ToUpper();
            // IndexOfAny looks for any hex character other than the first one. None found means
            // every character equals the first, as in "00000000000000000000000000000000", which is
            // rejected.
            if (uuid.IndexOfAny(HexArray.Where<char>(c => c != uuid[0]).ToArray()) < 0) // Check if all character are same
                return false;

            var uniqueCount = 3;
            // Requires at least 4 distinct characters: "ABABAB..." has 2 and fails.
            if (!(new HashSet<char>(uuid.ToCharArray()).Count > uniqueCount)) // check if there is a minor difference
                return false;

            var consecutiveChars = 10;

            // With 16 characters and a window of 10, i runs from 0 to 6, giving 7 forward and 7
            // reversed windows to test.
            for (int i = 0; i <= Hex.Length - consecutiveChars; i++)
            {
                if (uuid.Contains(Hex.Substring(i, consecutiveChars))) return false; //tests for ascendent sequences, matching 10 or more chars
                // The reversed sequence is "FEDCBA0987654321", so a run such as "FEDCBA0987" is
                // rejected.
                if (uuid.Contains(new string(Hex.Reverse().ToArray()).Substring(i, consecutiveChars))) return false; //tests for descendent sequences, matching 10 or more chars
            }
            var repeatedAdjacentChars = 12;

            for (int i = 0; i < Hex.Length; i++)
            {
                string expectedRegexInputWithinUUid = "";
                for (int count = 0; count < repeatedAdjacentChars; count++)
                {
                    expectedRegexInputWithinUUid += Hex[i];
                }
                // Builds each of the 16 strings of 12 identical hex characters, for example
                // "000000000000", and rejects a UUID that contains any of them.
                if (uuid.Contains(expectedRegexInputWithinUUid))
                    return false; //tests for same character repeated on sequence, matching 12 or more chars
            }
            return true;
        }

        /// <summary>
        /// Starts the executable only when WinTrust.VerifyEmbeddedSignature accepts it. The process
        /// runs with no window and this call blocks until it exits.
        /// </summary>
        private static void RunHPCEE()
        {
            string ceeExe = ConstantPaths.HPPath + @"\HP Ceement\HPCEE.exe";
            if (WinTrust.VerifyEmbeddedSignature(ceeExe))
            {
                Process pCeement = new Process();
                pCeement.StartInfo.FileName = ceeExe;
                pCeement.StartInfo.CreateNoWindow = true;
                pCeement.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pCeement.StartInfo.UseShellExecute = false;
                pCeement.Start();
                pCeement.WaitForExit();
            }
            else
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("HPCEE.exe signature validation failed, exiting", DebugLog.IndentType.None);
                }
            }
        }



        /// <summary>
        /// Holds a calendar difference split into years, months and days plus the leftover
        /// time-of-day parts; values are fixed at construction.
        /// </summary>
        public struct DateTimeSpan
        {
            private readonly int years;
            private readonly int months;
            private readonly int days;
            private readonly int hours;
            private readonly int minutes;
            private readonly int seconds;
            private readonly int milliseconds;

            public DateTimeSpan(int years, int months, int days, int hours, int minutes, int seconds, int milliseconds)
            {
                this.years = years;
                this.months = months;
                this.days = days;
                this.hours = hours;
                this.minutes = minutes;
                this.seconds = seconds;
                this.milliseconds = milliseconds;
            }

            public int Years { get { return years; } }

            public int Months { get { return months; } }

            public int Days { get { return days; } }

            public int Hours { get { return hours; } }

            public int Minutes { get { return minutes; } }

            public int Seconds { get { return seconds; } }

            public int Milliseconds { get { return milliseconds; } }

            /// <summary>
            /// The phases run strictly in order: years, then months, then days; Done ends the loop.
            /// </summary>
            enum Phase { Years, Months, Days, Done }

            /// <summary>
            /// Computes the calendar difference by counting whole years, then whole months, then
            /// whole days from the earlier date. Argument order does not matter because the dates
            /// are swapped when needed.
            /// </summary>
            public static DateTimeSpan CompareDates(DateTime date1, DateTime date2)
            {
                if (date2 < date1)
                {
                    var sub = date1;
                    date1 = date2;
                    date2 = sub;
                }

                // The starting point stays at the earlier date during each phase and moves forward
                // only when that phase finishes.
                DateTime current = date1;
                int years = 0;
                int months = 0;
                int days = 0;

                Phase phase = Phase.Years;
                DateTimeSpan span = new DateTimeSpan();

                while (phase != Phase.Done)
                {
                    switch (phase)
                    {
                        case Phase.Years:
                            // AddYears(years + 1) is measured from the phase's fixed start, so
                            // years counts complete years without drifting.
                            if (current.AddYears(years + 1) > date2)
                            {
                                phase = Phase.Months;
                                // Moves the start forward by the whole years found, so months are
                                // counted from that point.
                                current = current.AddYears(years);
                            }
                            else
                            {
                                years++;
                            }
                            break;
                        case Phase.Months:
                            // AddMonths clamps to the month's end, so a start on the 31st plus one
                            // month lands on the last day of a shorter month.
                            if (current.AddMonths(months + 1) > date2)
                            {
                                phase = Phase.Days;
                                current = current.AddMonths(months);
                            }
                            else
                            {
                                months++;
                            }
                            break;
                        case Phase.Days:
                            // Counts the remaining whole days; 1 year, 2 months and 5 days apart
                            // gives (1, 2, 5).
                            if (current.AddDays(days + 1) > date2)
                            {
                                current = current.AddDays(days);
                                // Only the hours, minutes, seconds and milliseconds of the
                                // remainder are kept; for two midnight dates, as in devage, they
                                // are all zero.
                                var timespan = date2 - current;
                                span = new DateTimeSpan(years, months, days, timespan.Hours, timespan.Minutes, timespan.Seconds, timespan.Milliseconds);
                                phase = Phase.Done;
                            }
                            else
                            {
                                days++;
                            }
                            break;
                    }
                }

                return span;
            }
        }
    }
}

/*
 * Picks the devices that need a warranty refresh and runs the warranty executable under the main
 * application path on them in one batch. QueryDevicesAndCallHPWSD proceeds only when ThrottleCheck
 * passes and PingHP.CheckWarrantyOpt returns "1". It builds a UserDevice for the host PC and for
 * each qualifying registered device, and sends each through CheckConditionForHPWSD. Devices that
 * pass accumulate in ValidUserDevices. CallHPWSDOnDevices then filters them by serial and
 * product-number format, writes them to a text file, runs the executable with /f and that file,
 * waits, and deletes the file.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using ProdConfig;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace ProductConfig
{
    /// <summary>
    /// Warranty Processer
    /// purpose: call HPWSD to update warranty info
    /// </summary>
    class WarrantyOperation
    {
        /// <summary>
        /// A device is rejected when any comma-separated entry of its MsgCodes equals one of these
        /// strings exactly. Entries are not trimmed, so " 302" with a leading space does not match.
        /// </summary>
        static List<string> MsgCodes_SevereError =
            new List<string>()
                    { "200", "201", "301",
                      "302", "305",
                      "319",

                      "401","403","404","405",
                      "452","453","454","459","460","455","457",

                      "620","621","622","623","624","625",
                      "630","631","632","633","634","635",
                      "640","641","642","643","644","645",
                      "650","651","652","653","654","655",
                      "660","661","662","663","664","665","666",
                      "670","671","672","673","682","683"
                  };

        /// <summary>
        /// Filled by CheckConditionForHPWSD and only ever appended to. Calling
        /// QueryDevicesAndCallHPWSD twice on one instance sends the first run's devices again.
        /// </summary>
        public IList<UserDevice> ValidUserDevices { get; set; }

        internal WarrantyOperation()
        {
            ValidUserDevices = new List<UserDevice>();
        }

        /// <summary>
        /// Call IXVEVO WSD in host pc description
        /// </summary>
        public void QueryDevicesAndCallHPWSD()
        {
            try
            {
                // The opt-in value is fetched first, then the throttle roll decides; both must
                // pass.
                var warrantyCheckOpt = PingHP.CheckWarrantyOpt();
                if (ThrottleCheck() && warrantyCheckOpt=="1")
                {
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("ThrottleEnabled and option is 1", DebugLog.IndentType.None);
                    if (Common.IsHPMachine)
                    {
                        if(DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("host pc is IXVEVO machine", DebugLog.IndentType.None);
                        //host pc description
                        //need to get sn in root pc while IXVEVO.SD.Warranty\Devices\
                        //due to use product setup id to get sn not exactly
                        string sn = string.Empty;
                        // The key is opened writable so a serial found through WMI can be stored
                        // back for later runs. If the key is missing, the WMI serial is used
                        // without being saved.
                        using (var regKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true))
                        {
                            if (regKey != null)
                            {
                                sn = (string)regKey.GetValue("SerialNumber", "");
                            }

                            //if sn not filled in, try get it from wmi in admin mode
                            if (string.IsNullOrEmpty(sn))
                            {
                                sn = Common.GetSerialNumberFromWMI();
                                if (!string.IsNullOrEmpty(sn) && regKey != null)
                                {
                                    regKey.SetValue("SerialNumber", sn);
                                }
                            }
                        }

                        var hostPCDevice = new UserDevice();
                        hostPCDevice.SerialNumber = sn;
                        var pn = Common.GetProductNumber();                       
                        if (!string.IsNullOrEmpty(pn))
                        {
                            // Everything from the first '#' on is dropped, so "ABC12#XYZ" becomes
                            // "ABC12", which fits the 5–8 character product-number check.
                            var end = pn.IndexOf("#");
                            if (end != -1)
                            {
                                pn = pn.Substring(0, end);
                            }
                        }
                        hostPCDevice.ProductNumber = pn;
                        hostPCDevice.ProductType = Common.GetProductTypeforHostPC();
                        // IsPrimaryPC sends the device through the host-PC branch of
                        // IsConditionMeetForHPWSD and selects the "_root" line format in the list
                        // file.
                        hostPCDevice.IsPrimaryPC = true;
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("check condition for primary pc", DebugLog.IndentType.None);
                        CheckConditionForHPWSD(hostPCDevice);
                    }

                    //other devices description      
                    using (var regKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM))
                    {
                        if (regKey != null)
                        {
                            // Each subkey name is used as the device's serial number.
                            foreach (string regKeyName in regKey.GetSubKeyNames())
                            {
                                using (var reg = regKey.OpenSubKey(regKeyName, true))
                                {
                                    // A device is kept only when ProductType is "1" (the default
                                    // when missing), NickName is non-empty, and IsRemoved is
                                    // exactly "FALSE". A missing IsRemoved counts as "FALSE", but
                                    // a lowercase "false" excludes the device.
                                    var pt = (string)reg.GetValue("ProductType", "1");
                                    var nk = (string)reg.GetValue("NickName", "");
                                    var isRemoved = (string)reg.GetValue("IsRemoved", "FALSE");
                                    //nickname and productype
                                    if (!(pt == "1"
                                        && !string.IsNullOrEmpty(nk)) || isRemoved != "FALSE")
                                    {
                                        continue;
                                    }
                                    var proNum = (string)reg.GetValue("ProductNumber", "");
                                    //full SN
                                    var useFull = false;
                                    var fsn = regKeyName;
                                    // UseFullSerial is compared case-insensitively with "TRUE".
                                    // When it matches, FullSerialNumber is used, falling back to
                                    // the subkey name.
                                    if (reg.GetValue("UseFullSerial") != null
                                    && reg.GetValue("UseFullSerial").ToString().ToUpper() == "TRUE")
                                    {
                                        useFull = true;
                                    }
                                    if (useFull)
                                    {
                                        fsn = (string)reg.GetValue("FullSerialNumber", regKeyName);
                                    }

                                    var device = new UserDevice();
                                    device.SerialNumber = regKeyName;
                                    device.FullSerialNumber = fsn;
                                    device.ProductNumber = proNum;
                                    device.ProductType = pt;
                                    device.IsPrimaryPC = false;

                                    if(DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("check printer condition:" + regKeyName, DebugLog.IndentType.None);
                                    CheckConditionForHPWSD(device);
                                }
                            }
                        }
                    }

                    // Runs even when no device qualified; CallHPWSDOnDevices returns early in that
                    // case.
                    CallHPWSDOnDevices();
                }
            }
            catch (Exception ex)
            {
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in IsConditionMeetHPWSDOnDevice method:" + ex.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Check devices availability and add to ValidUserDevices
        /// </summary>
        private void CheckConditionForHPWSD(UserDevice userDevice)
        {
            // A new Warranty per device keeps one device's cached dates out of the next. CleanData
            // must run before the device is assigned, because it replaces UserDevice.
            var warranty = new Warranty();
            warranty.CleanData();
            warranty.UserDevice = userDevice;
            if (IsConditionMeetForHPWSD(warranty))
            {
                ValidUserDevices.Add(userDevice);
            }
        }

        /// <summary>
        /// Write serial and product numbers of the valid devices to a file and call HPWSD with it
        /// </summary>
        private void CallHPWSDOnDevices()
        {
            //decide the process needs call HPWSD
            if (ValidUserDevices.Count() == 0)
            {
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("no valid devices,so not calling HPWSD", DebugLog.IndentType.None);
                return;
            }

            //bottom line to pass sn and pn
            var snRex = "^[a-zA-Z0-9\\s,]{10,14}$";
            var pnRex = "^[a-zA-Z0-9\\s]{5,8}$";

            //logics to call HPWSD base on value of valid user devices
            IList<UserDevice> WarrantyMeetUserDevice = new List<UserDevice>();
            foreach (var device in ValidUserDevices)
            {
                if (string.IsNullOrEmpty(device.SerialNumber) || string.IsNullOrEmpty(device.ProductNumber))
                {
                    continue;
                }

                if (!Regex.IsMatch(device.SerialNumber, snRex) 
                    || !Regex.IsMatch(device.ProductNumber,pnRex))
                {
                    continue;
                }

                WarrantyMeetUserDevice.Add(device);
            }

            if (WarrantyMeetUserDevice.Count()==0)
            {
                return;
            }

            if(DebugLog.IsDebug)
                DebugLog.LogDebugMessage("start calling HPWSD", DebugLog.IndentType.None);
            var appFile = ConstantPaths.MainAppPath + "Warranty\\HPWSD.exe";
            ProcessStartInfo appStartInfo = new ProcessStartInfo(appFile);
            appStartInfo.Arguments = string.Empty;

            // Each line holds a serial and a product number separated by a space; the host PC's
            // serial carries a "_root" suffix.
            string pnSnTextFile = ConstantPaths.Resources_MainApp + "\\wcSimPnSn.txt";
            appStartInfo.Arguments = "/f \"" + pnSnTextFile + "\"";

            // The writer overwrites any existing file and is closed before the process starts, so
            // the executable sees the complete list.
            StreamWriter pnSnWriter = new StreamWriter(pnSnTextFile);
            foreach (var device in WarrantyMeetUserDevice)
            {
                if (device.IsPrimaryPC)
                {
                    pnSnWriter.WriteLine(device.SerialNumber + "_root " + device.ProductNumber);
                }
                else
                { 
                    pnSnWriter.WriteLine(device.FullSerialNumber + " " + device.ProductNumber);
                }

                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("pnsn:"+device.FullSerialNumber + " " + device.ProductNumber, DebugLog.IndentType.None);
            }
            pnSnWriter.Flush();
            pnSnWriter.Close();

            // Blocks until the executable exits; its exit code is not read.
            Process appProcess = System.Diagnostics.Process.Start(appStartInfo);
            appProcess.WaitForExit();
            appProcess.Close();
            if(File.Exists(pnSnTextFile))
                File.Delete(pnSnTextFile);
            if(DebugLog.IsDebug)
                DebugLog.LogDebugMessage("finish calling HPWSD", DebugLog.IndentType.None);
        }

        /// <summary>
        /// Throttle Check
        /// Until 5/20/2020 a growing share of runs (10, 20, 40, 60, 80 percent) passes at random.
        /// From 5/30/2020 on, every run passes.
        /// </summary>
        /// <returns></returns>
        public bool ThrottleCheck()
        {
            // Cutoffs are parsed as month/day/year with the invariant culture, so the thread
            // culture cannot change them. Each cutoff day is inclusive. A day after the fifth
            // cutoff but before the last matches no branch, leaves Throttle at 0 and returns
            // false.
            int Throttle = 0;

            DateTime firstWeekEndDate = Convert.ToDateTime("4/10/2020", CultureInfo.InvariantCulture);
            DateTime secondWeekEndDate = Convert.ToDateTime("4/20/2020", CultureInfo.InvariantCulture);
            DateTime thirdWeekEndDate = Convert.ToDateTime("4/30/2020", CultureInfo.InvariantCulture);
            DateTime fourthWeekEndDate = Convert.ToDateTime("5/10/2020", CultureInfo.InvariantCulture);
            DateTime fifthWeekEndDate = Convert.ToDateTime("5/20/2020", CultureInfo.InvariantCulture);
            DateTime lastWeekEndDate = Convert.ToDateTime("5/30/2020", CultureInfo.InvariantCulture);
            
            if (DateTime.Today <= firstWeekEndDate) { Throttle = 10; }
            else if (DateTime.Today <= secondWeekEndDate) { Throttle = 20; }
            else if (DateTime.Today <= thirdWeekEndDate) { Throttle = 40; }
            else if (DateTime.Today <= fourthWeekEndDate) { Throttle = 60; }
            else if (DateTime.Today <= fifthWeekEndDate) { Throttle = 80; }
            else if (DateTime.Today >= lastWeekEndDate) { return true; }

            if(DebugLog.IsDebug)
                DebugLog.LogDebugMessage("ThrottleCheck: Throttle=" + Throttle.ToString(), DebugLog.IndentType.None);
            
            if (Throttle > 0)
            {
                Random r = new Random();
                // Next(1, 100) yields 1 to 99, and a roll passes when it is at most Throttle. With
                // Throttle 40, rolls 1–40 pass, which is 40 of 99 values.
                int rInt = r.Next(1, 100); //for ints
                
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Random Number: " + rInt.ToString(), DebugLog.IndentType.None);
                
                if (!(rInt > Throttle))
                    return true;
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Check conditions to call HPWSD update warranty info
        /// </summary>
        /// <param name="warranty"></param>
        /// <returns></returns>
        public bool IsConditionMeetForHPWSD(Warranty warranty)
        {           
            // The host PC passes when it has no severe code, its WED is unknown, and the start
            // date checked below is missing or at most four years back. For example, a start three
            // years ago passes and one five years ago fails; a host PC with a known WED fails. A
            // type "1" device passes with no severe code and no WED. Every other device fails.
            var isPrinter = warranty.UserDevice.ProductType == "1";
            if (warranty.UserDevice.IsPrimaryPC)
            {
                //no serverity error code
                if (!string.IsNullOrEmpty(warranty.MsgCodes))
                {
                    // Each MsgCodes access opens the registry again, so the string is fetched
                    // twice here.
                    var split = warranty.MsgCodes.Split(',');
                    for (int i = 0; i < split.Length; i++)
                    {
                        if (MsgCodes_SevereError.Contains(split[i]))
                        {
                            return false;
                        }
                    }
                }

                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("primary pc not contain msg error code", DebugLog.IndentType.None);

                //WED empty user device
                if (warranty.WED == DateTime.MinValue)
                {
                    // CreateWarrantyKey replaces the null device with a blank one, so this WSD
                    // comes from the base warranty key, not from a serial-specific key.
                    var mywarranty = new Warranty();   //avoid empty device ,cause exception   
                    mywarranty.UserDevice = null;

                    if ((mywarranty.WSD != DateTime.MinValue && DateTime.Today <= mywarranty.WSD.AddYears(4))         
                        || (mywarranty.WSD == DateTime.MinValue))
                    {
                        if(DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("primary pc today <= WSD +4yrs ||WSD not available", DebugLog.IndentType.None);
                        return true;
                    }                                   
                }
            }
            else if (isPrinter)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("check printer msgCodes and WED:"+warranty.UserDevice.SerialNumber, DebugLog.IndentType.None);

                //no serverity error codes
                if (!string.IsNullOrEmpty(warranty.MsgCodes))
                {
                    var split = warranty.MsgCodes.Split(',');
                    for (int i = 0; i < split.Length; i++)
                    {
                        if (MsgCodes_SevereError.Contains(split[i]))
                        {
                            return false;
                        }
                    }
                }
                //WED is not available
                if (warranty.WED == DateTime.MinValue)
                {
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage(string.Format("printer {0} WED not available", warranty.UserDevice.SerialNumber), DebugLog.IndentType.None);
                    return true;
                }
                if(DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(string.Format("printer {0} is not valid to call HPWSD", warranty.UserDevice.SerialNumber), DebugLog.IndentType.None);
            }

            return false;
        }

    }
}

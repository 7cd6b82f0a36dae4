/*
 * Runs one pass that recomputes registry flags for the host PC and for each registered device,
 * then reports the result. Main first clears stale device values and fixes identifiers and
 * end-of-support dates. It records battery capacity and starts the battery and disk tests on a
 * background task, which runs beside the location scan, the printer data collection and the host
 * keys written by ApplyRegistryChanges and the other Set helpers. Most warranty checks share one
 * static Warranty object: each resets it with CleanData and rebinds UserDevice before reading
 * dates, so the checks must run one after another. Main waits for the test task before
 * SetDynamicKey folds the collected values into a comma-separated Dynamic summary. The finally
 * block pings unless /firstboot or /noreport was passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;

using ProductConfig;
using ProductConfig.Properties;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Common.Security;
using IXVEVO.SupportFramework.Service.Utilities;
using Microsoft.Win32;

namespace ProdConfig
{
    /// <summary>
    /// All state lives in static fields, so every method reads and writes the same Warranty object,
    /// capacity map and flags for the length of one process run.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Marks the entry thread as a single-threaded COM apartment, the model Windows Forms code
        /// expects. args may be null, and CheckFirstBootORNoReport treats null as no flags at all.
        /// </summary>
        [STAThread]
        static void Main(string[] args = null)
        {
            // The outer try exists for its finally, so the report ping still runs after the inner
            // catch has logged a failure part-way through the sequence below.
            try
            {
                // Most steps below catch their own exceptions. One that escapes a step skips every
                // later step, including the wait on the test task and SetDynamicKey, and goes
                // straight to the logging catch.
                try
                {
                    // Initialize DebugLog
                    DebugLog.DebugFlagRegKeyPath = ConstantPaths.HP_HKLM + "\\HPSATest";
                    DebugLog.LogFolder = ConstantPaths.Fwork_PrgramData + "\\Debug";
                    // Debug logging reads its on/off flag from the test key and writes under the
                    // program data Debug folder. It must be set up before any other step, because
                    // nearly every method checks DebugLog.IsDebug before logging.
                    DebugLog.Init(ConstantPaths.HP_HKLM + "\\HPSATest", ConstantPaths.Fwork_PrgramData + "\\Debug", "ProductConfig");

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("============Begin " + Application.ProductName + " v" + Application.ProductVersion + "============");

                    // Makes sure the scheduled task that relaunches this program with /noreport
                    // exists. That flag is what later enables the silent tests and suppresses the
                    // ping.
                    CreateTaskToCallProductConfig();

                    // Clearing last run's per-device values must come before SetKeysforDevices.
                    // Every flag then reflects only this run, and a flag whose condition is now
                    // false simply stays absent.
                    DeleteRegKeyForDevice();
                    // The warranty query runs before SetEOSDate and before every date check that
                    // reads through _warranty.
                    WarrantyOperation warrantyOperation = new WarrantyOperation();
                    warrantyOperation.QueryDevicesAndCallHPWSD();

                    // SetHPSAUUID only fills a missing identifier. SetEOSDate only moves the host
                    // PC's stored end-of-support date later, never earlier.
                    SetHPSAUUID();
                    SetEOSDate();

                    //get battery life capacity and save in registry for battery check key and create battery history
                    capacity = GetBatteryCapacity();
                    // Capacity is collected on every machine, but the Bc registry values and the
                    // JSON history are written only for a notebook when Common.IsHPMachine holds.
                    // isNeedRunBatteryTest below is still derived from capacity on any machine.
                    if (Common.IsHPMachine && Common.GetProductTypeforHostPC().ToUpper() == "NOTEBOOK")
                    {
                        // SaveBatteryCheckValue writes the Bc1 and Bc2 values that SetDynamicKey
                        // later reads for the host PC. BuildBatteryHistory adds today's reading to
                        // the JSON history file.
                        SaveBatteryCheckValue(capacity);
                        BuildBatteryHistory(capacity);
                    }

                    // for HP machine, do battery test, then do hdd test
                    Task taskForWindiag = null;
                    // The battery test is requested only when at least one battery returned
                    // readable capacity XML. With an empty map the test task still runs, and it
                    // may still run the disk test.
                    bool isNeedRunBatteryTest = capacity != null && capacity.Count() > 0;
                    // The tests run on a pool thread, in parallel with the scan and registry steps
                    // below. They can take many minutes, since each launched tool is allowed up to
                    // ten minutes.
                    taskForWindiag = Task.Run(() =>
                    {
                        RunBatteryAndHDDTestSilently(args, isNeedRunBatteryTest);
                    });

                    // The result is kept in a static field because the finally block passes it to
                    // the ping, even when later steps fail.
                    LocationUpdated = UpdateLocation();
                    // Must follow UpdateLocation: it picks printers to query by their Location
                    // values, which the scan may just have filled in.
                    PostScanRoutine();

                    // These helpers write host-level values to the Devices key before
                    // ApplyRegistryChanges runs. SetKeysforDevices handles every device subkey.
                    SetLocalUserGuide();
                    SetLocalLoJackExists();
                    SetKeysforDevices();
                    // ApplyRegistryChanges deletes FusionCaps, the four disk values and
                    // SecurityStatus from the host Devices key. The setters that write them must
                    // therefore come after it, or their output would be wiped.
                    ApplyRegistryChanges();

                    SetFusionCapsKey();
                    SetDiskAndSecurityStatusKeys();
                    SetShowHPRecoveryKey();
                    SetIE11AndHigherShowCtsSCKey();
                    // Writes under the Resources key rather than the targeting or Devices keys, so
                    // its place after ApplyRegistryChanges does not affect what that method
                    // clears.
                    SetLaunchHpHwDiag();

                    // Closes the service interface through reflection while the shared channel
                    // flag is still false.
                    if (isChannelClosed == false)
                    {
                        string serviceAssm = "HP.SupportFramework.ServiceManager";
                        string serviceToCall = "HP.SupportFramework.ServiceManager.Interfaces.ServiceInterface";
                        // Invoking Instance with no target object fetches the shared service
                        // object. That object is then the target of the Close call below.
                        object serviceObj = DynamicInvoke.Invoke(serviceAssm, serviceToCall, "Instance", null, null, true);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Calling Close dynamically in ServiceInterface");
                        DynamicInvoke.Invoke(serviceAssm, serviceToCall, "Close", null, serviceObj, true);
                    }

                    // for HP machine, do battery test, then do hdd test
                    if (taskForWindiag != null)
                    {
                        // Waiting here makes sure the Events value written by
                        // ParseCeementLogForTest exists before SetDynamicKey reads it, since
                        // Events is one of the host PC dynamic fields.
                        taskForWindiag.Wait();
                    }
                    // Called with no device, so it builds the host PC summary from the Devices key
                    // and closes the key it opened.
                    SetDynamicKey();
                }
                catch (Exception ex)
                {
                    // for unexpected exception
                    DebugLog.LogDebugMessage("exception in Main method:" + ex.Message);
                }
            }
            finally
            {
                // The ping is skipped when the run was started with /firstboot or /noreport, which
                // includes every launch by the task that CreateTaskToCallProductConfig creates.
                if (CheckFirstBootORNoReport(args) == false)
                {
                    // isChannelClosed is passed by reference, so the ping can update the shared
                    // static flag.
                    PingHP.Ping(LocationUpdated, ref isChannelClosed, null, capacity);
                }
            }

            // The end marker pairs with the Begin line written at start-up. Flush runs only in
            // debug mode.
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("=================== End Session ===================");
                DebugLog.Flush();
            }
        }

        /// <summary>
        /// Rebuilds the targeting key and the host PC values in the Devices key. It clears old
        /// values, applies the SKU rules, evaluates the warranty windows, then sets the remaining
        /// capability flags. Returns false when any step throws; values already deleted or written
        /// by then stay that way, because nothing is rolled back.
        /// </summary>
        public static bool ApplyRegistryChanges()
        {
            try
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("begin ApplyRegistryChanges");

                // open or create the key
                var hpsaHklm = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM, true);
                // Two-character product line read from the registry. When empty, ProductAudience
                // is deleted from both the HPSA key and the device key and is not written again.
                string plc = Common.GetTwoCodeProuctLineFromRegistry();

                var target = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM, true);
                var device = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);
                // Both keys are opened writable and created when missing, so later SetValue calls
                // on them have a key to write to. hpsaHklm is never created, and every use of it
                // is guarded by a null check.
                if (target == null)
                {
                    target = Registry.LocalMachine.CreateSubKey(ConstantPaths.Targeting_HKLM);
                }
                if (device == null)
                {
                    device = Registry.LocalMachine.CreateSubKey(ConstantPaths.Devices_HKLM);
                }

                //Clear targeting subkey entries
                try
                {
                    // Every targeting value except SessionId is removed, so a flag set on an
                    // earlier run disappears unless a rule below sets it again. The empty catch
                    // means a failed delete stops the clearing loop but not the method.
                    foreach (var v in target.GetValueNames())
                    {
                        if (v != "SessionId")
                            target.DeleteValue(v);
                    }
                }
                catch
                {
                }

                // Values removed from the host Devices key before being recomputed. FusionCaps,
                // Disk1, Disk2, Disk1Space, Disk2Space and SecurityStatus are written again by
                // setters Main calls after this method. The antivirus values come back through
                // SetNoAVKey further down, and Dynamic is rebuilt by SetDynamicKey at the end of
                // Main.
                var lstKeyIW = new List<string> { "AfterEOS", "BeforeEOS", "CarepackExists", "DeviceAfter90days", "DeviceUnderWarranty", "ExtendWarrantyPw", "ExtendWarrantyCw", "RetailerWarranty", "WarrantyDispute", "ShowEService", "WarrantyNoCarepaq", "MccOnly", "Windows", "Dynamic", "FusionCaps", "Disk1", "Disk2", "Disk1Space", "Disk2Space", "SecurityStatus", "McAfee", "McAfeeSub", "NoAV" };
                foreach (var key in lstKeyIW)
                {
                    // DeleteValue with false does not throw when the value is already absent, so a
                    // first run on a clean key passes through.
                    device.DeleteValue(key, false);
                }

                target.SetValue("Windows", Common.GetOSMajorVersion());
                bool isProfile = Common.IsUserSignIn();
                target.SetValue("IsProfile", isProfile ? "1" : "0");
                // An empty product number turns off the ProductID rule below. GetSysID returns an
                // empty string on failure, which turns off the SysID rule.
                string prodno = Common.GetProductNumber(); // for target.xml in HPSA 7.x and forhosted PC device key in HPSA 8.x
                string sysid = GetSysID();

                // Audience values are set only when Common.IsHPMachine holds. The type code is "2"
                // for a notebook and "5" for anything else, and it is passed with the product line
                // to GetProductAudience.
                if (Common.IsHPMachine == true)
                {
                    // Added in HPSA8.0 for PC Support - Start
                    string pcValue = Common.GetProductTypeforHostPC().ToUpper() == "NOTEBOOK" ? "2" : "5";
                    if (hpsaHklm != null)
                    {
                        // Deleted first, so a machine whose product line can't be read ends up
                        // with no ProductAudience rather than a stale one.
                        hpsaHklm.DeleteValue("ProductAudience", false); //ProductAudience has no use in HPSA8.x. Delete this if HP don't require this key.
                        hpsaHklm.SetValue("ProductID", prodno); // for active check in HPSA 7.x
                        hpsaHklm.SetValue("SysID", sysid); // for active check in HPSA 7.x

                        // UpdateSysID copies the same id into the ActiveCheck key, but only for
                        // platform versions below 8.5.
                        UpdateSysID(sysid);

                        if (!String.IsNullOrEmpty(plc))
                        {
                            hpsaHklm.SetValue("ProductAudience", Common.GetProductAudience(plc, pcValue));
                        }
                    }

                    // On platform 8 or later the host device key carries its own ProductAudience.
                    // It is deleted first, so an empty product line leaves no value.
                    if (Common.IsHPSA8OrLater)
                    {
                        device.DeleteValue("ProductAudience", false);

                        if (!String.IsNullOrEmpty(plc))
                        {
                            device.SetValue("ProductAudience", Common.GetProductAudience(plc, pcValue));
                        }
                    }
                    // Added in HPSA8.0 for PC Support - End
                }

                // LoadSKUXml returns null when the resource assembly is missing, fails the
                // signature check or can't be read. The whole SKU pass is then skipped, and
                // targeting keeps only the values set above.
                var doc = LoadSKUXml();

                if (doc != null)
                {
                    // Nodes come in ProcessingOrder when every node has one. A later node that
                    // writes the same keyName overwrites an earlier one, so the order decides
                    // which rule wins.
                    var skuNodes = GetSortedSKUNodes(doc);
                    // The location is read once and reused for every CountryId rule in the loop.
                    string locationFromWMI = UserLocation.GetLocation();
                    foreach (XmlNode eachSKUNode in skuNodes)
                    {
                        // KeyName, KeyValue and IdType are required. A SKU node missing one throws
                        // a NullReferenceException, which ends ApplyRegistryChanges through its
                        // catch and returns false.
                        string keyName = eachSKUNode.SelectSingleNode("KeyName").InnerText;
                        string keyValue = eachSKUNode.SelectSingleNode("KeyValue").InnerText;
                        string idType = eachSKUNode.SelectSingleNode("IdType").InnerText;
                        // ProductId is optional. When a matched ProductID or SysID rule has one,
                        // its text replaces the ProductID value written to the HPSA key above.
                        XmlNode prodNode = eachSKUNode.SelectSingleNode("ProductId");// Maybe we can't find the productId node. 
                        switch (idType)
                        {
                            // Matches when some Id child's text equals the product number exactly,
                            // tested with an XPath predicate.
                            case "ProductID":
                                if (prodno != "")
                                {
                                    if (eachSKUNode.SelectSingleNode("Id[.='" + prodno + "']") != null)
                                    {
                                        target.SetValue(keyName, keyValue);
                                        if (prodNode != null && hpsaHklm != null)
                                        {
                                            // Does find the production node.
                                            hpsaHklm.SetValue("ProductID", prodNode.InnerText);
                                        }

                                    }
                                }
                                break;
                            case "SysID":
                                if (sysid != "")
                                {
                                    // SysID rules match by substring: an Id text such as "ABC,DEF"
                                    // matches the sysid "DEF". Only the first Id that contains the
                                    // sysid is examined; the break after it runs whether or not
                                    // that Id was accepted.
                                    foreach (XmlNode node in eachSKUNode.SelectNodes("Id"))
                                    {
                                        string sysidList = node.InnerText;
                                        if (sysidList.Contains(sysid))
                                        {
                                            bool found = false;
                                            // An Id whose text also contains DtoPremium is
                                            // accepted only when ProductInfo reports a premium
                                            // product. Any other containing Id is accepted
                                            // directly.
                                            if (sysidList.Contains("DtoPremium"))
                                            {
                                                ProductInfo pInfo = new ProductInfo();
                                                if (pInfo.IsPremiumProduct)
                                                    found = true;
                                            }
                                            else
                                            {
                                                found = true;
                                            }
                                            if (found)
                                            {
                                                target.SetValue(keyName, keyValue);
                                                if (prodNode != null && hpsaHklm != null)
                                                {
                                                    // Does find the production node.
                                                    hpsaHklm.SetValue("ProductID", prodNode.InnerText);
                                                }
                                            }
                                            break;
                                        }
                                    }
                                }
                                break;
                            case "CountryId":
                                // Matches when an Id equals the location code read from
                                // UserLocation before the loop.
                                if (eachSKUNode.SelectSingleNode("Id[.='" + locationFromWMI + "']") != null)
                                {
                                    target.SetValue(keyName, keyValue);
                                }
                                break;
                            // sOID rules compare the host's ProductSeriesOid value. The keyName is
                            // cleared on the host Devices key first, so a rule that no longer
                            // matches leaves no value. SetSKUKeysForDevices then applies the same
                            // rule to every device subkey.
                            case "sOID":
                                // Delete the value no matter whether the ID is present or not.
                                device.DeleteValue(keyName, false);
                                if (eachSKUNode.SelectSingleNode("Id[.='" + device.GetValue("ProductSeriesOid", "").ToString() + "']") != null)
                                {
                                    target.SetValue(keyName, keyValue);
                                    device.SetValue(keyName, keyValue);
                                }
                                SetSKUKeysForDevices("sOID", eachSKUNode, keyName, keyValue);
                                break;
                            // PTSOID rules are applied to device subkeys only; the host and
                            // targeting keys are never written.
                            case "PTSOID":
                                SetSKUKeysForDevices("PTSOID", eachSKUNode, keyName, keyValue);
                                break;
                            // Any other IdType names a value on the host Devices key, which is
                            // compared against the Id children. A missing value reads as empty and
                            // matches only an empty Id element. The device subkeys get the same
                            // rule afterwards.
                            default:
                                // Delete the value no matter whether the ID is present or not.
                                device.DeleteValue(keyName, false);
                                if (eachSKUNode.SelectSingleNode("Id[.='" + device.GetValue(idType, "").ToString() + "']") != null)
                                {
                                    device.SetValue(keyName, keyValue);
                                }
                                SetSKUKeysForDevices(idType, eachSKUNode, keyName, keyValue);
                                break;
                        }
                    }
                }

                // The warranty flags below are evaluated only when Common.IsHPMachine holds. Each
                // check is called without a device, so it reads the host PC's warranty data
                // through _warranty.
                if (Common.IsHPMachine == true)
                {
                    // set IW and PW Onsite keys
                    bool checkRegion = CheckRegionInfo(null, true);
                    // The region check gates only the four carepack and extension flags. AfterEOS
                    // and the three date flags further down ignore it.
                    if (checkRegion == true)
                    {
                        if (IsConditionMeetForIWKey() == true)
                        {
                            target.SetValue("WarrantyNoCarepaq", "True");
                            // CarepackExists is written by each of the four flags in turn, so the
                            // last condition that holds decides it. If both MccOnly and
                            // ExtendWarrantyCw hold, it ends as False. SetCarepackExistsKey may
                            // later set it to True.
                            if (Common.IsHPSA8OrLater)
                            {
                                device.SetValue("WarrantyNoCarepaq", "True");
                                device.SetValue("CarepackExists", "False");
                            }
                        }
                        if (IsConditionMeetForMCCOnlyKey() == true)
                        {
                            target.SetValue("MccOnly", "True");
                            if (Common.IsHPSA8OrLater)
                            {
                                device.SetValue("MccOnly", "True");
                                device.SetValue("CarepackExists", "True");
                            }
                        }
                        if (IsConditionMeetForPwKey() == true)
                        {
                            target.SetValue("ExtendWarrantyPw", "True");
                            if (Common.IsHPSA8OrLater)
                            {
                                device.SetValue("ExtendWarrantyPw", "True");
                                device.SetValue("CarepackExists", "False");
                            }
                        }
                        if (IsConditionMeetForCWKey() == true)
                        {
                            target.SetValue("ExtendWarrantyCw", "True");
                            if (Common.IsHPSA8OrLater)
                            {
                                device.SetValue("ExtendWarrantyCw", "True");
                                device.SetValue("CarepackExists", "False");
                            }
                        }
                    }
                    // AfterEOS and the three date flags after it always go to targeting, and are
                    // copied to the device key only on platform 8 or later.
                    if (IsConditionMeetForEOLKey() == true)
                    {
                        target.SetValue("AfterEOS", "True");
                        if (Common.IsHPSA8OrLater)
                        {
                            device.SetValue("AfterEOS", "True");
                        }
                    }

                    if (IsDeviceUnderWarranty() == true)
                    {
                        target.SetValue("DeviceUnderWarranty", "True");
                        if (Common.IsHPSA8OrLater)
                        {
                            device.SetValue("DeviceUnderWarranty", "True");
                        }
                    }
                    if (IsDeviceAfter90days() == true)
                    {
                        target.SetValue("DeviceAfter90days", "True");
                        if (Common.IsHPSA8OrLater)
                        {
                            device.SetValue("DeviceAfter90days", "True");
                        }
                    }
                    if (IsBeforeEOS() == true)
                    {
                        target.SetValue("BeforeEOS", "True");
                        if (Common.IsHPSA8OrLater)
                        {
                            device.SetValue("BeforeEOS", "True");
                        }
                    }
                }

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Set HPSureHeal for targeting and device");
                if ((new Version(Common.GetHPSAVersion) >= new Version("8.0.0.0")) && Common.IsHPMachine)
                {
                    SetHPSureHeal(target);
                    SetHPSureHeal(device);
                }

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Set ShowEService for targeting and device");
                //Set ShowEService for targeting and device
                if (EServiceIsAvailable() == true)
                {
                    // ShowEService depends only on whether the registry keys checked by
                    // EServiceIsAvailable exist; IsHPMachine is not consulted.
                    target.SetValue("ShowEService", "True");
                    if (Common.IsHPSA8OrLater)
                    {
                        device.SetValue("ShowEService", "True");
                    }
                }

                if (Common.IsHPSA8OrLater)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Set Windowsand CarepackExists key for devices");
                    // Windows was deleted from this key earlier in the method and is written back
                    // here only on platform 8 or later.
                    device.SetValue("Windows", Common.GetOSMajorVersion());
                    // A UserDevice with only DeviceKey set represents the host PC. Its empty
                    // SerialNumber is how the setters tell it apart from a device.
                    UserDevice userDevice = new UserDevice();
                    userDevice.DeviceKey = device;
                    SetCarepackExistsKey(userDevice);
                    // Before platform 8.4, a numeric ProductType is copied from the text on the
                    // HPSA key when the Devices key has none. NOTEBOOK gives "2", DESKTOP gives
                    // "5", and any other text writes nothing.
                    if (new Version(Common.GetHPSAVersion) < new Version("8.4.0.0"))
                    {
                        if ((device.GetValue("ProductType") == null) && hpsaHklm != null)
                        {
                            string productType = hpsaHklm.GetValue("ProductType", "").ToString().ToUpper();
                            if (productType == "NOTEBOOK")
                            {
                                device.SetValue("ProductType", "2");
                            }
                            else if (productType == "DESKTOP")
                            {
                                device.SetValue("ProductType", "5");
                            }
                        }
                    }

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Set RetailerWarranty key for devices");
                    // Only set the retailer warranty key when the machine is HP machine
                    if (Common.IsHPMachine)
                    {
                        // Both receive the host UserDevice and decide from its message codes
                        // rather than its dates.
                        SetRetailerWarranty(userDevice);

                        SetWarrantyDispute(userDevice);
                    }
                }

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Set NoAV key for targeting");
                // The antivirus values are written to the host Devices key; they were deleted
                // earlier in this method.
                SetNoAVKey(target, device);

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Set HpHwDiag Key for targeting");
                // HpHwDiag and PSDRPresent only ever set true. Targeting was cleared at the start
                // of this method, so a missing capability simply leaves no value.
                SetHpHwDiagKey(target);
                SetPSDRPresentKey(target);

                // Both keys were opened or created at the start and are closed here on the success
                // path.
                if (target != null)
                    target.Close();

                if (device != null)
                    device.Close();
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("An Error occurred in DTOCustom.ApplyRegistryChanges: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the SKU nodes in ascending ProcessingOrder, using a bubble sort that stops after
        /// a pass with no swap. Example: orders 3,1,2 become 1,3,2 and then 1,2,3 in the first
        /// pass; the second pass makes no swap and stops. Equal orders are never swapped, so ties
        /// keep document order. A non-numeric ProcessingOrder throws from Convert.ToInt32 to the
        /// caller.
        /// </summary>
        private static List<XmlNode> GetSortedSKUNodes(XmlDocument skuXmlDoc)
        {
            if (skuXmlDoc == null)
                return null;

            List<XmlNode> xmlNodes = new List<XmlNode>();
            bool allHaveOrderNode = true;
            // The XPath is relative to the root element, so it picks the SKU children of the SKUS
            // element under the document element.
            foreach (XmlNode eachSKUNode in skuXmlDoc.DocumentElement.SelectNodes("SKUS/SKU"))
            {
                xmlNodes.Add(eachSKUNode);
                XmlNode orderNode = eachSKUNode.SelectSingleNode("ProcessingOrder");
                if (orderNode == null)
                    allHaveOrderNode = false;
            }

            // Sorting needs every node's order. One missing value turns sorting off for the whole
            // list, which comes back in document order.
            if (allHaveOrderNode == false)
                return xmlNodes;

            // After each outer pass the largest remaining order has moved to index i, so the next
            // inner loop stops one position earlier.
            for (int i = xmlNodes.Count - 1; i > 0; i--)
            {
                bool isNeedChange = false;

                for (int j = 0; j < i; j++)
                {
                    XmlNode jNode = xmlNodes[j].SelectSingleNode("ProcessingOrder");
                    int jOrder = Convert.ToInt32(jNode.InnerText);
                    XmlNode nextNode = xmlNodes[j + 1].SelectSingleNode("ProcessingOrder");
                    int nextOrder = Convert.ToInt32(nextNode.InnerText);
                    if (jOrder > nextOrder)
                    {
                        XmlNode jTempNode = xmlNodes[j];
                        xmlNodes[j] = xmlNodes[j + 1];
                        xmlNodes[j + 1] = jTempNode;
                        isNeedChange = true;
                    }
                }

                // If there is no any change, we will not nedd to sort any more.
                if (isNeedChange == false)
                {
                    break;
                }
            }

            return xmlNodes;
        }

        /// <summary>
        /// Returns the SimulateSysID test value when set, otherwise the Product property of the
        /// baseboard reported by WMI; with several baseboards the last one wins. A failure is
        /// logged and returns whatever was read so far, usually an empty string.
        /// </summary>
        private static string GetSysID()
        {
            string sysid = string.Empty;
            try
            {
                // Check in HKLM hive.
                using (RegistryKey hpTest = Registry.LocalMachine.OpenSubKey(ConstantPaths.HP_HKLM + "\\HPSATest"))
                {
                    if (hpTest != null)
                    {
                        // A registry value that is not a string makes this cast throw. The catch
                        // then returns empty without trying WMI.
                        sysid = (string)hpTest.GetValue("SimulateSysID", "");
                    }
                }
                if (String.IsNullOrEmpty(sysid))
                {
                    // Get the value from WMI
                    ManagementObjectSearcher systemSKU = new ManagementObjectSearcher("root\\cimv2", "Select * from Win32_BaseBoard");
                    foreach (ManagementObject baseBoard in systemSKU.Get())
                    {
                        sysid = baseBoard["Product"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("An Error occured in GetSysID: " + ex.Message);
            }
            return sysid;
        }

        /// <summary>
        /// Loads the SKU rules from an XML resource embedded in a DLL in the main application
        /// resources folder. The DLL is loaded only when it exists and passes
        /// WinTrust.VerifyHPSignature. Otherwise, or on any exception such as a missing resource
        /// stream, the method returns null.
        /// </summary>
        private static XmlDocument LoadSKUXml()
        {
            XmlDocument skuXmlDoc;
            try
            {
                skuXmlDoc = new XmlDocument();
                // Below lines of code added as it was leading to Code Execution through Path Traversal Vulnerability.
                string targetLocation = ConstantPaths.Resources_MainApp + "\\HPSF_SKU.dll";
                bool isValid = false;
                if (File.Exists(targetLocation))
                {
                    if (WinTrust.VerifyHPSignature(targetLocation))
                    {
                        Assembly assembly = Assembly.LoadFile(targetLocation);
                        if (assembly != null)
                        {
                            using (Stream stream = assembly.GetManifestResourceStream("HPSF_SKU.HPSF_SKU.xml"))
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    // isValid is set only after the XML has parsed, so a parse
                                    // failure ends in the catch and returns null.
                                    skuXmlDoc.LoadXml(reader.ReadToEnd());
                                    reader.Close();
                                    stream.Close();
                                    isValid = true;
                                }
                            }
                        }
                    }
                }
                if (!isValid)
                    skuXmlDoc = null;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("An Error occured in LoadSKUXml: " + ex.Message);
                return null;
            }
            return skuXmlDoc;
        }

        /// <summary>
        /// Decides the WarrantyNoCarepaq flag. It is false when any message code is in MsgCodes.
        /// Otherwise it is true when a warranty start date exists, no carepack end date exists and
        /// today is more than 15 days before the warranty end. Example: a WED 20 days ahead puts
        /// WED-15 five days ahead, so true; a WED 10 days ahead gives false. A null device means
        /// the host PC.
        /// </summary>
        private static bool IsConditionMeetForIWKey(UserDevice userDevice = null)
        {
            try
            {
                // Resets the shared warranty data and binds it to this device before MsgCodes is
                // read, so nothing from the previous check carries over.
                _warranty.CleanData();
                _warranty.UserDevice = userDevice;
                if (string.IsNullOrEmpty(_warranty.MsgCodes) == false)
                {
                    // Codes are split on commas without trimming, so " 200" with a leading space
                    // does not match "200" in the list.
                    var codes = _warranty.MsgCodes.Split(',');
                    for (int i = 0; i < codes.Length; i++)
                    {
                        if (MsgCodes.Contains(codes[i]) == true)
                        {
                            if (DebugLog.IsDebug)
                            {
                                if (userDevice != null)
                                {
                                    // Device
                                    DebugLog.LogDebugMessage("Invalid msgCode: " + codes[i] + ". Failed to create 'WarrantyNoCarepaq' for device [" + userDevice.SerialNumber + "].");
                                }
                                else
                                {
                                    // Host PC
                                    DebugLog.LogDebugMessage("Invalid msgCode: " + codes[i] + ". Failed to create 'WarrantyNoCarepaq' for host PC.");
                                }
                            }
                            return false;
                        }
                    }
                }
                // When WED is unset, MinValue.AddDays(-15) throws ArgumentOutOfRangeException.
                // This inner catch turns that into false, so a device with WSD but no WED never
                // gets the flag.
                try
                {
                    if (_warranty.WSD != DateTime.MinValue && _warranty.CED == DateTime.MinValue && DateTime.Today < _warranty.WED.AddDays(-15))
                    {
                        return true;
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Today is greater than 180 days after WSDor no care pack exists or WED not exists. ");
                    }
                }
                catch (Exception)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Today is greater than 180 days after WSDor no care pack exists or WED not exists. ");
                }
                return false;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in IsConditionMeetForIWKey:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// MccOnly: WSD and WED exist, today is more than 45 days before WED and MCC=1 is set in the warranty key.
        /// </summary>
        private static bool IsConditionMeetForMCCOnlyKey(UserDevice userDevice = null)
        {
            // Same message-code gate as the other extension checks: any code in MsgCodes rules the
            // flag out before a date is looked at.
            _warranty.CleanData();
            _warranty.UserDevice = userDevice;
            if (string.IsNullOrEmpty(_warranty.MsgCodes) == false)
            {
                var codes = _warranty.MsgCodes.Split(',');
                for (int i = 0; i < codes.Length; i++)
                {
                    if (MsgCodes.Contains(codes[i]) == true)
                    {
                        if (DebugLog.IsDebug)
                        {
                            if (userDevice != null)
                            {
                                // Device
                                DebugLog.LogDebugMessage("Invalid msgCode: " + codes[i] + ". Failed to create 'WarrantyNoCarepaq' for device [" + userDevice.SerialNumber + "].");
                            }
                            else
                            {
                                // Host PC
                                DebugLog.LogDebugMessage("Invalid msgCode: " + codes[i] + ". Failed to create 'WarrantyNoCarepaq' for host PC.");
                            }
                        }
                        return false;
                    }
                }
            }
            try
            {
                // Example: a WED 60 days ahead puts WED-45 fifteen days ahead, so the MCC value is
                // read; a WED 30 days ahead fails and is logged. An unset WED fails the earlier
                // test, so MinValue is never shifted here.
                if (_warranty.WSD != DateTime.MinValue && _warranty.WED != DateTime.MinValue && DateTime.Today < _warranty.WED.AddDays(-45))
                {
                    //get current map info from reg key directly 
                    RegistryKey hkey;
                    if (userDevice == null)
                    {
                        // The host PC reads MCC from the warranty key itself. A device reads the
                        // subkey formed by appending FullSerialNumber directly to Warranty_HKLM. A
                        // missing key leaves hkey null, and the catch below returns false.
                        hkey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Warranty_HKLM);
                    }
                    else
                    {
                        string keyPath = ConstantPaths.Warranty_HKLM + userDevice.FullSerialNumber;
                        hkey = Registry.LocalMachine.OpenSubKey(keyPath.Trim());
                    }
                    string readMCC = hkey.GetValue("MCC", "").ToString();
                    if (!string.IsNullOrEmpty(readMCC) && readMCC == "1")
                    {
                        return true;
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("not within 45d from WED or no MCC key existed in registry");
                }

                return false;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in IsConditionMeetForMCCOnlyKey:" + ex.Message);
                return false;
            }
        }


        // PW Key
        private static bool IsConditionMeetForPwKey(UserDevice userDevice = null)
        {
            // Decides ExtendWarrantyPw. Any listed message code rules it out. Otherwise it needs
            // WSD, WED and EOS all known, a WED already in the past, and a post-warranty window
            // whose length depends on the country's region.
            _warranty.CleanData();
            _warranty.UserDevice = userDevice;
            if (string.IsNullOrEmpty(_warranty.MsgCodes) == false)
            {
                var codes = _warranty.MsgCodes.Split(',');
                for (int i = 0; i < codes.Length; i++)
                {
                    if (MsgCodes.Contains(codes[i]) == true)
                    {
                        if (DebugLog.IsDebug)
                        {
                            if (userDevice != null)
                            {
                                // Device
                                DebugLog.LogDebugMessage("Invalid msgCode: " + codes[i] + ". Failed to create 'ExtendWarrantyPw' for device [" + userDevice.SerialNumber + "].");
                            }
                            else
                            {
                                // Host PC
                                DebugLog.LogDebugMessage("Invalid msgCode: " + codes[i] + ". Failed to create 'ExtendWarrantyPw' for host PC.");
                            }
                        }
                        return false;
                    }
                }
            }
            if (_warranty.WSD != DateTime.MinValue && _warranty.WED != DateTime.MinValue && _warranty.EOS != DateTime.MinValue)
            {
                if (_warranty.WED < DateTime.Today)// WED is before today
                {
                    bool isHostPc = userDevice == null ? true : false;
                    string serialNumber = "";
                    bool isRemote = false;
                    if (!isHostPc)
                    {
                        serialNumber = userDevice.SerialNumber;
                        isRemote = userDevice.IsRemote;
                    }
                    // regionInfo[1] is the region of the current country. It is empty when the
                    // product number has no suffix or the country is not in the mapping, and then
                    // the non-APJ branch is taken.
                    string[] regionInfo = GetRegionInfoForIwPw(isHostPc, serialNumber, isRemote);
                    string regionNameForCountry = regionInfo[1].ToUpper();
                    // Confirm the PW Eligibility key for APJ country is satisfied when WED +30 days from today
                    bool isApj = regionNameForCountry == "APJ";
                    if (!isApj)
                    {
                        // Outside APJ the window runs up to one year after WED; in APJ it runs
                        // only 30 days. Both also need today to be more than 13 months before EOS.
                        // Example: a WED 20 days ago with EOS two years ahead is true everywhere;
                        // a WED 40 days ago is true outside APJ only.
                        if ((DateTime.Today < _warranty.WED.AddYears(1)) && (DateTime.Today < _warranty.EOS.AddMonths(-13)))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if ((DateTime.Today < _warranty.WED.AddDays(30)) && (DateTime.Today < _warranty.EOS.AddMonths(-13)))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // CW Key
        private static bool IsConditionMeetForCWKey(UserDevice userDevice = null)
        {
            // Decides ExtendWarrantyCw from the carepack end date. Today must be after CED-30
            // days, before CED plus one year, and more than 13 months before EOS. Example: a CED
            // 10 days ahead is inside the 30-day lead, so true when EOS is far enough away; a CED
            // 40 days ahead is false.
            _warranty.CleanData();
            _warranty.UserDevice = userDevice;
            if (string.IsNullOrEmpty(_warranty.MsgCodes) == false)
            {
                var codes = _warranty.MsgCodes.Split(',');
                for (int i = 0; i < codes.Length; i++)
                {
                    if (MsgCodes.Contains(codes[i]) == true)
                    {
                        if (DebugLog.IsDebug)
                        {
                            if (userDevice != null)
                            {
                                // Device
                                DebugLog.LogDebugMessage("Invalid msgCode: " + codes[i] + ". Failed to create 'WarrantyNoCarepaq' for device [" + userDevice.SerialNumber + "].");
                            }
                            else
                            {
                                // Host PC
                                DebugLog.LogDebugMessage("Invalid msgCode: " + codes[i] + ". Failed to create 'WarrantyNoCarepaq' for host PC.");
                            }
                        }
                        return false;
                    }
                }
            }
            // CED and EOS are both tested against MinValue before they are shifted, so an unknown
            // date gives false instead of throwing.
            if (_warranty.CED != DateTime.MinValue && _warranty.EOS != DateTime.MinValue && _warranty.CED.AddDays(-30) < DateTime.Today && DateTime.Today < _warranty.CED.AddYears(1) && DateTime.Today < _warranty.EOS.AddMonths(-13))
            {
                return true;
            }
            return false;
        }

        // EOL Key
        private static bool IsConditionMeetForEOLKey(UserDevice userDevice = null)
        {
            // AfterEOS holds once EOS is today or earlier and OED is before today, with WSD known.
            // No message-code check applies to this flag.
            _warranty.CleanData();
            _warranty.UserDevice = userDevice;
            if (_warranty.WSD != DateTime.MinValue && _warranty.EOS != DateTime.MinValue && _warranty.OED != DateTime.MinValue && _warranty.EOS <= DateTime.Today && _warranty.OED < DateTime.Today)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when any of three windows is open, checked in this order: CED today or later, WED
        /// today or later, or today within 180 days after WSD. Example: a WSD 100 days ago with no
        /// WED or CED gives true; a WSD 200 days ago gives false unless CED or WED is still ahead.
        /// </summary>
        private static bool IsDeviceUnderWarranty(UserDevice userDevice = null)
        {
            _warranty.CleanData();
            _warranty.UserDevice = userDevice;
            var ced = _warranty.CED;
            if (ced != DateTime.MinValue && DateTime.Today <= ced)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("CED is after today.");
                return true;
            }
            var wed = _warranty.WED;
            if (wed != DateTime.MinValue && DateTime.Today <= wed)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("WED is after today.");
                return true;
            }
            var wsd = _warranty.WSD;
            if (wsd != DateTime.MinValue && DateTime.Today <= wsd.AddDays(180))
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("WSD is greater than 180 days after today.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when WED is known and WSD lies more than 91 days in the past. A WSD 92 days ago
        /// gives true; 91 days ago gives false, because WSD+91 then equals today.
        /// </summary>
        private static bool IsDeviceAfter90days(UserDevice userDevice = null)
        {
            try
            {
                _warranty.CleanData();
                _warranty.UserDevice = userDevice;
                if (_warranty.WED != DateTime.MinValue && _warranty.WSD != DateTime.MinValue && _warranty.WSD.AddDays(91) < DateTime.Today)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in DeviceAfter90days method:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// True from two years after WED until six months before EOS. Example: a WED 25 months ago
        /// with EOS a year ahead is true; with EOS only four months ahead it is false. Unset dates
        /// fail the earlier tests, so they never reach AddYears or AddMonths.
        /// </summary>
        private static bool IsBeforeEOS(UserDevice userDevice = null)
        {
            try
            {
                _warranty.CleanData();
                _warranty.UserDevice = userDevice;
                if (_warranty.WED != DateTime.MinValue && _warranty.EOS != DateTime.MinValue && DateTime.Today >= _warranty.WED.AddYears(2) && DateTime.Today < _warranty.EOS.AddMonths(-6))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in IsBeforeEOS method:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns true when any of four registry keys exists: two product keys, each tried in the
        /// native view and under Wow6432Node, in that order. The keys are only tested for null;
        /// nothing is read from them.
        /// </summary>
        private static bool EServiceIsAvailable()
        {
            var isExist = false;
            var instExternalFolder = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\StarSoftComm\CooCare3");
            if (instExternalFolder != null)
            {
                isExist = true;
            }
            else
            {
                instExternalFolder = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\StarSoftComm\CooCare3");
                if (instExternalFolder != null)
                {
                    isExist = true;
                }
                else
                {
                    instExternalFolder = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\StarSoftComm\CooCare4");
                    if (instExternalFolder != null)
                    {
                        isExist = true;
                    }
                    else
                    {
                        instExternalFolder = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\StarSoftComm\CooCare4");
                        if (instExternalFolder != null)
                        {
                            isExist = true;
                        }
                    }
                }
            }
            return isExist;
        }

        /// <summary>
        /// Sets localUserGuide to "true" on the host Devices key when a documentation viewer, a
        /// launch shortcut or the index file is found, and deletes it otherwise. It does this only
        /// when Common.IsHPMachine holds and the platform major version is 8 or higher.
        /// </summary>
        private static void SetLocalUserGuide()
        {
            // Create 'localUserGuide' local flag keys in HPSA 8.x platform in HKLM\Software\HP\Hardware Support Framework (32bit) or HKLM\Software\Wow6432Node\HP\Hardware Support Framework (64bit) for HP machines using documentation service (formerly known as TACEngineService or TACService
            if (Common.IsHPMachine == false)
                return;
            try
            {
                string localUserGuKey = "localUserGuide";
                RegistryKey devicesKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);
                if (Common.GetHPSAMajorVersion >= 8)
                {
                    // The checks short-circuit from left to right, so the shortcut and the index
                    // file are not probed once an earlier check succeeds.
                    if (ViewerIsExist() || launchdocIsAvailable() || IsIndexFileExist() == true)
                    {
                        //set the value to true
                        if (devicesKey == null)
                        {
                            devicesKey = Registry.LocalMachine.CreateSubKey(ConstantPaths.Devices_HKLM);
                        }
                        devicesKey.SetValue(localUserGuKey, "true");
                    }
                    else
                    {
                        //delete the key
                        if (devicesKey != null)
                        {
                            devicesKey.DeleteValue(localUserGuKey, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetLocalUserGuide:" + ex.Message);
            }
        }

        // Reset localLoJackExists every time
        private static void SetLocalLoJackExists()
        {
            // Runs on every launch. It rewrites LoJackExists from the current state of the
            // service, not from earlier runs.
            try
            {
                if (!Common.IsHPMachine)
                    return;

                // The flag depends on the rpcnet service's ImagePath pointing at an existing file.
                // A missing key, an empty path or a missing file all leave false.
                string keyPath = "SYSTEM\\CurrentControlSet\\Services\\rpcnet";
                var rpcKey = Registry.LocalMachine.OpenSubKey(keyPath);
                var isRpcEsistent = false;
                if (rpcKey != null)
                {
                    var imagePath = (string)rpcKey.GetValue("ImagePath", "");
                    if (!string.IsNullOrEmpty(imagePath))
                    {
                        if (File.Exists(imagePath))
                        {
                            isRpcEsistent = true;
                        }
                    }
                }
                var pType = Common.GetProductTypeforHostPC().ToUpper();
                var hpsaKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM, true);
                // When the HPSA key is missing this line throws, and the catch skips writing
                // LoJackExists altogether.
                var productAudience = (string)hpsaKey.GetValue("ProductAudience", "");

                var targetKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);
                // Written false first and overwritten with true when needed, so the value always
                // reflects this run. SetValue with a bool stores the text True or False as a
                // string value.
                targetKey.SetValue("LoJackExists", false);
                if (isRpcEsistent)
                {
                    targetKey.SetValue("LoJackExists", true);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetLocalLoJackExists:" + ex.Message);
            }
        }

        // Reset FusionCaps key every time
        private static void SetFusionCapsKey()
        {
            // Sets FusionCaps true on the host Devices key when Common.IsHPMachine holds, the OS
            // version's last component is at least 1709, and three named services are all running.
            // It never writes false, relying on ApplyRegistryChanges having deleted the value
            // earlier in the run.
            try
            {
                if (Common.IsHPMachine == false)
                    return;

                // support from  win10 RS3 or later.
                string winVer = Common.GetOSVersion();
                // Takes the text after the last dot, so a version ending in .1809 gives 1809. A
                // non-numeric tail throws, and the catch skips the key.
                string winVerUbr = winVer.Substring(winVer.LastIndexOf(".") + 1);

                if (Convert.ToInt32(winVerUbr) >= 1709)
                {
                    bool isFcapAvailable = false;

                    // ServiceController.Status throws InvalidOperationException for a service that
                    // is not installed. That also ends in the catch without writing.
                    ServiceController sc1 = new ServiceController("HPAppHelperCap");
                    ServiceController sc2 = new ServiceController("HPNetworkCap");
                    ServiceController sc3 = new ServiceController("HPSysInfoCap");
                    if ((sc1.Status == ServiceControllerStatus.Running) && (sc2.Status == ServiceControllerStatus.Running) && (sc3.Status == ServiceControllerStatus.Running))
                    {
                        isFcapAvailable = true;
                    }

                    var devices = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);
                    if (devices != null)
                    {
                        //this key will not be deleted for user change checkbox "Use diagnostics"
                        //if Use diagnostics is clicked, this key will be set to null in mydicov core after confirm event
                        if (isFcapAvailable)
                        {
                            devices.SetValue("FusionCaps", true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetFusionCapsKey:" + ex.Message);
            }
        }

        // Reset Disk and Security keys every time
        private static void SetDiskAndSecurityStatusKeys()
        {
            // When Common.IsHPMachine holds, copies every name/value pair returned by
            // GetDiskStatus and GetDiskSpace onto the host Devices key, then writes
            // SecurityStatus. ApplyRegistryChanges deleted these values just before this runs.
            try
            {
                if (Common.IsHPMachine == false)
                    return;

                var devices = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);

                if (devices != null)
                {
                    // set the disk status and disk space
                    IDictionary<string, string> diskStatus = Common.GetDiskStatus();
                    // Each dictionary key becomes the registry value name, so the value names
                    // written are set by Common rather than by this method.
                    foreach (var item in diskStatus)
                    {
                        devices.SetValue(item.Key, item.Value);
                    }

                    IDictionary<string, string> diskSpace = Common.GetDiskSpace();
                    foreach (var item in diskSpace)
                    {
                        devices.SetValue(item.Key, item.Value);
                    }

                    // set security status
                    var secStatus = Common.GetSecurityStatus();
                    devices.SetValue("SecurityStatus", secStatus);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetDiskStatusKey:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the viewer executable exists under Program Files, or when the registry
        /// records an Open path that exists. The second registry path is tried only when the first
        /// key is missing entirely; a first key without an Open value ends the search with false.
        /// </summary>
        private static bool ViewerIsExist()
        {
            // check HP Quick Web Docs viewer in C:\Program Files\MellaDor\Documentation\HpDocViewer.exe
            var viewerPath = Common.GetProgramFilesPath() + "\\MellaDor\\Documentation\\HpDocViewer.exe";
            if (File.Exists(viewerPath))
                return true;

            // read and set in HKLM\Software\MellaDor\HP Documentation
            string hpDocPathFirstTry = "Software\\" + str64RegPath + "MellaDor\\HP Documentation";
            // Both candidate paths put str64RegPath after Software\ so they point into the same
            // registry view SetEOSDate uses.
            string hpDocPathSecondTry = "Software\\" + str64RegPath + "HP\\HP Documentation";
            RegistryKey quickViewerKeyTry1 = Registry.LocalMachine.OpenSubKey(hpDocPathFirstTry);
            RegistryKey quickViewerKey = quickViewerKeyTry1 != null ? quickViewerKeyTry1 : Registry.LocalMachine.OpenSubKey(hpDocPathSecondTry);
            if (quickViewerKey != null)
            {
                string viewerKeyValue = (string)quickViewerKey.GetValue("Open", "");
                if (!string.IsNullOrEmpty(viewerKeyValue))
                {
                    if (File.Exists(viewerKeyValue))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks for launchdoc.lnk in one of two folders at the root of the system drive,
        /// preferring the first. Returns true only when the shortcut's target exists as a file or a
        /// folder.
        /// </summary>
        private static bool launchdocIsAvailable()
        {
            string launchdoc = "";
            // Path.GetPathRoot on the system directory gives the drive root with its trailing
            // separator, for example C:\, so the relative folder is appended directly.
            string windrive = Path.GetPathRoot(Environment.SystemDirectory);
            launchdoc = windrive + @"swsetup\HP Documentation\launchdoc.lnk";
            if (!File.Exists(launchdoc))
            {
                launchdoc = windrive + @"hp\documentation\launchdoc.lnk";
            }
            if (!File.Exists(launchdoc))
            {
                return false;
            }

            // need to check whether it exists or not
            string shortcutTarget = Common.GetShortcutTarget(launchdoc);
            if (File.Exists(shortcutTarget) || Directory.Exists(shortcutTarget))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 8.0.1.0 UI launchpad version contains a regression and won't save the file
        /// There fore the HPSU build number was not changed after the fix was delivered in 8.0.1.1
        /// Check the version of HPSALauncher.exe
        /// </summary>
        private static bool IsIndexFileExist()
        {
            //Create 'localUserGuide' local flag keys in HPSA 8.x platform in HKLM\Software\HP\Hardware Support Framework (32bit) or HKLM\Software\Wow6432Node\HP\Hardware Support Framework (64bit) for HP machines using documentation service (formerly known as TACEngineService or TACService)
            //Set this key to true if < C:/Program Files/HP/Documentation/platform_guides/languages/Index.html > is exist and HPSALauncher version > 8.0.1.0
            try
            {
                if (Common.GetHPSAMajorVersion == 8)
                {
                    string launchPadFileName = ConstantPaths.Resources_MainApp + "\\HPSALauncher.exe";
                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(launchPadFileName);
                    string fileVersion = myFileVersionInfo.ProductVersion;
                    Version launchPadVersion = new Version(fileVersion);
                    Version hpsaV8PostBundleFile = new Version(" 8.0.1.0 ");

                    if (launchPadVersion.CompareTo(hpsaV8PostBundleFile) < 0)
                    {
                        return false;
                    }

                    string indexFile = "C:\\Program Files\\HP\\Documentation\\platform_guides\\languages\\Index.html";
                    return File.Exists(indexFile);
                }
                else if (Common.GetHPSAMajorVersion == 9)
                {
                    string indexFile = "C:\\Program Files\\HP\\Documentation\\platform_guides\\languages\\Index.html";
                    return File.Exists(indexFile);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetLocalUserGuide:" + ex.Message + " not exist.");
            }
            return false;
        }

        /// <summary>
        /// Makes sure the System Properties key has an HPSAUUID. An existing non-empty value is
        /// kept; otherwise a new upper-case GUID is written. Skipped entirely for platform major 9,
        /// and a missing key is only logged.
        /// </summary>
        private static void SetHPSAUUID()
        {
            try
            {
                if(Common.GetHPSAMajorVersion == 9)
                { // HPSA 9 will set this key while HPSA8 don't assure that

                    return;
                }
                string subKey = ConstantPaths.HP_HKLM + "\\System Properties";
                using (RegistryKey system = Registry.LocalMachine.OpenSubKey(subKey, true))
                {
                    if (system != null)
                    {
                        string hpsauuid = system.GetValue("HPSAUUID", "").ToString();
                        if (String.IsNullOrEmpty(hpsauuid)) // Create HPSAUUID if it is not present
                        {
                            hpsauuid = Guid.NewGuid().ToString().ToUpper();
                            system.SetValue("HPSAUUID", hpsauuid);
                        }
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Can't find the path [" + subKey + "] in registry.Please check.");
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetHPSAUUID:" + ex.Message);
            }
        }

        /// <summary>
        /// Stores the end-of-support date for the host PC (null device) or for a device. The
        /// default from GetDefaultEOS only moves the stored date later: a stored date earlier than
        /// the default is replaced, a later one is kept, and an absent one is filled in unless the
        /// default is unknown.
        /// </summary>
        private static void SetEOSDate(UserDevice userDevice = null)
        {
            try
            {
                _warranty.CleanData();
                _warranty.UserDevice = userDevice;
                // When the default is MinValue, an absent EOSDate stays absent and an existing one
                // is never lowered.
                var defaultEOSdate = _warranty.GetDefaultEOS();
                var existsEOSdate = DateTime.MinValue;
                string subKey = string.Empty;
                // An empty serial number marks the host PC, and its key path depends on the
                // platform version. A device arrives with DeviceKey already open.
                if (string.IsNullOrEmpty(_warranty.UserDevice.SerialNumber) == true)
                {
                    // For host pc
                    if (Common.IsHPSA8OrLater)
                    {
                        subKey = ConstantPaths.Devices_HKLM;
                    }
                    else
                    {
                        subKey = "Software\\" + str64RegPath + "MellaDor\\HPWarrantyChecker\\";
                    }
                    _warranty.UserDevice.DeviceKey = Registry.LocalMachine.OpenSubKey(subKey, true);
                }


                if (_warranty.UserDevice.DeviceKey != null)
                {
                    // For the host PC, when Common.IsHPMachine is false, EOSDate is removed
                    // instead of set. Devices are processed whatever the host is.
                    if (!Common.IsHPMachine && string.IsNullOrEmpty(_warranty.UserDevice.SerialNumber))
                    {
                        //delete EOSDate for non HP machines
                        _warranty.UserDevice.DeviceKey.DeleteValue("EOSDate", false);
                        if (DebugLog.IsDebug)
                          DebugLog.LogDebugMessage("Not set EOSDate for Non-HP machine.");
                        return;
                    }
                    
                    //get the value of EOSdate
                    string tempdate = (string)_warranty.UserDevice.DeviceKey.GetValue("EOSDate", "");
                    if (!string.IsNullOrEmpty(tempdate))
                    {
                        // Parsed with the current culture, the same culture ToShortDateString uses
                        // when writing, so a value written here reads back. An unparsable value
                        // throws, and the catch leaves it unchanged.
                        existsEOSdate = Convert.ToDateTime((string)_warranty.UserDevice.DeviceKey.GetValue("EOSDate", ""));

                        // Example: a stored EOS one month earlier than the computed default is
                        // overwritten; a stored EOS later than the default is left alone.
                        if (existsEOSdate < defaultEOSdate)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Registry EOS date is earlier than calculated EOS date,override the 'EOSDate'.");

                            _warranty.UserDevice.DeviceKey.SetValue("EOSDate", defaultEOSdate.ToShortDateString());
                        }
                    }
                    else if (defaultEOSdate > DateTime.MinValue)
                    {
                        _warranty.UserDevice.DeviceKey.SetValue("EOSDate", defaultEOSdate.ToShortDateString());
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetEOSDate:" + ex.Message);
            }
        }

        /// <summary>
        /// Fills ProductAudience for a device from its product line code and type. A device without
        /// a line code has the value deleted. An audience already stored, which was read into
        /// device.ProductAudience, is never recomputed.
        /// </summary>
        private static void SetProductAudience(UserDevice device)
        {
            try
            {
                // Only product types "1" to "5" qualify; a device of type "6" or higher gets no
                // audience.
                var productTypeList = new List<string> { "1", "2", "3", "4", "5" };
                //Product type from 4 to 11 is "Other"(ProductType enum). In HPSA8.X,Product type from 4 to 11 are indefinite,we can't confirm them are printer or notebook or desktop.
                if (String.IsNullOrEmpty(device.ProductLineCode))
                {
                    device.DeviceKey.DeleteValue("ProductAudience", false);
                }
                if (String.IsNullOrEmpty(device.ProductAudience) && productTypeList.Contains(device.ProductType) && !String.IsNullOrEmpty(device.ProductLineCode))
                {
                    device.DeviceKey.SetValue("ProductAudience", Common.GetProductAudience(device.ProductLineCode, device.ProductType));
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetProductAudience method:" + ex.Message);
            }
        }

        /// <summary>
        /// On platform 8 or later, recomputes flags on every device subkey: first the machine-wide
        /// devices under HKLM, then the per-user ones under HKCU. Each subkey becomes a UserDevice
        /// whose DeviceKey is the open writable key the helpers write to; it is disposed when its
        /// using block ends. An exception from any device ends the whole method, and the remaining
        /// devices are left unprocessed.
        /// </summary>
        private static void SetKeysforDevices()
        {
            try
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("begin set keys for device");
                // Do set the keys only for HPSA 8.x
                if (!Common.IsHPSA8OrLater)
                    return;
                // loop USB devices
                using (RegistryKey machineKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM))
                {
                    if (machineKey != null)
                    {
                        foreach (string subkeyname in machineKey.GetSubKeyNames())
                        {
                            using (var phyDiveceKey = machineKey.OpenSubKey(subkeyname, true))
                            {
                                string nickname = (string)phyDiveceKey.GetValue("NickName", "");
                                string nickprofile = (string)phyDiveceKey.GetValue("NickProfile", "");
                                // A missing ProductType defaults to "1", the value the later
                                // branches treat as a printer.
                                string producttype = (string)phyDiveceKey.GetValue("ProductType", "1");
                                string productLCode = (string)phyDiveceKey.GetValue("ProductLineCode", "");
                                string productAudience = (string)phyDiveceKey.GetValue("ProductAudience", "");

                                bool hasfullserialNum = false;
                                string fullSerialNum = subkeyname;
                                // When UseFullSerial reads "true" in any case, FullSerialNumber
                                // replaces the subkey name for the MCC lookup. Otherwise the
                                // subkey name serves as both serials.
                                if (phyDiveceKey.GetValue("UseFullSerial") != null && phyDiveceKey.GetValue("UseFullSerial").ToString().ToUpper() == "TRUE")
                                {
                                    hasfullserialNum = true;
                                }
                                if (hasfullserialNum)
                                {
                                    fullSerialNum = (string)phyDiveceKey.GetValue("FullSerialNumber", subkeyname);
                                }
                                var device = new UserDevice
                                {
                                    SerialNumber = subkeyname,
                                    FullSerialNumber = fullSerialNum,
                                    ProductAudience = productAudience,
                                    ProductType = producttype,
                                    ProductLineCode = productLCode,
                                    IsRemote = false,
                                    DeviceKey = phyDiveceKey
                                };

                                // Carepack and extension flags are evaluated only for devices that
                                // have a NickName or a NickProfile.
                                if (!string.IsNullOrEmpty(nickname) || !string.IsNullOrEmpty(nickprofile))
                                {
                                    // CheckRegionInfo parses the device's ProductType as an
                                    // integer, so a non-numeric type throws here and ends the
                                    // method for all remaining devices.
                                    bool checkRegion = CheckRegionInfo(device, false);
                                    if (checkRegion == true)
                                    {
                                        // CarepackExists follows the last condition that holds in
                                        // this sequence: IW sets False, MccOnly True, PW False, CW
                                        // False. Example: MccOnly and CW both true leaves False.
                                        // SetCarepackExistsKey below may then set True again.
                                        if (IsConditionMeetForIWKey(device) == true)
                                        {
                                            phyDiveceKey.SetValue("WarrantyNoCarepaq", "True");
                                            phyDiveceKey.SetValue("CarepackExists", "False");
                                        }
                                        if (IsConditionMeetForMCCOnlyKey(device) == true) //set MCCOnly keys
                                        {
                                            phyDiveceKey.SetValue("MccOnly", "True");
                                            phyDiveceKey.SetValue("CarepackExists", "True"); //if all criterias for MccOnly exists, CarepackExists keys=True; in all other case, CarepackExists keys=False
                                        }
                                        if (IsConditionMeetForPwKey(device) == true)
                                        {
                                            phyDiveceKey.SetValue("ExtendWarrantyPw", "True");
                                            phyDiveceKey.SetValue("CarepackExists", "False");
                                        }
                                        if (IsConditionMeetForCWKey(device) == true)
                                        {
                                            phyDiveceKey.SetValue("ExtendWarrantyCw", "True");
                                            phyDiveceKey.SetValue("CarepackExists", "False");
                                        }
                                    }

                                    if (IsConditionMeetForEOLKey(device) == true)
                                    {
                                        phyDiveceKey.SetValue("AfterEOS", "True");
                                    }
                                }

                                // Set the keys for device
                                SetEOSDate(device);
                                // These helpers, with SetEOSDate just above, run for every device
                                // whether or not it is named. Each one rebinds _warranty to this
                                // device itself.
                                SetProductAudience(device);
                                SetCarepackExistsKey(device);
                                SetRetailerWarranty(device);
                                SetMobilePrintingKey(device);
                                SetWarrantyDispute(device);

                                //set keys even if nickname does not exist
                                if (IsDeviceUnderWarranty(device) == true)
                                {
                                    phyDiveceKey.SetValue("DeviceUnderWarranty", "True");
                                }
                                if (IsDeviceAfter90days(device) == true)
                                {
                                    phyDiveceKey.SetValue("DeviceAfter90days", "True");
                                }
                                if (IsBeforeEOS(device) == true)
                                {
                                    phyDiveceKey.SetValue("BeforeEOS", "True");
                                }

                                // Printers (type "1") also get ink, paper and connectivity values.
                                // SetDynamicKey runs last, so it can fold all of these into the
                                // device's Dynamic value.
                                if (producttype == "1")
                                {
                                    ProductUsage.SetInkLevel(subkeyname, phyDiveceKey);
                                    ProductUsage.SetPaperCount(subkeyname, phyDiveceKey);
                                    PrinterConnectivity.SetPrinterConnectivityInfos(phyDiveceKey, subkeyname);
                                }

                                SetDynamicKey(device);
                            }
                        }
                    }
                }

                //loop network devices or remote devices
                using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU))
                {
                    // Per-user devices are marked remote. Compared with HKLM devices they get no
                    // MccOnly, no NickProfile test, no WarrantyDispute, no connectivity values and
                    // no Dynamic value.
                    if (userKey != null)
                    {
                        foreach (string subkeyname in userKey.GetSubKeyNames())
                        {
                            using (var phyDiveceKey = userKey.OpenSubKey(subkeyname, true))
                            {
                                string nickname = (string)phyDiveceKey.GetValue("NickName", "");
                                string producttype = (string)phyDiveceKey.GetValue("ProductType", "1");
                                string productLCode = (string)phyDiveceKey.GetValue("ProductLineCode", "");
                                string productAudience = (string)phyDiveceKey.GetValue("ProductAudience", "");

                                bool hasfullserialNum = false;
                                string fullSerialNum = subkeyname;
                                if (phyDiveceKey.GetValue("UseFullSerial") != null && phyDiveceKey.GetValue("UseFullSerial").ToString().ToUpper() == "TRUE")
                                {
                                    hasfullserialNum = true;
                                }
                                if (hasfullserialNum)
                                {
                                    fullSerialNum = (string)phyDiveceKey.GetValue("FullSerialNumber", subkeyname);
                                }
                                var device = new UserDevice
                                {
                                    SerialNumber = subkeyname,
                                    FullSerialNumber = fullSerialNum,
                                    ProductAudience = productAudience,
                                    ProductType = producttype,
                                    ProductLineCode = productLCode,
                                    IsRemote = true,
                                    DeviceKey = phyDiveceKey
                                };

                                // For network or remote printer we will not set IW,PW keys

                                _warranty.CleanData();
                                // Each helper below rebinds _warranty itself. The WSD, WED and EOS
                                // test further down reads the state IsBeforeEOS leaves for this
                                // device.
                                _warranty.UserDevice = device;
                                // Set the keys for device
                                SetEOSDate(device);
                                SetProductAudience(device);
                                SetCarepackExistsKey(device);

                                SetRetailerWarranty(device);
                                SetMobilePrintingKey(device);

                                if (IsDeviceUnderWarranty(device) == true)
                                {
                                    phyDiveceKey.SetValue("DeviceUnderWarranty", "True");
                                }
                                if (IsDeviceAfter90days(device) == true)
                                {
                                    phyDiveceKey.SetValue("DeviceAfter90days", "True");
                                }
                                if (IsBeforeEOS(device) == true)
                                {
                                    phyDiveceKey.SetValue("BeforeEOS", "True");
                                }

                                // The old IW, PW and AfterEOS values are removed and recomputed
                                // only when all three dates are known. DeleteRegKeyForDevice does
                                // not clear these for per-user devices, so without known dates
                                // last run's values stay.
                                if (_warranty.WSD != DateTime.MinValue && _warranty.WED != DateTime.MinValue && _warranty.EOS != DateTime.MinValue)
                                {
                                    // In the first time when HPSA 8.0 is installed we don't the device keys
                                    phyDiveceKey.DeleteValue("WarrantyNoCarepaq", false);
                                    phyDiveceKey.DeleteValue("ExtendWarrantyPw", false);
                                    phyDiveceKey.DeleteValue("AfterEOS", false);

                                    if (!string.IsNullOrEmpty(nickname))
                                    {
                                        // Per-user devices need a NickName here; a NickProfile
                                        // alone is not enough.
                                        bool checkRegion = CheckRegionInfo(device, false);
                                        if (checkRegion == true)
                                        {
                                            if (IsConditionMeetForIWKey(device) == true)
                                            {
                                                phyDiveceKey.SetValue("WarrantyNoCarepaq", "True");
                                                phyDiveceKey.SetValue("CarepackExists", "False");
                                            }
                                            if (IsConditionMeetForPwKey(device) == true)
                                            {
                                                phyDiveceKey.SetValue("ExtendWarrantyPw", "True");
                                                phyDiveceKey.SetValue("CarepackExists", "False");
                                            }

                                            if (IsConditionMeetForCWKey(device) == true)
                                            {
                                                phyDiveceKey.SetValue("ExtendWarrantyCw", "True");
                                                phyDiveceKey.SetValue("CarepackExists", "False");
                                            }
                                        }

                                        if (IsConditionMeetForEOLKey(device) == true)
                                        {
                                            phyDiveceKey.SetValue("AfterEOS", "True");
                                        }
                                    }
                                }

                                // Set Use diagnostics capability key: fusioncapable and ink and paper keys
                                if (producttype == "1")
                                {
                                    ProductUsage.SetInkLevel(subkeyname, phyDiveceKey);
                                    ProductUsage.SetPaperCount(subkeyname, phyDiveceKey);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetKeysforDevices method:" + ex.Message);
            }
        }

        /// <summary>
        /// Decides whether region-restricted warranty flags may be set. Only notebooks and tablets
        /// are restricted: their country must map to NA, EMEA or APJ, and that region must equal
        /// the one derived from the product number's suffix. Every other product type passes.
        /// Example: a country in EMEA with a product suffix that maps to NA fails.
        /// </summary>
        private static bool CheckRegionInfo(UserDevice userDevice, bool isHostPc = false)
        {
            bool isRegionChecked = false;
            var serialNumber = "";
            var isRemote = false;
            var productType = "";
            if (!isHostPc)
            {
                serialNumber = userDevice.SerialNumber;
                isRemote = userDevice.IsRemote;
                // The device's ProductType is parsed as an integer and named through
                // Common.ProductTypeEnum. A non-numeric type throws FormatException, and this
                // method does not catch it.
                productType = ((Common.ProductTypeEnum)Int32.Parse(userDevice.ProductType)).ToString().ToUpper();
            }
            else
            {
                productType = Common.GetProductTypeforHostPC().ToUpper();
            }
            if (productType == "NOTEBOOK" || productType == "TABLET")
            {
                // Called only for restricted types, so other devices never need a product number
                // or a location lookup.
                string[] regionInfo = GetRegionInfoForIwPw(isHostPc, serialNumber, isRemote);

                string regionCodeInProduct = regionInfo[0].ToUpper();
                string regionNameForCountry = regionInfo[1].ToUpper();
                string regionCodesListForCountry = regionInfo[2].ToUpper();
                string regionNameForProduct = regionInfo[3].ToUpper();

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("RegionCodeInProduct:" + regionCodeInProduct + "; RegionNameForCountry:" + regionNameForCountry + "; RegionCodesList:" + regionCodesListForCountry + "; regionNameForProduct:" + regionNameForProduct);


                // An empty country region, such as a country missing from the mapping, fails the
                // check for notebooks and tablets.
                if (regionNameForCountry == "NA" || regionNameForCountry == "EMEA" || regionNameForCountry == "APJ")
                {
                    if (regionNameForCountry == regionNameForProduct)
                    {
                        isRegionChecked = true;
                    }
                }
            }
            else
            {
                isRegionChecked = true;
            }
            return isRegionChecked;
        }

        /// <summary>
        /// True when any of three recovery manager executables exists under Program Files, checked
        /// in order.
        /// </summary>
        private static bool CheckRecovery()
        {
            // Check HP Recovery Manager in three locations
            string programFilesDir = Common.GetProgramFilesPath();
            string file1 = programFilesDir + "\\HP\\HP Recovery Manager\\rebecca.exe";
            string file2 = programFilesDir + "\\MellaDor\\HP Recovery Manager\\rebecca.exe";
            string file3 = programFilesDir + "\\MellaDor\\Recovery\\RecoveryMgr.exe";
            if (File.Exists(file1))
                return true;
            else if (File.Exists(file2))
                return true;
            else if (File.Exists(file3))
                return true;
            else
                return false;
        }

        // ShowHPRecovery Key
        private static void SetShowHPRecoveryKey()
        {
            // Writes ShowHPRecovery as True or False on every run when the targeting key exists,
            // so the value is never stale. It does not depend on IsHPMachine.
            try
            {
                using (RegistryKey target = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM, true))
                {
                    if (target != null)
                    {
                        if (CheckRecovery())
                            target.SetValue("ShowHPRecovery", true);
                        else
                            target.SetValue("ShowHPRecovery", false);
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetShowHPRecoveryKey:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns four strings: [0] the product number's region suffix, [1] the current country's
        /// region, [2] that country's region code list, and [3] the region whose code list contains
        /// the suffix. All four stay empty when no suffix is found. After an exception the array is
        /// still returned, holding whatever was filled in.
        /// </summary>
        private static string[] GetRegionInfoForIwPw(bool ishostPC, String serialNumber = "", bool isRemote = false)
        {
            string[] result = new[] { "", "", "", "" };
            try
            {
                string regionCodeInProduct = string.Empty;
                string productNumber = string.Empty;

                // For the host PC the product number is read directly, otherwise from the device key.
                if (ishostPC)
                {
                    productNumber = Common.GetProductNumber();
                }
                else
                {
                    if (!String.IsNullOrEmpty(serialNumber))
                    {
                        RegistryKey deviceKey;
                        if (isRemote)
                        {
                            deviceKey = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU + "\\" + serialNumber, true);
                        }
                        else
                        {
                            deviceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM + "\\" + serialNumber, true);
                        }
                        // A device's product number comes from its own subkey, under HKCU for
                        // remote devices and HKLM otherwise.
                        productNumber = Common.GetDeviceRegValue(deviceKey, "ProductNumber");
                    }
                }

                if (!String.IsNullOrEmpty(productNumber))
                {
                    // The suffix is everything after the first '#', upper-cased: "AB123#XYZ" gives
                    // "XYZ".
                    int currIndex = productNumber.IndexOf("#");
                    if (currIndex != -1)
                    {
                        regionCodeInProduct = productNumber.Substring(currIndex + 1, productNumber.Length - currIndex - 1).ToUpper();
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Error in Method GetRegionInfoForIwPw:Can't get region code.");
                    }
                }
                if (String.IsNullOrEmpty(regionCodeInProduct))
                {
                    return result;
                }
                result[0] = regionCodeInProduct;
                string countryCode = UserLocation.GetLocation();
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Country Code from GetLocation method:" + countryCode);
                var doc = new XmlDocument();
                // The country-to-region mapping is an XML string stored in the project resources.
                doc.LoadXml(Resources.RegionCodeMappings);
                var nodeList = doc.SelectNodes("/RegionCodeMappings/Country");
                // [1] and [2] take the last country whose Code equals the location. [3] takes the
                // last country whose RegionCodes contains the suffix as a substring, so a short
                // suffix can match inside a longer code.
                foreach (XmlNode node in nodeList)
                {
                    if (node["Code"].InnerText == countryCode)
                    {
                        result[1] = node["Region"].InnerText;
                        result[2] = node["RegionCodes"].InnerText;
                    }
                    if (node["RegionCodes"].InnerText.Contains(regionCodeInProduct))
                    {
                        result[3] = node["Region"].InnerText;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetCountryCode:" + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// True when any argument equals /firstboot or /noreport exactly, with case mattering. A
        /// null or empty args array gives false.
        /// </summary>
        private static bool CheckFirstBootORNoReport(string[] args)
        {
            bool exists = false;
            if ((args != null) && (args.Length != 0))
            {
                foreach (string temparg in args)
                {
                    if (temparg == "/firstboot" || temparg == "/noreport") // We also use noreport parameter by taskscheduler
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("ProductConfig first Boot or called as instance task, not sending IIS report!");
                        exists = true;
                        break;
                    }
                }
            }
            return exists;
        }

        /// <summary>
        /// Runs the device scan with a MaximumTimeOut of 10 for scan type "M" and 120 otherwise.
        /// Returns whether the scan filled a missing location; an exception gives false.
        /// </summary>
        private static bool UpdateLocation()
        {
            bool bLocationMissing = false;
            try
            {
                // Check for whether Location fields are present or not. if not present then scan has to be performed

                if (Common.GetScantype() == "M") // Manual is a DTO default value
                {
                    bLocationMissing = PerformDeviceScanIfNeeded(10);
                }
                else
                {
                    bLocationMissing = PerformDeviceScanIfNeeded(120);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in UpdateLocation method:" + ex.Message);
            }

            return bLocationMissing;
        }

        /// <summary>
        /// On platform major version 8 only, collects LEDM data for qualifying network printers,
        /// then marks printers that have stored LEDM files as compliant.
        /// </summary>
        private static void PostScanRoutine()
        {
            try
            {
                // Do IDF actions only when HPSA version is 8.0
                if (Common.GetHPSAMajorVersion == 8)
                {
                    // Do sequantial check of for each all available printers present in product info
                    TimeSpan totalTimeOut = TimeSpan.FromSeconds(10);

                    var validPrinters = GetValidPrinterInfo();
                    // With no qualifying printer the method returns before SetLEDMCompliantKey, so
                    // no LEDMCompliant value is written this run.
                    if (validPrinters == null || validPrinters.Count == 0)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("No valid printer found!");
                        return;
                    }
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("There is(are) " + validPrinters.Count + " valid device(s).");

                    //Below is step 2, 3, 4
                    var idfDllPath = ConstantPaths.Modules_Framework + "\\HP.SSF.Controllers.IdfClient.dll";
                    var idfVersion = new Version(FileVersionInfo.GetVersionInfo(idfDllPath).ProductVersion);
                    if (idfVersion >= new Version("1.2.0.0"))
                    {
                        foreach (var device in validPrinters)
                        {
                            ProcessLedmData(device);
                        }
                    }
                    else
                    {
                        // A single 10-second budget, counted from here, is shared by all the
                        // threads below rather than given to each.
                        var startTime = DateTime.UtcNow;

                        // The array holds one thread per printer.
                        var threadList = new Thread[validPrinters.Count];
                        int i = 0;
                        foreach (var device in validPrinters)
                        {
                            // Each printer gets its own list, and the foreach variable is fresh on
                            // each iteration, so every closure captures its own printer and path.
                            var filePaths = new List<String>();
                            filePaths.Add(ConstantPaths.Device_ProgramData + device.SerialNumber + "\\ConsumableConfigDyn.xml");
                            threadList[i] = new Thread(delegate()
                            {
                                RetrieveLEDMData(device, filePaths);
                            });

                            // Background threads do not keep the process alive, so any still
                            // running when Main returns are ended with it.
                            threadList[i].IsBackground = true;
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Starting thread " + i.ToString() + " for printer :" + device.SerialNumber);
                            threadList[i].Start();
                            i++;
                        }

                        //Wait untill all threads are actully started.
                        for (int printerCount = 0; printerCount < i; printerCount++)
                        {
                            // Spins while pumping messages until each thread has left the
                            // Unstarted state, so the joins below measure time against running
                            // threads.
                            while ((threadList[printerCount].ThreadState & System.Threading.ThreadState.Unstarted) == System.Threading.ThreadState.Unstarted)
                            {
                                Application.DoEvents();
                            }
                        }

                        for (int printerCount = 0; printerCount < i; printerCount++)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("State for thread b4 join " + printerCount.ToString() + ": " + threadList[printerCount].ThreadState.ToString());
                            // Example: if the first join returns after 7 seconds, the second
                            // thread gets about 3 seconds. Once the budget is spent, the remaining
                            // threads are not waited for.
                            var elapsedTime = DateTime.UtcNow - startTime;
                            var timeRemaining = totalTimeOut - elapsedTime;
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Time remaining for thread " + printerCount.ToString() + ": " + timeRemaining.TotalSeconds.ToString());
                            if (timeRemaining.TotalSeconds > 0)
                            {
                                threadList[printerCount].Join(timeRemaining);
                            }
                        }
                    }

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Finish fuction SetMasl!");

                    // Runs after the waits whether or not every thread finished, so a printer
                    // whose fetch is still running is judged by the files present now.
                    SetLEDMCompliantKey();
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetMasl method:" + ex.Message);
            }
        }

        /// <summary>
        /// This function is to UpdateSysID for HPSA versions earlier than 8.5
        /// </summary>
        private static void UpdateSysID(string sysID)
        {
            // Only platforms older than 8.5 get the SysID copied into the ActiveCheck key, and
            // only when that key already exists.
            if (new Version(Common.GetHPSAVersion) >= new Version("8.5.0.0"))
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("HPSA version is higher or equals to 8.5, won't update SysID under ActiveCheck");
                return;
            }
            if (string.IsNullOrEmpty(sysID))
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Error in UpdateSysID method: Can't get the correct SysID, won't update it under ActiveCheck");
                return;
            }
            string prefix = Common.GetCPSSPath();
            using (RegistryKey sysiDkey = Registry.LocalMachine.OpenSubKey(prefix + "\\ActiveCheck", true))
            {
                if (sysiDkey != null)
                {
                    sysiDkey.SetValue("SysID", sysID);
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Success to update SysID to " + sysID);
                }
            }
        }

        /// <summary>
        /// Builds the list of printers to query for LEDM data. A device qualifies when its product
        /// line is in validPLs, it has a Location that does not contain USB in any case, and it has
        /// a name; HKLM devices may use NickName or NickProfile, while HKCU devices need NickName.
        /// Any exception returns the devices gathered so far.
        /// </summary>
        private static List<UserDevice> GetValidPrinterInfo()
        {
            var userDevicesList = new List<UserDevice>();
            try
            {
                //will use the local printers which have product number and product type provided.
                using (RegistryKey machineKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM))
                {
                    if (machineKey != null)
                    {
                        foreach (string subkeyname in machineKey.GetSubKeyNames())
                        {
                            using (var deviceKey = machineKey.OpenSubKey(subkeyname))
                            {
                                string location = (string)deviceKey.GetValue("Location", "");
                                string nickname = (string)deviceKey.GetValue("NickName", "");
                                string nickprofile = (string)deviceKey.GetValue("NickProfile", "");
                                string productLCode = (string)deviceKey.GetValue("ProductLineCode", "");
                                string productNumber = (string)deviceKey.GetValue("ProductNumber", "");
                                string productType = (string)deviceKey.GetValue("ProductType", "1");
                                bool isQualified = false;
                                if (validPLs.Contains(productLCode.ToUpper())
                                    && !String.IsNullOrEmpty(location)
                                    && !location.ToUpper().Contains("USB")  // USB printers do not support this SF
                                    && (!String.IsNullOrEmpty(nickname) || !String.IsNullOrEmpty(nickprofile))
                                    )
                                {
                                    isQualified = true;
                                    // HKLM entries carry no DeviceKey. Remote entries carry their
                                    // subkey, which is disposed when its using block ends.
                                    var device = new UserDevice()
                                    {
                                        Location = location,
                                        ProductNumber = productNumber.ToUpper(),
                                        ProductType = productType,
                                        IsRemote = false,
                                        SerialNumber = subkeyname
                                    };
                                    userDevicesList.Add(device);
                                }
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Printer SerialNumber: " + subkeyname + ";  Name: " + nickname + ";  Location: " + location + ";  PL:" + productLCode + ";  ProductNumber:" + productNumber + ";  ProductType:" + productType + ";  IsQualified: " + isQualified.ToString());
                            }
                        }
                    }
                }

                //Remote printers, this printers are mapped from local to client. Hence they can provide the respective  
                //information necessary for getting the Ledm urls and data.
                using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU))
                {
                    if (userKey != null)
                    {
                        foreach (string subkeyname in userKey.GetSubKeyNames())
                        {
                            using (var deviceKey = userKey.OpenSubKey(subkeyname))
                            {
                                string location = (string)deviceKey.GetValue("Location", "");
                                string nickname = (string)deviceKey.GetValue("NickName", "");
                                string productLCode = (string)deviceKey.GetValue("ProductLineCode", "");
                                string productNumber = (string)deviceKey.GetValue("ProductNumber", "");
                                string productType = (string)deviceKey.GetValue("ProductType", "1");
                                bool isQualified = false;
                                if (validPLs.Contains(productLCode.ToUpper())
                                    && !String.IsNullOrEmpty(location)
                                    && !location.ToUpper().Contains("USB")  // USB printers do not support this SF
                                    && !String.IsNullOrEmpty(nickname)
                                    )
                                {
                                    isQualified = true;
                                    var device = new UserDevice()
                                    {
                                        DeviceKey = deviceKey,
                                        Location = location,
                                        ProductNumber = productNumber.ToUpper(),
                                        ProductType = productType,
                                        IsRemote = true,
                                        SerialNumber = subkeyname
                                    };
                                    userDevicesList.Add(device);
                                }
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Remote printer SerialNumber: " + subkeyname + ";  Name: " + nickname + ";  Location: " + location + ";  PL:" + productLCode + ";  ProductNumber:" + productNumber + ";  ProductType:" + productType + ";  IsQualified: " + isQualified.ToString());
                            }
                        }
                    }
                }
                return userDevicesList;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetValidPrinterInfo method:" + ex.Message);
                return userDevicesList;
            }
        }

        /// <summary>
        /// Fetches each requested LEDM file from the printer at device.Location through
        /// reflection-loaded types, saves it as XML at the given path, then runs ProcessLedmData. A
        /// file the printer does not return is skipped. An exception ends the fetch for this
        /// printer only, since each printer runs on its own thread.
        /// </summary>
        private static void RetrieveLEDMData(UserDevice device, List<string> filePaths)
        {
            var diagFile = ConstantPaths.Modules_Framework + "\\IdfSoftware.Harvesters.dll";
            var contractsFile = ConstantPaths.Modules_Framework + "\\IdfSoftware.Contracts.dll";
            var unifiedLedmIo = "IdfSoftware.Harvesters.UnifiedLedmIo";
            var unifiedLedmSource = "IdfSoftware.Contracts.UnifiedLedmSource";
            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                // STEP 2. Create the LEDM source and the LEDM io for the device location
                var source = DynamicInvoke.Invoke(contractsFile, unifiedLedmSource, null, null, null, true); // Enum
                object[] oUnifiedLedmInput = new object[] { source, device.Location };
                var ledmIo = DynamicInvoke.Invoke(diagFile, unifiedLedmIo, null, oUnifiedLedmInput, null, false);
                foreach (var path in filePaths)
                {
                    // A directory sitting at the target file path is removed first, so the save
                    // can create the file.
                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                    var fileName = Path.GetFileName(path);
                    // The request path is /DevMgmt/ plus the file name, for example
                    // /DevMgmt/ConsumableConfigDyn.xml for the path PostScanRoutine builds.
                    var ledmDataFile = (string)DynamicInvoke.Invoke(diagFile, unifiedLedmIo, "GetLedmData", new string[] { "/DevMgmt/" + fileName }, ledmIo, true);
                    if (String.IsNullOrEmpty(ledmDataFile))
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("LEDM data -" + fileName + " not present for device " + device.SerialNumber);
                        continue;
                    }
                    // STEP 3. Now with the Ledm url and location data, construct the intended xml document
                    var xmlDoc = new XmlDocument();
                    // With XmlResolver set to null, LoadXml resolves no external DTDs or entities
                    // in the printer's reply.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.LoadXml(ledmDataFile);

                    var dirPath = Path.GetDirectoryName(path); // This check has to be lifted for Print apps as well. Only PC app uses this facility.
                    // The per-serial folder is created on first use, so a new printer's data can
                    // be saved.
                    if (!Directory.Exists(dirPath))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("Create the destination folder:" + dirPath);
                        }
                        Directory.CreateDirectory(dirPath);
                    }

                    xmlDoc.Save(path);
                }
                ProcessLedmData(device);
                // These cleanups are skipped when an exception is thrown above.
                DynamicInvoke.Cleanup(diagFile, unifiedLedmIo);
                DynamicInvoke.Cleanup(contractsFile, unifiedLedmSource);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in RetrieveLEDMData for printer " + device.SerialNumber + "( " + device.Location + "):" + ex.Message);
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Time taken for printer " + device.SerialNumber + "(" + device.Location + "): " + sw.Elapsed.TotalSeconds.ToString() + " seconds");
            }
            sw.Stop();
        }

        /// <summary>
        /// Sets the device's Masl value from its consumable data. It is "1" when an ink consumable
        /// has IsSubscription TRUE, and "0" when ink consumables have the element but none is TRUE.
        /// Nothing is written when no ink consumable has it. Example: two ink nodes, FALSE then
        /// TRUE, give "1"; a toner node is ignored.
        /// </summary>
        private static void ProcessLedmData(UserDevice device)
        {
            try
            {
                // STEP 4. Read the ConsumableConfigDyn.xml file for the possibility of subscription
                XmlNamespaceManager namespaceManager = null;
                var nodeList = ProductUsage.GetNodeListFromDynFile(device.SerialNumber, ref namespaceManager);
                if (nodeList != null)
                {
                    bool foundSubsNode = false;
                    var maslFlag = "0";
                    foreach (XmlNode consumableNode in nodeList)
                    {
                        // Check whether the value is "Ink"
                        var inkNode = consumableNode.SelectSingleNode("dd:ConsumableTypeEnum", namespaceManager);
                        // A consumable without ConsumableTypeEnum leaves inkNode null. The
                        // InnerText access then throws, and the catch ends processing for this
                        // printer.
                        if (!inkNode.InnerText.ToLower().StartsWith("ink"))
                        {
                            continue;
                        }

                        var subsNode = consumableNode.SelectSingleNode("dd:ConsumableLifeState/dd:IsSubscription", namespaceManager);
                        // The IsSubscription tag might not present in all printers. For a specific driver it lead to noe exception as theur is no version element is present.
                        if (subsNode == null)
                        {
                            continue;
                        }
                        foundSubsNode = true;
                        if (subsNode.InnerText.ToUpper() == "TRUE") // Print anywhere
                        {
                            //Create registry entry as Masl key
                            maslFlag = "1";
                            break;
                        }
                    }
                    // Masl is written only when at least one ink consumable reported the element,
                    // so printers without it keep no value.
                    if (foundSubsNode)
                    {
                        //Create registry entry as Masl key
                        Common.OperateKeyForDevice(device.SerialNumber, "Masl", maslFlag, device.IsRemote, true);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("masl flag for printer " + device.SerialNumber + "(" + device.Location + "): " + maslFlag);
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in ProcessLedmData method for printer " + device.SerialNumber + "(" + device.Location + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Runs a device detection pass only on platform versions from 8.0 up to, but not
        /// including, 8.3, and only when a device subkey of ten characters or fewer has no
        /// Location. Each detected device whose serial matches an existing subkey gets its Location
        /// set to the detected IP address. Returns true only when at least one previously empty
        /// Location was filled.
        /// </summary>
        private static bool PerformDeviceScanIfNeeded(int timeout)
        {
            // Returns whether the device scan was performed or not
            bool scanPerformed = false;

            // Returns False if device scan was not performed because all locations were found or an exception was caught
            // Returns True if device scan was performed and location was missing. Even if device scan was performed we set True to move to PostScanRoutine between which we do device scan once again.
            bool locationMissing = false;

            //Check if HPSA 8.0 or higher and if DTOApp use updated DLL from DTORedist folder
            Version hpsaver = new Version(Common.GetHPSAVersion);
            // Example: version 8.2.5 goes on to scan; 8.3 and 7.x return false at once.
            if (hpsaver >= new Version("8.3") || hpsaver < new Version("8.0")) return false;

            RegistryKey devices = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM);

            //Check for location data; launch dev. manager if something is missing - only active 'devices' are scanned for missing Locations
            try
            {
                if (devices != null)
                {
                    foreach (string serialNumber in devices.GetSubKeyNames())
                    {
                        //Serial number > 10 digits
                        if (serialNumber.Length > 10)
                        {
                            // Serials longer than 10 characters are left out of the
                            // missing-location test, but the scan below can still update them if
                            // they are detected.
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("The SerialNumber for printer[" + serialNumber + "] is more than 10 digit,ignore it.");
                            continue;
                        }
                        //only printers are included for scan and cannot generate locationMissing flag for a dts
                        using (RegistryKey deviceKey = devices.OpenSubKey(serialNumber))
                        {
                            string locationValue = (string)deviceKey.GetValue("Location", "");
                            if (string.IsNullOrEmpty(locationValue))
                            {
                                locationMissing = true;
                                // One missing Location is enough to trigger the scan.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in checking for locationMissing:" + ex.Message);
            }

            // If locationMissing, launch device manager to dynamically detect printers in network or through WSD, also switch to USB enumeration to identify any printer connected through USB
            if (locationMissing)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Location info missing, start devices scan!");

                var diagFile = ConstantPaths.Modules_Framework + "\\DetectionInterop.dll";
                var deviceDetectionClass = "DetectionInterop.DeviceDetectionClass";
                var deviceCollectionClass = "DetectionInterop.DeviceCollectionClass";
                var deviceClass = "DetectionInterop.DeviceClass";
                object objDeviceDetectionClass = null;
                object objDeviceCollectionClass = null;

                try
                {
                    objDeviceDetectionClass = DynamicInvoke.Invoke(diagFile, deviceDetectionClass, null, null, null, false);
                    if (objDeviceDetectionClass != null)
                    {
                        // Turns on every detection channel except SystemBios and sets the timeout.
                        // DetectSync then returns the collection of detected devices.
                        DynamicInvoke.Invoke(diagFile, deviceDetectionClass, "SystemBios", false, objDeviceDetectionClass, true);
                        DynamicInvoke.Invoke(diagFile, deviceDetectionClass, "EnumPrinter", true, objDeviceDetectionClass, true);
                        DynamicInvoke.Invoke(diagFile, deviceDetectionClass, "USB", true, objDeviceDetectionClass, true);
                        DynamicInvoke.Invoke(diagFile, deviceDetectionClass, "SNMP", true, objDeviceDetectionClass, true);
                        DynamicInvoke.Invoke(diagFile, deviceDetectionClass, "SLP", true, objDeviceDetectionClass, true);
                        DynamicInvoke.Invoke(diagFile, deviceDetectionClass, "WSD", true, objDeviceDetectionClass, true);
                        DynamicInvoke.Invoke(diagFile, deviceDetectionClass, "HTTP", true, objDeviceDetectionClass, true);
                        DynamicInvoke.Invoke(diagFile, deviceDetectionClass, "MaximumTimeOut", timeout, objDeviceDetectionClass, true);
                        objDeviceCollectionClass = DynamicInvoke.Invoke(diagFile, deviceDetectionClass, "DetectSync", null, objDeviceDetectionClass, true);

                        int count = (int)DynamicInvoke.Invoke(diagFile, deviceCollectionClass, "Count", null, objDeviceCollectionClass, true);

                        // The detected-device collection is indexed from 1 to Count.
                        for (int i = 1; i <= count; i++)
                        {
                            object objDevice = DynamicInvoke.Invoke(diagFile, deviceCollectionClass, "get_Item", i, objDeviceCollectionClass, true);
                            if (objDevice != null)
                            {
                                string serialNumber = (string)DynamicInvoke.Invoke(diagFile, deviceClass, "SerialNumber", null, objDevice, true);
                                string ipAddress = (string)DynamicInvoke.Invoke(diagFile, deviceClass, "IpAddress", null, objDevice, true);
                                try
                                {
                                    using (RegistryKey deviceKey = devices.OpenSubKey(serialNumber, true))
                                    {
                                        // continue inside the try still runs the finally, so the
                                        // device object is released even for serials with no
                                        // subkey.
                                        if (deviceKey == null)
                                            continue;

                                        // store device ip address
                                        var currentLocation = (string)deviceKey.GetValue("Location", "");
                                        // The Location is overwritten even when one is already
                                        // set, but scanPerformed is raised only when it was empty.
                                        deviceKey.SetValue("Location", ipAddress);
                                        if (String.IsNullOrEmpty(currentLocation))
                                        {
                                            // set the scanperformed flag only if the Location info missing
                                            scanPerformed = true;
                                        }
                                        if (DebugLog.IsDebug)
                                            DebugLog.LogDebugMessage("Printer [" + serialNumber + "]: Update location from " + currentLocation + "to:" + ipAddress);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Exception when trying to set the location info:" + ex.Message);
                                }
                                finally
                                {
                                    DynamicInvoke.Cleanup(diagFile, deviceClass);
                                    Marshal.ReleaseComObject(objDevice);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure during detection reports no scan, even if some locations were
                    // already written.
                    scanPerformed = false;
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Exceptionin PerformDeviceScanIfNeeded method:" + ex.Message);
                }
                finally
                {
                    // The collection and detection objects are released here whether detection
                    // succeeded or not.
                    DynamicInvoke.Cleanup(diagFile, deviceCollectionClass);
                    DynamicInvoke.Cleanup(diagFile, deviceDetectionClass);
                    if (objDeviceCollectionClass != null)
                    {
                        Marshal.ReleaseComObject(objDeviceCollectionClass);
                    }
                    if (objDeviceDetectionClass != null)
                    {
                        Marshal.ReleaseComObject(objDeviceDetectionClass);
                    }
                }
            }
            return scanPerformed;
        }

        /// <summary>
        /// Applies one SKU rule to every device subkey, under HKLM and then under HKCU. The keyName
        /// value is deleted first, then set to keyValue when an Id child of the SKU node equals the
        /// device's identifying value. A device lacking that value, and for PTSOID a non-printer or
        /// an older launcher, ends up with the value deleted only.
        /// </summary>
        private static void SetSKUKeysForDevices(string IdType, XmlNode skuNode, string keyName, string keyValue)
        {
            try
            {
                // open the key
                using (RegistryKey device = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM))
                {
                    if (device != null)
                    {
                        foreach (String subkeyname in device.GetSubKeyNames())
                        {
                            using (var physicalDeviceKey = device.OpenSubKey(subkeyname, true))
                            {
                                physicalDeviceKey.DeleteValue(keyName, false);

                                var idValue = "";
                                switch (IdType)
                                {
                                    case "sOID":
                                        // sOID rules compare against the device's
                                        // ProductSeriesOid.
                                        idValue = (string)physicalDeviceKey.GetValue("ProductSeriesOid", "");
                                        if (String.IsNullOrEmpty(idValue))
                                        {
                                            if (DebugLog.IsDebug)
                                                DebugLog.LogDebugMessage("Device[" + subkeyname + "] : Can't find reg key ProductSeriesOid, or its value is empty.");
                                            continue;
                                        }
                                        break;
                                    case "PTSOID":
                                        // Create PTSOID keys for printers only for the HPSA 8.0.2
                                        // IUR only runs the HPSA 8.0.2 Installer, to be on the safer side I am getting to know the version of the UI launchpad instead of the platform version
                                        if (Common.GetHPSAMajorVersion <= 8)
                                        {
                                            string launchPadPath = ConstantPaths.Resources_MainApp + "\\HPSALauncher.exe";
                                            Version launchPadVersion = new Version(FileVersionInfo.GetVersionInfo(launchPadPath).ProductVersion);
                                            if (launchPadVersion < new Version("8.0.2.0"))
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("The version of HPSALauncher is lower than 8.0.2.0. Not create troubleshooter key.");
                                                continue;
                                            }
                                        }

                                        // Get ProductSeriesOid for PTSOID
                                        idValue = (string)physicalDeviceKey.GetValue("ProductSeriesOid", "");
                                        var dtype = (string)physicalDeviceKey.GetValue("ProductType", "1");

                                        // PTSOID needs both a ProductSeriesOid and ProductType
                                        // "1"; a device without a type counts as a printer through
                                        // the default.
                                        if (String.IsNullOrEmpty(idValue) || dtype != "1")
                                        {
                                            if (DebugLog.IsDebug)
                                                DebugLog.LogDebugMessage("Device[" + subkeyname + "] : Can't find reg key ProductSeriesOid, or its value is empty, or not printer.");
                                            continue;
                                        }
                                        break;
                                    default:
                                        // Any other IdType names the device value to compare, read
                                        // as empty when missing.
                                        idValue = (string)physicalDeviceKey.GetValue(IdType, "");
                                        if (String.IsNullOrEmpty(idValue))
                                        {
                                            if (DebugLog.IsDebug)
                                                DebugLog.LogDebugMessage("Device[" + subkeyname + "] : Can't find reg key " + IdType + ", or its value is empty, or not printer.");
                                            continue;
                                        }
                                        break;
                                }
                                // The XPath predicate needs an Id whose whole text equals the
                                // device's value.
                                var productNode = skuNode.SelectSingleNode("Id[.='" + idValue + "']");
                                if (productNode != null)
                                {
                                    physicalDeviceKey.SetValue(keyName, keyValue);
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Device[" + subkeyname + "] : Successfully create SKU key - " + keyName + " = " + keyValue);
                                }
                            }
                        }
                    }
                }
                // Process same for all Network & Remote Printers
                using (RegistryKey device = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU))
                {
                    // Per-user devices get the same rule, with identical branches.
                    if (device != null)
                    {
                        foreach (String subkeyname in device.GetSubKeyNames())
                        {
                            using (var physicalDeviceKey = device.OpenSubKey(subkeyname, true))
                            {
                                physicalDeviceKey.DeleteValue(keyName, false);

                                var idValue = "";
                                switch (IdType)
                                {
                                    case "sOID":
                                        idValue = (string)physicalDeviceKey.GetValue("ProductSeriesOid", "");
                                        if (String.IsNullOrEmpty(idValue))
                                        {
                                            if (DebugLog.IsDebug)
                                                DebugLog.LogDebugMessage("Device[" + subkeyname + "] : Can't find reg key ProductSeriesOid, or its value is empty.");
                                            continue;
                                        }
                                        break;
                                    case "PTSOID":
                                        // Create PTSOID keys for printers only for the HPSA 8.0.2
                                        // IUR only runs the HPSA 8.0.2 Installer, to be on the safer side I am getting to know the version of the UI launchpad instead of the platform version
                                        if (Common.GetHPSAMajorVersion <= 8)
                                        {
                                            string launchPadPath = ConstantPaths.Resources_MainApp + "\\HPSALauncher.exe";
                                            Version launchPadVersion = new Version(FileVersionInfo.GetVersionInfo(launchPadPath).ProductVersion);
                                            if (launchPadVersion < new Version("8.0.2.0"))
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("The version of HPSALauncher is lower than 8.0.2.0. Not create troubleshooter key.");
                                                continue;
                                            }
                                        }

                                        // Get ProductSeriesOid for PTSOID
                                        idValue = (string)physicalDeviceKey.GetValue("ProductSeriesOid", "");
                                        var dtype = (string)physicalDeviceKey.GetValue("ProductType", "1");

                                        if (String.IsNullOrEmpty(idValue) || dtype != "1") // Not daign printer
                                        {
                                            if (DebugLog.IsDebug)
                                                DebugLog.LogDebugMessage("Device[" + subkeyname + "] : Can't find reg key ProductSeriesOid, or its value is empty, or not printer.");
                                            continue;
                                        }

                                        break;
                                    default:
                                        idValue = (string)physicalDeviceKey.GetValue(IdType, "");
                                        if (String.IsNullOrEmpty(idValue))
                                        {
                                            if (DebugLog.IsDebug)
                                                DebugLog.LogDebugMessage("Device[" + subkeyname + "] : Can't find reg key " + IdType + ", or its value is empty, or not printer.");
                                            continue;
                                        }
                                        break;
                                }
                                var productNode = skuNode.SelectSingleNode("Id[.='" + idValue + "']");
                                if (productNode != null)
                                {
                                    physicalDeviceKey.SetValue(keyName, keyValue);
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Device[" + subkeyname + "] : Successfully create SKU key - " + keyName + " = " + keyValue);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception when create SKU key:" + ex.Message);
            }
        }

        /// <summary>
        /// Deletes HPSureHeal from the given key, then sets it to "True" only when four things
        /// hold: the product number is listed, the location is US, the UI language is en-US, and a
        /// specific application file is absent. Called once for the targeting key and once for the
        /// host Devices key.
        /// </summary>
        private static void SetHPSureHeal(RegistryKey targetingKey)
        {
            try
            {
                if (targetingKey != null)
                {
                    // Deleting the value as we are using the variable for multiple purposes
                    targetingKey.DeleteValue("HPSureHeal", false);
                    if (ValidPNForHPSureHeal.Contains(Common.GetProductNumber().ToUpper())
                        && UserLocation.GetLocation() == "US"
                        && Common.UILanguage == "en-US"
                        && !File.Exists("C:\\Program Files\\HP\\Proactive Intelligence\\capp.exe")
                        )
                    {
                        targetingKey.SetValue("HPSureHeal", "True");
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetHPSureHeal method:" + ex.Message);
            }
        }

        // NoAV key
        private static void SetNoAVKey(RegistryKey targetingKey, RegistryKey devicesKey)
        {
            try
            {
                // Needs IsHPMachine and platform 8.5 or later; otherwise neither the NoAV value
                // nor the antivirus values are written.
                if (!Common.IsHPMachine || new Version(Common.GetHPSAVersion) < new Version("8.5.0.0"))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("HPSA version is lower than 8.5 or not HP machine, not create NoAV key.");
                    return;
                }
                string subkey = ConstantPaths.HPSF_HKLM + "\\ObjectState";
                RegistryKey objState = Registry.LocalMachine.OpenSubKey(subkey);
                if (objState == null)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("ObjectState reg key not exists, no create NoAV key.");
                    // With no ObjectState key, the installed antivirus products decide the values
                    // instead.
                    SetMcAfeeKeys(devicesKey);
                    return;
                }
                // When either marker value exists, NoAV is set true and the antivirus flag false,
                // and no product query is made.
                if ((objState.GetValue("McAfeeNoAV_A") != null || objState.GetValue("McAfeeNoAV_B") != null))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("NoAV key created.");
                    devicesKey.SetValue("NoAV", true);
                    devicesKey.SetValue("McAfee", false);
                }
                else
                {
                    SetMcAfeeKeys(devicesKey);
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetNoAVKey method: " + ex.Message);
            }
        }

        // this function queries MAT and set McAfee keys
        private static void SetMcAfeeKeys(RegistryKey devicesKey)
        {
            // Looks through the reported antivirus products for the first whose name contains the
            // matched text, and writes its state to the host Devices key: an active flag and a
            // yyyyMMdd subscription date worked out from the day counts. Each product before the
            // match only produces a log line, the loop stops at the first match, and no match
            // writes nothing.
            try
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Begin SetMcAfeeKey");
                var av = new McAfeeAPI();
                var rslt = av.GetAVProducts();
                if (rslt != null)
                {
                    foreach (var r in rslt)
                    {
                        if (r.Name.Contains("McAfee"))
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("one of the antivirus Product is McAfee");
                            McAfeeAPI.McAfeeStatusInfo statusinfo = r.McAfeeStatus;
                            if (statusinfo != null)
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("McAfee status：" + statusinfo.IsActive.ToString() + "," + statusinfo.DaysLeft.ToString() + "," + statusinfo.DaysSinceExpiry.ToString());
                                if (statusinfo.IsActive)
                                {
                                    devicesKey.SetValue("McAfee", true);
                                    var daysLeft = statusinfo.DaysLeft;
                                    string calDate = "";
                                    // For an active product the end date is today plus DaysLeft:
                                    // 30 days left gives the date 30 days from today. A negative
                                    // DaysLeft writes no date.
                                    if (daysLeft >= 0)
                                    {
                                        var nowdate = DateTime.Today;
                                        nowdate = nowdate.AddDays(daysLeft);
                                        // Formatted with the en-US culture, so the Gregorian
                                        // digits don't depend on the user's locale.
                                        calDate = nowdate.ToString("yyyyMMdd", new CultureInfo("en-US"));
                                        devicesKey.SetValue("McAfeeSub", calDate);
                                    }
                                }
                                else
                                {
                                    devicesKey.SetValue("McAfee", false);
                                    var daysLeft = statusinfo.DaysLeft;
                                    string calDate = "";
                                    // For an inactive product a date is written only when DaysLeft
                                    // is 0. It is today minus DaysSinceExpiry: 10 days since
                                    // expiry gives the date 10 days ago.
                                    if (daysLeft == 0)
                                    {
                                        var daysSinceExpiry = statusinfo.DaysSinceExpiry;
                                        var nowdate = DateTime.Today;
                                        nowdate = nowdate.AddDays(-daysSinceExpiry);
                                        calDate = nowdate.ToString("yyyyMMdd", new CultureInfo("en-US"));
                                        devicesKey.SetValue("McAfeeSub", calDate);
                                    }
                                }
                            }
                            // Leaves the loop after the first matching product, whether or not it
                            // had status information.
                            break;
                        }
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("no antivirus Product is McAfee");
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetMcAfeeKeys method" + ex.Message);
            }
        }

        // Carepack Reg Key
        private static void SetCarepackExistsKey(UserDevice device)
        {
            // Sets CarepackExists for the host PC or a device from the carepack end date, on
            // platform 8 or later only. When the host targeting key has RenewalCPCountry "True",
            // the value depends on how near CED is; otherwise it is True whenever CED is today or
            // later. It only writes and never deletes, so a False written by an earlier flag stays
            // unless a branch here overrides it.
            try
            {
                // Do CarePack Existis for only HPSA 8.x
                if (!Common.IsHPSA8OrLater)
                    return;
                _warranty.CleanData();
                _warranty.UserDevice = device;
                var renewalCPCountry = string.Empty;
                var targetKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM, true);
                if (targetKey != null)
                {
                    // RenewalCPCountry is read from the host's targeting key, so the same choice
                    // applies to every device.
                    renewalCPCountry = (string)targetKey.GetValue("RenewalCPCountry", "");
                }
                // For HP laptop in some country we will get renewalCPCountry key then the logic will change 
                if (renewalCPCountry == "True")
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("renewalCPCountry key is existed in device:" + _warranty.UserDevice.SerialNumber);
                    // Example for a renewal country: a CED 45 days ahead is at least 30 days away,
                    // so True. A CED 10 days ahead is inside the 30 days, so False while CED plus
                    // a year or EOS minus 13 months is still ahead. An unknown CED writes nothing.
                    if (_warranty.CED != DateTime.MinValue && DateTime.Today <= _warranty.CED.AddDays(-30))
                    {
                        _warranty.UserDevice.DeviceKey.SetValue("CarepackExists", "True");

                    }
                    else if (_warranty.CED != DateTime.MinValue && DateTime.Today > _warranty.CED.AddDays(-30) && (DateTime.Today < _warranty.CED.AddYears(1) || DateTime.Today < _warranty.EOS.AddMonths(-13)))
                    {
                        _warranty.UserDevice.DeviceKey.SetValue("CarepackExists", "False");
                    }
                }
                else
                {
                    // CED is after today
                    if (_warranty.CED != DateTime.MinValue && DateTime.Today <= _warranty.CED && _warranty.UserDevice.DeviceKey != null)
                    {
                        _warranty.UserDevice.DeviceKey.SetValue("CarepackExists", "True");
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetCarepackExistsKey method" + ex.Message);
            }
        }

        /// <summary>
        /// Sets RetailerWarranty to "True" when any of the device's message codes is in
        /// MsgCodes_RetailerWarranty; with no matching code nothing is written. Unlike the date
        /// checks, it binds UserDevice without calling CleanData first.
        /// </summary>
        private static void SetRetailerWarranty(UserDevice device)
        {
            try
            {
                _warranty.UserDevice = device;
                if (string.IsNullOrEmpty(_warranty.MsgCodes) == false)
                {
                    var codes = _warranty.MsgCodes.Split(',');
                    for (int i = 0; i < codes.Length; i++)
                    {
                        if (MsgCodes_RetailerWarranty.Contains(codes[i]) == true)
                        {
                            _warranty.UserDevice.DeviceKey.SetValue("RetailerWarranty", "True");
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetRetailerWarranty method: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets WarrantyDispute to "True" unless a message code is in MsgCodes_DisputeWarranty, so
        /// a device with no message codes at all also gets True. Example: codes "200,452" include
        /// 452 and write nothing; codes "200" write True.
        /// </summary>
        private static void SetWarrantyDispute(UserDevice device)
        {
            try
            {
                _warranty.UserDevice = device;
                if (string.IsNullOrEmpty(_warranty.MsgCodes) == false)
                {
                    var codes = _warranty.MsgCodes.Split(',');
                    for (int i = 0; i < codes.Length; i++)
                    {
                        if (MsgCodes_DisputeWarranty.Contains(codes[i]) == true)
                        {
                            return;
                        }
                    }
                    _warranty.UserDevice.DeviceKey.SetValue("WarrantyDispute", "True");
                }
                else
                {
                    _warranty.UserDevice.DeviceKey.SetValue("WarrantyDispute", "True");
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetWarrantyDispute method: " + ex.Message);
            }
        }

        private static void SetIE11AndHigherShowCtsSCKey()
        {
            try
            {
                // On platform 8 or later, sets IE11AndHigher when the reported browser version is
                // 11 or later, and ShowCtsSC when the platform is 8.3 or later. Neither is ever
                // written false, and a missing targeting key or an unparsable version ends in the
                // catch.
                if (Common.GetHPSAMajorVersion < 8)
                {
                    if(DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Not set IE10AndHigher key when HPSA version lower than 8 .");
                    return;
                }
                using (var target = Registry.LocalMachine.OpenSubKey(ConstantPaths.Targeting_HKLM, true))
                {
                    var iEversion = Common.GetIEVersion();
                    if (new Version(iEversion) >= new Version("11.0.0.0"))
                    {
                        target.SetValue("IE11AndHigher", true);
                    }
                    if (new Version(Common.GetHPSAVersion) >= new Version("8.3.0.0"))
                    {
                        target.SetValue("ShowCtsSC", true); // In DTO, this is used for controling PSW key. In HPSA, it is used for showing CTS Support Center link in IE
                    }

                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetIE10AndHigherShowCtsSCKey method:" + ex.Message);
            }
        }

        /// <summary>
        /// Sets HpHwDiag true on the targeting key when IsExistHDWiags finds either diagnostics
        /// install. It is never written false; ApplyRegistryChanges cleared the targeting key
        /// beforehand.
        /// </summary>
        private static void SetHpHwDiagKey(RegistryKey targetingKey)
        {
            try
            {
                if (IsExistHDWiags())
                {
                    targetingKey.SetValue("HpHwDiag", true);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetHpHwDiagKey method:" + ex.Message + ex.StackTrace);
            }
        }
        /// <summary>
        /// Sets PSDRPresent true when the diagnostics DLL exists with file version 3.2 or later.
        /// </summary>
        private static void SetPSDRPresentKey(RegistryKey targetingKey)
        {
            try
            {
               var printscandoctorpath = ConstantPaths.Modules_Framework + "\\PSDR\\PrintScanDoctor.dll";
                if (File.Exists(printscandoctorpath))
                {
                    FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(printscandoctorpath);
                    var fileVersionString = myFileVersionInfo.FileVersion;
                    var splitArrays = fileVersionString.Split('.');
                   var len = splitArrays.Count();
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("print scan doctor dll fileversion is:" + fileVersionString + "_" + len);
                    Version currentversion = new Version(myFileVersionInfo.FileVersion);
                    if ((len == 4 && currentversion >= new Version("3.2.0.0")) || (len == 3 && (currentversion >= new Version("3.2.0"))))
                    {
                        targetingKey.SetValue("PSDRPresent", true);
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("set PSDRPresent key Successfully:");
                    }
                    else
                    {
                        if (DebugLog.IsDebug) DebugLog.LogDebugMessage("not set PSDRPresent key");
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("print scan doctor dll is not present");
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetPSDRPresentKey method:" + ex.Message);
            }
        }

        private static bool IsExistHDWiags()
        {
            if (new Version(Common.GetHPSAVersion) < new Version("8.4.0.0") || !Common.IsHPMachine)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("INFO:HPSA version is lower than 8.4 or non-HP PC or OS is not Windows 10, not create HpHwDiag key.");
                return false;
            }
            else
            {
                bool isHwuwpExist = false;
                //The hardware diag version which support the custom protocol must be higher than 1.5.6.0
                string launchPadPath = ConstantPaths.Resources_MainApp + "\\HPSALauncher.exe";
                Version launchPadVersion = new Version(FileVersionInfo.GetVersionInfo(launchPadPath).ProductVersion);

                Version cfgversion = new Version(PingHP.GetConfigVersion());
                Version hpsaversion = new Version(Common.GetHPSAVersion);

                if ((launchPadVersion >= new Version("8.3.6.0")) && (hpsaversion >= new Version("8.7.0.0")) && (cfgversion >= new Version("8.0.8465.0")))
                {
                    string hwdiagpath = "Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages";
                    var hwdiagkey = Registry.ClassesRoot.OpenSubKey(hwdiagpath, true);
                    if (hwdiagkey != null)
                    {
                        foreach (string subkeyname in hwdiagkey.GetSubKeyNames())
                        {
                            // Only the first package name with this prefix is examined; the break
                            // after it runs even when that package is too old.
                            if (subkeyname.StartsWith("AD2F1837.HPPCHardwareDiagnosticsWindows"))
                            {
                                var versionAndRest = subkeyname.Substring(subkeyname.IndexOf("_") + 1);
                                var versionStr = versionAndRest.Substring(0, versionAndRest.IndexOf("_"));
                                Version currentVersion = new Version(versionStr);
                                if (currentVersion >= new Version("1.5.6.0")) // minimal version of hw diag uwp that supports hpdiags protocol
                                {
                                    var hwdiagnewpath = subkeyname + "\\HPPCHardwareDiagnosticsWindows\\Capabilities\\URLAssociations";

                                    var urlAssociationsKey = hwdiagkey.OpenSubKey(hwdiagnewpath);
                                    if (urlAssociationsKey != null)
                                    {
                                        var value = (string)urlAssociationsKey.GetValue("hpdiags", "");
                                        if (!string.IsNullOrEmpty(value))
                                        {
                                            isHwuwpExist = true;
                                        }
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
                // The Win32 shortcut is checked even when the UWP version checks fail, so either
                // kind of install is enough.
                bool isHwwin32Exist = IsExistHDWExe();
                return isHwwin32Exist || isHwuwpExist;
            }
        }

        /// <summary>
        /// Checks for the diagnostics shortcut in the all-users Start Menu under the common program
        /// data path. RunBatteryAndHDDTestSilently resolves the same shortcut to launch the tool.
        /// </summary>
        private static bool IsExistHDWExe()
        {
            string hDWPath = Common.ProgramDataPath() + "\\Microsoft\\Windows\\Start Menu\\Programs\\IXVEVO Help and Support\\IXVEVO PC Hardware Diagnostics Windows.lnk";
            return File.Exists(hDWPath);
        }

        // Check whether the  LEDM data  and set the key or not.
        private static void SetLEDMCompliantKey()
        {
            // Marks printers that have a Location as LEDMCompliant when their folder under
            // Device_ProgramData, named by serial, holds at least one XML file other than a lone
            // Specification file. Example: a folder with only Specification.xml is skipped, while
            // one with Specification.xml and ConsumableConfigDyn.xml qualifies. The value is only
            // set true; DeleteRegKeyForDevice removed it at the start of the run.
            try
            {
                string filePath = ConstantPaths.Device_ProgramData;
                using (RegistryKey machineKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM))
                {
                    if (machineKey != null)
                    {
                        foreach (string subkeyname in machineKey.GetSubKeyNames())
                        {
                            using (var deviceKey = machineKey.OpenSubKey(subkeyname, true))
                            {
                                string location = (string)deviceKey.GetValue("Location", "");
                                string productType = (string)deviceKey.GetValue("ProductType", "1");
                                if ((productType == "1") && !string.IsNullOrEmpty(location))
                                {
                                    // Device_ProgramData is joined to the serial with no
                                    // separator, the same way PostScanRoutine builds the save
                                    // path.
                                    var directory = new DirectoryInfo(filePath + subkeyname);
                                    if (directory.Exists)
                                    {
                                        var xmlFiles = directory.GetFiles("*.xml");
                                        if (xmlFiles.Length != 0)
                                        {
                                            //if there is only specification key, it is not acceptable as ledm compliant keys
                                            if (xmlFiles.Length == 1 && xmlFiles[0].Name.StartsWith("Specification"))
                                            {
                                                continue;
                                            }
                                            // Create ledm compliant key only when LEDM data is set
                                            deviceKey.SetValue("LEDMCompliant", true);
                                        }

                                    }
                                }
                            }
                        }
                    }
                }

                using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU))
                {
                    if (userKey != null)
                    {
                        foreach (string subkeyname in userKey.GetSubKeyNames())
                        {
                            using (var deviceKey = userKey.OpenSubKey(subkeyname, true))
                            {
                                string location = (string)deviceKey.GetValue("Location", "");
                                string productType = (string)deviceKey.GetValue("ProductType", "1");
                                if ((productType == "1") && !string.IsNullOrEmpty(location))
                                {
                                    var directory = new DirectoryInfo(filePath + subkeyname);
                                    if (directory.Exists)
                                    {
                                        var xmlFiles = directory.GetFiles("*.xml");
                                        if (xmlFiles.Length != 0)
                                        {
                                            //if there is only specification key, it is not acceptable as ledm compliant keys
                                            if (xmlFiles.Length == 1 && xmlFiles[0].Name.StartsWith("Specification"))
                                            {
                                                continue;
                                            }
                                            // Create ledm compliant key only when LEDM data is set
                                            deviceKey.SetValue("LEDMCompliant", true);
                                        }

                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetLEDMCompliantKey method:" + ex.Message);
            }
        }

        // Mobile Printing Reg Key (only available on BOBA)
        private static void SetMobilePrintingKey(UserDevice device)
        {
            // Sets MobilePrinting for a printer whose WSD is known and at most eight years ago,
            // and whose product line code is in Common.ValidPNForMobilePrinting. Otherwise nothing
            // is written; DeleteRegKeyForDevice already removed the value for printers.
            try
            {
                _warranty.CleanData();
                _warranty.UserDevice = device;
                if (device.ProductType == "1" && _warranty.WSD != DateTime.MinValue
                    && DateTime.Today <= _warranty.WSD.AddYears(8)
                    && Common.ValidPNForMobilePrinting.Contains(device.ProductLineCode)
                   )
                {
                    device.DeviceKey.SetValue("MobilePrinting", "True");
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetMobilePrintingKey method: " + ex.Message);
            }
        }

        // Collect the dynamic fields of the host PC or a device into the "Dynamic" key
        private static void SetDynamicKey(UserDevice device = null)
        {
            // Builds a comma-separated field=value list from the listed fields that have non-empty
            // values, and appends it to any existing Dynamic value. Example: BeforeEOS=True and
            // Windows=10 give "BeforeEOS=True,Windows=10" once the trailing comma is dropped.
            // Dynamic was deleted earlier in the run, so the list normally starts empty; when no
            // field has a value, nothing is written.
            if (device == null)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Begin Set Dynamic Key for Host PC");
            }
            try
            {
                List<string> dynamicFields = DynamicFields_Common;
                if (device == null)
                {
                    // Host PC
                    device = new UserDevice();
                    device.DeviceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true);
                    // Union keeps the common fields first and drops duplicates. The host list adds
                    // machine values such as Events, whose commas were turned into ^ so they can't
                    // split this list.
                    dynamicFields = dynamicFields.Union(DynamicFields_HostPC).ToList();
                }
                else
                {
                    dynamicFields = dynamicFields.Union(DynamicFields_Devices).ToList();
                }

                string dynamicValue = device.DeviceKey.GetValue("Dynamic", "").ToString();
                if (!string.IsNullOrEmpty(dynamicValue))
                {
                    // A non-empty existing value gets a separating comma before the new pairs.
                    dynamicValue += ",";
                }
                foreach (var field in dynamicFields)
                {
                    string fieldValue = device.DeviceKey.GetValue(field, "").ToString();
                    if (!string.IsNullOrEmpty(fieldValue))
                    {
                        dynamicValue = dynamicValue + field + "=" + fieldValue + ",";
                    }
                }
                if (!string.IsNullOrEmpty(dynamicValue))
                {
                    if (dynamicValue.EndsWith(","))
                    {
                        dynamicValue = dynamicValue.Remove(dynamicValue.Length - 1, 1);
                    }
                    device.DeviceKey.SetValue("Dynamic", dynamicValue);
                }

                // Only the host key, which this method opened, is closed here. A device key
                // belongs to the caller's using block.
                if (string.IsNullOrEmpty(device.SerialNumber) && device.DeviceKey != null)
                {
                    device.DeviceKey.Close();
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetDynamicKey method:" + ex.Message);
            }
        }


        /// <summary>
        /// Product line codes accepted by GetValidPrinterInfo, compared against the upper-cased
        /// ProductLineCode.
        /// </summary>
        private static List<string> validPLs = new List<string> { "2B", "2N", "2Q", "3Y", "4H", "4L", "4M", "5M", "6J", "6V", "7S", "7T", "83", "8A", "C2", "DL", "DU", "K5", "KV", "LY", "MA", "PQ", "SB", "T2" };
        /// <summary>
        /// Product numbers eligible for HPSureHeal, compared against the upper-cased host product
        /// number.
        /// </summary>
        private static List<string> ValidPNForHPSureHeal = new List<string> { "N5Y05UA#ABA", "P1A95UA#ABA", "L0T33UA#ABA", "W2M88UA#ABA", "N5Y90UA#ABA", "K3Y84UA#ABA", "L0T32UA#ABA", "K3Y85UA#ABA", "N5Y09UA#ABA", "J8X12UA#ABA", "N5Y24UA#ABA", "M1V66UA#ABA", "K7W77UA#ABA", "K3N16UA#ABA", "M9Z89AA#ABA", "D1E80UA#ABA", "J8A22UA#ABA", "J9M35UA#ABA", "G4B06AA#ABA", "N5Y04UA#ABA", "T6C50UA#ABA", "M9Z92AA#ABA" };

        /// <summary>
        /// Registry path fragment placed after Software\ in ViewerIsExist and SetEOSDate; computed
        /// once by Common.Set64BitPath when the class initialises.
        /// </summary>
        private static string str64RegPath = Common.Set64BitPath();
        /// <summary>
        /// The single Warranty object every warranty check reuses. Each check resets it and assigns
        /// UserDevice, so its dates belong to whichever device was checked last.
        /// </summary>
        private static Warranty _warranty = new Warranty();

        // We keep msgcodes as a list as it reduces iteration.
        private static List<string> MsgCodes = new List<string> { "-1", "1", "200", "201", "301", "302", "305", "319", "401", "403", "404", "405", "452", "453", "454", "455", "457", "458", "459", "500", "501", "503", "504", "505", "620", "621", "622", "623", "624", "625", "630", "631", "632", "633", "634", "635", "640", "641", "642", "643", "644", "645", "650", "651", "652", "653", "654", "655", "660", "661", "662", "663", "664", "665", "666", "670", "671", "672", "673", "682", "683" };

        /// <summary>
        /// Message codes that set RetailerWarranty.
        /// </summary>
        private static List<string> MsgCodes_RetailerWarranty = new List<string> { "452", "453", "454", "455", "457", "458", "459", "503" };

        /// <summary>
        /// Message codes that suppress WarrantyDispute; each of them is also in
        /// MsgCodes_RetailerWarranty.
        /// </summary>
        private static List<string> MsgCodes_DisputeWarranty = new List<string> { "452", "453", "455", "457", "458", "503" };

        /// <summary>
        /// Set from UpdateLocation and read by the ping in Main's finally block.
        /// </summary>
        private static bool LocationUpdated = false;
        /// <summary>
        /// Battery readings keyed by CTLabel. Set in Main and passed to the ping; still null if
        /// Main failed before GetBatteryCapacity ran.
        /// </summary>
        private static Dictionary<string, CapacityInfo> capacity = null;
        /// <summary>
        /// Passed by reference to the ping. While it is false, Main closes the service interface
        /// before the ping.
        /// </summary>
        private static bool isChannelClosed = false;

        #region "Dynamic Keys"

        /// <summary>
        /// Fields summarised for both the host PC and devices; their order here is their order in
        /// the Dynamic value.
        /// </summary>
        private static List<String> DynamicFields_Common = new List<string>
        {
            "BeforeEOS",
            "CarepackExists",
            "DeviceAfter90days",
            "DeviceUnderWarranty",
            "ProductAudience",
            "RetailerWarranty",
            "MccOnly",
            "WarrantyDispute",
            "ResellerCarepack"
        };

        /// <summary>
        /// Host-only fields, placed after the common ones in the Dynamic value.
        /// </summary>
        private static List<String> DynamicFields_HostPC = new List<string>
        {   
            "Bc1",
            "Bc2",
            "localUserGuide",
            "ShowEService",
            "Windows",
            "LoJackExists",
            "FusionCaps",
            "Disk1",
            "Disk2",
            "Disk1Space",
            "Disk2Space",
            "SecurityStatus",
            "McAfee",
            "McAfeeSub",
            "Events",
            "Batteries"
        };

        /// <summary>
        /// Device-only fields, placed after the common ones in each device's Dynamic value.
        /// </summary>
        private static List<String> DynamicFields_Devices = new List<string>
        {   
            "LEDMCompliant",
            "MobilePrinting",
            "pCount",
            "ink_C",
            "ink_CMY",
            "ink_K",
            "ink_M",
            "ink_pK",
            "ink_Y",
            "toner_C",
            "toner_CMY",
            "toner_K",
            "toner_M",
            "toner_pK",
            "toner_Y",
            "Connectivity"
        };

        #endregion "Dynamic Keys"

        // Keys to be deleted
        private static List<string> KeysToDel_Common = new List<string>
            { 
                "CarepackExists",
                "DeviceUnderWarranty",
                "DeviceAfter90days",
                "BeforeEOS",
                "RetailerWarranty",
                "Dynamic"            
            };

        /// <summary>
        /// Cleared only for HKLM devices. Per-user devices keep these until SetKeysforDevices finds
        /// all three warranty dates known.
        /// </summary>
        private static List<string> KeysToDel_CommonLocal = new List<string>
            { 
                "WarrantyNoCarepaq",
                "ExtendWarrantyPw",
                "AfterEOS",
                "MccOnly",
                "ExtendWarrantyCw",
                "WarrantyDispute"
            };

        /// <summary>
        /// Cleared only from devices whose ProductType is "1".
        /// </summary>
        private static List<string> KeysToDel_Printer = new List<string>
            { 
                "ACREnabled",
                "Masl",
                "LEDMCompliant",
                "MobilePrinting",
                "pCount",
                "ink_C",
                "ink_CMY",
                "ink_K",
                "ink_M",
                "ink_pK",
                "ink_Y",
                "toner_C",
                "toner_CMY",
                "toner_K",
                "toner_M",
                "toner_pK",
                "toner_Y",
                "Connectivity",
                "EventCodes"
            };

        #region Battery Life Capacity And Hdd Test

        //Save battery check health value to registry for battery check infos which will be transferred to the backend server.
        private static void SaveBatteryCheckValue(Dictionary<string, CapacityInfo> capacities)
        {
            // Writes each battery's capacity percentage, today's date as yyyyMMdd and its serial
            // number as Bc1, Bc1Date and Battery1Sn, then Bc2 and so on, numbered in dictionary
            // enumeration order.
            try
            {
                if (capacities == null)
                    return;
                int index = 1;
                using (var physicaldeviceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true))
                {
                    if (physicaldeviceKey == null)
                        return;
                    //Delete previous battery info
                    physicaldeviceKey.DeleteValue("Bc1", false);
                    // The values for the first two batteries are deleted first, so a battery that
                    // is gone leaves no stale reading.
                    physicaldeviceKey.DeleteValue("Bc1Date", false);
                    physicaldeviceKey.DeleteValue("Bc2", false);
                    physicaldeviceKey.DeleteValue("Bc2Date", false);
                    physicaldeviceKey.DeleteValue("Battery1Sn", false);
                    physicaldeviceKey.DeleteValue("Battery2Sn", false);
                    foreach (var capacity in capacities)
                    {
                        physicaldeviceKey.SetValue("Bc" + index, capacity.Value.Capacity);
                        physicaldeviceKey.SetValue("Bc" + index + "Date", DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US")));
                        physicaldeviceKey.SetValue("Battery" + index + "Sn", capacity.Value.SerialNumber);
                        index++;
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SaveBatteryCheckValue method:" + ex.Message);
            }

        }

        //Get Battery Capacity by use communication with the standalone dll HpBC
        private static Dictionary<string, CapacityInfo> GetBatteryCapacity()
        {
            // Queries up to two batteries through a COM interop DLL loaded by reflection, and
            // returns each one's capacity as a percentage of design capacity, keyed by CTLabel.
            // The DLL is looked for under two Program Files folders, in a Net4.5 subfolder on
            // platform 8 or later. A missing DLL or an exception returns the map gathered so far,
            // possibly empty but never null.
            var result = new Dictionary<string, CapacityInfo>();
            try
            {
                bool isValid = true;
                var filePath = Common.GetProgramFilesPath();
                string net45 = "";
                if (Common.IsHPSA8OrLater)
                {
                    //Use different dll for differnt platform
                    net45 = "\\Net4.5";
                }
                if (File.Exists(filePath + "\\HP\\Shared" + net45 + "\\Interop.hputilsLib.dll"))
                {
                    filePath = filePath + "\\HP\\Shared" + net45 + "\\Interop.hputilsLib.dll";
                }
                else if (File.Exists(filePath + "\\MellaDor\\Shared" + net45 + "\\Interop.hputilsLib.dll"))
                {
                    filePath = filePath + "\\MellaDor\\Shared" + net45 + "\\Interop.hputilsLib.dll";
                }
                else
                {
                    isValid = false;
                }
                if (isValid)
                {
                    for (int i = 0; i <= 1; i++)
                    {
                        // Execute takes the command, the battery index as a byte and an output
                        // slot. The reply XML is read back from the third element of the argument
                        // array DynamicInvoke kept from this call.
                        DynamicInvoke.Invoke(filePath, "hputilsLib.CaslCommandClass", "Execute", new object[] { "Battery.Info", (byte)i, new object() }, null, true);
                        bool isXmlValid = false;
                        XmlDocument doc = new XmlDocument();

                        try
                        {
                            var output = ((object[])DynamicInvoke.LastParameterSet[1])[2];
                            //check
                            if (!output.ToString().StartsWith("<?xml"))
                            {
                                // A reply that doesn't start with <?xml means that battery index
                                // has no data, and it is skipped.
                                DebugLog.LogDebugMessage("Error: Battery " + (i + 1) + " no data.");
                                continue;
                            }
                            doc.LoadXml(output.ToString());
                            isXmlValid = true;
                        }
                        catch (Exception ex)
                        {
                            DebugLog.LogDebugMessage("Exception:" + ex.Message);
                        }

                        if (isXmlValid)
                        {
                            // The first element of each tag is used. A reply missing one of these
                            // tags throws, and the outer catch returns the batteries read so far.
                            string designCapacity = doc.GetElementsByTagName("DesignCapacity")[0].InnerText;
                            string currentCapacity = doc.GetElementsByTagName("LastFullChargeCapacity")[0].InnerText;
                            string batteryName = doc.GetElementsByTagName("CTLabel")[0].InnerText;
                            // Integer percentage, truncated: a last full charge of 4200 with a
                            // design of 5000 gives 84. A design capacity of 0 throws
                            // DivideByZeroException, which the outer catch handles.
                            int realCapacity = (Convert.ToInt32(currentCapacity) * 100) / Convert.ToInt32(designCapacity);
                            string serialNumber = doc.GetElementsByTagName("SerialNumber")[0].InnerText;

                            DebugLog.LogDebugMessage("Battery" + (i + 1) + " : " + batteryName + "," + realCapacity + "%," + serialNumber);
                            // A second battery with the same CTLabel throws on Add. The outer
                            // catch then returns only the first battery.
                            result.Add(batteryName, new CapacityInfo { Capacity = realCapacity.ToString(), SerialNumber = serialNumber });
                        }
                    }
                    return result;
                }
                else
                {
                    DebugLog.LogDebugMessage("Related dll file not exists!");
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetBatteryCapacity method: " + ex.Message);
            }
            return result;
        }

        private static void SetLaunchHpHwDiag()
        {
            try
            {
                if (!Common.IsHPMachine)
                {
                    return;
                }
                //To solve the issue sport-2921 remove the subkey LaunchHpHwDiag under Resources
                RegistryKey resourceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM + "\\Resources", true);
                if (resourceKey != null)
                {
                    if (resourceKey.OpenSubKey("LaunchHpHwDiag", true) != null)
                    {
                        resourceKey.DeleteSubKey("LaunchHpHwDiag");
                    }
                }

                string hdwversion = Common.GetWindiagVersion(false);
                if (!string.IsNullOrEmpty(hdwversion))
                {
                    Version version = new Version(hdwversion);
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("SetLaunchHpHwDiag method: " + hdwversion);
                    if (version >= new Version("1.6.3.0"))
                    {
                        //Create Launchhphwdiag subkey
                        if (resourceKey != null)
                        {
                            RegistryKey resourceSubKey = resourceKey.OpenSubKey("LaunchHpHwDiag", true);
                            // The subkey was just deleted, so this normally creates it fresh on
                            // each run.
                            if (resourceSubKey == null)
                            {
                                resourceSubKey = resourceKey.CreateSubKey("LaunchHpHwDiag");
                                resourceSubKey.SetValue("StateDataSupport", "True");
                                resourceSubKey.SetValue("StateDataSupportVersion", "1.0.0.0");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetLaunchHpHwDiag method: " + ex.Message);
            }
        }

        private static void RunBatteryAndHDDTestSilently(string[] args, bool isNeedRunBatteryTest)
        {
            // Runs the battery check and the disk test silently and records the results. It goes
            // ahead only when launched with /noreport, a user is signed in and the scan type is
            // not "M". With the Win32 diagnostics tool it runs the battery check and then the
            // tool; with only the UWP app it opens the protocol URL instead; with neither it runs
            // the battery check alone.
            try
            {
                bool isNoReport = false;
                foreach (string temparg in args)
                {
                    if (temparg == "/noreport")
                    {
                        isNoReport = true;
                    }
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("arg::" + temparg);
                }
                // Without /noreport the method returns before any test, so interactive launches
                // never start the tools.
                if (!isNoReport)
                    return;

                if (!Common.IsUserSignIn())
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("user is not signed in so not run battery and hdd test");
                    return;
                }
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Begin Run Battery and Hdd Test");

                string scanType = Common.GetScantype();
                // Evaluated before the scan-type check. It then chooses between the two
                // diagnostics branches and the battery-only branch.
                bool isWindiagExist = IsExistHDWiags();

                if (scanType == "M")
                {
                    return;
                }
                //Only run when schedule task
                DateTime d = DateTime.Now.ToUniversalTime();
                // The UTC start time is formatted for the event-log filter with nine fractional
                // digits. A run at 02:05:09 UTC gives ...T02:05:09.000000000Z, so only events
                // logged after the tests began are read.
                string dateTimeNow = string.Format("{0}-{1}-{2}T{3}:{4}:{5}.000000000Z", d.Year, d.Month.ToString("D2"), d.Day.ToString("D2"), d.Hour.ToString("D2"), d.Minute.ToString("D2"), d.Second.ToString("D2"));
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("the running test time is:" + dateTimeNow);
                if (isWindiagExist)
                {
                    if (IsExistHDWExe())
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("begin run windiags exe version");

                        // windiags is exist
                        // Run the hardware diagnostics and HPBC silently
                        string hDWPath = Common.ProgramDataPath() + "\\Microsoft\\Windows\\Start Menu\\Programs\\IXVEVO Help and Support\\IXVEVO PC Hardware Diagnostics Windows.lnk";
                        string exePath = Common.GetShortcutTarget(hDWPath);
                        Version currentVersion = new Version(Common.GetWindiagVersion(false));

                        if (currentVersion >= new Version("1.5.6.0")) // windows win32 version
                        {
                            // 10 * 60 * 1000 milliseconds is ten minutes, the limit for each
                            // launch.
                            int timeout = 10 * 60 * 1000;

                            // Run battery check
                            bool resultForRunBattery = Task.Run(() =>
                            {
                                // Task.Wait with a timeout returns false while the task is still
                                // running but does not stop it; the launched process keeps
                                // running. A false result skips the diagnostics run and the parse.
                                if (isNeedRunBatteryTest)
                                {
                                    string HBCPath = Common.GetProgramFilesPath() + "\\MellaDor\\HP Support Framework\\Resources\\HPBatteryCheck\\HPBC.exe";
                                    if (File.Exists(HBCPath))
                                    {
                                        // windows win32
                                        RunTestWithArguments("/s /p 76", HBCPath);
                                    }
                                }
                            }).Wait(timeout);

                            // Run windiags exe
                            if (resultForRunBattery)
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("run battery check::BatteryTest is finished");
                                // A two-second pause separates the end of the battery check from
                                // the diagnostics launch.
                                Thread.Sleep(2 * 1000);
                                string argu = "-shortdst";
                                if (currentVersion >= new Version("1.6.1.0")) // windows win32 version
                                {
                                    argu = "-shortdst -launchpoint=76";
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("add launchpoint for windiag win32 version");
                                }
                                bool resultForRunWindiags = Task.Run(() =>
                                {
                                    RunTestWithArguments(argu, exePath);
                                }).Wait(timeout);

                                if (resultForRunWindiags)
                                {
                                    // here we will collect the dds event to check whether battery and hdd test is ok or not
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("run windiags exe version::HDDTest is finished");
                                    // The event log is parsed only when the diagnostics run
                                    // finished within the timeout.
                                    ParseCeementLogForTest(dateTimeNow, true);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("begin run windiags uwp version");

                        int timeout = 10 * 60 * 1000;
                        bool resultForRunBattery = Task.Run(() =>
                        {
                            if (isNeedRunBatteryTest)
                            {
                                string HBCPath = Common.GetProgramFilesPath() + "\\MellaDor\\HP Support Framework\\Resources\\HPBatteryCheck\\HPBC.exe";
                                if (File.Exists(HBCPath))
                                {
                                    //windows uwp batchtest from 1.6.0.0
                                    RunTestWithArguments("/s /p 76", HBCPath);
                                }
                            }
                        }).Wait(timeout);

                        if (resultForRunBattery)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("run windiags uwp version::BatteryTest is finished");
                            Thread.Sleep(2 * 1000);
                            // The UWP version is read separately, with the flag set to true, to
                            // choose the protocol URL form.
                            Version hwVersion = new Version(Common.GetWindiagVersion(true));
                            string argu = "hpdiags://shortdst";
                            if (hwVersion >= new Version("1.6.1.0")) // windows uwp version
                            {
                                argu = "hpdiags://shortdst^&launchpoint=76";
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("add launchpoint for windiag uwp version");
                            }
                            bool resultForRunHWDiags = Task.Run(() =>
                            {
                                // The protocol URL is passed as the file name and opened through
                                // the shell; the empty argument string is not used in that mode.
                                RunTestWithArguments("",argu, true);
                            }).Wait(timeout);
                            if (resultForRunHWDiags)
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("run windiags uwp version::HDDTest is finished");
                                ParseCeementLogForTest(dateTimeNow, true);
                            }
                        }
                    }
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("End Run Battery and Hdd Test");
                }
                else //HPBC Standalone
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("only run HPBC without windiag installed");
                    int timeout = 10 * 60 * 1000;
                    bool resultForRunHWDiags = Task.Run(() =>
                    {
                        if (isNeedRunBatteryTest)
                        {
                            string HBCPath = Common.GetProgramFilesPath() + "\\MellaDor\\HP Support Framework\\Resources\\HPBatteryCheck\\HPBC.exe";
                            if (File.Exists(HBCPath))
                            {
                                RunTestWithArguments("/s /p 76", HBCPath);
                            }
                        }
                    }).Wait(timeout);
                    // Without the diagnostics tool only the battery results file is parsed;
                    // earlier storage events are carried forward unchanged.
                    if (resultForRunHWDiags)
                    {
                        // get the battery information
                        ParseCeementLogForTest(dateTimeNow, false);
                    }
                }

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in RunBatteryAndHDDTestSilently:" + ex.Message + ex.StackTrace + ex.Source);
            }
        }

        private static void RunTestWithArguments(string argu, string fileName, bool isUWP = false)
        {
            // Executables must pass the signature check and IsValidFileFormat before they are
            // started; otherwise the method returns without running anything. Non-.exe names, such
            // as a protocol URL, skip this check.
            if (Path.GetExtension(fileName) == ".exe")
            {
                if (!WinTrust.VerifyHPSignature(fileName) || !FileNameValidator.IsValidFileFormat(fileName))
                {
                    if( DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("HP Signature or FileFormat is not valid for:" + fileName);
                    return;
                }
            }
            using (Process process = new Process())
            {
                process.StartInfo.FileName = fileName;
                // If fileName is a windows URL, than need to use shell to execute it
                if (isUWP)
                {
                    // A URL needs the shell to open it. With UseShellExecute set, Arguments are
                    // left unset.
                    process.StartInfo.UseShellExecute = true; // need to use Shell for uwp
                }
                else
                {
                    process.StartInfo.Arguments = argu;
                }
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                // Blocks until the process exits. Callers wrap this call in a Task so they can
                // stop waiting after their timeout.
                process.WaitForExit();
                process.Close();
            }
        }

        private static void ParseCeementLogForTest(string dateTime, bool isWindiagInstalled)
        {
            // Turns the latest battery and disk results into Event records and stores them,
            // serialised, as Events on the host Devices key. Battery results come from the battery
            // check's BCROut.xml; disk results come from event ID 134 of the CEEment provider in
            // the diagnostics log, logged since the start time. Each component's result is merged
            // with previously stored events, so the other battery or disk keeps its last known
            // state.
            try
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Enter the ParseCeementLog method");
                IList<Event> events = new List<Event>();
                IEnumerable<EventRecord> lst = new List<EventRecord>();
                if (isWindiagInstalled)
                {
                    string logName = "HP Diagnostics";
                    // Event records are read only when the diagnostics tool is installed;
                    // otherwise the list stays empty and no disk results are parsed.
                    lst = EventRecords.GetEventRecords(logName, "*[System/Provider/@Name=\"CEEment\"] and *[System/EventID=\"134\"] and *[System/TimeCreated/@SystemTime >='" + dateTime + "']");
                }
                int count = lst.Count();
                if (count >= 0)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage(string.Format("the event records count is {0}", count));
                    int diskCount = 0;
                    IList<Dictionary<string, string>> batteryattributes = new List<Dictionary<string, string>>();
                    IList<Dictionary<string, string>> hddAttributes = new List<Dictionary<string, string>>();
                    foreach (var item in lst)
                    {
                        Dictionary<string, string> attributes = EventRecords.GetCEEmentAttributes(item);
                        if (attributes.Keys.Contains("d5")) // Hdd Check
                        {
                            diskCount++;
                            hddAttributes.Add(attributes);
                            // A disk record whose d5 is "52" is logged as a cancelled test, and
                            // the method returns without writing any events.
                            if (attributes["d5"] == "52")
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("hdd test cancel not run test");
                                return;
                            }
                        }
                    }
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage(string.Format("diskCount is:{0}", diskCount));
                    string previousfilePath = Common.ProgramDataPath() + "\\MellaDor\\HP Support Framework\\Logs\\Application\\BatteryCheck\\BCROut.xml";
                    batteryattributes = EventRecords.GetBCROutAttributes(previousfilePath); // Battery Check
                    using (RegistryKey physicalDeviceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM, true))
                    {
                        if (physicalDeviceKey != null)
                        {
                            // With SimulateEvent set to "True", both attribute lists are replaced
                            // by simulated data from EventRecords.
                            string simulateEvent = (string)physicalDeviceKey.GetValue("SimulateEvent", "");
                            if (simulateEvent == "True")
                            {
                                //Simulate mode for test(better to note the hdd and battery mode)
                                hddAttributes = EventRecords.GetSimulateCEEmentAttributes(false);
                                batteryattributes = EventRecords.GetSimulateCEEmentAttributes(true);
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage(string.Format("enter into the simulate mode,hddcount is:{0},batterycount is:{1}", hddAttributes.Count, batteryattributes.Count));
                            }
                            //Save the events into the local 
                            string previousEvents = (string)physicalDeviceKey.GetValue("Events", "");
                            //Read Previous Events
                            IList<Event> previousEventDatas = GetPreviousEvents(previousEvents);
                            //Parse the test result to event data
                            bool batteryFound = false;
                            // ResultCode is hex with an h suffix: "20h" becomes 32, outside the
                            // passing range 0 to 4, so it counts as bad. A badBatteryCount of 2
                            // means both batteries failed, and earlier events for the other
                            // battery are then not copied.
                            int badBatteryCount = batteryattributes.Where(attribute =>
                                {
                                    int valueint = Convert.ToInt32(attribute["ResultCode"].Replace("h", ""), 16);
                                    bool isMeet = valueint >= 0 && valueint <= 4;
                                    return (!isMeet);
                                }).Count();
                            foreach (var attribute in batteryattributes)
                            {
                                //parse battery attributes
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("begin parse the batteryAttributes");
                                //battery
                                string category = "Battery.Health";
                                DateTime dt = DateTime.Now.ToUniversalTime();
                                string eventDate = string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z", dt.Year, dt.Month.ToString("D2"), dt.Day.ToString("D2"), dt.Hour.ToString("D2"), dt.Minute.ToString("D2"), dt.Second.ToString("D2"));
                                string failureID = attribute["FailureID"];
                                int resultCode = Convert.ToInt32(attribute["ResultCode"].Replace("h", ""), 16);
                                // True when any battery event was stored on an earlier run.
                                bool hasbatteryLastOne = previousEventDatas.Where(e => e.Category == "Battery.Health").Count() == 0 ? false : true;
                                bool isPassingCode = resultCode >= 0 && resultCode <= 4; // battery check pass code value
                                if (!isPassingCode)
                                {
                                    batteryFound = true;
                                    string errorId = null;//battery problem
                                    string instance = attribute["instance"];
                                    // Error id by code range: 32-36 and 48-52 leave null; 64-66,
                                    // 68-73 and 112-116 give "601" for battery 0 and "602" for
                                    // battery 1; other failing codes also leave null. Example:
                                    // "41h" is 65, so battery 0 gets "601".
                                    if (resultCode >= 32 && resultCode <= 36 || (resultCode >= 48 && resultCode <= 52))
                                    {
                                        //problem
                                        errorId = null;
                                    }
                                    else if (resultCode >= 64 && resultCode <= 66 || (resultCode >= 68 && resultCode <= 73) || (resultCode >= 112 && resultCode <= 116))
                                    {
                                        errorId = instance == "0" ? "601" : "602";
                                    }
                                    if (instance == "0")
                                    {
                                        //battery 0
                                        string componentSN = attribute["SerialNumber"];
                                        // Value is the decimal form of the hex code, so "41h" is
                                        // stored as "65".
                                        string value = Convert.ToInt32(attribute["ResultCode"].Replace("h", ""), 16).ToString();
                                        string instancevalue = "0"; // battery 0 instance Value
                                        events.Add(new Event { Category = category, Value = value, EventDate = eventDate, ErrorId = errorId, FailureId = failureID, ComponentSN = componentSN, Index = instancevalue });
                                        // When only battery 0 failed and earlier battery events
                                        // exist, each earlier battery-1 event is added again with
                                        // battery 1's current result code. Its old error and
                                        // failure ids are kept unless battery 1's FailureID now
                                        // contains OK, in which case both become "0".
                                        if (hasbatteryLastOne && badBatteryCount != 2)
                                        {
                                            var temporaryPreviousEventDatas = previousEventDatas.Where(e => e.Category == "Battery.Health").ToList();

                                            foreach (Event eachevent in temporaryPreviousEventDatas)
                                            {
                                                var index = eachevent.Index;
                                                if (index.Contains("1"))
                                                {
                                                    // With no current battery-1 record, eachattribute is
                                                    // null and indexing it throws, ending the parse in
                                                    // the outer catch with nothing written.
                                                    var eachattribute = batteryattributes.Where(b => b["instance"] == "1").FirstOrDefault();
                                                    bool isOK = batteryattributes.Where(b => b["instance"] == "1").Where(b => b["FailureID"].Contains("OK")).Count() == 0 ? false : true;
                                                    string eacherrorId = "0";
                                                    string finailureID = "0";
                                                    if (!isOK)
                                                    {
                                                        eacherrorId = eachevent.ErrorId;
                                                        finailureID = eachevent.FailureId;
                                                    }
                                                    string previousCategory = eachevent.Category;
                                                    string eachvalue = Convert.ToInt32(eachattribute["ResultCode"].Replace("h", ""), 16).ToString();
                                                    string previousComponentSN = eachevent.ComponentSN;
                                                    events.Add(new Event { Category = previousCategory, Value = eachvalue, EventDate = eventDate, ErrorId = eacherrorId, FailureId = finailureID, ComponentSN = previousComponentSN, Index = index });
                                                }
                                            }
                                        }
                                    }
                                    else if (instance == "1")
                                    {
                                        //battery 1
                                        if (hasbatteryLastOne && badBatteryCount != 2)
                                        {
                                            // For battery 1, earlier battery-0 events are added
                                            // before the current battery-1 event, so index 0 still
                                            // comes before index 1 in the list.
                                            var temporaryPreviousEventDatas = previousEventDatas.Where(e => e.Category == "Battery.Health").ToList();

                                            foreach (Event eachevent in temporaryPreviousEventDatas)
                                            {
                                                var index = eachevent.Index;
                                                if (index.Contains("0"))
                                                {
                                                    var eachattribute = batteryattributes.Where(b => b["instance"] == "0").FirstOrDefault();
                                                    bool isOK = batteryattributes.Where(b => b["instance"] == "0").Where(b => b["FailureID"].Contains("OK")).Count() == 0 ? false : true;
                                                    string eacherrorId = "0";
                                                    string finailureID = "0";

                                                    if (!isOK)
                                                    {
                                                        eacherrorId = eachevent.ErrorId;
                                                        finailureID = eachevent.FailureId;
                                                    }
                                                    string previousCategory = eachevent.Category;
                                                    string eachvalue = Convert.ToInt32(eachattribute["ResultCode"].Replace("h", ""), 16).ToString();
                                                    string previousComponentSN = eachevent.ComponentSN;
                                                    events.Add(new Event { Category = previousCategory, Value = eachvalue, EventDate = eventDate, ErrorId = eacherrorId, FailureId = finailureID, ComponentSN = previousComponentSN, Index = index });
                                                }
                                            }
                                        }
                                        string batIndex = "1";//battery 1 instance Value
                                        string value = Convert.ToInt32(attribute["ResultCode"].Replace("h", ""), 16).ToString();
                                        string componentSN1 = attribute["SerialNumber"];
                                        events.Add(new Event { Category = category, Value = value, EventDate = eventDate, ErrorId = errorId, FailureId = failureID, ComponentSN = componentSN1, Index = batIndex });
                                    }
                                }
                            }//batterAttribute Loop

                            // All batteries pass: only write the current test for the previous battery events
                            if (!batteryFound)
                            {
                                // When no battery event was stored before, nothing is added for
                                // batteries even though the test ran. Each earlier event takes the
                                // current serial, code and FailureID for its index when a record
                                // exists, with ErrorId "0"; otherwise its old serial and value
                                // stay and FailureId is empty.
                                var temporaryPreviousEventDatas = previousEventDatas.Where(e => e.Category == "Battery.Health").ToList();
                                string category = "Battery.Health";
                                DateTime dt = DateTime.Now.ToUniversalTime();
                                string eventDate = string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z", dt.Year, dt.Month.ToString("D2"), dt.Day.ToString("D2"), dt.Hour.ToString("D2"), dt.Minute.ToString("D2"), dt.Second.ToString("D2"));
                                foreach (var item in temporaryPreviousEventDatas)
                                {
                                    var value = item.Value;
                                    var componentSN = item.ComponentSN;
                                    var index = item.Index;
                                    string failureID = string.Empty;
                                    //previousevent check
                                    if (index.Contains("0"))
                                    {
                                        // These lookups check for the instance key first, so a
                                        // record without it is skipped rather than throwing.
                                        var previousevent = batteryattributes.Where(b => b.Keys.Contains("instance") && b["instance"] == "0").FirstOrDefault();
                                        if (previousevent != null)
                                        {
                                            componentSN = previousevent["SerialNumber"];
                                            value = Convert.ToInt32(previousevent["ResultCode"].Replace("h", ""), 16).ToString();
                                            failureID = previousevent["FailureID"];
                                        }
                                    }
                                    else
                                    {
                                        var previousevent = batteryattributes.Where(b => b.Keys.Contains("instance") && b["instance"] == "1").FirstOrDefault();
                                        if (previousevent != null)
                                        {
                                            componentSN = previousevent["SerialNumber"];
                                            value = Convert.ToInt32(previousevent["ResultCode"].Replace("h", ""), 16).ToString();
                                            failureID = previousevent["FailureID"];
                                        }
                                    }
                                    events.Add(new Event { Category = category, Value = value, EventDate = eventDate, ErrorId = "0", FailureId = failureID, ComponentSN = componentSN, Index = index });
                                }
                            }
                            // Without the diagnostics tool disk results are unknown, so earlier
                            // storage events are appended unchanged.
                            if (!isWindiagInstalled)
                            {
                                // keep the previous storage events
                                IList<Event> previouseStorageEvents = previousEventDatas.Where(e => e.Category == "Storage.Health").ToList();
                                if (previouseStorageEvents.Count != 0)
                                {
                                    var allEvents = events.ToList();
                                    allEvents.AddRange(previouseStorageEvents);
                                    events = allEvents;
                                }
                            }
                            else
                            {
                                //HDD
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("begin parse the hddAttributes");
                                IList<Event> previouseStorageEvents = previousEventDatas.Where(e => e.Category == "Storage.Health").ToList();
                                bool hasHDDEvent = previouseStorageEvents.Count() == 0 ? false : true;

                                bool hdderrorfound = false;
                                // Disk records that have a z0 value count as bad. Two bad disks
                                // stop earlier events for the other disk from being copied.
                                int badHDDCount = hddAttributes.Where(attribute => attribute.ContainsKey("z0")).Count();
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("the bad hdd count is " + badHDDCount);
                                foreach (var attribute in hddAttributes)
                                {
                                    string category = "Storage.Health";
                                    // Keys used: z0 result code, e0 failure value, z32 serial, z31
                                    // disk index, z38 value. The result code goes into FailureId
                                    // and the failure value into ErrorId. Serial and value are
                                    // taken only when z0 is present.
                                    string resultCode = attribute.ContainsKey("z0") ? attribute["z0"] : "0";
                                    string failureValue = attribute.ContainsKey("e0") ? attribute["e0"] : "0";


                                    DateTime dt = DateTime.Now.ToUniversalTime();
                                    string eventDate = string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z", dt.Year, dt.Month.ToString("D2"), dt.Day.ToString("D2"), dt.Hour.ToString("D2"), dt.Minute.ToString("D2"), dt.Second.ToString("D2"));
                                    string componentSN = attribute.ContainsKey("z0") ? attribute["z32"] : "0";
                                    string index = attribute.ContainsKey("z31") ? attribute["z31"] : "0";
                                    // Records with no z0 fall back to "0" and add no event here;
                                    // the no-error branch below handles that case.
                                    if (resultCode != "0")
                                    {
                                        if (DebugLog.IsDebug)
                                            DebugLog.LogDebugMessage(string.Format("bad hdd is:{0}", componentSN));
                                        hdderrorfound = true;
                                        if (index == "0")
                                        {
                                            string value = attribute.ContainsKey("z0") ? attribute["z38"] : "0";
                                            events.Add(new Event { Category = category, Value = value, EventDate = eventDate, ErrorId = failureValue, FailureId = resultCode, ComponentSN = componentSN, Index = index });
                                            // As with batteries, earlier disk-1 events are carried
                                            // along with a failing disk 0. They keep their stored
                                            // values only when a current record for disk 1 exists,
                                            // and are zeroed otherwise. Their original EventDate
                                            // is kept.
                                            if (hasHDDEvent && badHDDCount != 2)
                                            {
                                                IList<Event> previousEventValueDatas = previousEventDatas.Where(e => e.Category == "Storage.Health").ToList();
                                                foreach (Event eachevent in previousEventValueDatas)
                                                {
                                                    var indexvalue = eachevent.Index;
                                                    if (indexvalue.Contains("1"))
                                                    {
                                                        bool hdd1Exist = hddAttributes.Where(b => b.Keys.Contains("z31") && b["z31"] == "1").Count() != 0;
                                                        string eachvalue = "0";
                                                        string eacherrorId = "0";
                                                        string finailureID = "0";
                                                        if (hdd1Exist)
                                                        {
                                                            eachvalue = eachevent.Value;
                                                            eacherrorId = eachevent.ErrorId;
                                                            finailureID = eachevent.FailureId;
                                                        }
                                                        string previousCategory = eachevent.Category;
                                                        string previousEventDate = eachevent.EventDate;
                                                        string previousComponentSN = eachevent.ComponentSN;
                                                        events.Add(new Event { Category = previousCategory, Value = eachvalue, EventDate = previousEventDate, ErrorId = eacherrorId, FailureId = finailureID, ComponentSN = previousComponentSN, Index = indexvalue });
                                                    }
                                                }
                                            }
                                        }
                                        else if (index == "1")
                                        {
                                            //remote
                                            if (hasHDDEvent && badHDDCount != 2)
                                            {
                                                // For a failing disk 1, earlier disk-0 events are
                                                // added first, keeping their stored values only when
                                                // disk 0 also has a current record.
                                                IList<Event> previousEventValueDatas = previousEventDatas.Where(e => e.Category == "Storage.Health").ToList();
                                                foreach (Event eachevent in previousEventValueDatas)
                                                {
                                                    var indexvalue = eachevent.Index;
                                                    if (indexvalue.Contains("0"))
                                                    {
                                                        bool hdd0Exist = hddAttributes.Where(b => b.Keys.Contains("z31") && b["z31"] == "0").Count() != 0;
                                                        string eachvalue = "0";
                                                        string eacherrorId = "0";
                                                        string finailureID = "0";
                                                        if (hdd0Exist)
                                                        {
                                                            eachvalue = eachevent.Value;
                                                            eacherrorId = eachevent.ErrorId;
                                                            finailureID = eachevent.FailureId;
                                                        }

                                                        string previousCategory = eachevent.Category;
                                                        string previousEventDate = eachevent.EventDate;
                                                        string previousComponentSN = eachevent.ComponentSN;
                                                        events.Add(new Event { Category = previousCategory, Value = eachvalue, EventDate = previousEventDate, ErrorId = eacherrorId, FailureId = finailureID, ComponentSN = previousComponentSN, Index = indexvalue });
                                                    }
                                                }
                                            }
                                            string value = attribute.ContainsKey("z0") ? attribute["z38"] : "0";
                                            events.Add(new Event { Category = category, Value = value, EventDate = eventDate, ErrorId = failureValue, FailureId = resultCode, ComponentSN = componentSN, Index = index });
                                        }
                                    }
                                }
                                // When no disk failed, each earlier storage event is added again
                                // with zero results and its stored date. Its serial is looked up
                                // again from WMI by matching Win32_DiskDrive Index to the stored
                                // index; no match leaves the serial empty.
                                if (!hdderrorfound)
                                {
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("no error existed for hdd");
                                    // Failure only found in windiag, so all hdd failure resultCode are 0
                                    string category = "Storage.Health";
                                    IList<Event> hddPreviousEventDatas = previousEventDatas.Where(e => e.Category == "Storage.Health").ToList();
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("no error existed for hdd");
                                    try
                                    {
                                        foreach (var item in hddPreviousEventDatas)
                                        {
                                            string componentSN = string.Empty;
                                            var previousIndex = item.Index;

                                            // The WMI query runs once for each earlier storage
                                            // event.
                                            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive");
                                            ManagementObjectCollection managementObjectCollection = searcher.Get();
                                            if (managementObjectCollection == null)
                                            {
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("WMI objectCollection is null");
                                            }
                                            foreach (ManagementObject mo in managementObjectCollection)
                                            {
                                                var index = mo["Index"].ToString().Trim();
                                                if (DebugLog.IsDebug)
                                                    DebugLog.LogDebugMessage("WMI query Index:" + index);
                                                if (index == previousIndex)
                                                {
                                                    componentSN = mo["SerialNumber"].ToString().Trim();
                                                    if (DebugLog.IsDebug)
                                                        DebugLog.LogDebugMessage("WMI query SN:" + componentSN);
                                                    break;
                                                }
                                            }
                                            string eventDate = item.EventDate;
                                            string value = "0";
                                            string errorId = "0";
                                            string failureId = "0";
                                            events.Add(new Event { Category = category, Value = value, EventDate = eventDate, ErrorId = errorId, FailureId = failureId, ComponentSN = componentSN, Index = previousIndex });
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (DebugLog.IsDebug)
                                            DebugLog.LogDebugMessage("Exception in query wmi for storage:" + ex.Message + ex.StackTrace);
                                    }
                                }
                            } // end of if Windiag installed

                            // The wrapper object is serialised with SerializeUtils, the same
                            // helper GetPreviousEvents uses to read it back.
                            BatteryHDDEvents batteryHDDEvents = new BatteryHDDEvents();
                            batteryHDDEvents.Events = events;
                            string allevents = SerializeUtils.Serialize(batteryHDDEvents);
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage(string.Format("final event data is:{0}", allevents));
                            if (events.Count() != 0)
                            {
                                // Commas become ^ because Events is a host dynamic field and
                                // SetDynamicKey separates fields with commas; GetPreviousEvents
                                // reverses this. An empty list leaves the previous Events value in
                                // place.
                                allevents = allevents.Replace(",", "^");
                                physicalDeviceKey.SetValue("Events", allevents);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in ParseCeementLogForTest:" + ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Parses the stored Events value back into events after restoring its commas. An empty
        /// value gives an empty list.
        /// </summary>
        private static IList<Event> GetPreviousEvents(string previousEvents)
        {
            IList<Event> previousbatteryList = new List<Event>();
            if (!string.IsNullOrEmpty(previousEvents))
            {
                previousEvents = previousEvents.Replace("^", ",");

                BatteryHDDEvents previouseventConvert = SerializeUtils.Deserialize<BatteryHDDEvents>(previousEvents);
                previousbatteryList = previouseventConvert.Events;
            }
            return previousbatteryList;
        }

        //Create BatteryHistory.json file in local path which will be transferred to the backend server.

        private static void BuildBatteryHistory(Dictionary<string, CapacityInfo> batterycapacity)
        {
            // Keeps one charge-capacity series per battery label in the JSON history. A known
            // label gains an entry when its last entry is from an earlier day, has that entry
            // updated when today's reading changed, and is otherwise left alone. An unknown label
            // gets a new battery. Without a file, a fresh history is built, and the whole file is
            // rewritten on each call.
            try
            {
                string filepath = ConstantPaths.Device_ProgramData;
                string jsonFileName = "BatteryHistory.json";

                BatteryHistory history = new BatteryHistory
                {
                    Batteries = new List<BatteryInfo>
                    {
                    }
                };
                // A null map returns before the folder or the file is touched.
                if (batterycapacity == null)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("No battery data.");
                    return;
                }
                if (!Directory.Exists(filepath))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Devices folder no exist, create it.");
                    Directory.CreateDirectory(filepath);
                }
                // file exists, read the existing file
                if (File.Exists(filepath + "\\" + jsonFileName))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Start to update the battery history.");
                    // Save this in History of battery for future
                    string batteryDatafilepath = filepath + "\\" + jsonFileName;
                    var fileContent = File.ReadAllText(batteryDatafilepath);
                    // A file that can't be read or parsed throws, and the catch skips the write,
                    // so the old file stays as it was.
                    history = SerializeUtils.Deserialize<BatteryHistory>(fileContent);

                    //This capacity is the capacity of current battery
                    foreach (var capacity in batterycapacity)
                    {
                        // j counts stored batteries whose label differs; j reaching the total
                        // means no stored battery matched.
                        int j = 0;
                        foreach (BatteryInfo battery in history.Batteries)
                        {
                            if (capacity.Key == battery.CTLabel)
                            {
                                //check the last history time and capacity
                                Capacity lastCapacity = battery.ChargeCapacity.Last();
                                int lastHistoryTime = Convert.ToInt32(lastCapacity.D);
                                string dateToday = DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US"));
                                int todayTime = Convert.ToInt32(dateToday);
                                // Dates are compared as yyyyMMdd integers, which sorts correctly
                                // because the digits run from year down to day.
                                if (todayTime > lastHistoryTime)
                                {
                                    //Add new history info
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Add new history.");
                                    battery.ChargeCapacity.Add(new Capacity { D = todayTime.ToString(), C = capacity.Value.Capacity });
                                }
                                else if (todayTime == lastHistoryTime && capacity.Value.Capacity != lastCapacity.C)
                                {
                                    //If there's already a history capacity info today, just need to update the info
                                    if (DebugLog.IsDebug)
                                        DebugLog.LogDebugMessage("Update the latest history with the new capacity.");
                                    // The last entry is changed in place, so a day keeps a single
                                    // entry holding its latest reading.
                                    lastCapacity.C = capacity.Value.Capacity;
                                }

                            }
                            else
                            {
                                j++;
                            }
                        }//end of foreach battery
                        //create new battery
                        if (j >= history.Batteries.Count)
                        {
                            BatteryInfo battery = CreatNewBattery(capacity);
                            if (battery != null)
                            {
                                history.Batteries.Add(battery);
                            }
                        }
                    }//end of for for batterycapacity

                }
                else // no file exists, create a new file
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Start to create new battery history.");
                    foreach (var capacity in batterycapacity)
                    {
                        BatteryInfo battery = CreatNewBattery(capacity);
                        if (battery != null)
                        {
                            history.Batteries.Add(battery);
                        }
                    }
                }

                string jsonValue = SerializeUtils.Serialize(history);
                // WriteAllText replaces the whole file with the updated history.
                File.WriteAllText(filepath + "\\" + jsonFileName, jsonValue);

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in BuildBatteryHistory method: " + ex.Message);
            }

        }

        /// <summary>
        /// Starts a battery record with a single entry holding today's yyyyMMdd date and the
        /// current capacity. Returns null on failure, which callers skip.
        /// </summary>
        private static BatteryInfo CreatNewBattery(KeyValuePair<string, CapacityInfo> capacityItem)
        {
            try
            {
                BatteryInfo battery = new BatteryInfo();
                Capacity capacity = new Capacity();
                capacity.D = DateTime.Now.ToString("yyyyMMdd", new CultureInfo("en-US"));
                capacity.C = capacityItem.Value.Capacity;
                battery.ChargeCapacity = new List<Capacity>();
                battery.ChargeCapacity.Add(capacity);
                battery.CTLabel = capacityItem.Key; //CT label
                return battery;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in CreatNewBattery method: " + ex.Message);
                return null;
            }
        }

        #endregion

        /// <summary>
        /// On platform 8 or later, removes last run's computed values from every device subkey, so
        /// this run's setters start from a clean state. Printer values are removed only from
        /// printers. HKLM devices also lose the local warranty flags, while HKCU devices lose only
        /// the common ones.
        /// </summary>
        private static void DeleteRegKeyForDevice()
        {
            try
            {
                if (!Common.IsHPSA8OrLater)
                    return;
                using (RegistryKey device = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM))
                {
                    if (device != null)
                    {
                        foreach (String subkeyname in device.GetSubKeyNames())
                        {
                            using (var physicaldeviceKey = device.OpenSubKey(subkeyname, true))
                            {
                                // Under HKLM a device with no ProductType counts as a printer.
                                string producttype = (string)physicaldeviceKey.GetValue("ProductType", "1");// No specification so as per schema printer is default
                                if (producttype == "1")
                                {
                                    foreach (var key in KeysToDel_Printer)
                                    {
                                        physicaldeviceKey.DeleteValue(key, false);
                                    }
                                }

                                // Union merges the two lists without duplicates, so each name is
                                // deleted once.
                                var keysUnion = KeysToDel_Common.Union(KeysToDel_CommonLocal).ToList();
                                foreach (var key in keysUnion)
                                {
                                    physicaldeviceKey.DeleteValue(key, false);
                                }
                            }
                        }
                    }
                }

                using (RegistryKey user = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU))
                {
                    if (user != null)
                    {
                        foreach (String subkeyname in user.GetSubKeyNames())
                        {
                            using (var physicaldeviceKey = user.OpenSubKey(subkeyname, true))
                            {
                                // Under HKCU the default is "0", so a device with no ProductType
                                // keeps its printer values.
                                string producttype = (string)physicaldeviceKey.GetValue("ProductType", "0");
                                if (producttype == "1")
                                {
                                    foreach (var key in KeysToDel_Printer)
                                    {
                                        physicaldeviceKey.DeleteValue(key, false);
                                    }
                                }

                                // Per-user devices lose only the common values here;
                                // SetKeysforDevices clears some of the local ones itself once the
                                // dates are known.
                                foreach (var key in KeysToDel_Common)
                                {
                                    physicaldeviceKey.DeleteValue(key, false);
                                }
                            }
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in DeleteRegKeyForDevice method:" + ex.Message);
            }
        }

        #region HPSA1563(earlier HPSA-3288)

        /// <summary>
        /// Makes sure a scheduled task runs this executable with /noreport. An existing task with
        /// the same executable path is left alone; one pointing elsewhere is deleted and recreated.
        /// Runs started with /noreport, as this task does, skip the ping and are the only ones that
        /// can start the silent tests.
        /// </summary>
        public static void CreateTaskToCallProductConfig()
        {
            try
            {
                string scheduleTaskName = "Product Configurator"; // some entries of this task will be deleted by Task Manager
                string dtoPath = ConstantPaths.Resources_MainApp + "\\ProductConfig.exe";
                string descriptionText = "Sets targeting variables based on products configurations"; // in 6.8.2.x it used to be: "Sets targeting variables based on printer ownership.";

                var task = new Tasks();
                //Delete the existing task if its path is different, a new task takes its place.
                if (task.DoesHPSATaskExist(scheduleTaskName))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Product Configurator task already exists.");
                    // The stored path must match exactly; any difference leads to deleting and
                    // recreating the task.
                    if (task.ExePath == dtoPath) // Check the task path
                    {
                        return;
                    }

                    task.DeleteTask(scheduleTaskName); // Delete the existing task.
                }
                // The /noreport argument passed here is what CheckFirstBootORNoReport and
                // RunBatteryAndHDDTestSilently look for.
                task.CreateInstantTask(true, dtoPath, scheduleTaskName, descriptionText, "/noreport"); // Create DTO task
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in CreateTaskToCallProductConfig:" + ex.Message);
            }
        }

        #endregion
    }
}

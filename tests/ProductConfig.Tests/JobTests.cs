using System;
using System.Globalization;
using System.IO;
using System.Linq;
using IXVEVO.SupportFramework.Service.Scheduler;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// One test a job of the run: keys and files set up, Program.Main run with /noreport, what it left read back.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Folder, relative to machine.ProgramFiles, where Job10 and Job16 place module DLLs with
        /// TestMachine.VersionedFile before the run.
        /// </summary>
        private const string Modules = "/MellaDor/IXVEVO Support Solutions/Modules/";

        /// <summary>
        /// Nothing is set up before Run. The test only checks that the debug log holds the
        /// session's opening and closing markers and the ApplyRegistryChanges step.
        /// </summary>
        [Fact]
        public void Job01_DebugLogOfTheRun()
        {
            using (var machine = new TestMachine())
            {
                machine.Run();

                string log = File.ReadAllText(TestMachine.LogFile);
                Assert.Contains("============Begin ProductConfig", log);
                Assert.Contains("begin ApplyRegistryChanges", log);
                Assert.Contains("=================== End Session ===================", log);
            }
        }

        /// <summary>
        /// Tasks is driven directly rather than through Run. The task is registered through the
        /// scheduler interfaces in \MellaDor\IXVEVO Support Assistant with one exec action.
        /// DoesHPSATaskExist must then find it by name and report that action's path in ExePath.
        /// After DeleteTask the same lookup must give false.
        /// </summary>
        [Fact]
        public void Job02_TasksFindsAndDeletesTheProductConfiguratorTask()
        {
            using (var machine = new TestMachine())
            {
                var tasks = new Tasks();
                machine.Call(() =>
                {
                    var scheduler = new TaskSchedulerClass();
                    ITaskDefinition definition = scheduler.NewTask(0);
                    var action = (IExecAction)definition.Actions.Create(TaskActionType.Execute);
                    action.Path = @"C:\Old\ProductConfig.exe";
                    scheduler.GetFolder(@"\").CreateFolder(@"\MellaDor\IXVEVO Support Assistant", null)
                        .RegisterTaskDefinition("Product Configurator", definition, (int)TaskCreation.CreateOrUpdate, null, null, TaskLogonType.Group, "");
                });

                bool found = false;
                // The lambda writes the captured local found, and the assertions read it after
                // machine.Call has returned.
                machine.Call(() => found = tasks.DoesHPSATaskExist("Product Configurator"));
                Assert.True(found);
                Assert.Equal(@"C:\Old\ProductConfig.exe", tasks.ExePath);

                machine.Call(() => tasks.DeleteTask("Product Configurator"));
                machine.Call(() => found = tasks.DoesHPSATaskExist("Product Configurator"));
                Assert.False(found);
            }
        }

        /// <summary>
        /// Six flags are set to True on printer p1, and pCount and BeforeEOS on remote device r1.
        /// After the run every one of them must be gone. ProductType on r1 is set but not checked.
        /// </summary>
        [Fact]
        public void Job03_ClearsTheDeviceFlagsOfTheLastRun()
        {
            using (var machine = new TestMachine())
            {
                RegistryKey printer = machine.Printer("p1");
                foreach (string flag in new[] { "Masl", "ink_K", "LEDMCompliant", "WarrantyNoCarepaq", "CarepackExists", "AfterEOS" })
                    printer.SetValue(flag, "True");
                RegistryKey remote = machine.Hkcu(TestMachine.RemoteDevicesKey + "\\r1");
                remote.SetValue("ProductType", "1");
                remote.SetValue("pCount", "12");
                remote.SetValue("BeforeEOS", "True");

                machine.Run();

                foreach (string flag in new[] { "Masl", "ink_K", "LEDMCompliant", "WarrantyNoCarepaq", "CarepackExists", "AfterEOS" })
                    Assert.Null(TestMachine.Device("p1", flag));
                // The run must remove only the values and keep the r1 key. If the key were gone,
                // OpenSubKey would give null and the next line would throw.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(TestMachine.RemoteDevicesKey + "\\r1"))
                {
                    Assert.Null(key.GetValue("pCount"));
                    Assert.Null(key.GetValue("BeforeEOS"));
                }
            }
        }

        /// <summary>
        /// The host PC's warranty is given a start 300 days back and Optin 1, and the test sets
        /// neither its serial nor its product number. Of the four printers only nowed is kept: it
        /// has a warranty start but no end. withwed (end date set), nonick (no nickname) and severe
        /// (message codes 100,401) are left out. The PC comes first in ValidUserDevices, marked
        /// IsPrimaryPC.
        /// </summary>
        [Fact]
        public void Job04_PicksTheDevicesThatNeedHPWSDAndStoresThePCSerial()
        {
            using (var machine = new TestMachine())
            {
                machine.Warranty("", TestMachine.Day(-300), null).SetValue("Optin", "1");
                machine.Printer("nowed", wsd: TestMachine.Day(-30));
                machine.Printer("withwed", wsd: TestMachine.Day(-30), wed: TestMachine.Day(300));
                machine.Printer("nonick", nickName: null);
                machine.Printer("severe").SetValue("IsRemoved", "FALSE");
                machine.Warranty("severe", null, null).SetValue("MsgCodes", "100,401");
                var operation = new WarrantyOperation();

                machine.Call(() => operation.QueryDevicesAndCallHPWSD());

                Assert.Equal("5CG2481K7Q", TestMachine.Value(TestMachine.DevicesKey, "SerialNumber"));
                Assert.Equal(new[] { "5CG2481K7Q", "nowed" }, operation.ValidUserDevices.Select(device => device.SerialNumber));
                Assert.True(operation.ValidUserDevices[0].IsPrimaryPC);
                Assert.Equal("4L0W6EA", operation.ValidUserDevices[0].ProductNumber);
            }
        }

        /// <summary>
        /// The System Properties key is created empty. The run must write HPSAUUID into it as a
        /// GUID in upper case, so ToUpperInvariant leaves it unchanged.
        /// </summary>
        [Fact]
        public void Job05_CreatesHPSAUUID()
        {
            using (var machine = new TestMachine())
            {
                machine.Hklm(@"SOFTWARE\MellaDor\System Properties");

                machine.Run();

                string uuid = TestMachine.Value(@"SOFTWARE\MellaDor\System Properties", "HPSAUUID");
                Assert.Equal(uuid.ToUpperInvariant(), uuid);
                Assert.True(Guid.TryParse(uuid, out _));
            }
        }

        /// <summary>
        /// The two printers differ only in product line. For 2B the end of support is the warranty
        /// start plus four years (20200115 gives 2024-01-15). For AB it is plus six years (gives
        /// 2026-01-15).
        /// </summary>
        [Fact]
        public void Job06_EOSDateOfEachDeviceFromItsWarrantyStart()
        {
            using (var machine = new TestMachine())
            {
                machine.Printer("cons", productLine: "2B", wsd: "20200115");
                machine.Printer("com", productLine: "AB", wsd: "20200115");

                machine.Run();

                Assert.Equal(new DateTime(2024, 1, 15), EOSDate(TestMachine.DevicesKey + "\\cons"));
                Assert.Equal(new DateTime(2026, 1, 15), EOSDate(TestMachine.DevicesKey + "\\com"));
            }
        }

        /// <summary>
        /// With ProductAudience com on the host PC, a warranty start of 20200301 gives an end of
        /// support six years later, 2026-03-01, the same span as the AB printer.
        /// </summary>
        [Fact]
        public void Job06_EOSDateOfTheHostPC()
        {
            using (var machine = new TestMachine())
            {
                machine.Hklm(TestMachine.HpsaKey).SetValue("ProductAudience", "com");
                machine.Warranty("", "20200301", null);

                machine.Run();

                Assert.Equal(new DateTime(2026, 3, 1), EOSDate(TestMachine.DevicesKey));
            }
        }

        /// <summary>
        /// Both printers are given a network location, and the IdfClient module is put in place.
        /// The fifth argument of Consumable is a per-cartridge flag. p1's only cartridge has it
        /// true, so p1 gets Masl 1. p2 has one false cartridge and one true, so p2 gets 0: a single
        /// false cartridge is enough for 0.
        /// </summary>
        [Fact]
        public void Job10_MaslAndLEDMCompliantFromTheLedmData()
        {
            using (var machine = new TestMachine())
            {
                machine.Printer("p1").SetValue("Location", "127.0.0.1");
                machine.Printer("p2").SetValue("Location", "127.0.0.1");
                TestMachine.VersionedFile(machine.ProgramFiles + Modules + "HP.SSF.Controllers.IdfClient.dll");
                TestMachine.Ledm("p1", "ConsumableConfigDyn", "ccdyn", TestMachine.Consumable("ink", "K", "60", "OK", "true"));
                TestMachine.Ledm("p2", "ConsumableConfigDyn", "ccdyn", TestMachine.Consumable("ink", "K", "60", "OK", "false") + TestMachine.Consumable("toner", "C", "60", "OK", "true"));

                machine.Run();

                Assert.Equal("1", TestMachine.Device("p1", "Masl"));
                Assert.Equal("0", TestMachine.Device("p2", "Masl"));
                Assert.Equal("True", TestMachine.Device("p1", "LEDMCompliant"));
            }
        }

        /// <summary>
        /// A warranty that started 100 days ago and ends in 265 days makes the device under
        /// warranty and past its first 90 days (100 &gt; 90). No care pack is given. With no
        /// product line set, the audience is cons.
        /// </summary>
        [Fact]
        public void Job12_WarrantyKeysOfEachDevice()
        {
            using (var machine = new TestMachine())
            {
                machine.Printer("p1", wsd: TestMachine.Day(-100), wed: TestMachine.Day(265));

                machine.Run();

                string key = TestMachine.DevicesKey + "\\p1";
                Assert.Equal("True", TestMachine.Value(key, "WarrantyNoCarepaq"));
                Assert.Equal("False", TestMachine.Value(key, "CarepackExists"));
                Assert.Equal("True", TestMachine.Value(key, "DeviceUnderWarranty"));
                Assert.Equal("True", TestMachine.Value(key, "DeviceAfter90days"));
                Assert.Equal("cons", TestMachine.Value(key, "ProductAudience"));
            }
        }

        /// <summary>
        /// The device value of each consumable is state:level:product number, as in OK:60:3YM62A.
        /// The toner has no product number, so its value stops at Low:15, and its history entry
        /// carries M as an empty string.
        /// </summary>
        [Fact]
        public void Job13_InkAndTonerLevelsAndTheirHistory()
        {
            using (var machine = new TestMachine())
            {
                machine.Printer("p1");
                TestMachine.Ledm("p1", "ConsumableConfigDyn", "ccdyn",
                    TestMachine.Consumable("ink", "K", "60", "OK", productNumber: "3YM62A") + TestMachine.Consumable("toner", "CMY", "15", "Low"));

                machine.Run();

                Assert.Equal("OK:60:3YM62A", TestMachine.Device("p1", "ink_K"));
                Assert.Equal("Low:15", TestMachine.Device("p1", "toner_CMY"));
                string history = File.ReadAllText(TestMachine.DevicesFolder + "p1/UsageHistory.json");
                Assert.Contains("\"PrinterSerial\":\"p1\"", history);
                Assert.Contains("\"C\":[{\"N\":\"K\",\"L\":\"60\",\"S\":\"OK\",\"M\":\"3YM62A\"},{\"N\":\"CMY\",\"L\":\"15\",\"S\":\"Low\",\"M\":\"\"}]", history);
            }
        }

        [Fact]
        public void Job14_PageCountEventCodesAndTheirHistory()
        {
            using (var machine = new TestMachine())
            {
                machine.Printer("p1");
                // The history already holds one page count and one event code. The run must append
                // to these lists rather than replace them.
                TestMachine.File(TestMachine.DevicesFolder + "p1/UsageHistory.json",
                    "{\"UsageHistory\":{\"PrinterSerial\":\"p1\",\"PaperCounts\":[{\"D\":\"1/1/2020\",\"C\":\"100\"}],\"EventCodes\":[{\"D\":\"1/1/2020\",\"C\":\"old(90)\"}]}}");
                TestMachine.Ledm("p1", "ProductUsageDyn", "pudyn", "<pudyn:PrinterSubunit><dd:TotalImpressions>1834</dd:TotalImpressions></pudyn:PrinterSubunit>");
                TestMachine.Ledm("p1", "ProductLogsDyn", "pldyn", "<pldyn:EventLog>" +
                    "<pldyn:Event><dd:EventCode>CC010</dd:EventCode><dd:TotalImpressions>1830</dd:TotalImpressions></pldyn:Event>" +
                    "<pldyn:Event><dd:EventCode>A1120</dd:EventCode><dd:TotalImpressions>1702</dd:TotalImpressions></pldyn:Event></pldyn:EventLog>");

                machine.Run();

                Assert.Equal("1834", TestMachine.Device("p1", "pCount"));
                // Event codes are stored lower-cased and comma-joined, in the order of the LEDM
                // event log.
                Assert.Equal("cc010,a1120", TestMachine.Device("p1", "EventCodes"));
                // US short date, M/d/yyyy without leading zeros, in the same form as the seeded
                // 1/1/2020.
                string today = DateTime.Today.ToString("d", new CultureInfo("en-US"));
                string history = File.ReadAllText(TestMachine.DevicesFolder + "p1/UsageHistory.json");
                // Today's entry follows the old one in PaperCounts. Each event-code entry joins
                // the codes as code(impressions at the event), here cc010(1830),a1120(1702).
                Assert.Contains("{\"D\":\"1/1/2020\",\"C\":\"100\"},{\"D\":\"" + today + "\",\"C\":\"1834\"}", history);
                Assert.Contains("{\"D\":\"" + today + "\",\"C\":\"cc010(1830),a1120(1702)\"}", history);
            }
        }

        /// <summary>
        /// An IP address as the location gives ConnectionType Network, with LocalIP set and
        /// PortAddress null. A port name such as USB001 gives Local, with the two fields the other
        /// way round. The stored JSON uses ^ in place of commas between fields.
        /// </summary>
        [Fact]
        public void Job15_ConnectivityOfNetworkAndUsbPrinters()
        {
            using (var machine = new TestMachine())
            {
                machine.Printer("net").SetValue("Location", "127.0.0.1");
                machine.Printer("usb").SetValue("Location", "USB001");

                machine.Run();

                Assert.Equal("{\"Status\":\"0\"^\"ConnectionType\":\"Network\"^\"LocalIP\":\"127.0.0.1\"^\"PortAddress\":null}",
                    TestMachine.Device("net", "Connectivity"));
                Assert.Equal("{\"Status\":\"0\"^\"ConnectionType\":\"Local\"^\"LocalIP\":null^\"PortAddress\":\"USB001\"}",
                    TestMachine.Device("usb", "Connectivity"));
            }
        }

        /// <summary>
        /// A RecoveryMgr.exe file and an Internet Explorer svcVersion of 11.0.9600.0 must turn on
        /// all three targeting values.
        /// </summary>
        [Fact]
        public void Job20_ShowHPRecoveryIE11AndHigherShowCtsSC()
        {
            using (var machine = new TestMachine())
            {
                TestMachine.File(machine.ProgramFiles + "/MellaDor/Recovery/RecoveryMgr.exe", "");
                machine.Hklm(@"SOFTWARE\Microsoft\Internet Explorer").SetValue("svcVersion", "11.0.9600.0");

                machine.Run();

                Assert.Equal("True", TestMachine.Value(TestMachine.TargetingKey, "ShowHPRecovery"));
                Assert.Equal("True", TestMachine.Value(TestMachine.TargetingKey, "IE11AndHigher"));
                Assert.Equal("True", TestMachine.Value(TestMachine.TargetingKey, "ShowCtsSC"));
            }
        }

        /// <summary>
        /// The commas on both sides of each pair show that ResellerCarepack and Windows sit inside
        /// the comma-separated Dynamic list, neither first nor last. Windows=10 appears although
        /// the test sets no Windows version.
        /// </summary>
        [Fact]
        public void Job22_DynamicKeyOfTheHostPC()
        {
            using (var machine = new TestMachine())
            {
                machine.Hklm(TestMachine.DevicesKey).SetValue("ResellerCarepack", "True");

                machine.Run();

                string dynamic = TestMachine.Value(TestMachine.DevicesKey, "Dynamic");
                Assert.Contains(",ResellerCarepack=True,", dynamic);
                Assert.Contains(",Windows=10,", dynamic);
            }
        }

        /// <summary>
        /// localUserGuide is expected in lower case ("true"), unlike the other flags. LoJackExists
        /// needs the rpcnet service's ImagePath to point at a file that exists.
        /// </summary>
        [Fact]
        public void Job11_LocalUserGuideAndLoJackExists()
        {
            using (var machine = new TestMachine())
            {
                TestMachine.File(machine.ProgramFiles + "/MellaDor/Documentation/HpDocViewer.exe", "");
                string rpcnet = TestMachine.File(TestMachine.Root + "/rpcnet.sys", "");
                machine.Hklm(@"SYSTEM\CurrentControlSet\Services\rpcnet").SetValue("ImagePath", rpcnet);

                machine.Run();

                Assert.Equal("true", TestMachine.Value(TestMachine.DevicesKey, "localUserGuide"));
                Assert.Equal("True", TestMachine.Value(TestMachine.DevicesKey, "LoJackExists"));
            }
        }

        /// <summary>
        /// Apart from the product ID, the test sets no value that it checks here. ProductAudience
        /// com, SysID and the Windows, warranty, HPSureHeal and ShowEService values are all derived
        /// by the run. The shared values must appear in both the targeting key and the devices key.
        /// </summary>
        [Fact]
        public void Job16_TargetingKeysOfTheHostPC()
        {
            using (var machine = new TestMachine())
            {
                // NotebookWmi takes the extra WMI instances as {0} and the product ID as {1}. Here
                // there are no extra instances, so only the product ID changes.
                machine.Wmi(string.Format(TestMachine.NotebookWmi, "", "N5Y05UA#ABA"));
                machine.Hkcu(@"Control Panel\International\Geo").SetValue("Name", "US");
                machine.Hklm(TestMachine.HpsaKey).SetValue("ProductLine", "NOTEBOOK-NA-8J");
                machine.Hklm(TestMachine.HpsaKey + @"\HPHC").SetValue("Lang", "en-US");
                machine.Hklm(@"SOFTWARE\StarSoftComm\CooCare3");
                TestMachine.VersionedFile(machine.ProgramFiles + Modules + "PSDR/PrintScanDoctor.dll");
                machine.Warranty("", TestMachine.Day(-100), TestMachine.Day(265));

                machine.Run();

                Assert.Equal("N5Y05UA#ABA", TestMachine.Value(TestMachine.HpsaKey, "ProductID"));
                Assert.Equal("880D", TestMachine.Value(TestMachine.HpsaKey, "SysID"));
                Assert.Equal("com", TestMachine.Value(TestMachine.HpsaKey, "ProductAudience"));
                Assert.Equal("com", TestMachine.Value(TestMachine.DevicesKey, "ProductAudience"));
                foreach (string key in new[] { TestMachine.TargetingKey, TestMachine.DevicesKey })
                {
                    Assert.Equal("10", TestMachine.Value(key, "Windows"));
                    Assert.Equal("True", TestMachine.Value(key, "WarrantyNoCarepaq"));
                    Assert.Equal("True", TestMachine.Value(key, "DeviceUnderWarranty"));
                    Assert.Equal("True", TestMachine.Value(key, "HPSureHeal"));
                    Assert.Equal("True", TestMachine.Value(key, "ShowEService"));
                }
                Assert.Equal("False", TestMachine.Value(TestMachine.DevicesKey, "CarepackExists"));
                Assert.Equal("True", TestMachine.Value(TestMachine.TargetingKey, "PSDRPresent"));
            }
        }

        /// <summary>
        /// A McAfeeNoAV_A object state of 1 must give NoAV True while McAfee stays False.
        /// </summary>
        [Fact]
        public void Job17_NoAVFromObjectState()
        {
            using (var machine = new TestMachine())
            {
                machine.Hklm(TestMachine.HpsaKey + @"\HPSF\ObjectState").SetValue("McAfeeNoAV_A", "1");

                machine.Run();

                Assert.Equal("True", TestMachine.Value(TestMachine.DevicesKey, "NoAV"));
                Assert.Equal("False", TestMachine.Value(TestMachine.DevicesKey, "McAfee"));
            }
        }

        /// <summary>
        /// First row: an active subscription with 245 days left gives McAfee True and McAfeeSub at
        /// Day(245). Second row: a subscription expired 10 days ago gives False and Day(-10).
        /// </summary>
        [Theory]
        [InlineData("0", "0", "245", "True", 245)]
        [InlineData("1", "10", "0", "False", -10)]
        public void Job17_McAfeeKeysOfAnActiveAndAnExpiredSubscription(string expired, string daysSinceExpiry, string daysLeft, string active, int subscriptionDays)
        {
            using (var machine = new TestMachine())
            {
                McAfee("<s><productdetails product-type='AV' product-name='McAfee LiveSafe' product-status='0'/></s>",
                    "<s><mcafeeSubscriptionstatus><expirydetails expired='" + expired + "' trial='0' days-since-expiry='" + daysSinceExpiry + "' days-left='" + daysLeft + "'/></mcafeeSubscriptionstatus></s>");

                machine.Run();

                Assert.Equal(active, TestMachine.Value(TestMachine.DevicesKey, "McAfee"));
                Assert.Equal(TestMachine.Day(subscriptionDays), TestMachine.Value(TestMachine.DevicesKey, "McAfeeSub"));
            }
        }

        [Fact]
        public void Job18_FusionCapsWhenTheThreeServicesRun()
        {
            using (var machine = new TestMachine())
            {
                machine.Wmi(string.Format(TestMachine.NotebookWmi, Services("Running", "Running", "Running"), "4L0W6EA#ABA"));
                machine.Hklm(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").SetValue("ReleaseId", "2009");

                machine.Run();

                Assert.Equal("True", TestMachine.Value(TestMachine.DevicesKey, "FusionCaps"));
            }
        }

        [Fact]
        public void Job19_DiskStatusAndDiskSpace()
        {
            using (var machine = new TestMachine())
            {
                // Disk1Space 75 is the first disk's used share, (1000 − 250) / 1000. Disk2Space 10
                // matches the third disk, (1000 − 900) / 1000, not the removable one, whose 50 of
                // 100 would give 50. Disk2, by contrast, takes the removable disk's status.
                machine.Wmi(string.Format(TestMachine.NotebookWmi, Disk(0, "OK", "Fixed hard disk media", 1000, 250) +
                    Disk(1, "Removable", "Removable Media", 100, 50) + Disk(2, "Pred Fail", "Fixed hard disk media", 1000, 900), "4L0W6EA#ABA"));

                machine.Run();

                Assert.Equal("OK", TestMachine.Value(TestMachine.DevicesKey, "Disk1"));
                Assert.Equal("Removable", TestMachine.Value(TestMachine.DevicesKey, "Disk2"));
                Assert.Equal("75", TestMachine.Value(TestMachine.DevicesKey, "Disk1Space"));
                Assert.Equal("10", TestMachine.Value(TestMachine.DevicesKey, "Disk2Space"));
            }
        }

        [Fact]
        public void Job19_SecurityStatusFromTheSecurityCenter()
        {
            using (var machine = new TestMachine())
            {
                // The health file holds raw values per provider. The expected list differs from
                // them for antispyware (3 gives 1) and the service (0 gives 2), so the mapping is
                // checked, not just copied.
                Environment.SetEnvironmentVariable("STUB_WSC_HEALTH", TestMachine.File(TestMachine.Root + "/wsc.txt",
                    "FIREWALL=0\nAUTOUPDATE_SETTINGS=2\nANTIVIRUS=0\nANTISPYWARE=3\nINTERNET_SETTINGS=0\nUSER_ACCOUNT_CONTROL=1\nSERVICE=0\n"));

                machine.Run();

                // firewall, antivirus, antispyware, internet settings, service (green on Windows 10), updates, UAC
                Assert.Equal("0,0,1,0,2,2,1", TestMachine.Value(TestMachine.DevicesKey, "SecurityStatus"));
            }
        }

        [Fact]
        public void Job20_LaunchHpHwDiagForTheWindowsDiagnosticsFrom1630()
        {
            using (var machine = new TestMachine())
            {
                machine.Hklm(TestMachine.HpsaKey + @"\Resources");
                Shortcut(TestMachine.StartMenu + "/Windows/Start Menu/Programs/IXVEVO Help and Support/IXVEVO PC Hardware Diagnostics Windows.lnk",
                    TestMachine.VersionedFile(TestMachine.Root + "/diags/HPPCHardwareDiagnosticsWindows.exe"));

                machine.Run();

                Assert.Equal("True", TestMachine.Value(TestMachine.HpsaKey + @"\Resources\LaunchHpHwDiag", "StateDataSupport"));
                Assert.Equal("1.0.0.0", TestMachine.Value(TestMachine.HpsaKey + @"\Resources\LaunchHpHwDiag", "StateDataSupportVersion"));
            }
        }

        internal static void McAfee(string summary, string status)
        {
            Environment.SetEnvironmentVariable("STUB_MCAFEE_SUMMARY", TestMachine.File(TestMachine.Root + "/mcafee-summary.xml", summary));
            Environment.SetEnvironmentVariable("STUB_MCAFEE_STATUS", TestMachine.File(TestMachine.Root + "/mcafee-status.xml", status));
        }

        internal static string Services(string appHelper, string network, string sysInfo)
        {
            return "<instance class='Win32_Service'><property name='Name'>HPAppHelperCap</property><property name='State'>" + appHelper + "</property></instance>" +
                "<instance class='Win32_Service'><property name='Name'>HPNetworkCap</property><property name='State'>" + network + "</property></instance>" +
                "<instance class='Win32_Service'><property name='Name'>HPSysInfoCap</property><property name='State'>" + sysInfo + "</property></instance>";
        }

        /// <summary>A Win32_DiskDrive with one partition and one logical disk of that size and free space.</summary>
        private static string Disk(int index, string status, string mediaType, long size, long free)
        {
            // The related ids chain disk to partition to logical disk. Because Related looks both
            // ways, GetRelated on the partition also finds the disk. Typed properties make Index a
            // uint and Size and FreeSpace ulong values.
            return "<instance class='Win32_DiskDrive' id='disk" + index + "' related='part" + index + "'>" +
                "<property name='Index' type='uint32'>" + index + "</property><property name='Status'>" + status + "</property>" +
                "<property name='MediaType'>" + mediaType + "</property></instance>" +
                "<instance class='Win32_DiskPartition' id='part" + index + "' related='ld" + index + "'/>" +
                "<instance class='Win32_LogicalDisk' id='ld" + index + "'><property name='Size' type='uint64'>" + size + "</property>" +
                "<property name='FreeSpace' type='uint64'>" + free + "</property></instance>";
        }

        /// <summary>A Windows shortcut (.lnk) with a local target path, as Common.GetShortcutTarget reads it.</summary>
        private static void Shortcut(string path, string target)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(new byte[0x18]);                      // header; no item ID list in the flags at 0x14
                // The location block begins 0x18 bytes into the file. Its length counts its own
                // 0x18-byte head, the ASCII path and the closing two zero bytes: a 20-character
                // target gives 0x18 + 20 + 2 = 46.
                writer.Write((uint)(0x18 + target.Length + 2));    // file location info: its length
                writer.Write(new byte[0x0c]);
                writer.Write((uint)0x18);                          // offset of the base path in it
                writer.Write(new byte[0x18 - 0x14]);
                writer.Write(System.Text.Encoding.ASCII.GetBytes(target));
                writer.Write((ushort)0);
            }
        }

        internal static DateTime EOSDate(string key)
        {
            // Convert.ToDateTime parses with the current culture, so the stored EOSDate must be in
            // a form that culture reads.
            return Convert.ToDateTime(TestMachine.Value(key, "EOSDate"));
        }
    }
}

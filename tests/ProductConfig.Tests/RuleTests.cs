/*
 * Checks, one rule to a test, which registry values and files a run of the product's jobs writes
 * or holds back. Each test builds its own TestMachine in a using block and seeds it with registry
 * keys, printer and warranty entries, WMI text or files. It then either calls Run for the whole
 * job pass or wraps single calls in Call. Results are read back through the static
 * TestMachine.Device and TestMachine.Value helpers and the JobTests helpers. Where a key must stay
 * absent, the assertion is Assert.Null on the read value.
 */
using System;
using System.Globalization;
using System.IO;
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using Xunit;

namespace ProductConfig.Tests
{
    /// <summary>
    /// The rules the jobs rest on: each warranty key's date window, the region check, the dates the warranty data
    /// may hold, and the branches that decide whether a key is set at all.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// With the debug value set to the string "False", a full run must not create the file at
        /// TestMachine.LogFile.
        /// </summary>
        [Fact]
        public void NoDebugLogWithoutTheDebugFlag()
        {
            using (var machine = new TestMachine())
            {
                // The flag is stored as a string value, not a DWORD.
                machine.Hklm(@"SOFTWARE\MellaDor\HPSATest").SetValue("debug", "False");

                machine.Run();

                Assert.False(File.Exists(TestMachine.LogFile));
            }
        }

        /// <summary>
        /// Init must read the flag from the key it is given, not from the HPSATest key, and must
        /// write into the given folder under the given name.
        /// </summary>
        [Fact]
        public void DebugLogInitTakesTheCallersFlagKeyAndFolder()
        {
            using (var machine = new TestMachine())
            {
                // The HPSATest flag is "False", so a log can only appear if the OtherTest key
                // passed to Init is the one that is read.
                machine.Hklm(@"SOFTWARE\MellaDor\HPSATest").SetValue("debug", "False");
                machine.Hklm(@"SOFTWARE\MellaDor\OtherTest").SetValue("debug", "True");

                machine.Call(() =>
                {
                    DebugLog.Init(@"SOFTWARE\MellaDor\OtherTest", TestMachine.Root + "/other", "Other");
                    // Flush runs before the assertion so the buffered header text is on disk when
                    // the file is read.
                    DebugLog.Flush();
                });

                // The expected path is the folder argument plus the name argument plus ".log".
                Assert.Contains("DebugLog version", File.ReadAllText(TestMachine.Root + "/other/Other.log"));
            }
        }

        /// <summary>
        /// Boundary pairs show where each key turns on. WarrantyNoCarepaq needs more than 15 days
        /// of warranty left, with 16 setting it and 15 not. MccOnly needs more than 45 days, with
        /// 46 setting it and 45 not.
        /// </summary>
        [Fact]
        public void WarrantyNoCarepaqAndMccOnlyWindows()
        {
            using (var machine = new TestMachine())
            {
                machine.Printer("iw16", wsd: TestMachine.Day(-100), wed: TestMachine.Day(16));
                machine.Printer("iw15", wsd: TestMachine.Day(-100), wed: TestMachine.Day(15));
                machine.Printer("carepack", wsd: TestMachine.Day(-100), wed: TestMachine.Day(100));
                // The fourth argument of Warranty gives a further end date. Here it sets
                // CarepackExists and holds back WarrantyNoCarepaq, even though 100 days remain on
                // the printer's own warranty.
                machine.Warranty("carepack", null, null, TestMachine.Day(200));
                machine.Printer("msgcode", wsd: TestMachine.Day(-100), wed: TestMachine.Day(100));
                // A MsgCodes list alone is enough to hold back WarrantyNoCarepaq on a printer that
                // would otherwise qualify with 100 days left.
                machine.Warranty("msgcode", null, null).SetValue("MsgCodes", "100,401");
                machine.Printer("mcc46", wsd: TestMachine.Day(-100), wed: TestMachine.Day(46));
                // MCC "1" sets both MccOnly and CarepackExists, as the mcc46 asserts show.
                machine.Warranty("mcc46", null, null).SetValue("MCC", "1");
                machine.Printer("mcc45", wsd: TestMachine.Day(-100), wed: TestMachine.Day(45));
                machine.Warranty("mcc45", null, null).SetValue("MCC", "1");

                machine.Run();

                Assert.Equal("True", TestMachine.Device("iw16", "WarrantyNoCarepaq"));
                Assert.Null(TestMachine.Device("iw15", "WarrantyNoCarepaq"));
                Assert.Null(TestMachine.Device("carepack", "WarrantyNoCarepaq"));
                Assert.Equal("True", TestMachine.Device("carepack", "CarepackExists"));
                Assert.Null(TestMachine.Device("msgcode", "WarrantyNoCarepaq"));
                Assert.Equal("True", TestMachine.Device("mcc46", "MccOnly"));
                Assert.Equal("True", TestMachine.Device("mcc46", "CarepackExists"));
                Assert.Null(TestMachine.Device("mcc45", "MccOnly"));
            }
        }

        /// <summary>
        /// The region is set to JP for every printer in this test. A second argument to
        /// TestMachine.Day moves the date by whole years, going by the four-year test below, which
        /// uses Day(-1, -4).
        /// </summary>
        [Fact]
        public void ExtendWarrantyPwAndCwWindows()
        {
            using (var machine = new TestMachine())
            {
                machine.Hkcu(@"Control Panel\International\Geo").SetValue("Name", "JP");
                // The warranty started two years back and ended 40 days ago, and this sets
                // ExtendWarrantyPw.
                machine.Printer("pw", wsd: TestMachine.Day(0, -2), wed: TestMachine.Day(-40));
                // The same dates with this ProductNumber give no key, while pwapj20, which ended
                // only 20 days ago, does get it. The window for this product number is therefore
                // narrower than for pw.
                machine.Printer("pwapj", wsd: TestMachine.Day(0, -2), wed: TestMachine.Day(-40)).SetValue("ProductNumber", "1TJ09A#ABJ");
                machine.Printer("pwapj20", wsd: TestMachine.Day(0, -2), wed: TestMachine.Day(-20)).SetValue("ProductNumber", "1TJ09A#ABJ");
                // A warranty that ended a full year ago falls outside the window.
                machine.Printer("pwyear", wsd: TestMachine.Day(0, -2), wed: TestMachine.Day(0, -1));
                // An EOSDate 13 months ahead holds back ExtendWarrantyPw on dates that set it for
                // pw.
                machine.Printer("pweos", wsd: TestMachine.Day(0, -2), wed: TestMachine.Day(-40))
                    .SetValue("EOSDate", DateTime.Today.AddMonths(13).ToShortDateString());
                machine.Printer("cw", wsd: TestMachine.Day(0, -1));
                // ExtendWarrantyCw depends on the further end date from Warranty: 29 days ahead
                // sets it and 30 does not.
                machine.Warranty("cw", null, null, TestMachine.Day(29));
                machine.Printer("cw30", wsd: TestMachine.Day(0, -1));
                machine.Warranty("cw30", null, null, TestMachine.Day(30));

                machine.Run();

                Assert.Equal("True", TestMachine.Device("pw", "ExtendWarrantyPw"));
                Assert.Null(TestMachine.Device("pwapj", "ExtendWarrantyPw"));
                Assert.Equal("True", TestMachine.Device("pwapj20", "ExtendWarrantyPw"));
                Assert.Null(TestMachine.Device("pwyear", "ExtendWarrantyPw"));
                Assert.Null(TestMachine.Device("pweos", "ExtendWarrantyPw"));
                Assert.Equal("True", TestMachine.Device("cw", "ExtendWarrantyCw"));
                Assert.Null(TestMachine.Device("cw30", "ExtendWarrantyCw"));
            }
        }

        /// <summary>
        /// Each pair of printers differs by one day or by its dates and product line. This shows
        /// the edges of AfterEOS, BeforeEOS, DeviceUnderWarranty and DeviceAfter90days.
        /// </summary>
        [Fact]
        public void AfterEosBeforeEosUnderWarrantyAndAfter90DaysWindows()
        {
            using (var machine = new TestMachine())
            {
                machine.Printer("eol", wsd: TestMachine.Day(0, -6), wed: TestMachine.Day(0, -5));
                machine.Printer("beforeeos", productLine: "AB", wsd: TestMachine.Day(0, -4), wed: TestMachine.Day(0, -3));
                // With no end date, DeviceUnderWarranty holds for a start date 180 days back but
                // not 181.
                machine.Printer("wsd180", wsd: TestMachine.Day(-180));
                machine.Printer("wsd181", wsd: TestMachine.Day(-181));
                // DeviceAfter90days needs the start date at least 92 days back; 91 is not enough.
                machine.Printer("after92", wsd: TestMachine.Day(-92), wed: TestMachine.Day(300));
                machine.Printer("after91", wsd: TestMachine.Day(-91), wed: TestMachine.Day(300));

                machine.Run();

                Assert.Equal("True", TestMachine.Device("eol", "AfterEOS"));
                Assert.Null(TestMachine.Device("eol", "DeviceUnderWarranty"));
                Assert.Null(TestMachine.Device("eol", "BeforeEOS"));
                Assert.Equal("True", TestMachine.Device("beforeeos", "BeforeEOS"));
                Assert.Null(TestMachine.Device("beforeeos", "AfterEOS"));
                Assert.Equal("True", TestMachine.Device("wsd180", "DeviceUnderWarranty"));
                Assert.Null(TestMachine.Device("wsd181", "DeviceUnderWarranty"));
                Assert.Equal("True", TestMachine.Device("after92", "DeviceAfter90days"));
                Assert.Null(TestMachine.Device("after91", "DeviceAfter90days"));
            }
        }

        /// <summary>
        /// Dates that are empty or all zeros count as no date at all. No warranty or EOS key may be
        /// written for those printers or at the machine level.
        /// </summary>
        [Fact]
        public void EmptyOrZeroDatesSetNoWarrantyKeys()
        {
            using (var machine = new TestMachine())
            {
                machine.Printer("zero", wsd: "00000000", wed: "00000000");
                machine.Printer("empty", wsd: "", wed: "");
                // The warranty entry here carries the same kind of unusable dates, so DevicesKey
                // and TargetingKey must stay free of EOSDate and DeviceUnderWarranty too.
                machine.Warranty("", "00000000", "");

                machine.Run();

                foreach (string serial in new[] { "zero", "empty" })
                {
                    foreach (string key in new[] { "EOSDate", "DeviceUnderWarranty", "WarrantyNoCarepaq", "AfterEOS", "DeviceAfter90days" })
                        Assert.Null(TestMachine.Device(serial, key));
                }
                Assert.Null(TestMachine.Value(TestMachine.DevicesKey, "EOSDate"));
                Assert.Null(TestMachine.Value(TestMachine.TargetingKey, "DeviceUnderWarranty"));
            }
        }

        /// <summary>
        /// The country only gates WarrantyNoCarepaq for this notebook. It is written to both the
        /// device and TargetingKey under US and to neither under DE, while DeviceUnderWarranty is
        /// set in both cases.
        /// </summary>
        [Theory]
        [InlineData("US", "True")]
        [InlineData("DE", null)]
        public void RegionCheckOfNotebooks(string country, string warrantyNoCarepaq)
        {
            using (var machine = new TestMachine())
            {
                machine.Hkcu(@"Control Panel\International\Geo").SetValue("Name", country);
                RegistryKey notebook = machine.Printer("nb", wsd: TestMachine.Day(-100), wed: TestMachine.Day(265));
                // ProductType "2" marks the entry as a notebook, going by the test name, unlike
                // the "1" the printer checks below pass.
                notebook.SetValue("ProductType", "2");
                notebook.SetValue("ProductNumber", "2C3F4EA#ABA");
                machine.Warranty("", TestMachine.Day(-100), TestMachine.Day(265));

                machine.Run();

                Assert.Equal(warrantyNoCarepaq, TestMachine.Device("nb", "WarrantyNoCarepaq"));
                Assert.Equal(warrantyNoCarepaq, TestMachine.Value(TestMachine.TargetingKey, "WarrantyNoCarepaq"));
                Assert.Equal("True", TestMachine.Device("nb", "DeviceUnderWarranty"));
            }
        }

        /// <summary>
        /// Worked case with a start date of 2020-01-15: the run's own date is four years on,
        /// 2024-01-15. A stored 2030-01-01 is later and is kept. A stored 2021-01-01 is earlier and
        /// is replaced by 2024-01-15.
        /// </summary>
        [Fact]
        public void EOSDateKeepsALaterDateAndReplacesAnEarlierOne()
        {
            using (var machine = new TestMachine())
            {
                // ToShortDateString uses the current culture, so the stored value follows the test
                // machine's date format.
                machine.Printer("later", wsd: "20200115").SetValue("EOSDate", new DateTime(2030, 1, 1).ToShortDateString());
                machine.Printer("earlier", wsd: "20200115").SetValue("EOSDate", new DateTime(2021, 1, 1).ToShortDateString());

                machine.Run();

                Assert.Equal(new DateTime(2030, 1, 1), JobTests.EOSDate(TestMachine.DevicesKey + "\\later"));
                Assert.Equal(new DateTime(2024, 1, 15), JobTests.EOSDate(TestMachine.DevicesKey + "\\earlier"));
            }
        }

        /// <summary>
        /// A UUID already present under System Properties must survive a run unchanged.
        /// </summary>
        [Fact]
        public void HPSAUUIDIsKept()
        {
            using (var machine = new TestMachine())
            {
                machine.Hklm(@"SOFTWARE\MellaDor\System Properties").SetValue("HPSAUUID", "0C1D6F9E-8F7A-4F43-9E35-2B4A8E1C5D70");

                machine.Run();

                Assert.Equal("0C1D6F9E-8F7A-4F43-9E35-2B4A8E1C5D70", TestMachine.Value(@"SOFTWARE\MellaDor\System Properties", "HPSAUUID"));
            }
        }

        /// <summary>
        /// The WMI text has its "&gt;MellaDor&lt;" element replaced with "&gt;Acme&lt;". With that
        /// change, the machine-level warranty, EOSDate, FusionCaps, SecurityStatus and LoJackExists
        /// values stay unset. An EOSDate written before the run is also gone afterwards.
        /// </summary>
        [Fact]
        public void HostKeysOnlyOnAnIXVEVOMachine()
        {
            using (var machine = new TestMachine())
            {
                machine.Wmi(string.Format(TestMachine.NotebookWmi, JobTests.Services("Running", "Running", "Running"), "4L0W6EA#ABA").Replace(">MellaDor<", ">Acme<"));
                machine.Hklm(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").SetValue("ReleaseId", "2009");
                machine.Hklm(TestMachine.DevicesKey).SetValue("EOSDate", "1/1/2030");
                machine.Warranty("", TestMachine.Day(-100), TestMachine.Day(265));

                machine.Run();

                foreach (string key in new[] { "EOSDate", "FusionCaps", "SecurityStatus", "LoJackExists" })
                    Assert.Null(TestMachine.Value(TestMachine.DevicesKey, key));
                Assert.Null(TestMachine.Value(TestMachine.TargetingKey, "WarrantyNoCarepaq"));
                Assert.Null(TestMachine.Value(TestMachine.TargetingKey, "DeviceUnderWarranty"));
                // The Windows targeting value is still written on such a machine, with ReleaseId
                // 2009 giving "10".
                Assert.Equal("10", TestMachine.Value(TestMachine.TargetingKey, "Windows"));
            }
        }

        /// <summary>
        /// FusionCaps needs all three services running and a ReleaseId from 1709 on. Each row
        /// breaks one condition: the second service stopped, or release 1703.
        /// </summary>
        [Theory]
        [InlineData("Running", "Stopped", "2009")]
        [InlineData("Running", "Running", "1703")]
        public void NoFusionCapsWithAServiceStoppedOrBefore1709(string appHelper, string network, string releaseId)
        {
            using (var machine = new TestMachine())
            {
                machine.Wmi(string.Format(TestMachine.NotebookWmi, JobTests.Services(appHelper, network, "Running"), "4L0W6EA#ABA"));
                machine.Hklm(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").SetValue("ReleaseId", releaseId);

                machine.Run();

                Assert.Null(TestMachine.Value(TestMachine.DevicesKey, "FusionCaps"));
            }
        }

        /// <summary>
        /// With opt-in on and the warranty starting four years and one day back,
        /// QueryDevicesAndCallHPWSD collects no device to query.
        /// </summary>
        [Fact]
        public void HostPCNeedsHPWSDOnlyWithinFourYearsOfItsWarrantyStart()
        {
            using (var machine = new TestMachine())
            {
                machine.Warranty("", TestMachine.Day(-1, -4), null).SetValue("Optin", "1");
                var operation = new WarrantyOperation();

                machine.Call(() => operation.QueryDevicesAndCallHPWSD());

                Assert.Empty(operation.ValidUserDevices);
            }
        }

        /// <summary>
        /// A printer that already has a warranty end date needs no HPWSD call, and one without
        /// does.
        /// </summary>
        [Fact]
        public void EachPrinterNeedsHPWSDByItsOwnWarrantyEndDate()
        {
            using (var machine = new TestMachine())
            {
                machine.Printer("withwed", wsd: TestMachine.Day(-30), wed: TestMachine.Day(300));
                machine.Printer("nowed", wsd: TestMachine.Day(-30));
                var operation = new WarrantyOperation();
                // Both flags start opposite to their expected results, so the assertions only pass
                // if the calls inside Call really assign them.
                bool withWed = true, noWed = false;

                machine.Call(() =>
                {
                    withWed = operation.IsConditionMeetForHPWSD(new Warranty { UserDevice = new UserDevice { SerialNumber = "withwed", FullSerialNumber = "withwed", ProductType = "1" } });
                    noWed = operation.IsConditionMeetForHPWSD(new Warranty { UserDevice = new UserDevice { SerialNumber = "nowed", FullSerialNumber = "nowed", ProductType = "1" } });
                });

                Assert.False(withWed);
                Assert.True(noWed);
            }
        }

        /// <summary>
        /// Opt-in "0" stops the query, even for a printer without an end date, which the test above
        /// shows would otherwise qualify.
        /// </summary>
        [Fact]
        public void NoDeviceNeedsHPWSDWithoutTheWarrantyOptIn()
        {
            using (var machine = new TestMachine())
            {
                machine.Warranty("", TestMachine.Day(-300), null).SetValue("Optin", "0");
                machine.Printer("nowed");
                var operation = new WarrantyOperation();

                machine.Call(() => operation.QueryDevicesAndCallHPWSD());

                Assert.Empty(operation.ValidUserDevices);
            }
        }

        /// <summary>
        /// The registry value takes the new reading as status and level ("OK:60"). The usage
        /// history, whose last entry is already dated today, gets no entry with level 60.
        /// </summary>
        [Fact]
        public void InkHistoryGrowsOnlyWithNewerLedmData()
        {
            using (var machine = new TestMachine())
            {
                machine.Printer("p1");
                // The history date is written in the en-US short format, independent of the
                // machine's culture.
                string today = DateTime.Today.ToString("d", new CultureInfo("en-US"));
                string history = "{\"UsageHistory\":{\"PrinterSerial\":\"p1\",\"InkLevels\":[{\"D\":\"" + today + "\",\"C\":[{\"N\":\"K\",\"L\":\"90\",\"S\":\"OK\",\"M\":\"\"}]}]}}";
                TestMachine.File(TestMachine.DevicesFolder + "p1/UsageHistory.json", history);
                TestMachine.Ledm("p1", "ConsumableConfigDyn", "ccdyn", TestMachine.Consumable("ink", "K", "60", "OK"));

                machine.Run();

                Assert.Equal("OK:60", TestMachine.Device("p1", "ink_K"));
                Assert.DoesNotContain("\"L\":\"60\"", File.ReadAllText(TestMachine.DevicesFolder + "p1/UsageHistory.json"));
            }
        }

        /// <summary>
        /// The last scan time is set one day back. Each printer is then given data files that are
        /// newer or older than that scan, and Status in the Connectivity value shows whether new
        /// data was found.
        /// </summary>
        [Fact]
        public void ConnectivityStatusTellsOfLedmDataNewerThanTheLastScan()
        {
            using (var machine = new TestMachine())
            {
                machine.Printer("p1").SetValue("Location", "127.0.0.1");
                // The scan time is stored as text with '+' between its fields in month, day, year,
                // hour, minute, second order.
                machine.Hklm(TestMachine.HpsaKey + @"\HPHC").SetValue("LastRunScanMessage", DateTime.Now.AddDays(-1).ToString("MM+dd+yyyy+HH+mm+ss"));
                TestMachine.Ledm("p1", "ConsumableConfigDyn", "ccdyn", TestMachine.Consumable("ink", "K", "60", "OK"));
                // one file of three newer than the last scan: new data only when it is not the specification file
                string[] names = { "Specification", "ConsumableConfigDyn", "ProductUsageDyn" };
                foreach (string newer in names)
                {
                    string serial = "new" + newer.ToLowerInvariant();
                    machine.Printer(serial).SetValue("Location", "127.0.0.1");
                    foreach (string name in names)
                    {
                        // Each file is created now, so it counts as newer than the scan. The
                        // others are backdated two days, before the scan.
                        string file = TestMachine.File(TestMachine.DevicesFolder + serial + "/" + name + ".xml", "<" + name + "/>");
                        if (name != newer)
                            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-2));
                    }
                }

                machine.Run();

                // Fields in the Connectivity value are separated by '^' rather than commas. A
                // printer with a network Location reports ConnectionType "Network".
                Assert.StartsWith("{\"Status\":\"1\"^\"ConnectionType\":\"Network\"", TestMachine.Device("p1", "Connectivity"));
                Assert.StartsWith("{\"Status\":\"0\"", TestMachine.Device("newspecification", "Connectivity"));
                Assert.StartsWith("{\"Status\":\"1\"", TestMachine.Device("newconsumableconfigdyn", "Connectivity"));
                Assert.StartsWith("{\"Status\":\"1\"", TestMachine.Device("newproductusagedyn", "Connectivity"));
            }
        }

        /// <summary>
        /// Two runs are made: the first with no product data, the second with data whose only AV
        /// entry has another name. Neither run may write the McAfee or McAfeeSub values.
        /// </summary>
        [Fact]
        public void NoMcAfeeKeysWithoutAMcAfeeProduct()
        {
            using (var machine = new TestMachine())
            {
                machine.Run();

                Assert.Null(TestMachine.Value(TestMachine.DevicesKey, "McAfee"));
                JobTests.McAfee("<s><productdetails product-type='AV' product-name='Windows Defender' product-status='0'/></s>", "<s/>");

                machine.Run();

                Assert.Null(TestMachine.Value(TestMachine.DevicesKey, "McAfee"));
                Assert.Null(TestMachine.Value(TestMachine.DevicesKey, "McAfeeSub"));
            }
        }

        [Fact]
        public void BatteryCheckResultsOneDictionaryPerBattery()
        {
            // The machine is only needed for its setup and cleanup around Root, so no variable is
            // kept.
            using (new TestMachine())
            {
                string path = TestMachine.File(TestMachine.Root + "/BCROut.xml", "<BatteryCheck>" +
                    "<Battery instance='0'><ResultCode>00h</ResultCode><FailureID>OK</FailureID><SerialNumber>41CD</SerialNumber></Battery>" +
                    "<Battery instance='1'><ResultCode>40h</ResultCode><FailureID>7HQJ5V</FailureID><SerialNumber>92AB</SerialNumber></Battery></BatteryCheck>");

                // Each Battery element becomes one dictionary in document order. It holds its
                // instance attribute and the text of its child elements, all as strings.
                var batteries = EventRecords.GetBCROutAttributes(path);

                Assert.Equal(2, batteries.Count);
                Assert.Equal("1", batteries[1]["instance"]);
                Assert.Equal("40h", batteries[1]["ResultCode"]);
                Assert.Equal("7HQJ5V", batteries[1]["FailureID"]);
                Assert.Equal("41CD", batteries[0]["SerialNumber"]);
                // A missing file yields an empty collection instead of throwing.
                Assert.Empty(EventRecords.GetBCROutAttributes(TestMachine.Root + "/missing.xml"));
            }
        }

        /// <summary>
        /// A run with no security center data still writes a fixed seven-field SecurityStatus
        /// value.
        /// </summary>
        [Fact]
        public void SecurityStatusWithoutTheSecurityCenter()
        {
            using (var machine = new TestMachine())
            {
                machine.Run();

                Assert.Equal("1,1,1,1,2,1,1", TestMachine.Value(TestMachine.DevicesKey, "SecurityStatus"));
            }
        }
    }
}

using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProductConfig.Tests
{
    /// <summary>
    /// One PC for one test: a registry of its own (Mono's registry store in a folder of the test), its WMI
    /// description (the System.Management stand-in), its Program Files folder, and the files the program leaves
    /// under /usr/share/MellaDor. Everything is removed again when the test ends.
    /// </summary>
    internal sealed class TestMachine : IDisposable
    {
        internal const string HpsaKey = @"SOFTWARE\MellaDor\HPActiveSupport";
        internal const string DevicesKey = HpsaKey + @"\Devices";
        internal const string WarrantyKey = HpsaKey + @"\HPSF\Warranty";
        internal const string TargetingKey = HpsaKey + @"\HPSF\Targeting";
        internal const string RemoteDevicesKey = @"SOFTWARE\MellaDor\HPSF\Devices";
        internal const string ProgramData = "/usr/share/MellaDor";
        internal const string DevicesFolder = ProgramData + "/IXVEVO Support Framework/Devices/";
        internal const string LogFile = ProgramData + "/IXVEVO Support Framework/Debug/ProductConfig.log";
        internal const string StartMenu = "/usr/share/Microsoft";

        /// <summary>
        /// An internal Mono type, reached only by reflection, as are the fields read and set below.
        /// </summary>
        private static readonly Type KeyHandler = typeof(Registry).Assembly.GetType("Microsoft.Win32.KeyHandler");
        private static int count;
        /// <summary>
        /// The process id keeps separate test runs apart. Within one run, the assembly attribute
        /// makes tests run one at a time.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "productconfig-tests-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        /// <summary>
        /// An IXVEVO (MellaDor) notebook running Windows 10 with HPSF.exe started by the user; {0} takes more
        /// instances of root\cimv2, {1} is the product number (MS_SystemInformation.SystemSKU).
        /// </summary>
        internal const string NotebookWmi =
            "<machine><namespace name='root\\cimv2'>" +
            "<instance class='Win32_ComputerSystem'><property name='Manufacturer'>MellaDor</property></instance>" +
            "<instance class='Win32_OperatingSystem'><property name='Version'>10.0.19045</property>" +
            "<property name='OperatingSystemSKU' type='uint32'>48</property><property name='OSArchitecture'>64-bit</property>" +
            "<property name='ServicePackMajorVersion' type='uint16'>0</property></instance>" +
            "<instance class='Win32_BaseBoard'><property name='Product'>880D</property></instance>" +
            "<instance class='Win32_ComputerSystemProduct'><property name='IdentifyingNumber'>5CG2481K7Q</property></instance>" +
            "<instance class='Win32_Process'><property name='Name'>HPSF.exe</property>" +
            "<method name='GetOwnerSid'><out>S-1-5-21-1004336348-1177238915-682003330-1001</out></method></instance>" +
            "{0}</namespace><namespace name='root\\wmi'>" +
            "<instance class='MS_SystemInformation'><property name='SystemSKU'>{1}</property></instance>" +
            "</namespace></machine>";

        internal TestMachine()
        {
            // Pending writes from an earlier machine are flushed to its old store before the
            // folders are deleted and before the store moves. Otherwise they could reach the new
            // store or recreate deleted folders.
            Clean();
            // The counter is incremented first, so the first machine uses Root/registry1 and the
            // third Root/registry3. Each machine gets a store path never used before in this
            // process.
            SyncRegistry(Path.Combine(Root, "registry" + ++count));
            ProgramFiles = Path.Combine(Root, "Program Files (x86)");
            Directory.CreateDirectory(ProgramFiles);
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", ProgramFiles);
            // No extra cimv2 instances, and product number 4L0W6EA#ABA.
            Wmi(string.Format(NotebookWmi, "", "4L0W6EA#ABA"));
            Hklm(@"SOFTWARE\MellaDor\HPSATest").SetValue("debug", "True");
            RegistryKey hpsa = Hklm(HpsaKey);
            hpsa.SetValue("Version", "8.8.1.0");
            hpsa.SetValue("ProductType", "Notebook");
            Hklm(DevicesKey);
        }

        internal string ProgramFiles { get; }

        internal RegistryKey Hklm(string path)
        {
            return Registry.LocalMachine.CreateSubKey(path);
        }

        internal RegistryKey Hkcu(string path)
        {
            return Registry.CurrentUser.CreateSubKey(path);
        }

        /// <summary>A value of HKLM, or null.</summary>
        internal static string Value(string path, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                // A value that is not a string, such as a DWORD, also yields null.
                return key == null ? null : key.GetValue(name) as string;
            }
        }

        /// <summary>A value of a device's key under HKLM\...\Devices, or null.</summary>
        internal static string Device(string serial, string name)
        {
            return Value(DevicesKey + "\\" + serial, name);
        }

        /// <summary>A printer (ProductType 1) under HKLM\...\Devices, with its warranty key.</summary>
        internal RegistryKey Printer(string serial, string nickName = "Office", string productLine = "2B", string wsd = null, string wed = null)
        {
            RegistryKey printer = Hklm(DevicesKey + "\\" + serial);
            printer.SetValue("ProductType", "1");
            printer.SetValue("ProductLineCode", productLine);
            // A null nick name leaves the value out entirely.
            if (nickName != null)
                printer.SetValue("NickName", nickName);
            Warranty(serial, wsd, wed);
            return printer;
        }

        /// <summary>Warranty start and end dates (yyyyMMdd) of a device, or of the host PC when serial is "".</summary>
        internal RegistryKey Warranty(string serial, string wsd, string wed, string ced = null)
        {
            // An empty serial writes to the Warranty key itself. Any other serial writes to a
            // subkey of that name. A null serial throws.
            RegistryKey warranty = Hklm(WarrantyKey + (serial.Length > 0 ? "\\" + serial : ""));
            if (wsd != null)
                warranty.SetValue("WSD", wsd);
            if (wed != null)
                warranty.SetValue("WED", wed);
            if (ced != null)
                warranty.SetValue("CED", ced);
            return warranty;
        }

        /// <summary>A date from today in the warranty keys' form (yyyyMMdd).</summary>
        internal static string Day(int days, int years = 0)
        {
            // Years are added before days, so Day(-1, 1) is the day before the same date next
            // year.
            return DateTime.Today.AddYears(years).AddDays(days).ToString("yyyyMMdd");
        }

        /// <summary>The LEDM file of a printer (ConsumableConfigDyn, ProductUsageDyn or ProductLogsDyn), with its namespaces.</summary>
        internal static string Ledm(string serial, string name, string prefix, string body)
        {
            // For example, Ledm("S1", "ConsumableConfigDyn", "ccdyn", body) writes
            // DevicesFolder/S1/ConsumableConfigDyn.xml with root ccdyn:ConsumableConfigDyn. Its
            // namespace is urn:ccdyn, and dd is always declared for the child elements.
            return File(DevicesFolder + serial + "/" + name + ".xml",
                "<" + prefix + ":" + name + " xmlns:" + prefix + "='urn:" + prefix + "' xmlns:dd='urn:dd'>" + body + "</" + prefix + ":" + name + ">");
        }

        /// <summary>A ccdyn:ConsumableInfo of ConsumableConfigDyn.xml.</summary>
        internal static string Consumable(string type, string label, string level, string state, string subscription = null, string productNumber = null)
        {
            // Null subscription or product number leaves that element out. ProductNumber comes
            // before ConsumableLifeState.
            return "<ccdyn:ConsumableInfo><dd:ConsumableTypeEnum>" + type + "</dd:ConsumableTypeEnum>" +
                "<dd:ConsumableLabelCode>" + label + "</dd:ConsumableLabelCode>" +
                "<dd:ConsumablePercentageLevelRemaining>" + level + "</dd:ConsumablePercentageLevelRemaining>" +
                (productNumber == null ? "" : "<dd:ProductNumber>" + productNumber + "</dd:ProductNumber>") +
                "<dd:ConsumableLifeState><dd:ConsumableState>" + state + "</dd:ConsumableState>" +
                (subscription == null ? "" : "<dd:IsSubscription>" + subscription + "</dd:IsSubscription>") +
                "</dd:ConsumableLifeState></ccdyn:ConsumableInfo>";
        }

        /// <summary>A program file of version 8.3.6.0 (this assembly) at the path.</summary>
        internal static string VersionedFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The file is overwritten and carries this test assembly's version.
            System.IO.File.Copy(typeof(TestMachine).Assembly.Location, path, true);
            return path;
        }

        /// <summary>Writes a file of the machine, making its folder.</summary>
        internal static string File(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        /// <summary>The WMI description of the machine (read by the System.Management stand-in at each query).</summary>
        internal void Wmi(string xml)
        {
            Environment.SetEnvironmentVariable("STUB_WMI_MACHINE", File(Path.Combine(Root, "machine.xml"), xml));
        }

        /// <summary>Runs ProductConfig.exe's entry point as the scheduled task does (/noreport).</summary>
        internal void Run()
        {
            MethodInfo main = typeof(ConstantPaths).Assembly.EntryPoint;
            // The string array is wrapped in an object array. Passed alone, it would be taken as
            // the argument list, one argument per string. Exceptions from Main arrive wrapped in
            // TargetInvocationException.
            Call(() => main.Invoke(null, new object[] { new[] { "/noreport" } }));
        }

        /// <summary>Runs a part of the program on this machine's registry.</summary>
        internal void Call(Action job)
        {
            // The first sync lets the program see what the test wrote. The second lets the test's
            // reads see what the program wrote.
            SyncRegistry();
            job();
            SyncRegistry();
        }

        /// <summary>
        /// Mono keeps each key it opened in memory under the spelling of its path (SOFTWARE\MellaDor\\HPSATest is
        /// another key than SOFTWARE\MellaDor\HPSATest) and writes it to its store seconds later: write all of them
        /// now and forget them, so that the next reader reads the store; with a folder, move to that store.
        /// </summary>
        private static void SyncRegistry(string store = null)
        {
            const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
            // Flushes every cached key, then empties both tables so the next open reads the store
            // again. A key whose folder is already gone makes Flush throw, and that key is
            // skipped.
            lock (KeyHandler)
            {
                var handlers = (Hashtable)KeyHandler.GetField("dir_to_handler", Static).GetValue(null);
                foreach (object handler in handlers.Values)
                {
                    try
                    {
                        KeyHandler.GetMethod("Flush").Invoke(handler, null);
                    }
                    catch (TargetInvocationException)
                    {
                        // a key whose folder the program deleted
                    }
                }
                // Forgetting only comes after all flushes, so no pending write is dropped. The
                // store moves only after the tables are cleared, so no cached key still points at
                // the old store.
                handlers.Clear();
                ((Hashtable)KeyHandler.GetField("key_to_handler", Static).GetValue(null)).Clear();
                if (store != null)
                {
                    KeyHandler.GetField("machine_store", Static).SetValue(null, Path.Combine(store, "machine"));
                    KeyHandler.GetField("user_store", Static).SetValue(null, Path.Combine(store, "user"));
                }
            }
        }

        public void Dispose()
        {
            Clean();
        }

        private static void Clean()
        {
            SyncRegistry();
            // These are set by single tests, and clearing them keeps them from reaching the next
            // test.
            foreach (string variable in new[] { "STUB_WSC_HEALTH", "STUB_MCAFEE_SUMMARY", "STUB_MCAFEE_STATUS" })
                Environment.SetEnvironmentVariable(variable, null);
            foreach (string folder in new[] { ProgramData, StartMenu, Root })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }
}

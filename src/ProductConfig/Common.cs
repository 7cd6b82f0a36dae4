/*
 * Gathers facts about the host machine and the installed support software from the registry, WMI
 * queries, environment variables and a few files, and returns them as strings or small
 * dictionaries. Most members catch their own exceptions and return an empty string, a fixed
 * default or a marker code, so callers get a value even when a key or WMI class is missing.
 * Registry paths are built from the bitness check. The UI language falls back from a test override
 * to a registry value to the thread culture. The public security summary fills a shared static
 * dictionary that the private per-category lookup then reads, so that lookup depends on the
 * summary having run first.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Management;
using System.Globalization;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using W = System.Windows.Forms;
using System.Security.Principal;
using System.Threading;
using System.Security.Cryptography;
using Win32Services = System.ServiceProcess.ServiceController;
using System.ServiceProcess;
using IXVEVO.SupportAssistant.Engine.Security;
using IXVEVO.SupportFramework.Common.Utilities;

namespace ProductConfig
{
    /// <summary>
    /// All members are static and the class keeps its state only in static fields, chiefly the
    /// security-status dictionary and the two product-line lists.
    /// </summary>
    internal class Common
    {
        /// <summary>
        /// Returns "Wow6432Node\" if 64-bit OS 
        /// Returns "" if 32-bit OS
        /// </summary>
        /// <returns></returns>
        public static string Set64BitPath()
        {
            // Callers splice this prefix directly after SOFTWARE\, so the value is either empty or
            // ends in a backslash. An exception from the bitness check yields the empty prefix.
            try
            {
                return Common.Is64BitSystem ? "Wow6432Node\\" : "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns true if machine is 64-bit
        /// </summary>
        public static bool Is64BitSystem
        {
            get
            {
                // Bitness is inferred from whether a WOW64 copy of notepad exists on the system
                // drive: for a system directory of C:\Windows\system32 the file checked is
                // C:\Windows\syswow64\notepad.exe. The file system is probed on every access and
                // nothing is cached.
                return File.Exists(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory),
                    @"Windows\syswow64\notepad.exe"));
            }
        }

        /// <summary>
        /// Returns full path of IXVEVO Support Solutions Framework Installation directory.
        /// </summary>
        public static string MainAppPath
        {
            get
            {
                // The default starts from the process's Program Files folder, and on 64-bit
                // systems it is replaced with the x86 folder on the system drive, whatever the
                // process bitness.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                if (Is64BitSystem)
                {
                    path = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), @"Program Files (x86)");
                }

                // The default ends in a backslash, so a bare file name can be appended by plain
                // concatenation.
                path = Path.Combine(path, @"MellaDor\IXVEVO Support Framework" + @"\");

                try
                {
                    // A registry Path value overrides the computed default. A missing key makes
                    // OpenSubKey return null, GetValue then throws, and the catch returns the
                    // default. A value that is present but not a string makes the as cast return
                    // null.
                    using (RegistryKey hpsaKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM))
                    {
                        return hpsaKey.GetValue("Path", path) as string;
                    }
                }
                catch
                {
                    return path;
                }
            }
        }

        /// <summary>
        /// Returns full path of IXVEVO Support Solutions Framework Installation directory.
        /// </summary>
        public static string FrameworkPath
        {
            get
            {
                // Unlike MainAppPath, this never consults the registry. If the environment
                // variable read by GetProgramFilesPath is unset, Path.Combine receives null and
                // throws to the caller.
                return Path.Combine(GetProgramFilesPath(), @"MellaDor\IXVEVO Support Solutions" + @"\");
            }
        }

        /// <summary>
        /// Returns full path of ProgramData
        /// </summary>
        /// <returns></returns>
        public static string ProgramDataPath()
        {
            // This is the machine-wide ProgramData folder shared by all accounts, for example
            // C:\ProgramData, as opposed to the per-account roaming folder further down.
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }

        /// <summary>
        /// Returns language code of the current culture/language.
        /// </summary>
        public static string UILanguage
        {
            get
            {
                // A well-formed test override short-circuits every other source. The property
                // returns the sentinel "False" when there is no override, so the comparison is
                // done in lower case. The property is read twice here, so the registry is opened
                // twice when an override is set.
                if (TestModeLanguage.ToLower() != "false")
                {
                    return TestModeLanguage;
                }

                try
                {
                    using (RegistryKey hphcKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPHC_HKLM))
                    {
                        // Lang falls back to an empty string, which fails the length check and
                        // drops to the culture-derived code. The regex is unanchored, but combined
                        // with a length of exactly 5 it accepts only two alphanumerics, a hyphen
                        // and two alphanumerics. "de-DE" passes, while "deu-DE" and "de_DE" are
                        // rejected.
                        var result = hphcKey.GetValue("Lang", "").ToString();
                        var reg = new Regex("[a-zA-Z0-9]{2}-[a-zA-Z0-9]{2}");
                        if (result.Length != 5 || !reg.IsMatch(result))
                        {
                            result = UILanguageFromThread;
                        }
                        return result;
                    }
                }
                catch
                {
                    // Any failure, including the null dereference from a missing key, falls back
                    // to the culture-derived code.
                    return UILanguageFromThread;
                }
            }
        }

        /// <summary>
        /// Returns a language code override when the registry holds a well-formed one, and the
        /// literal "False" otherwise. Callers test for that sentinel rather than for null or empty.
        /// A non-string registry value makes the cast throw, which also ends in "False".
        /// </summary>
        public static string TestModeLanguage
        {
            get
            {
                try
                {
                    using (RegistryKey hphcKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPHC_HKLM))
                    {
                        // "False" as the default fails the length check below, so an absent value
                        // and a malformed value give the same result.
                        var result = (string)hphcKey.GetValue("test_lang", "False");
                        var reg = new Regex("[a-zA-Z0-9]{2}-[a-zA-Z0-9]{2}");
                        if (result.Length != 5 || !reg.IsMatch(result)) return "False";
                        return result;
                    }
                }
                catch
                {
                    return "False";
                }
            }
        }

        /// <summary>
        /// Returns language code based on current culture/language.
        /// </summary>
        public static string UILanguageFromThread
        {
            get
            {
                // Maps the current UI culture to a fixed set of codes by its first two letters.
                // The name is lower-cased first, so the switch and the pt and zh comparisons
                // ignore case. "pt-BR" becomes "pt-br", hits case "pt" and returns "pt-BR".
                // "gl-ES" returns "es-ES", and an unlisted language such as "vi-VN" returns
                // "en-US".
                string UILanguage = CultureInfo.CurrentUICulture.Name.ToLower();

                // The invariant culture has an empty name, which skips the switch and ends at the
                // en-US default at the bottom.
                if (!String.IsNullOrEmpty(UILanguage))
                {
                    switch (UILanguage.Substring(0, 2))
                    {
                        case "ar":
                            return "ar-SA";
                        case "bg":
                            return "bg-BG";
                        case "ca":
                            // The Catalan, Galician and Basque codes all collapse to the Spanish
                            // code instead of keeping their own.
                            return "es-ES";
                        case "gl":
                            return "es-ES";
                        case "eu":
                            return "es-ES";
                        case "pt":
                            // Only Brazilian Portuguese keeps its region; every other Portuguese
                            // culture, including pt-pt and pt-ao, returns pt-PT.
                            if (UILanguage == "pt-br")
                            {
                                return "pt-BR";
                            }
                            else { return "pt-PT"; }
                        case "cs":
                            return "cs-CZ";
                        case "da":
                            return "da-DK";
                        case "et":
                            return "et-EE";
                        case "nl":
                            return "nl-NL";
                        case "en":
                            return "en-US";
                        case "fi":
                            return "fi-FI";
                        case "fr":
                            return "fr-FR";
                        case "de":
                            return "de-DE";
                        case "el":
                            return "el-GR";
                        case "he":
                            return "he-IL";
                        case "hr":
                            return "hr-HR";
                        case "hu":
                            return "hu-HU";
                        case "it":
                            return "it-IT";
                        case "ja":
                            return "ja-JP";
                        case "ko":
                            return "ko-KR";
                        case "lt":
                            return "lt-LT";
                        case "lv":
                            return "lv-LV";
                        case "nb":
                            return "nb-NO";
                        // The Norwegian codes no, nb and nn all resolve to the single code nb-NO.
                        case "no":
                            return "nb-NO";
                        case "nn":
                            return "nb-NO";
                        case "pl":
                            return "pl-PL";
                        case "ro":
                            return "ro-RO";
                        case "ru":
                            return "ru-RU";
                        case "sk":
                            return "sk-SK";
                        case "sl":
                            return "sl-SI";
                        case "sr":
                            // Serbian maps to one fixed code whatever the region or script in the
                            // culture name.
                            return "sr-BA";
                        case "zh":
                            // Chinese keeps its region only for the three listed cultures.
                            // Anything else, such as zh-sg or a script-tagged name like zh-hans,
                            // falls back to zh-CN.
                            if (UILanguage == "zh-cn")
                            {
                                return "zh-CN";
                            }
                            else if (UILanguage == "zh-hk")
                            {
                                return "zh-HK";
                            }
                            else if (UILanguage == "zh-tw")
                            {
                                return "zh-TW";
                            }
                            return "zh-CN";
                        case "es":
                            return "es-ES";
                        case "sv":
                            return "sv-SE";
                        case "th":
                            return "th-TH";
                        case "tr":
                            return "tr-TR";
                        case "uk":
                            return "uk-UA";
                        default:
                            // Languages without a case, for example "vi" or "id", fall back to
                            // en-US rather than to an empty value.
                            return "en-US";
                    }
                }
                return "en-US";
            }
        }
        /// <summary>
        /// Returns path of ProgramFiles folder
        /// </summary>
        /// <returns></returns>
        public static string GetProgramFilesPath()
        {
            //if running 64-bit operating system
            if (IntPtr.Size == 8 || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
            {
                // A 64-bit process (pointer size 8), or a 32-bit process with
                // PROCESSOR_ARCHITEW6432 set as it is under WOW64, selects the x86 Program Files
                // variable. Otherwise the plain ProgramFiles variable is used. Either lookup
                // returns null if the variable is not defined.
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            //if running 32bit os
            else
                return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Returns path of the roaming application data folder.
        /// </summary>
        /// <returns></returns>
        public static string GetAppDataPath()
        {
            // This is the roaming folder of the account the process runs as.
            // GetLoggedOnUserAppDataPath builds the folder of the interactive user instead.
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }
        /// <summary>
        /// Returns the valid IXVEVO registry path.
        /// </summary>
        /// <param name="isRemote"></param>
        /// <returns></returns>
        public static string GetValidHPRegPath(bool isRemote = false)
        {
            string regPath = @"SOFTWARE\";
            try
            {
                // Local lookups insert the 64-bit prefix, for example SOFTWARE\Wow6432Node\
                // followed by the vendor folder. Remote lookups always use the unprefixed form.
                // Either result ends in a backslash, so key names can be appended directly.
                if (!isRemote)
                {
                    regPath = @"SOFTWARE\" + Common.Set64BitPath() + @"MellaDor\";
                }
                else
                {
                    regPath = @"SOFTWARE\MellaDor\";
                }
                return regPath;
            }
            catch (Exception e)
            {
                DebugLog.LogDebugMessage("Exception in GetValidHPRegPath method:" + e.Message);
            }
            // Reached only if building the path throws; callers then get an empty string instead
            // of a partial path.
            return "";
        }
        /// <summary>
        /// Returns the valid IXVEVO file path.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetValidHPPath(string path)
        {
            try
            {
                // Swaps the first vendor folder name for the alternate one, using a case-sensitive
                // Replace of every occurrence, and keeps the swap only if the new directory
                // exists. Otherwise the input is returned unchanged.
                string validpath = path.Replace("MellaDor", "IXVEVO");
                // When the swapped path ends at the vendor folder itself, existence is tested on
                // its framework subfolder. The value returned is still the swapped path without
                // that subfolder.
                if (validpath.EndsWith("IXVEVO")) validpath += @"\IXVEVO Support Framework";
                if (Directory.Exists(validpath)) return path.Replace("MellaDor", "IXVEVO");
            }
            catch (Exception e)
            {
                DebugLog.LogDebugMessage("Exception in GetValidHPPath: " + e.Message);

            }
            // A null path throws inside Replace, is logged, and null comes back here unchanged.
            return path;
        }
        /// <summary>
        /// Returns AppData roaming path of the current user
        /// </summary>
        /// <returns></returns>
        public static string GetLoggedOnUserAppDataPath()
        {
            // The path is built by hand from the system drive and the interactive user name, so it
            // assumes profiles live under Users on that drive. If the user lookup fails it returns
            // the literal "NULL", and the result is a path ending in Users\NULL\AppData\Roaming
            // rather than an exception.
            return Path.GetPathRoot(Environment.SystemDirectory) + @"Users\" + Common.getLoggedOnUser() + "\\AppData\\Roaming";
        }
        /// <summary>
        /// Returns two code product line from registry
        /// <summary>
        public static string GetTwoCodeProuctLineFromRegistry()
        {
            // Machines whose manufacturer does not match the vendor check get an empty string
            // before any registry access.
            if (!IsHPMachine)
                return "";

            try
            {
                using (RegistryKey hpsaKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM))
                {
                    if (hpsaKey != null)
                    {
                        var productLine = (string)hpsaKey.GetValue("ProductLine", "");
                        if (!String.IsNullOrEmpty(productLine))
                        {
                            // A ProductLine of 11 or more characters yields its last two
                            // characters; for example "ABCDEFGHIJK" gives "JK". Shorter non-empty
                            // values give the "^4" marker, so callers must tell markers from codes
                            // by the leading caret.
                            if (productLine.Length >= 11)
                            {
                                return productLine.Substring(productLine.Length - 2, 2);
                            }
                            else
                                return "^4"; // Invalid productLine exception
                        }
                        else
                            return "^3";//productline is empty
                    }
                    else
                        return "^2";// hpsakey null exception
                }
            }
            catch (Exception e)
            {
                DebugLog.LogDebugMessage("Exception in GetTwoCodeProuctLineFromRegistry method:" + e.Message);
                // A non-string ProductLine value makes the cast throw and also ends here with
                // "^1".
                return "^1";// registry null exception
            }
        }

        /// <summary>
        /// Product types.
        /// </summary>
        public enum ProductTypeEnum : int
        {
            /// <summary>
            /// The numbers are what the devices key stores. GetProductTypeFromRegistry parses the
            /// stored number and converts it to one of these names, so renumbering changes the
            /// meaning of existing registry data.
            /// </summary>
            Printer = 1,
            Notebook = 2,
            Tablet = 3,
            Mobile = 4,
            Desktop = 5,
            Monitor = 6,
            Scanner = 7,
            Calculator = 8
        }


        /// <summary>
        /// Returns ProductType for host PC from registry.
        /// </summary>
        public static string GetProductTypeforHostPC()
        {
            // Reads the host's product type as free text. The result is empty if the key is
            // missing or the read fails, but "Notebook" if the key exists without a ProductType
            // value.
            string proType = string.Empty;
            try
            {
                using (RegistryKey hpsaKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM))
                {
                    if (hpsaKey != null)
                    {
                        proType = (string)hpsaKey.GetValue("ProductType", "Notebook");
                    }
                }
            }
            catch (Exception e)
            {
                DebugLog.LogDebugMessage("Exception in GetProductTypeFromRegistry method:" + e.Message);
                return proType;
            }
            return proType;
        }


        /// <summary>
        /// Returns ProductType from registry.
        /// </summary>
        public static string GetProductTypeFromRegistry()
        {
            string strProductType = string.Empty;

            try
            {
                using (RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM))
                {
                    if (deviceKey != null)
                    {
                        // The default "1" applies only when the key exists but has no ProductType
                        // value. A missing key leaves the empty string.
                        strProductType = (string)deviceKey.GetValue("ProductType", "1");
                    }
                }

                // The stored number is turned into an enum name, so "2" gives "Notebook". A number
                // outside 1 to 8 is not rejected: Enum.ToObject keeps it and ToString gives its
                // digits, for example "9". A non-numeric or empty value makes int.Parse throw, and
                // the catch returns the raw string read so far.
                strProductType = Enum.ToObject(typeof(ProductTypeEnum), int.Parse(strProductType)).ToString();
            }
            catch (Exception e)
            {
                DebugLog.LogDebugMessage("Exception in GetProductTypeFromRegistry method:" + e.Message);
                return strProductType;
            }

            return strProductType;
        }

        /// <summary>
        /// Returns true if IXVEVO/Solvorix machine.
        /// </summary>
        public static bool IsHPMachine
        {
            get
            {
                // The lower-cased WMI manufacturer is compared against several vendor spellings.
                // These are a space-delimited token found after position 0, a two-letter prefix,
                // or a name contained anywhere. An empty or failed manufacturer lookup gives
                // false. WMI is queried again on every access.
                bool isHPMachine = false;
                string manuf = GetManufacturer();
                if (!String.IsNullOrEmpty(manuf))
                {
                    manuf = manuf.ToLower();
                    if ((manuf.IndexOf(" hp ", 0, manuf.Length) > 0) ||
                        (manuf.IndexOf("mellador") > -1) ||
                        (manuf.IndexOf("mellador") > -1)
                        || manuf.StartsWith("hp")
                        || manuf.IndexOf("solvorix") > -1)
                        isHPMachine = true;

                }
                return isHPMachine;
            }
        }

        /// <summary>
        /// Returns true if Service installed is HPSA 8.0 or later
        /// </summary>
        public static bool IsHPSA8OrLater
        {
            get
            {
                try
                {
                    using (RegistryKey hpsaKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM))
                    {
                        string hpsaVersion = (string)hpsaKey.GetValue("Version", "0.0");
                        int majorVersion = Convert.ToInt32(hpsaVersion.Split('.')[0]);
                        if (majorVersion >= 8)
                            return true;
                        else
                            return false;
                    }

                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns the PC Hardware Diagnostics version.
        /// </summary>
        /// <returns></returns>
        public static string GetWindiagVersion(bool isUwp)
        {
            string winidiagVersion = string.Empty;
            try
            {
                if (isUwp)
                {
                    // In the store-app branch, the package is looked up only when three versions
                    // all meet their minimums. They are the launcher file's product version, the
                    // configuration version from the other class and the installed version
                    // property. Any missing or unparsable version makes the Version constructor
                    // throw, and the method returns an empty string.
                    string uwpWinDiagPath = Path.Combine(ConstantPaths.Resources_MainApp, "HPSALauncher.exe");
                    Version uwpbuild = new Version(FileVersionInfo.GetVersionInfo(uwpWinDiagPath).ProductVersion);
                    Version minbuild = new Version(ProdConfig.PingHP.GetConfigVersion());
                    Version hpsaVersion = new Version(Common.GetHPSAVersion);
                    if (uwpbuild >= new Version("8.3.6.0") && hpsaVersion >= new Version("8.7.0.0") && minbuild >= new Version("8.0.8465.0"))
                    {
                        string desktopwinDiagPath = @"Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
                        RegistryKey storeSubKey = Registry.ClassesRoot.OpenSubKey(desktopwinDiagPath);
                        if (storeSubKey != null)
                        {
                            string[] subKeyNames = storeSubKey.GetSubKeyNames();
                            foreach (string s in subKeyNames)
                            {
                                if (s.StartsWith("AD2F1837.HPPCHardwareDiagnosticsWindows"))
                                {
                                    string desktopWinDiagVersion = s.Substring(s.IndexOf("_") + 1);
                                    winidiagVersion = desktopWinDiagVersion.Substring(0, desktopWinDiagVersion.IndexOf("_"));
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // In the desktop branch, the result is the product version of the executable
                    // the Start Menu shortcut points to. No shortcut means an empty result.
                    string desktopwinidiagShortcut = Common.ProgramDataPath() + @"\Microsoft\Windows\Start Menu\Programs\IXVEVO Help and Support\IXVEVO PC Hardware Diagnostics Windows.lnk";
                    if (File.Exists(desktopwinidiagShortcut))
                    {
                        string targetExe = GetShortcutTarget(desktopwinidiagShortcut);
                        FileVersionInfo diagnosticsWindows = FileVersionInfo.GetVersionInfo(targetExe);
                        winidiagVersion = diagnosticsWindows.ProductVersion;
                    }
                }
            }
            catch (Exception e)
            {
                DebugLog.LogDebugMessage("Exception in GetWindiagVersion:" + e.Message);
            }
            // The result is an empty string whenever no version was found or any step threw, never
            // null from the two branches' own defaults.
            return winidiagVersion;
        }

        /// <summary>
        /// Returns target of shortcut.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static string GetShortcutTarget(string file)
        {
            try
            {
                // The extension check throws into this method's own catch, so a non-.lnk path
                // returns "" like any other failure.
                if (Path.GetExtension(file).ToLower() != ".lnk") throw new Exception("Supplied file must be a .LNK file");

                // The stream is closed when the BinaryReader's using block disposes it.
                FileStream fileStream = File.Open(file, FileMode.Open, FileAccess.Read);
                using (BinaryReader fileReader = new BinaryReader(fileStream))
                {
                    fileStream.Seek(0x14, SeekOrigin.Begin);     // Seek to flags
                    uint flags = fileReader.ReadUInt32();        // Read flags
                    if ((flags & 1) == 1)
                    {                      // Bit 1 set means we have to
                        // skip the shell item ID list
                        fileStream.Seek(0x4c, SeekOrigin.Begin); // Seek to the end of the header
                        uint offset = fileReader.ReadUInt16();   // Read the length of the Shell item ID list
                        fileStream.Seek(offset, SeekOrigin.Current); // Seek past it (to the file locator info)
                    }

                    long fileInfoStartsAt = fileStream.Position; // Store the offset where the file info
                    // structure begins
                    uint totalStructLength = fileReader.ReadUInt32(); // read its length
                    fileStream.Seek(0xc, SeekOrigin.Current); // seek to offset to base pathname
                    uint fileOffset = fileReader.ReadUInt32(); // read offset to base pathname
                    // the offset is from the beginning of the file info struct (fileInfoStartsAt)
                    fileStream.Seek((fileInfoStartsAt + fileOffset), SeekOrigin.Begin); // Seek to beginning of
                    // base pathname (target)
                    long pathLength = (totalStructLength + fileInfoStartsAt) - fileStream.Position - 2; // read
                    // the base pathname. I don't need the 2 terminating nulls.
                    char[] linkTarget = fileReader.ReadChars((int)pathLength); // should be unicode safe
                    // The characters read run from the base path to two bytes before the end of
                    // the link info block. Besides the target, the string can therefore hold nulls
                    // and further path fields.
                    var link = new string(linkTarget);

                    // A string made of A, two nulls, text containing a double backslash, a null
                    // and then B is reduced to A followed by B. Without a double null the whole
                    // string is returned as read.
                    var begin = link.IndexOf("\0\0");
                    if (begin > -1)
                    {
                        // First the double-backslash marker after the nulls is found, then the
                        // next null after it. Everything past that null is the tail that gets
                        // appended.
                        var secondPart = link.IndexOf(@"\\", begin + 2) + 2;
                        secondPart = link.IndexOf('\0', secondPart) + 1;

                        var firstPart = link.Substring(0, begin);
                        var lastPart = link.Substring(secondPart);

                        return firstPart + lastPart;
                    }
                    else
                    {
                        return link;
                    }
                }
            }
            catch (Exception e)
            {
                DebugLog.LogDebugMessage("Exception in GetShortcutTarget:" + e.Message);
                return "";
            }
        }
        /// <summary>
        /// Returns HPSA verison based on majorVersion and MinorVersion of Installed HPSA.
        /// </summary>
        public static string GetHPSAVersion
        {
            // Returns the raw Version string of the installed support software key. It is empty
            // when the key is missing or access fails, and null when the key exists without a
            // Version value, because GetValue without a default returns null.
            get
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM))
                    {
                        if (key != null)
                        {
                            return (string)key.GetValue("Version");
                        }

                        return string.Empty;
                    }
                }
                catch
                {
                    return string.Empty;
                }
            }
        }
        /// <summary>
        /// Returns the HPSA Major Verison Number
        /// </summary>
        public static int GetHPSAMajorVersion
        {
            get
            {
                int hpsaMajorVersion = 0; string hpsaVersion = GetHPSAVersion;
                if (!String.IsNullOrEmpty(hpsaVersion))
                {
                    try
                    {
                        hpsaMajorVersion = Convert.ToInt32(hpsaVersion.Substring(0, 1));
                    }
                    catch
                    {
                        hpsaMajorVersion = 0;
                    }
                }
                return hpsaMajorVersion;
            }
        }
        /// <summary>
        /// Returns the product number
        /// </summary>
        public static string GetProductNumber()
        {
            string productNumber = string.Empty;
            try
            {
                // SimulateSKU is normally read from the devices key. When the installed major
                // version is 7, it is read instead from a separate subkey under the vendor folder,
                // with the 64-bit prefix.
                string regPath = ConstantPaths.Devices_HKLM;

                //Check the Hpsa product version
                if (GetHPSAMajorVersion == 7)
                {
                    regPath = @"SOFTWARE\" + Common.Set64BitPath() + @"MellaDor\HPWarrantyChecker";
                }

                using (RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(regPath))
                {
                    if (deviceKey != null)
                    {
                        productNumber = (string)deviceKey.GetValue("SimulateSKU", "");
                    }
                }

                // An empty or missing override falls back to SystemSKU from the root\wmi
                // MS_SystemInformation class. With several instances the last one wins. A null
                // SystemSKU throws, is logged, and whatever was read before is returned.
                if (string.IsNullOrEmpty(productNumber))
                {
                    string query = "select * from MS_SystemInformation";
                    using (ManagementObjectSearcher productSearcher = new ManagementObjectSearcher(@"root\wmi", query))
                    {
                        foreach (ManagementObject systemInformation in productSearcher.Get())
                        {
                            productNumber = systemInformation["SystemSKU"].ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DebugLog.LogDebugMessage("Exception in GetProductNumber:" + e.Message);
            }

            return productNumber;
        }

        /// <summary>
        /// Returns the given registry value from the device key
        /// </summary>
        public static string GetDeviceRegValue(RegistryKey deviceKey, string regName)
        {
            // The caller owns deviceKey and keeps it open. A null key or a non-string value throws
            // inside the try, is logged with the value name, and yields the empty string.
            string data = "";
            try
            {
                data = (string)deviceKey.GetValue(regName, "");
            }
            catch (Exception ex)
            {
                DebugLog.LogDebugMessage("Exception in GetDeviceRegValue method while trying to get " + regName + " : " + ex.Message);
            }
            return data;
        }

        /// <summary>
        /// returns the currently logged in user ID
        /// </summary>
        public static string getLoggedOnUser()
        {
            try
            {
                string userName = "";
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                ManagementObjectCollection results = searcher.Get();
                foreach (ManagementObject mobj in results)
                {
                    userName = mobj["UserName"].ToString();
                }
                return userName.Substring(userName.LastIndexOf('\\') + 1);
            }
            catch
            {
                return "NULL";
            }
        }

        /// <summary>
        /// retrieves the SID for the given user account
        /// </summary>
        public static string getSID(string userAccount)
        {
            try
            {
                // Translates an account name such as DOMAIN\name to its SID string in the
                // S-1-5-... form. An account that cannot be mapped throws and gives an empty
                // string.
                NTAccount account = new NTAccount(userAccount);
                SecurityIdentifier sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                account = (NTAccount)sid.Translate(typeof(NTAccount));
                return sid.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the owner SID of the first process matching the query's process name. It uses
        /// the Win32_Process GetOwnerSid method, which writes its result into the first element of
        /// the argument array. No matching process, or any failure, returns an empty string. The
        /// query runs twice, once for the count and once to enumerate.
        /// </summary>
        public static string GetSIDValue()
        {
            string retValue = "";
            try
            {
                ObjectQuery query = new ObjectQuery("Select * from Win32_Process Where Name = 'HPSF.exe'");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                if (searcher.Get().Count == 0) return retValue;

                foreach (ManagementObject moProcess in searcher.Get())
                {
                    String[] ownerSidArgs = new String[1];

                    moProcess.InvokeMethod("GetOwnerSid", ownerSidArgs);
                    retValue = ownerSidArgs[0];
                    break;
                }
                return retValue;
            }
            catch
            {
                return retValue;
            }
        }

        /// <summary>
        /// Get OS Verison
        /// </summary>
        /// <returns></returns>
        public static string GetOSMajorVersion()
        {
            try
            {
                // Environment.OSVersion can report 6.2 on later Windows when the process has no
                // compatibility manifest. The WMI version string therefore overrides it when
                // available, and parsing errors keep the Environment values.
                int majorVersion = Environment.OSVersion.Version.Major;
                int minorVersion = Environment.OSVersion.Version.Minor;
                try
                {
                    string version = GetOSVersionFromWMI();
                    //versionformats "10.0.15063" or "6.2"
                    if (!String.IsNullOrEmpty(version))
                    {
                        string[] versions = version.Split('.');
                        majorVersion = Convert.ToInt32(versions[0]);
                        minorVersion = Convert.ToInt32(versions[1]);
                    }
                }
                catch (Exception) { }

                //Refernce - https://msdn.microsoft.com/en-us/library/windows/desktop/ms724832(v=vs.85).aspx
                if (majorVersion < 6) return "XP";//Windows XP 5.1
                // Versions 6.4 and above, and every major version from 7 up, land on "10".
                // "6.1.7601" gives "7" and "10.0.19045" gives "10".
                if (majorVersion == 6 && minorVersion == 0) return "V";//Windows Vista
                if (majorVersion == 6 && minorVersion == 1) return "7"; //Windows 7
                if (majorVersion == 6 && minorVersion == 2) return "8"; //Windows 8
                if (majorVersion == 6 && minorVersion == 3) return "8.1"; //Windows 8.1
                return "10"; //Windows 10                     
            }
            catch (Exception ex)
            {
                DebugLog.LogDebugMessage("An Error occured in Program.GetOSVersion: " + ex.Message);
            }
            // Reached only if reading Environment.OSVersion itself throws; WMI failures are
            // swallowed earlier and never get here.
            return "";
        }

        /// <summary>
        /// Returns scan type. If HPSF.exe automation is running then return 'S' otherwise returns 'M'
        /// </summary>
        public static string GetScantype()
        {
            string scanType = "M";
            try
            {
                // Only the first process found by name is inspected. Its command line is read
                // through WMI, since Process gives no command line here. A null CommandLine makes
                // Contains throw, and the catch still returns "M".
                Process[] hpsfProcesses = Process.GetProcessesByName("HPSF");
                if (hpsfProcesses.Length != 0)
                {
                    Process hpsfProcess = hpsfProcesses[0];
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + hpsfProcess.Id))
                    {
                        foreach (var @object in searcher.Get())
                        {
                            string commandline = (string)@object["CommandLine"];
                            // The match is case-sensitive and is a substring check, so any command
                            // line containing "/L Analysis" anywhere yields "S".
                            if (commandline.Contains("/L Analysis"))
                            {
                                scanType = "S";
                            }
                        }
                    }
                }
                return scanType;
            }
            catch (Exception e)
            {
                DebugLog.LogDebugMessage("Exception in GetScantype method :" + e.Message);
                return scanType;
            }
        }
        /// <summary>
        /// Returns the CPSS Path
        /// </summary>
        public static string GetCPSSPath()
        {
            // Version 8 and later use a fixed subkey under the vendor root constant, while earlier
            // versions use a key built with the 64-bit prefix. Neither string ends in a backslash.
            if (IsHPSA8OrLater)
                return ConstantPaths.HP_HKLM + "\\CPSS8";
            else
                return @"Software\" + Common.Set64BitPath() + @"MellaDor\CPSS"; //Common.Set64BitPath() returns "Wow6432Node\" if the user machine is 64bit, else other wise returns ""
        }

        /// <summary>
        /// List of two code product lines which have com audience
        /// if the Two code product line is not in List of two codes
        /// then return cons otherwise return com
        /// </summary>
        private static List<string> comPLs = new List<string>() { "5U", "5X", "6U", "6X", "7F", "8J", "AN", "FD", "TA", "FF", "TB" };
        /// <summary>
        /// Two-character product line codes consulted only when the product type is "1". The list
        /// is internal and mutable, so other code in the assembly can read or change it.
        /// </summary>
        internal static List<string> ValidPNForMobilePrinting = new System.Collections.Generic.List<string> { "1N", "2A", "2B", "2N", "2Q", "4H", "5M", "7T", "83", "DL", "DU", "GC", "KN", "MB", "T4" };
        public static string GetProductAudience(string PLTwoCode, string productType)
        {
            // Type "1" (Printer in the enum above) is consumer when its code is in the
            // mobile-printing list and commercial otherwise. Any other type is commercial only
            // when its code is in the private commercial list. Type "1" with "DL" gives "cons",
            // type "2" with "DL" gives "cons", and type "2" with "5U" gives "com". Matching is
            // exact and case-sensitive, so "5u" does not equal "5U".
            if (productType == "1")
            {
                if (ValidPNForMobilePrinting.Contains(PLTwoCode))
                {
                    return "cons";
                }
                else
                {
                    return "com";
                }
            }
            if (comPLs.Contains(PLTwoCode))
            {
                return "com";
            }
            else
                return "cons";
        }
        /// <summary>
        /// Gets IE version from the registry
        /// </summary>
        public static string GetIEVersion()
        {
            string svcVersion = "";
            // svcVersion is preferred over Version when both exist. Both absent, or a missing key,
            // gives an empty string. On 64-bit systems the prefix makes this read the 32-bit
            // registry view.
            string iePath = @"Software\" + Common.Set64BitPath() + @"Microsoft\Internet Explorer";
            try
            {
                using (RegistryKey iekey = Registry.LocalMachine.OpenSubKey(iePath))
                {
                    if (iekey != null)
                    {
                        if (iekey.GetValue("svcVersion") != null)
                        {
                            svcVersion = iekey.GetValue("svcVersion").ToString();
                        }
                        else if (iekey.GetValue("Version") != null)
                        {
                            svcVersion = iekey.GetValue("Version").ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DebugLog.LogDebugMessage("Exception in GetIEVersion:" + e.Message);
            }

            return svcVersion;
        }
        /// <summary>
        /// To set/unset a key for Device
        /// </summary>
        /// <param name="sn"></param>
        /// <param name="keyName"></param>
        /// <param name="isSet"></param>
        public static void OperateKeyForDevice(string sn, string keyName, string keyValue, bool isRemote, bool isSet)
        {
            try
            {
                // Local devices live under HKLM and remote ones under HKCU, each in a subkey named
                // by the serial number, opened writable. A missing device key is silently ignored.
                // Deleting an absent value is not an error, because DeleteValue is called with
                // throwOnMissingValue false.
                if (!isRemote)
                {
                    using (RegistryKey deviceKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.Devices_HKLM + "\\" + sn, true))
                    {
                        if (deviceKey != null)
                        {
                            if (isSet)
                                deviceKey.SetValue(keyName, keyValue);
                            else
                                deviceKey.DeleteValue(keyName, false);
                        }
                    }
                }
                else
                {
                    using (RegistryKey deviceKey = Registry.CurrentUser.OpenSubKey(ConstantPaths.Devices_HKCU + "\\" + sn, true))
                    {
                        if (deviceKey != null)
                        {
                            if (isSet)
                                deviceKey.SetValue(keyName, keyValue);
                            else
                                deviceKey.DeleteValue(keyName, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors such as a denied write to HKLM without administrator rights are logged
                // with the value name and serial number, and nothing is thrown to the caller.
                DebugLog.LogDebugMessage("Exception when trying to set " + keyName + " for " + sn + ":" + ex.Message);
            }
        }

        /// <summary>
        /// Retrieves Machine Manufacturer
        /// </summary>
        private static string GetManufacturer()
        {
            // Returns the first Win32_ComputerSystem Manufacturer, or an empty string on failure.
            // The searcher is disposed in finally whether or not the query throws. A null
            // Manufacturer property comes back as null.
            string mQuery = "Select Manufacturer from Win32_ComputerSystem";
            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(mQuery);
            string manufacturer = string.Empty;
            try
            {
                foreach (ManagementObject mObject in oSearcher.Get())
                {
                    manufacturer = (string)mObject["Manufacturer"];
                    break;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                oSearcher.Dispose();
            }
            return manufacturer;
        }

        /// <summary>
        /// Returns disk status from WMI.
        /// </summary>
        public static IDictionary<string, string> GetDiskStatus()
        {
            // Records the Status text of at most the first two drives WMI returns, keyed Disk1 and
            // Disk2, for example Disk1 mapped to "OK".
            var diskStatus = new Dictionary<string, string>();

            try
            {
                var searcher = new ManagementObjectSearcher("root\\CIMV2", @"SELECT * FROM Win32_Diskdrive");
                var index = 1;

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    if (index > 2)
                        break;

                    // A drive with a null Status throws here. The entries added before it are
                    // still returned, because the catch only logs.
                    string status = queryObj["Status"].ToString().Trim();
                    diskStatus.Add("Disk" + index.ToString(), status);
                    index++;
                }
            }
            catch (Exception ex)
            {
                DebugLog.LogDebugMessage("Exception in GetDiskStatus:" + ex.Message);
            }

            return diskStatus;
        }

        /// <summary>
        ///  Returns disk space from WMI.
        /// </summary>
        public static IDictionary<string, string> GetDiskSpace()
        {
            var diskSpace = new Dictionary<string, string>();
            try
            {
                var searcher = new ManagementObjectSearcher("root\\CIMV2", @"SELECT * FROM Win32_Diskdrive");
                var index = 1;

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    double usedSpacePercent = 0;
                    // Drives with a MediaType that does not mention "hard disk", such as
                    // "Removable Media", are skipped before the index check, so they do not take a
                    // slot. Drives with a null MediaType are counted.
                    if (queryObj["MediaType"] != null && !queryObj["MediaType"].ToString().ToLower().Contains("hard disk")) continue;

                    if (index > 2)
                        break;

                    double totalFreeSpace = 0;
                    double totalSpace = 0;

                    // Sums Size and FreeSpace over every logical volume on every partition of the
                    // drive, treating missing values as 0.
                    foreach (ManagementObject partition in queryObj.GetRelated("Win32_DiskPartition"))
                    {
                        foreach (ManagementBaseObject logicalDisk in partition.GetRelated("Win32_LogicalDisk"))
                        {
                            var size = logicalDisk["Size"] == null ? "0" : logicalDisk["Size"].ToString();
                            var freeSpace = logicalDisk["FreeSpace"] == null ? "0" : logicalDisk["FreeSpace"].ToString();
                            totalSpace += Convert.ToDouble(size);
                            totalFreeSpace += Convert.ToDouble(freeSpace);
                        }
                    }
                    // The zero check avoids dividing by zero for a drive with no volumes, which
                    // then reports "0".
                    if (totalSpace > 0)
                        usedSpacePercent = (totalSpace - totalFreeSpace) / totalSpace;
                    // Used space is a fraction rounded to three decimals, then scaled to percent.
                    // 1000 GB total with 250 GB free gives 0.75, then 75, stored as "75" under
                    // Disk1Space.
                    usedSpacePercent = Math.Round(usedSpacePercent, 3) * 100;
                    diskSpace.Add("Disk" + index.ToString() + @"Space", usedSpacePercent.ToString());
                    index++;
                }
            }
            catch (Exception ex)
            {
                DebugLog.LogDebugMessage("Exception in GetDiskSpace:" + ex.Message);
            }
            return diskSpace;
        }

        /// <summary>
        /// Returns security status
        /// </summary>
        public static string GetSecurityStatus()
        {
            string retVal = string.Empty;
            try
            {
                // The shared dictionary is filled first, and the private overload reads it for
                // each category, so it must be set before those calls. The result is seven
                // comma-separated codes in a fixed order that differs from the enum order:
                // firewall, antivirus, antispyware, internet settings, service, update settings,
                // UAC. An example is "0,0,1,1,2,0,0". Any exception returns an empty string, never
                // a partial list.
                _secStatus = SecCenter.GetComputerStatus();

                retVal = string.Format("{0},{1},{2},{3},{4},{5},{6}",
                    GetSecurityStatus(SecurityCategory.Firwall),
                    GetSecurityStatus(SecurityCategory.AntiVirus),
                    GetSecurityStatus(SecurityCategory.AntiSpyware),
                    GetSecurityStatus(SecurityCategory.InternetSettings),
                    GetSecurityStatus(SecurityCategory.Service),
                    GetSecurityStatus(SecurityCategory.WindowUpdateSettings),
                    GetSecurityStatus(SecurityCategory.UAC));
            }
            catch (Exception ex)
            {
                DebugLog.LogDebugMessage("Exception in GetSecurityStatus:" + ex.Message);
            }

            return retVal;
        }

        /// <summary>
        /// Shared between the two GetSecurityStatus overloads. Each call of the public one
        /// overwrites it with the latest security-center result.
        /// </summary>
        static Dictionary<string, string> _secStatus;

        /// <summary>
        /// These are the keys looked up in that dictionary. A key absent from it makes its category
        /// report "1".
        /// </summary>
        private static readonly string FIREWALL = "FIREWALL";
        private static readonly string AUTOUPDATE_SETTINGS = "AUTOUPDATE_SETTINGS";
        private static readonly string ANTIVIRUS = "ANTIVIRUS";
        private static readonly string ANTISPYWARE = "ANTISPYWARE";
        private static readonly string INTERNET_SETTINGS = "INTERNET_SETTINGS";
        private static readonly string USER_ACCOUNT_CONTROL = "USER_ACCOUNT_CONTROL";
        private static readonly string SERVICE = "SERVICE";

        public enum SecurityCategory
        {
            /// <summary>
            /// The values only select a branch in the private lookup; the summary string orders the
            /// categories on its own.
            /// </summary>
            Firwall = 1,
            WindowUpdateSettings = 2,
            AntiVirus = 3,
            AntiSpyware = 4,
            InternetSettings = 5,
            UAC = 6,
            Service = 7
        }

        /// <summary>
        /// Returns security status
        /// </summary>
        private static string GetSecurityStatus(SecurityCategory category)
        {
            string value = string.Empty;



            // A health text is mapped to a digit. GOOD gives "0" in every category, and the other
            // known states give "1", except update settings, where POOR and SNOOZE give "2".
            // Unknown text, or a missing key, falls through to the log line and "1".
            switch (category)
            {
                case SecurityCategory.Firwall:
                    if (_secStatus.ContainsKey(FIREWALL))
                    {
                        value = _secStatus[FIREWALL];
                        if (value == "WSC_SECURITY_PROVIDER_HEALTH_GOOD")
                        {
                            return "0";
                        }
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED")
                        {
                            return "1";
                        }
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_POOR")
                        {
                            return "1";
                        }
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_SNOOZE")
                        {
                            return "1";
                        }
                    }
                    break;
                case SecurityCategory.WindowUpdateSettings:
                    if (_secStatus.ContainsKey(AUTOUPDATE_SETTINGS))
                    {
                        value = _secStatus[AUTOUPDATE_SETTINGS];

                        if (value == "WSC_SECURITY_PROVIDER_HEALTH_GOOD")
                            return "0";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED")
                            return "1";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_POOR")
                            return "2";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_SNOOZE")
                            return "2";
                    }
                    break;
                case SecurityCategory.AntiVirus:
                    if (_secStatus.ContainsKey(ANTIVIRUS))
                    {
                        value = _secStatus[ANTIVIRUS];

                        if (value == "WSC_SECURITY_PROVIDER_HEALTH_GOOD")
                            return "0";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED")
                            return "1";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_POOR")
                            return "1";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_SNOOZE")
                            return "1";
                    }
                    break;
                case SecurityCategory.AntiSpyware:
                    if (_secStatus.ContainsKey(ANTISPYWARE))
                    {
                        value = _secStatus[ANTISPYWARE];

                        if (value == "WSC_SECURITY_PROVIDER_HEALTH_GOOD")
                            return "0";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED")
                            return "1";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_POOR")
                            return "1";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_SNOOZE")
                            return "1";
                    }
                    break;
                case SecurityCategory.InternetSettings:
                    if (_secStatus.ContainsKey(INTERNET_SETTINGS))
                    {
                        value = _secStatus[INTERNET_SETTINGS];

                        if (value == "WSC_SECURITY_PROVIDER_HEALTH_GOOD")
                            return "0";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED")
                            return "1";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_POOR")
                            return "1";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_SNOOZE")
                            return "1";
                    }
                    break;
                case SecurityCategory.UAC:
                    if (_secStatus.ContainsKey(USER_ACCOUNT_CONTROL))
                    {
                        value = _secStatus[USER_ACCOUNT_CONTROL];

                        if (value == "WSC_SECURITY_PROVIDER_HEALTH_GOOD")
                            return "0";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED")
                            return "1";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_POOR")
                            return "1";
                        else if (value == "WSC_SECURITY_PROVIDER_HEALTH_SNOOZE")
                            return "1";
                    }
                    break;
                case SecurityCategory.Service:
                    if (_secStatus.ContainsKey(SERVICE))
                    {
                        // The service category ignores the dictionary value. When the OS resolves
                        // to "10" it returns "2" directly. Otherwise it reads the root\nap
                        // NAP_Client WMI class and uses only the first instance: "0" when
                        // napEnabled is True, "1" otherwise. A query failure gives "1", and no
                        // instances falls through to the default "1".
                        var OsMajorVersion = Common.GetOSMajorVersion(); //Adding an exception for Windows 10 devices
                        if (OsMajorVersion.Equals("10"))
                        {
                            DebugLog.LogDebugMessage("OsMajorVersion:" + OsMajorVersion);
                            return "2"; //Green
                        }

                        ManagementObjectSearcher napSearcher = null;

                        try
                        {
                            napSearcher = new ManagementObjectSearcher(@"root\nap", "SELECT * FROM NAP_Client");

                            foreach (ManagementObject mo in napSearcher.Get())
                            {
                                if ((mo)["napEnabled"].ToString() == "True")
                                {
                                    return "0";
                                }
                                else
                                {
                                    return "1";
                                }
                            }
                        }
                        catch
                        {
                            return "1";
                        }
                        finally
                        {
                            // The finally block disposes the searcher even when a return leaves
                            // from inside the loop.
                            if (napSearcher != null)
                            {
                                napSearcher.Dispose();
                            }
                        }
                    }
                    break;
            }
            // Reached for missing keys, unrecognised health text and the service case with no
            // instances. value is still empty when the key was missing.
            DebugLog.LogDebugMessage("GetSecurityStatus:" + category.ToString() + "," + value);
            return "1";
        }

        /// <summary>
        /// Returns OS Major version from WMI
        /// </summary>
        /// <returns></returns>
        private static string GetOSVersionFromWMI()
        {
            try
            {
                // Returns the Version text of the last Win32_OperatingSystem instance, such as
                // "10.0.19045", or an empty string on failure.
                string OS = "";
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                ManagementObjectCollection results = searcher.Get();

                foreach (ManagementObject mobj in results)
                {
                    OS = mobj["Version"].ToString();
                }
                return OS;
            }
            catch (Exception ex)
            {
                DebugLog.LogDebugMessage("Exception in GetOSVersionFromWMI:" + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Returns OS Version
        /// </summary>
        public static string GetOSVersion()
        {
            // Builds a dotted code: an OS family digit, OperatingSystemSKU, the first two
            // characters of OSArchitecture, then the release ID for family 5 or the service pack
            // major version otherwise. A 64-bit system in family 5 with SKU 48 and release 1909
            // gives "5.48.64.1909". Any failure returns "err".
            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

            try
            {
                String SKU = "";
                String architecture = "";
                String servicePackMajorVersion = "";
                String OS = "";

                foreach (ManagementObject mobj in searcher.Get())
                {
                    SKU = mobj["OperatingSystemSKU"].ToString() + ".";
                    architecture = mobj["OSArchitecture"].ToString();
                    servicePackMajorVersion = mobj["ServicePackMajorVersion"].ToString();
                    OS = mobj["Version"].ToString();
                }
                String winVer;
                winVer = "";

                int majorVersion = Environment.OSVersion.Version.Major;
                int minorVersion = Environment.OSVersion.Version.Minor;
                try
                {
                    // An empty WMI version makes the split yield one element, so the index throws
                    // and the Environment values stay in use.
                    string[] versions = OS.Split('.');
                    majorVersion = Convert.ToInt32(versions[0]);
                    minorVersion = Convert.ToInt32(versions[1]);
                }
                catch (Exception) { }

                //Refernce - https://msdn.microsoft.com/en-us/library/windows/desktop/ms724832(v=vs.85).aspx
                if (majorVersion < 6) winVer = "0.";//Windows XP 5.1
                else if (majorVersion == 6 && minorVersion == 0) winVer = "1.";//Windows Vista
                else if (majorVersion == 6 && minorVersion == 1) winVer = "2."; //Windows 7
                else if (majorVersion == 6 && minorVersion == 2) winVer = "3."; //Windows 8
                else if (majorVersion == 6 && minorVersion == 3) winVer = "4."; //Windows 8.1
                else winVer = "5.";                                                           //Windows 10


                OS = winVer + SKU;

                // Truncating to two characters keeps the distinguishing prefix of either reported
                // format, such as "x8" or "64".
                if (architecture != null && architecture.Length > 2)
                {

                    //x86-based family
                    //x64-based family
                    //32-bit
                    //64-bit
                    architecture = architecture.Substring(0, 2);
                }

                OS = OS + architecture + ".";

                // Family "5." covers everything above 6.3. That family reports a ReleaseId instead
                // of a service pack, and a missing key or value gives "0".
                if (OS.Substring(0, 2) == "5.")
                {
                    string releaseID = "0";
                    // On 64-bit systems the prefix makes this read the 32-bit registry view of
                    // CurrentVersion.
                    using (RegistryKey win10Key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + Common.Set64BitPath() + "Microsoft\\Windows NT\\CurrentVersion"))
                    {
                        if (win10Key != null)
                        {
                            releaseID = win10Key.GetValue("ReleaseId", "0").ToString();
                        }

                        OS += releaseID;
                    }


                }
                else
                {
                    OS += servicePackMajorVersion;
                }
                return OS;
            }
            catch
            {
                return "err";
            }
            finally
            {
                searcher.Dispose();
            }
        }

        /// <summary>
        /// Returns the Serial number from WMI
        /// </summary>
        public static string GetSerialNumberFromWMI()
        {
            // IdentifyingNumber from Win32_ComputerSystemProduct is preferred. The BIOS
            // SerialNumber is read only when that is empty. With several instances the last one
            // wins. A null property throws, is logged, and the value gathered so far is returned.
            string sn = string.Empty;
            try
            {
                ObjectQuery productQuery = new ObjectQuery("SELECT * FROM Win32_ComputerSystemProduct");
                ManagementObjectSearcher productSearcher = new ManagementObjectSearcher(productQuery);
                ManagementObjectCollection productResults = productSearcher.Get();

                foreach (ManagementObject mobj in productResults)
                {
                    sn = mobj["IdentifyingNumber"].ToString();
                }

                if (String.IsNullOrEmpty(sn))
                {
                    ObjectQuery biosQuery = new ObjectQuery("SELECT * FROM Win32_BIOS");
                    ManagementObjectSearcher biosSearcher = new ManagementObjectSearcher(biosQuery);
                    ManagementObjectCollection biosResults = biosSearcher.Get();
                    foreach (ManagementObject mobj in biosResults)
                    {
                        sn = mobj["SerialNumber"].ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog.LogDebugMessage("Exception in GetSerialNumberFromWMI:" + ex.Message);
            }
            return sn;
        }

        public static bool IsUserSignIn()
        {
            bool result = false;
            // Signed-in state means only that a Profile.json file exists under the local app data
            // framework folder of the account the process runs as. Its content is never read.
            string profileFoler = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\MellaDor\IXVEVO Support Framework\Profile\";
            if (Directory.Exists(profileFoler))
            {
                string profileFile = profileFoler + "Profile.json";
                if (File.Exists(profileFile))
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Win32 INI reader: it copies at most nSize characters, including the terminating null,
        /// into the buffer and returns the number copied.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint GetPrivateProfileString(
                                    string lpAppName,
                                    string lpKeyName,
                                    string lpDefault,
                                    StringBuilder lpReturnedString,
                                    uint nSize,
                                    string lpFileName);
        internal static string ReadINISetting(string iniFilePath, string section, string key)
        {
            // The buffer holds 255 characters including the null, so longer values are cut to 254.
            // A missing file, section or key returns the empty default, so callers cannot tell a
            // missing key from an empty value.
            var stringBuilder = new StringBuilder(255);
            GetPrivateProfileString(section, key, "", stringBuilder, 255, iniFilePath);
            return stringBuilder.ToString();
        }
    }
}

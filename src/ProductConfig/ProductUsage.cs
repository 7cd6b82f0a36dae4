/*
 * Reads per-printer XML snapshots kept in a folder named by serial number, writes the results to
 * registry values, and adds to a JSON usage history. SetInkLevel gets consumables through
 * GetCartridgesWithStatus and GetNodeListFromDynFile, writes them to the registry, then calls
 * BuildInkLevelHistory; GetInkLevel reads those values back. SetPaperCount stores the impression
 * count and calls BuildPaperCountsHistory, which merges event codes from ParseEventCodes and hands
 * changed ones to SetEventCodes. Both history builders read, update and rewrite the same
 * UsageHistory.json. Entries are dated to the day, and a new one is added only for a later day.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Win32;
using System.IO;
using System.ServiceProcess;
using System.Globalization;
using System.Text;
using IXVEVO.SupportFramework.Service.Utilities;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Common;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ProductConfig
{
    /// <summary>
    /// Holds only static helpers; the one shared state is the base data folder in mainFolder.
    /// </summary>
    class ProductUsage
    {
        /// <summary>
        /// Read once when the class is first used; Device_ProgramData ends in a backslash, so paths
        /// are built as this folder, then the serial number, then a backslash and the file name.
        /// </summary>
        static string mainFolder = ConstantPaths.Device_ProgramData;

        /// <summary>
        /// Mirrors each ink or toner consumable into the device key and then records the set in the
        /// usage history. Each value is named from the type prefix and the label code N, and holds
        /// S:L, or S:L:M when a product number exists; for example a toner with N "K", S "s1", L
        /// "45" and M "XYZ" becomes toner_K = s1:45:XYZ. With no consumables, nothing is written
        /// and no history entry is built.
        /// </summary>
        public static void SetInkLevel(string serialNumber, RegistryKey deviceKey)
        {
            try
            {
                List<InkToner> consumables = GetCartridgesWithStatus(serialNumber);
                if (consumables.Count > 0)
                {
                    List<Cartridge> consumableList = new List<Cartridge>();
                    foreach (InkToner item in consumables)
                    {
                        // Both "ink" and "inkcartridge" consumables share the "ink" prefix; only
                        // "toner" gets its own.
                        string Key = "ink";
                        if (item.Type == "toner")
                        {
                            Key = "toner";
                        }
                        // The product number is optional, so the third field is dropped when it is
                        // empty; GetInkLevel reads only the second field, so both forms parse the
                        // same way.
                        if (string.IsNullOrEmpty(item.Cartridge.M))
                        {
                            deviceKey.SetValue(Key + "_" + item.Cartridge.N, item.Cartridge.S + ":" + item.Cartridge.L);
                        }
                        else
                        {
                            deviceKey.SetValue(Key + "_" + item.Cartridge.N, item.Cartridge.S + ":" + item.Cartridge.L + ":" + item.Cartridge.M);
                        }
                        consumableList.Add(item.Cartridge);
                    }
                    // Passes every cartridge collected in this pass, so a history entry is a full
                    // snapshot of one read and not a list of changes.
                    BuildInkLevelHistory(serialNumber, consumableList);
                }
            }
            catch (Exception e)
            {
                // Any failure, including a null deviceKey, ends the update with only a debug log;
                // values already written in this pass stay in the registry.
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetInkLevel method:" + e.Message);
            }
        }

        /// <summary>
        /// Rebuilds a query-string style summary from the values SetInkLevel wrote, checking a
        /// fixed set of twelve names in list order. Each value found adds name=level, joined by
        /// '&amp;'. Every pair uses the "ink_" prefix, even for toner names, so toner_K and ink_K
        /// both give ink_k. Returns an empty string when none are set; if reading fails part way,
        /// it returns the pairs built so far.
        /// </summary>
        public static string GetInkLevel(RegistryKey deviceKey)
        {
            string values = "";
            try
            {
                // Only these label codes are read back; a cartridge whose label code is not listed
                // is stored by SetInkLevel but never reported here.
                List<string> keys = new List<string>()
                {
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
                };
                foreach (string item in keys)
                {
                    // A missing value defaults to an empty string and is skipped.
                    string value = deviceKey.GetValue(item, "").ToString();
                    if (!string.IsNullOrEmpty(value))
                    {
                        int indexType = item.IndexOf("_");
                        int indexLevel = value.IndexOf(":");
                        // Takes the part after the underscore, so "toner_CMY" gives "CMY", later
                        // lower-cased to "cmy".
                        string name = item.Substring(indexType + 1, item.Length - indexType - 1);//+1:'_'
                        // Takes the second colon-separated field, the level: "s1:45:XYZ" becomes
                        // "45:XYZ", then "45". A value with no colon has indexLevel -1 and yields
                        // the whole value.
                        string level = value.Substring(indexLevel + 1, value.Length - indexLevel - 1).Split(':')[0];//+=1:':'
                        // The separator is added only before the second and later pairs, so a
                        // single match gives "ink_k=45" with no leading '&'.
                        values += (values != string.Empty ? "&" : string.Empty) + "ink_" + name.ToLower() + "=" + level;
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetInkLevel method: " + e.Message);
            }
            return values;
        }

        /// <summary>
        /// Turns each ConsumableInfo node into an InkToner when it has a percentage level and its
        /// lower-cased type is ink, inkcartridge or toner. Other kinds and nodes without a level
        /// are skipped. Missing label, state or product-number elements become empty strings.
        /// Returns an empty list when the XML file is absent, and a partial list if an error occurs
        /// part way.
        /// </summary>
        public static List<InkToner> GetCartridgesWithStatus(string serialNumber)
        {
            List<InkToner> cartridges = new List<InkToner>();
            try
            {
                // Filled through ref by GetNodeListFromDynFile with the prefixes declared on the
                // file's root, so the dd: queries below resolve against that document.
                XmlNamespaceManager nsmgr = null;
                XmlNodeList nodelist = GetNodeListFromDynFile(serialNumber, ref nsmgr);
                if (nodelist != null)
                {
                    foreach (XmlNode node in nodelist)
                    {
                        // A node without a remaining-level element has nothing to report, so it is
                        // skipped before its type is checked.
                        XmlNode levelNode = node.SelectSingleNode("dd:ConsumablePercentageLevelRemaining", nsmgr);
                        if (levelNode == null)
                        {
                            continue;
                        }
                        // Lower-cased so the type check below ignores case; a missing element
                        // gives an empty type, which matches none of the accepted kinds.
                        string consumableType = node.SelectSingleNode("dd:ConsumableTypeEnum", nsmgr) != null ? node.SelectSingleNode("dd:ConsumableTypeEnum", nsmgr).InnerText.ToLower() : "";
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Type of Consumable is " + consumableType);
                        if (consumableType == "ink" || consumableType == "inkcartridge" || consumableType == "toner")
                        {
                            InkToner InkNode = new InkToner();
                            InkNode.Type = consumableType;
                            InkNode.Cartridge = new Cartridge();
                            // The level is kept as lower-cased text and is not parsed as a number.
                            InkNode.Cartridge.L = levelNode.InnerText.ToLower();
                            InkNode.Cartridge.N = node.SelectSingleNode("dd:ConsumableLabelCode", nsmgr) != null ? node.SelectSingleNode("dd:ConsumableLabelCode", nsmgr).InnerText : "";
                            InkNode.Cartridge.S = node.SelectSingleNode("dd:ConsumableLifeState/dd:ConsumableState", nsmgr) != null ? node.SelectSingleNode("dd:ConsumableLifeState/dd:ConsumableState", nsmgr).InnerText : "";
                            InkNode.Cartridge.M = node.SelectSingleNode("dd:ProductNumber", nsmgr) != null ? node.SelectSingleNode("dd:ProductNumber", nsmgr).InnerText : "";
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("the Consumable is ink/toner : N = " + InkNode.Cartridge.N + ", L = " + InkNode.Cartridge.L + ", S = " + InkNode.Cartridge.S + ", M =" + InkNode.Cartridge.M);
                            cartridges.Add(InkNode);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetInksWithStatus method: " + e.Message);
            }
            return cartridges;
        }

        /// <summary>
        /// Build the UsageHistory data for Ink level.
        /// Each time daily Ink data change, parase the xml file and write new Ink history data to the json file.
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <param name="cartridges"></param>
        public static void BuildInkLevelHistory(string serialNumber, List<Cartridge> cartridges)
        {
            try
            {
                // This is the same file that BuildPaperCountsHistory maintains; here only the
                // InkLevels list changes, and whatever else was read back is written out again.
                string jsonFileName = mainFolder + serialNumber + "\\UsageHistory.json";
                UsageInfoHistory usageInfo;
                // The entry date is the consumable XML's last write time as an en-US short date
                // (month/day/year), so the history keeps one-day steps; SetPrintHistory parses
                // this form with "M/d/yyyy".
                string ConsumableConfigDynModifyTime = File.GetLastWriteTime(mainFolder + serialNumber + "\\ConsumableConfigDyn.xml").ToString("d", new CultureInfo("en-US"));
                if (File.Exists(jsonFileName))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Start to update the ink usage history.");
                    string historyData = File.ReadAllText(jsonFileName);
                    // If the stored JSON has no UsageHistory object, the next line throws and the
                    // method leaves through the catch without rewriting the file.
                    usageInfo = SerializeUtils.Deserialize<UsageInfoHistory>(historyData);
                    if (usageInfo.UsageHistory.InkLevels == null)
                    {
                        usageInfo.UsageHistory.InkLevels = new List<InkLevelsHistory>();
                    }
                    if (usageInfo.UsageHistory.InkLevels.Count == 0)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Add the new InkLevels node and history.");
                        usageInfo.UsageHistory.InkLevels.Add(new InkLevelsHistory() { D = ConsumableConfigDynModifyTime, C = cartridges });
                    }
                    else
                    {
                        // Only the last entry is compared, so the list is expected to stay in
                        // append order.
                        InkLevelsHistory lastInkLevelsInfo = usageInfo.UsageHistory.InkLevels.Last();
                        DateTime tempDt = Convert.ToDateTime(lastInkLevelsInfo.D, new CultureInfo("en-US"));

                        // A strictly later day is needed. A second change on the same day, or a
                        // write time on an earlier day, adds nothing, though the file is still
                        // rewritten below.
                        if (Convert.ToDateTime(ConsumableConfigDynModifyTime, new CultureInfo("en-US")) > tempDt)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Add the new ink level history.");
                            usageInfo.UsageHistory.InkLevels.Add(new InkLevelsHistory() { D = ConsumableConfigDynModifyTime, C = cartridges });
                        }
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Create UsageHistory.json file and add ink level history.");
                    // A new file holds only the serial number and the ink list;
                    // BuildPaperCountsHistory creates its own lists later when it finds them null.
                    usageInfo = new UsageInfoHistory();
                    usageInfo.UsageHistory = new UsageInfo();
                    usageInfo.UsageHistory.InkLevels = new List<InkLevelsHistory>();
                    usageInfo.UsageHistory.PrinterSerial = serialNumber;
                    usageInfo.UsageHistory.InkLevels.Add(new InkLevelsHistory() { D = ConsumableConfigDynModifyTime, C = cartridges });
                }
                //do serialization for usageHistory json file.
                string outputData = SerializeUtils.Serialize<UsageInfoHistory>(usageInfo);
                // Replaces the whole file with the merged result.
                File.WriteAllText(jsonFileName, outputData);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Exception in BuildInkLevelHistory method: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Reads the printer's total impression count from its usage XML, stores it under "pCount"
        /// and passes it to BuildPaperCountsHistory. Only the first TotalImpressions element under
        /// the expected path is used. If the file or the element is missing, neither the registry
        /// nor the history is changed.
        /// </summary>
        public static void SetPaperCount(string serialNumber, RegistryKey deviceKey)
        {
            string value = "0";
            try
            {
                string xmlFilename = mainFolder + serialNumber + "\\ProductUsageDyn.xml";
                if (File.Exists(xmlFilename))
                {
                    XmlDocument xmlFile = new XmlDocument();
                    xmlFile.Load(xmlFilename);
                    XmlNamespaceManager ns = new System.Xml.XmlNamespaceManager(xmlFile.NameTable);
                    // Registers each root attribute as a namespace binding, so "xmlns:pudyn" gives
                    // the prefix "pudyn". An attribute without a colon, such as a plain xmlns,
                    // throws on index 1, is caught, and is bound under "ccdyn" instead.
                    foreach (XmlAttribute attr in xmlFile.DocumentElement.Attributes)
                    {
                        string namespaceName = "ccdyn";
                        try
                        {
                            namespaceName = attr.Name.Split(new Char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[1];
                        }
                        catch (Exception e)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Exception when trying to get prefix 'ccdyn' for printer " + serialNumber + " : " + e.Message);
                        }
                        ns.AddNamespace(namespaceName, attr.Value);
                    }
                    // Needs the root to declare both the pudyn and dd prefixes; an undeclared
                    // prefix makes SelectNodes throw, which ends in the outer catch.
                    XmlNodeList capacityList = xmlFile.SelectNodes("pudyn:ProductUsageDyn/pudyn:PrinterSubunit/dd:TotalImpressions", ns);
                    if (capacityList != null && capacityList.Count > 0)
                    {
                        XmlNode node = capacityList[0];
                        value = node.InnerText;
                        deviceKey.SetValue("pCount", value);
                        // The key is passed on so that changed event codes can be written to the
                        // same device key.
                        BuildPaperCountsHistory(serialNumber, value, deviceKey);
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Printer [" + serialNumber + "] : No ProductUsageDyn.xml file.");
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetPaperCount method:" + e.Message);
            }
        }

        /// <summary>
        /// Get the EventCodes info from the product log dyn xml file.
        /// We have to record the continuous change data periodies about the EventCode,and record the last one.
        /// Such as there has an error code , the history include jam,jam,ready, we can just record jam.
        /// As a , the history's eventcode incude no change like this: jam,ready,ready,we can record jam,plus the paper count.
        /// </summary>
        /// <param name="serialNumber"></param> the printer serial number.
        private static List<Tuple<string, string>> ParseEventCodes(string serialNumber)
        {
            // Each event gives a pair: its lower-cased EventCode and its TotalImpressions text, in
            // document order, with a missing element as an empty string. Returns an empty list
            // when the log file is absent; after an error it returns the pairs collected so far.
            string keyEventCode = string.Empty;
            string keyTotalImpressions = string.Empty;
            var eventCodes = new List<Tuple<string, string>>();
            try
            {
                string xmlFilename = mainFolder + serialNumber + "\\ProductLogsDyn.xml";
                if (File.Exists(xmlFilename))
                {
                    XmlDocument xmlFile = new XmlDocument();
                    xmlFile.Load(xmlFilename);
                    XmlNamespaceManager ns = new System.Xml.XmlNamespaceManager(xmlFile.NameTable);
                    // Uses the same prefix registration as SetPaperCount; the query below needs
                    // pldyn and dd declared on the root.
                    foreach (XmlAttribute attr in xmlFile.DocumentElement.Attributes)
                    {
                        string namespaceName = "ccdyn";
                        try
                        {
                            namespaceName = attr.Name.Split(new Char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[1];
                        }
                        catch (Exception e)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Exception when trying to get prefix 'ccdyn' for printer " + serialNumber + " : " + e.Message);
                        }
                        ns.AddNamespace(namespaceName, attr.Value);
                    }

                    XmlNodeList nodeList = xmlFile.SelectNodes("pldyn:ProductLogsDyn/pldyn:EventLog/pldyn:Event", ns);
                    if (nodeList != null && nodeList.Count > 0)
                    {
                        foreach (XmlNode node in nodeList)
                        {
                            keyEventCode = node.SelectSingleNode("dd:EventCode", ns) != null ? node.SelectSingleNode("dd:EventCode", ns).InnerText.ToLower() : "";
                            keyTotalImpressions = node.SelectSingleNode("dd:TotalImpressions", ns) != null ? node.SelectSingleNode("dd:TotalImpressions", ns).InnerText.ToLower() : "";
                            //there may have the same EventCode at the same day, so don't use dictionary.
                            eventCodes.Add(new Tuple<string, string>(keyEventCode, keyTotalImpressions));
                        }
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Printer [" + serialNumber + "] : No ProductlogsDyn.xml file.");
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetEventCode method:" + e.Message);
            }
            return eventCodes;
        }

        /// <summary>
        /// Build the UsageHistory data for Printer Usage,like paperCounts and eventCodes.
        /// </summary>
        /// <param name="serialNumber">printer sn</param>
        /// <param name="paperCount">printer paperCount</param>
        private static void BuildPaperCountsHistory(string serialNumber, string paperCount, RegistryKey deviceKey)
        {
            try
            {
                // Stays true unless this run adds an EventCodes entry; only then are event codes
                // pushed to the registry, after the file is saved.
                bool eventCodesUnchanged = true;
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("start build UsageHistory for printer:" + serialNumber);
                string jsonFileName = mainFolder + serialNumber + "\\UsageHistory.json";
                UsageInfoHistory usageInfo;
                // The usage XML's last write time, to the day, dates both the PaperCounts and the
                // EventCodes entries from this run.
                string ProductUsageDynModifyTime = File.GetLastWriteTime(mainFolder + serialNumber + "\\ProductUsageDyn.xml").ToString("d", new CultureInfo("en-US"));
                // Parsed before the file check; when the history file does not exist yet, the
                // result goes unused.
                var tuples = ParseEventCodes(serialNumber);

                if (File.Exists(jsonFileName))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Userhistory.json is existed, Start to update the  Userhistory.json");
                    string historyData = File.ReadAllText(jsonFileName);
                    usageInfo = SerializeUtils.Deserialize<UsageInfoHistory>(historyData);

                    // deal with paperCounts
                    if (usageInfo.UsageHistory.PaperCounts == null)
                    {
                        usageInfo.UsageHistory.PaperCounts = new List<Capacity>();
                    }
                    if (usageInfo.UsageHistory.PaperCounts.Count == 0)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Add the new PaperCounts node and history.");
                        usageInfo.UsageHistory.PaperCounts.Add(new Capacity() { D = ProductUsageDynModifyTime, C = paperCount });
                    }
                    else
                    {
                        Capacity lastCapacityInfo = usageInfo.UsageHistory.PaperCounts.Last();
                        DateTime tempDt = Convert.ToDateTime(lastCapacityInfo.D, new CultureInfo("en-US"));
                        // A new count is added only for a later day than the last entry; changes
                        // on the same day are dropped.
                        if (Convert.ToDateTime(ProductUsageDynModifyTime, new CultureInfo("en-US")) > tempDt)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("Add the new papercounts history.");
                            usageInfo.UsageHistory.PaperCounts.Add(new Capacity() { D = ProductUsageDynModifyTime, C = paperCount });
                        }
                    }

                    //deal with usagehistory eventcodes
                    if (usageInfo.UsageHistory.EventCodes == null)
                    {
                        usageInfo.UsageHistory.EventCodes = new List<EventCode>();
                    }
                    if (usageInfo.UsageHistory.EventCodes.Count == 0)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Add the eventCodes node for new added printer:" + serialNumber);
                        if (tuples.Count() != 0)
                        {
                            eventCodesUnchanged = false;
                            // Each pair becomes code(impressions) and exact repeats are removed,
                            // so events (jam,100), (jam,100), (ready,120) give
                            // "jam(100),ready(120)".
                            usageInfo.UsageHistory.EventCodes.Add(new EventCode() { D = ProductUsageDynModifyTime, C = string.Join(",", tuples.Select(item => item.Item1 + "(" + item.Item2 + ")").Distinct()) });
                        }
                    }
                    else
                    {
                        EventCode lastEventCodes = usageInfo.UsageHistory.EventCodes.Last();
                        DateTime tempDt = Convert.ToDateTime(lastEventCodes.D, new CultureInfo("en-US"));
                        // Event codes follow the same later-day rule as paper counts.
                        if (Convert.ToDateTime(ProductUsageDynModifyTime, new CultureInfo("en-US")) > tempDt)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage("update new EventCodes for printer:" + serialNumber);
                            StringBuilder strBuilder = new StringBuilder();
                            // Walks the log in order and stops at the first entry already in the
                            // last stored string; entries before it count as new. With a last
                            // value of "jam(100)" and events paper(150), jam(100), x(200), only
                            // "paper(150)" is collected. The check is a substring search on the
                            // stored text, not a match on whole entries.
                            foreach (var item in tuples)
                            {
                                string eventCodeEntry = item.Item1 + "(" + item.Item2 + ")";
                                if (lastEventCodes.C.Contains(eventCodeEntry))
                                {
                                    break;
                                }
                                else
                                {
                                    eventCodesUnchanged = false;
                                    // Skips an entry already collected in this run, again by
                                    // substring search on the text built so far.
                                    if (!strBuilder.ToString().Contains(eventCodeEntry))
                                    {
                                        strBuilder.Append(eventCodeEntry + ",");
                                    }
                                }
                            }

                            // If the first event was already recorded, nothing is collected and no
                            // entry is added.
                            if (eventCodesUnchanged == false)
                            {
                                // Removes the trailing comma left by appending "entry," each time.
                                string newEventCodes = strBuilder.ToString().TrimEnd(',');
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("updated new eventCodes:" + newEventCodes);
                                usageInfo.UsageHistory.EventCodes.Add(new EventCode() { D = ProductUsageDynModifyTime, C = newEventCodes });
                            }
                        }
                    }
                }
                else
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("Create UsageHistory.json file and add paperCounts、Eventcodes");
                    // A newly created file holds only the paper count; the next run that finds the
                    // file creates EventCodes and fills it from the log. This run leaves the
                    // registry event codes unchanged.
                    usageInfo = new UsageInfoHistory();
                    usageInfo.UsageHistory = new UsageInfo();
                    usageInfo.UsageHistory.PaperCounts = new List<Capacity>();
                    usageInfo.UsageHistory.PrinterSerial = serialNumber;
                    usageInfo.UsageHistory.PaperCounts.Add(new Capacity() { D = ProductUsageDynModifyTime, C = paperCount });
                }
                //do serialization for usageHistory json file.
                string outputData = SerializeUtils.Serialize<UsageInfoHistory>(usageInfo);
                File.WriteAllText(jsonFileName, outputData);

                //set the eventcodes info before send the data to cloud.
                if (eventCodesUnchanged == false)
                {
                    SetEventCodes(deviceKey, usageInfo.UsageHistory.EventCodes, serialNumber);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in BuildPaperCountsHistory method: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the newest event-code entry to the registry as a comma-separated list of distinct
        /// codes with the impression counts removed. For "jam(100),jam(120),ready(130)" the value
        /// becomes "jam,ready". An empty list leaves the key as it is.
        /// </summary>
        private static void SetEventCodes(RegistryKey deviceKey, List<EventCode> eventCodes, string sn)
        {
            try
            {
                if (eventCodes.Count() == 0)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("no event codes generated for printer: " + sn + ",so not set eventcodes key");
                    return;
                }

                string values = eventCodes.Last().C;
                // Cuts each entry at its last '(', so a code that contains parentheses keeps them.
                // An entry with no '(' makes Substring throw, and the key is then left unchanged.
                var items = values.Split(',').Select(item => item.Substring(0, item.LastIndexOf("("))).Distinct().ToList();

                // With one code or several, the value written is the comma-joined distinct list.
                if (items.Count() == 1)
                {
                    string item = items[0];
                    deviceKey.SetValue("EventCodes", item);
                }
                else if (items.Count() > 1)
                {
                    string item = string.Join(",", items);
                    deviceKey.SetValue("EventCodes", item);
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetEventCodes method: " + e.Message);
            }
        }

        /// <summary>
        /// Groups paper-count entries into runs of consecutive entries from the same calendar
        /// month, keyed 0, 1, 2 in order of appearance. For entries in months A, A, B, A the keys
        /// hold [A, A], [B], [A], because only a change from the current run's month starts a new
        /// group. Dates must be in M/d/yyyy form, which matches the en-US short date the history
        /// builders store; an empty list throws at index 0 and is caught.
        /// </summary>
        private static void SetPrintHistory(RegistryKey device, List<Capacity> paperCounts)
        {
            try
            {
                Dictionary<int, IList<Capacity>> pair = new Dictionary<int, IList<Capacity>>();
                DateTime initalday = DateTime.ParseExact(paperCounts[0].D, "M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                int index = 0;
                IList<Capacity> countsInfo = new List<Capacity>();
                foreach (Capacity countsItem in paperCounts)
                {
                    DateTime tempDate = DateTime.ParseExact(countsItem.D, "M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    bool sameMonth = tempDate.Year == initalday.Year && tempDate.Month == initalday.Month;
                    if (sameMonth)
                    {
                        countsInfo.Add(countsItem);
                        // The dictionary entry is set on every item, so a group holding a single
                        // entry is still stored.
                        pair[index] = countsInfo;
                    }
                    else
                    {
                        index++;
                        initalday = DateTime.ParseExact(countsItem.D, "M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                        countsInfo = new List<Capacity>();
                        countsInfo.Add(countsItem);
                        pair[index] = countsInfo;
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in SetPrintHistory method: " + e.Message);
            }
        }

        /// <summary>
        /// Get node list from the dyn file.
        /// </summary>
        /// <param name="serialNumber"></param> printer sn
        /// <param name="nsmgr"></param> XmlNamespaceManager
        /// <returns>XmlNodeList</returns>
        public static XmlNodeList GetNodeListFromDynFile(string serialNumber, ref XmlNamespaceManager nsmgr)
        {
            // Returns null, not an empty list, when the file is missing or loading fails, so
            // callers must check for null; nsmgr is assigned only once the document has loaded.
            XmlNodeList consumableNodes = null;
            try
            {
                string xmlFilename = mainFolder + serialNumber + "\\ConsumableConfigDyn.xml";
                if (!File.Exists(xmlFilename))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("ConsumableConfigDyn.xml file not exist for " + serialNumber);
                    return consumableNodes;
                }

                XmlDocument xmlFile = new XmlDocument();
                xmlFile.Load(xmlFilename);
                nsmgr = new XmlNamespaceManager(xmlFile.NameTable);
                //Initialize NameSpaceManager with namespaceName as key and URI as value
                foreach (XmlAttribute attr in xmlFile.DocumentElement.Attributes)
                {
                    // Takes the prefix from the attribute name, so xmlns:dd gives dd. A plain
                    // xmlns has no second part, throws, and is registered as ccdyn, the prefix the
                    // query below uses.
                    string namespaceName = "ccdyn";
                    try
                    {
                        namespaceName = attr.Name.Split(new Char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[1];
                    }
                    catch (Exception e)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("Exception when trying to get prefix 'ccdyn' for " + serialNumber + ": " + e.Message);
                    }
                    nsmgr.AddNamespace(namespaceName, attr.Value);
                }
                // Selects only the ConsumableInfo elements directly under the root, in document
                // order.
                consumableNodes = xmlFile.DocumentElement.SelectNodes("ccdyn:ConsumableInfo", nsmgr);
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetNodeListFromDynFile method: " + e.Message);
            }
            return consumableNodes;
        }
    }

    /// <summary>
    /// Builds path strings on demand: each property computes its value on every read by adding to
    /// another property, so no result is cached.
    /// </summary>
    public static class ConstantPaths
    {
        /// <summary>
        /// HP_HKLM passes false and HP_HKCU passes true to the same Common call, and every registry
        /// path here under HKLM builds on HP_HKLM.
        /// </summary>
        public static string HP_HKLM
        {
            get
            {
                return Common.GetValidHPRegPath(false);
            }
        }
        public static string HP_HKCU
        {
            get
            {
                return Common.GetValidHPRegPath(true);
            }
        }
        /// <summary>
        /// Appended with no separator, unlike the children below, which add a leading backslash;
        /// Devices_HKCU likewise appends directly to HP_HKCU.
        /// </summary>
        public static string HPSA_HKLM { get { return HP_HKLM + "HPActiveSupport"; } }
        public static string HPHC_HKLM { get { return HPSA_HKLM + "\\HPHC"; } }
        public static string HPSF_HKLM { get { return HPSA_HKLM + "\\HPSF"; } }
        public static string Contact_Option_HKLM { get { return HPSF_HKLM + "\\ContactOption"; } }

        public static string Devices_HKLM { get { return HPSA_HKLM + "\\Devices"; } }
        public static string Devices_HKCU { get { return HP_HKCU + "HPSF\\Devices"; } }

        /// <summary>
        /// Ends with a trailing backslash, unlike the other registry paths here.
        /// </summary>
        public static string Warranty_HKLM { get { return HPSF_HKLM + "\\Warranty\\"; } }
        public static string Targeting_HKLM { get { return HPSF_HKLM + "\\Targeting"; } }
        public static string HPPath { get { return Common.GetProgramFilesPath() + "\\MellaDor"; } }
        public static string MainAppPath { get { return Common.MainAppPath; } }
        public static string FrameworkPath { get { return Common.FrameworkPath; } }
        public static string ProgramDataPath { get { return Common.ProgramDataPath() + "\\MellaDor"; } }
        public static string Fwork_PrgramData { get { return ProgramDataPath + "\\IXVEVO Support Framework"; } }
        /// <summary>
        /// Its trailing backslash lets ProductUsage append a serial number directly.
        /// </summary>
        public static string Device_ProgramData { get { return Fwork_PrgramData + "\\Devices\\"; } }
        /// <summary>
        /// MainAppPath and FrameworkPath are joined to their folder names with no separator added
        /// here.
        /// </summary>
        public static string Resources_MainApp { get { return MainAppPath + "Resources"; } }
        public static string Modules_Framework { get { return FrameworkPath + "Modules"; } }
    }
}

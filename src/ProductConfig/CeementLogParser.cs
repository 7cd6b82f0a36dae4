/*
 * Builds a serialized battery and storage health report from three inputs: event-log records that
 * match a provider and event ID at or after a given time, a battery-check XML file, and an earlier
 * report passed in as text. Disk records are collected first, and a d5 value of "52" on any of
 * them ends the call with an empty string. Failing batteries produce current events, and earlier
 * events for the other battery slot can be sent again. When no battery failed, earlier battery
 * events are refreshed from current data. Storage follows the same pattern, unless
 * isWindiagInstalled is false, in which case earlier storage events are copied through unchanged.
 * The result is serialized only when at least one event exists, and any exception yields an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Service.Utilities;

namespace ProductConfig
{
    /// <summary>
    /// Static parser that turns event-log, file and earlier-report data into one serialized
    /// BatteryHDDEvents text for a single call, keeping no state between calls.
    /// </summary>
    public class CeementLogParser
    {
        /// <summary>
        /// Returns the serialized report, or an empty string when there are no events, when a disk
        /// record carries d5 "52", or when anything throws. previousEvents is an earlier report in
        /// the caret-for-comma form that GetPreviousEvents undoes.
        /// </summary>
        public static string Parse(string dateTime, string previousEvents, bool isSimulate = false, bool isWindiagInstalled = true)
        { 
            // Stays empty unless serialization at the end runs, so an empty string is the common
            // "nothing to report" result.
            var eventData = string.Empty;
            try
            {

                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Enter the ParseCeementLog method");
                IList<Event> events = new List<Event>();
                var logName = "IXVEVO Diagnostics";
                // Keeps only records from provider "CEEment" with event ID 134 and a SystemTime at
                // or after dateTime. dateTime is placed inside single quotes in the XPath text, so
                // it must be in a form that compares correctly there and must not contain a quote.
                var eventRecords = EventRecords.GetEventRecords(logName, "*[System/Provider/@Name=\"CEEment\"] and *[System/EventID=\"134\"] and *[System/TimeCreated/@SystemTime >='" + dateTime + "']");
                var recordsCount = eventRecords.Count();

                if (recordsCount >= 0)
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage($"the event records count is {recordsCount}");
                    // Counts disk records only for the debug log below; no decision depends on it.
                    var diskCount = 0;
                    IList<Dictionary<string, string>> batteryAttributes = new List<Dictionary<string,string>>();
                    IList<Dictionary<string, string>> hddAttributes = new List<Dictionary<string, string>>();
                    foreach (EventRecord er in eventRecords)
                    {

                        // Each record becomes a key/value dictionary. Only dictionaries with a
                        // "d5" key are treated as disk results and kept for the storage pass.
                        var attribues = EventRecords.GetCEEmentAttributes(er);
                       if (attribues.Keys.Contains("d5"))
                        {
                            diskCount += 1;
                            hddAttributes.Add(attribues);
                            // A d5 of "52" on any disk record returns at once with an empty
                            // string, so the whole call reports nothing, not even events from
                            // earlier records.
                            if(attribues["d5"]== "52")
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("hdd test cancel not run test");
                                return eventData;
                                
                            }
                        }
                    }

                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage($"diskCount is:{diskCount}");
                    var logFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\IXVEVO Support Framework\Logs\Application\BatteryCheck\BCROut.xml";
                    // Battery results come from this XML file under the common application data
                    // folder, not from the event log.
                    batteryAttributes = EventRecords.GetBCROutAttributes(logFilePath);
                    // Simulate mode replaces both lists with generated attributes, dropping the
                    // real disk and battery data. The early "52" return above has already run on
                    // the real records.
                    if (isSimulate)
                    {
                        hddAttributes = EventRecords.GetSimulateCEEmentAttributes(false);
                        batteryAttributes = EventRecords.GetSimulateCEEmentAttributes();
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage($"enter into the simulate mode,hddcount is:{hddAttributes.Count},batterycount is:{batteryAttributes.Count}");
                    }

                    // Earlier report parsed into events; this is an empty list when previousEvents
                    // is null or empty.
                    var previousEvent = GetPreviousEvents(previousEvents);
                    var batteryFailed = false;
                    // Counts batteries whose FailureID is not "OK". Every battery dictionary must
                    // have FailureID, ResultCode and instance keys, or the lookup throws and the
                    // outer catch returns an empty string. A count of exactly 2 means both slots
                    // are failing now, and that turns off the re-sending of the other slot's
                    // earlier event below.
                    var logFailOnceCount = batteryAttributes.Where(attribute => attribute["FailureID"] != "OK").Count();
                    foreach (var batteryAttribute in batteryAttributes)
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage("begin parse the batteryAttributes");
                        var category = "Battery.Health";
                        // Timestamp is the current UTC time to the second, in
                        // year-month-dayThour:minute:secondZ form with two-digit month, day and
                        // time fields.
                        var eventDate = DateTime.Now.ToUniversalTime();
                        var date = string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z", eventDate.Year, eventDate.Month.ToString("D2"), eventDate.Day.ToString("D2"), eventDate.Hour.ToString("D2"), eventDate.Minute.ToString("D2"), eventDate.Second.ToString("D2"));

                        var fId = batteryAttribute["FailureID"]; 
                        // ResultCode is hex with a trailing "h": "3h" becomes 3, and "40h" becomes
                        // "40" and then 64.
                        var value = Convert.ToInt32(batteryAttribute["ResultCode"].Replace("h", ""), 16);
                        // True when the earlier report holds any battery event at all.
                        var lastEvent = previousEvent.Where(e => e.Category == "Battery.Health").Count() != 0;

                        // Codes 0 to 4 count as healthy. Any other code marks the batteries as
                        // failed for this call, which skips the healthy-battery block after the
                        // loop.
                        var hasNoErr = (0 <= value && value <= 4);
                        if (!hasNoErr)
                        {
                            batteryFailed = true;
                            string eId = null;
                            string instance = batteryAttribute["instance"];
                            // Codes 32–36 and 48–52 leave the error ID null. Codes 64–66, 68–73
                            // and 112–116 get "601" for instance "0" and "602" otherwise. Other
                            // failing codes, such as 5 or 67, also leave it null.
                            if ((32 <= value && value <= 36) || (48 <= value && value <= 52))
                            {
                                eId = null;
                            }
                            else
                            {
                                if ((64 <= value && value <= 66) || ((68 <= value && value <= 73) || (112 <= value && value <= 116)))
                                {
                                    eId = (instance == "0" ? "601" : "602");
                                }
                            }
                            // For instance "0", the current event is added before the earlier
                            // slot-1 events; for instance "1", the order is reversed. Any other
                            // instance value sets the failure flag but adds no event.
                            if (instance == "0")
                            {

                                var serialNumber = batteryAttribute["SerialNumber"];
                                var logValue = Convert.ToInt32(batteryAttribute["ResultCode"].Replace("h", ""), 16).ToString();
                                var indexInstance = "0";
                                events.Add(new Event() { Category = category, Value = logValue, EventDate = date, ErrorId = eId, FailureId = fId, ComponentSN = serialNumber,Index= indexInstance });
                                // Earlier events for the other slot are sent again only when an
                                // earlier battery event exists and the two batteries are not both
                                // failing now.
                                if (lastEvent&& logFailOnceCount != 2)
                                {
                                    var StoreValues = previousEvent.Where(e => e.Category == "Battery.Health").ToList();
                                    foreach (var item in StoreValues)
                                    {
                                        var index = item.Index;
                                        // Contains matches any index that has the digit in it, so
                                        // "10" or "21" would also count as slot 1.
                                        if (index.Contains("1"))
                                        {
                                            // If current data shows slot 1 with an OK FailureID,
                                            // the earlier event is re-sent with error and failure
                                            // IDs reset to "0". Otherwise its old IDs are kept.
                                            // Its old value, date and serial are kept in both
                                            // cases.
                                            var otherBatteryOk = batteryAttributes.Where(b => b["instance"] == "1" && b["FailureID"].Contains("OK")).Count() != 0;
                                            var tmpErrid = "0";
                                            var tmpFailId = "0";
                                            if (!otherBatteryOk)
                                            {
                                                tmpErrid = item.ErrorId;
                                                tmpFailId = item.FailureId;
                                            }
                                            var category2 = item.Category;
                                            var value2 = item.Value;
                                            var eventDate2 = item.EventDate;
                                            var sn2 = item.ComponentSN;

                                            events.Add(new Event() { Category = category2, Value = value2, EventDate = eventDate2, ErrorId = tmpErrid, FailureId = tmpFailId, ComponentSN = sn2, Index = index });
                                        }
                                    }
                                }
                            }
                            else if (instance == "1")
                            {
                                // Same re-send rule as for instance "0", mirrored to look for
                                // earlier slot-0 events.
                                if (lastEvent&& logFailOnceCount != 2)
                                {
                                    var StoreValues = previousEvent.Where(e => e.Category == "Battery.Health").ToList();
                                    foreach (var item in StoreValues)
                                    {
                                        var index = item.Index;
                                        if (index.Contains("0"))
                                        {
                                            // Slot 0 counts as recovered only if a current
                                            // instance-"0" battery has a FailureID containing
                                            // "OK".
                                            var otherBatteryOk = batteryAttributes.Where(b => b["instance"] == "0" && b["FailureID"].Contains("OK")).Count() != 0;
                                            var tmpErrid = "0";
                                            var tmpFailId = "0";
                                            if (!otherBatteryOk)
                                            {
                                                tmpErrid = item.ErrorId;
                                                tmpFailId = item.FailureId;
                                            }
                                            var category2 = item.Category;
                                            var value2 = item.Value;
                                            var eventDate2 = item.EventDate;
                                            var sn2 = item.ComponentSN;

                                            events.Add(new Event() { Category = category2, Value = value2, EventDate = eventDate2, ErrorId = tmpErrid, FailureId = tmpFailId, ComponentSN = sn2, Index = index });
                                        }
                                    }
                                }
                                var indexInstance = "1";
                                var logValue = Convert.ToInt32(batteryAttribute["ResultCode"].Replace("h", ""), 16).ToString();
                                var serialNumber = batteryAttribute["SerialNumber"];

                                // The current slot-1 event goes after any re-sent slot-0 events.
                                events.Add(new Event() { Category = category, Value = logValue, EventDate = date, ErrorId = eId, FailureId = fId, ComponentSN = serialNumber, Index = indexInstance });
                            }
                        }
                    }
                    // With no failing battery, the output holds one battery event per earlier
                    // battery event, not one per current battery. With no earlier battery events,
                    // no battery event is reported.
                    if (!batteryFailed)
                    {
                        var StoreValues = previousEvent.Where(e => e.Category == "Battery.Health").ToList();

                        var storeValuesCount = StoreValues.Count();
                        var batteryCategory = "Battery.Health";
                        var eventDate = DateTime.Now.ToUniversalTime();
                        var date = string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z", eventDate.Year, eventDate.Month.ToString("D2"), eventDate.Day.ToString("D2"), eventDate.Hour.ToString("D2"), eventDate.Minute.ToString("D2"), eventDate.Second.ToString("D2"));

                        foreach (var item in StoreValues)
                        {
                            var value = item.Value;
                            var sn = item.ComponentSN;
                            var index = item.Index;
                            var failureId = string.Empty;
                            // An index containing "0" is matched to current instance "0", and
                            // anything else to instance "1". When no current battery matches, the
                            // earlier value and serial are kept with an empty failure ID.
                            if (index.Contains("0"))
                            {
                                var battery = batteryAttributes.FirstOrDefault(b => b.Keys.Contains("instance") && b["instance"] == "0");
                                if (battery != null)
                                {
                                    sn = battery["SerialNumber"];
                                    value = Convert.ToInt32(battery["ResultCode"].Replace("h", ""), 16).ToString();
                                    failureId = battery["FailureID"];
                                }
                            }
                            else
                            {
                                var battery = batteryAttributes.FirstOrDefault(b => b.Keys.Contains("instance") && b["instance"] == "1");
                                if (battery != null)
                                {
                                    sn = battery["SerialNumber"];
                                    value = Convert.ToInt32(battery["ResultCode"].Replace("h", ""), 16).ToString();
                                    failureId = battery["FailureID"];
                                }
                            }
                            // The error ID is always "0" here, and the date is now rather than the
                            // earlier event's date.
                            events.Add(new Event() { Category = batteryCategory, Value = value, EventDate = date, ErrorId = "0", FailureId = failureId, ComponentSN = sn, Index = index });
                        }
                    }

                    // When isWindiagInstalled is false, the disk records are ignored and earlier
                    // storage events are appended unchanged.
                    if (!isWindiagInstalled)
                    {
                        var storeValues = previousEvent.Where(e => e.Category == "Storage.Health").ToList();
                        if (storeValues.Count != 0)
                        {
                            // events is typed as IList, so it is copied to a List to use AddRange,
                            // and the copy replaces it.
                            var tmpList = events.ToList();
                            tmpList.AddRange(storeValues);
                            events = tmpList;
                        }
                    }
                    else
                    {
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage($"begin parse the hddAttributes");
                        var lastEvent = previousEvent.Where(e => e.Category == "Storage.Health").Count() != 0;
                        var dellEvent = false;
                        // Counts disks with a "z0" key. A count of exactly 2 turns off the
                        // re-sending of the other disk's earlier event, as with batteries.
                        var badHddCount = hddAttributes.Where(attribute => attribute.Keys.Contains("z0")).Count();
                        if (DebugLog.IsDebug)
                            DebugLog.LogDebugMessage($"the bad hdd count is {badHddCount}");
                        foreach (var hddAttribute in hddAttributes)
                        {
                            var category = "Storage.Health";
                            // A missing z0 or e0 becomes "0". An fId of "0" means the record is
                            // treated as healthy and adds no event.
                            var fId = hddAttribute.Keys.Contains("z0") ? hddAttribute["z0"] : "0";
                            var eId = hddAttribute.Keys.Contains("e0") ? hddAttribute["e0"] : "0";
                            var eventDate = DateTime.Now.ToUniversalTime();
                            var date = string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z", eventDate.Year, eventDate.Month.ToString("D2"), eventDate.Day.ToString("D2"), eventDate.Hour.ToString("D2"), eventDate.Minute.ToString("D2"), eventDate.Second.ToString("D2"));

                            // Serial comes from z32 and value from z38 only when z0 is present. A
                            // record with z0 but without those keys throws, and the outer catch
                            // turns that into an empty result.
                            var serialNumber = hddAttribute.Keys.Contains("z0") ? hddAttribute["z32"] : "0";
                            // Disk slot comes from z31 and defaults to "0".
                            var indexInstance = hddAttribute.Keys.Contains("z31") ? hddAttribute["z31"] : "0";


                            // Only failing disks in slot "0" or "1" add events. Other slot values
                            // still set the flag below but add nothing.
                            if (fId != "0")
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage($"bad hdd is:{serialNumber}");
                                // Once set, the no-failure block after the loop is skipped for
                                // this call.
                                dellEvent = true;
                                if (indexInstance == "0")
                                {
                                    var logValue = hddAttribute.Keys.Contains("z0") ? hddAttribute["z38"] : "0";

                                    events.Add(new Event() { Category = category, Value = logValue, EventDate = date, ErrorId = eId, FailureId = fId, ComponentSN = serialNumber, Index = indexInstance });
                                    if (lastEvent && badHddCount != 2)
                                    {
                                        var StoreValues = previousEvent.Where(e => e.Category == "Storage.Health").ToList();
                                        foreach (var item in StoreValues)
                                        {
                                            var index = item.Index;
                                            if (index.Contains("1"))
                                            {
                                                // Unlike the battery rule, this checks only whether
                                                // disk slot 1 appears in the current results at all.
                                                // If it does, the earlier event is re-sent with
                                                // value, error and failure all "0". If it does not,
                                                // the earlier value and IDs are kept.
                                                var otherDiskInResults = hddAttributes.Where(h => h.Keys.Contains("z31") && h["z31"] == "1").Count() != 0;
                                                var tmpErrid = "0";
                                                var tmpFailId = "0";
                                                var tmpValue = "0";
                                                if (!otherDiskInResults)
                                                {
                                                    tmpValue = item.Value;
                                                    tmpErrid = item.ErrorId;
                                                    tmpFailId = item.FailureId;
                                                }
                                                var category2 = item.Category;
                                                var eventDate2 = item.EventDate;
                                                var sn2 = item.ComponentSN;

                                                events.Add(new Event() { Category = category2, Value = tmpValue, EventDate = eventDate2, ErrorId = tmpErrid, FailureId = tmpFailId, ComponentSN = sn2, Index = index });
                                            }
                                        }
                                    }
                                }
                                else if (indexInstance == "1")
                                {
                                    if (lastEvent && badHddCount != 2)
                                    {
                                        var StoreValues = previousEvent.Where(e => e.Category == "Storage.Health").ToList();
                                        foreach (var item in StoreValues)
                                        {
                                            var index = item.Index;
                                            if (index.Contains("0"))
                                            {
                                                // Mirrored check for disk slot 0 in the current
                                                // results.
                                                var otherDiskInResults = hddAttributes.Where(h => h.Keys.Contains("z31") && h["z31"] == "0").Count() != 0;
                                                var tmpErrid = "0";
                                                var tmpFailId = "0";
                                                var tmpValue = "0";
                                                if (!otherDiskInResults)
                                                {
                                                    tmpValue = item.Value;
                                                    tmpErrid = item.ErrorId;
                                                    tmpFailId = item.FailureId;
                                                }
                                                var category2 = item.Category;

                                                var eventDate2 = item.EventDate;
                                                var sn2 = item.ComponentSN;
                                                
                                                events.Add(new Event() { Category = category2, Value = tmpValue, EventDate = eventDate2, ErrorId = tmpErrid, FailureId = tmpFailId, ComponentSN = sn2, Index = index });
                                            }
                                        }
                                    }
                                    var logValue = hddAttribute.Keys.Contains("z0") ? hddAttribute["z38"] : "0";

                                    events.Add(new Event() { Category = category, Value = logValue, EventDate = date, ErrorId = eId, FailureId = fId, ComponentSN = serialNumber, Index = indexInstance });
                                }

                            }
                        }

                        // No failing disk: each earlier storage event is re-sent with value and
                        // IDs "0" and its old date, and its serial is looked up through WMI.
                        if (!dellEvent)
                        {
                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage($"no error existed for hdd");
                            var hddCategory = "Storage.Health";
                            var StoreValues = previousEvent.Where(e => e.Category == "Storage.Health").ToList();

                            var storeValuesCount = StoreValues.Count();

                            if (DebugLog.IsDebug)
                                DebugLog.LogDebugMessage($"no error existed for hdd");
                            // An exception here stops at the item that failed and keeps the events
                            // already added. It is logged here and does not reach the outer catch.
                            try
                            {
                                foreach (var item in StoreValues)
                                {
                                    var sn = string.Empty;

                                    var index = item.Index;
                                    // Runs a new Win32_DiskDrive query for each earlier event. The
                                    // drive's Index property, trimmed, is compared as text with
                                    // the stored index, so stored "1" matches drive Index 1.
                                    var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_DiskDrive");
                                    var objectCollection = searcher.Get();
                                    if (objectCollection == null)
                                    {
                                        if (DebugLog.IsDebug)
                                            DebugLog.LogDebugMessage($"WMI objectCollection is null");
                                    }
                                    foreach (ManagementObject currentObject in objectCollection)
                                    {
                                        var i = currentObject["Index"].ToString().Trim();
                                        if (DebugLog.IsDebug)
                                            DebugLog.LogDebugMessage("WMI query Index:" + i);
                                        if (i == index)
                                        {
                                            // sn stays empty when no drive's Index matches.
                                            sn = Convert.ToString(currentObject["SerialNumber"]).Trim();
                                            if (DebugLog.IsDebug)
                                                DebugLog.LogDebugMessage("WMI query SN:" + sn);
                                            break;
                                        }
                                    }
                                    objectCollection.Dispose();
                                    searcher.Dispose();
                                    var eventDate2 = item.EventDate;
                                    var value2 = "0";
                                    var eId = "0";
                                    var fId = "0";

                                    events.Add(new Event() { Category = hddCategory, Value = value2, EventDate = eventDate2, ErrorId = eId, FailureId = fId, ComponentSN = sn, Index = index });
                                }
                            }
                            catch (Exception e)
                            {
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage("Exception in query wmi for storage:" + e.Message + e.StackTrace);
                            }
                        }

                    }
                    BatteryHDDEvents data = new BatteryHDDEvents();
                    data.Events = events;
                    // An empty events list leaves eventData as "", the same result as the cancel
                    // and exception paths.
                    if (events.Count != 0)
                    {
                        eventData = SerializeUtils.Serialize<BatteryHDDEvents>(data);
                    }
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage($"final event data is:{eventData}");
                }

            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in parse method:" + e.Message);
                // Any exception discards all events gathered so far.
                eventData = "";
            }


            return eventData;
        }

        /// <summary>
        /// Undoes the storage form of an earlier report, in which commas were replaced by "^", and
        /// then deserializes it. Parse errors propagate to Parse's catch.
        /// </summary>
        private static IList<Event> GetPreviousEvents(string previousEvents)
        {
            IList<Event> events = new List<Event>();

            if (!string.IsNullOrEmpty(previousEvents))
            {
                previousEvents = previousEvents.Replace("^", ",");
                var data = SerializeUtils.Deserialize<BatteryHDDEvents>(previousEvents);
                events = data.Events;
            }
            return events;
        } 
    }

    /// <summary>
    /// One reported health entry; every field is text. Index holds the slot, "0" or "1", or a WMI
    /// disk index. Data is never set in this file.
    /// </summary>
    public class Event
    {
        public string Index { get; set; }
        public string Category { get; set; }
        public string ComponentSN { get; set; }
        public string Value { get; set; }
        public string EventDate { get; set; }
        public string ErrorId { get; set; }
        public string FailureId { get; set; }
        public string Data { get; set; }
    }

    /// <summary>
    /// Root object that Parse serializes, and the same shape GetPreviousEvents reads back from an
    /// earlier report.
    /// </summary>
    public class BatteryHDDEvents
    {
        public IList<Event> Events { get; set; }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Xml;
using IXVEVO.SupportFramework.Common.Utilities;

namespace ProductConfig
{
    /// <summary>
    /// Results of the silent battery and disk tests: CEEment events of the Windows event log and the battery check's BCROut.xml.
    /// </summary>
    public static class EventRecords
    {
        /// <summary>
        /// The records of the log that match the XPath query; nothing when the log is missing.
        /// </summary>
        public static IEnumerable<EventRecord> GetEventRecords(string logName, string query)
        {
            var records = new List<EventRecord>();
            try
            {
                using (var reader = new EventLogReader(new EventLogQuery(logName, PathType.LogName, query)))
                {
                    for (EventRecord record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
                    {
                        records.Add(record);
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetEventRecords for " + logName + ": " + ex.Message);
            }
            return records;
        }

        /// <summary>
        /// The event data fields of a CEEment record by name (d5, z0, e0, z31, z32, z38...).
        /// </summary>
        public static Dictionary<string, string> GetCEEmentAttributes(EventRecord record)
        {
            var attributes = new Dictionary<string, string>();
            try
            {
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(record.ToXml());
                foreach (XmlNode data in doc.GetElementsByTagName("Data"))
                {
                    XmlAttribute name = data.Attributes["Name"];
                    if (name != null)
                        attributes[name.Value] = data.InnerText;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetCEEmentAttributes: " + ex.Message);
            }
            return attributes;
        }

        /// <summary>
        /// One dictionary per battery of the battery check result file: each element under the root gives its
        /// attributes and child elements by name (instance, ResultCode as 00h, FailureID, SerialNumber).
        /// An empty list when the file is missing.
        /// </summary>
        public static IList<Dictionary<string, string>> GetBCROutAttributes(string path)
        {
            var batteries = new List<Dictionary<string, string>>();
            try
            {
                if (!File.Exists(path))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage("No battery check result: " + path);
                    return batteries;
                }
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(path);
                foreach (XmlNode battery in doc.DocumentElement.ChildNodes)
                {
                    if (battery.NodeType != XmlNodeType.Element)
                        continue;
                    var attributes = new Dictionary<string, string>();
                    foreach (XmlAttribute attribute in battery.Attributes)
                        attributes[attribute.Name] = attribute.Value;
                    foreach (XmlNode child in battery.ChildNodes)
                    {
                        if (child.NodeType == XmlNodeType.Element)
                            attributes[child.Name] = child.InnerText;
                    }
                    batteries.Add(attributes);
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetBCROutAttributes: " + ex.Message);
            }
            return batteries;
        }

        /// <summary>
        /// The attribute sets of the simulate mode (SimulateEvent=True): two failed batteries, or two failed disks.
        /// </summary>
        public static IList<Dictionary<string, string>> GetSimulateCEEmentAttributes(bool isBattery = true)
        {
            var attributes = new List<Dictionary<string, string>>();
            for (int instance = 0; instance <= 1; instance++)
            {
                if (isBattery)
                {
                    attributes.Add(new Dictionary<string, string>
                    {
                        { "instance", instance.ToString() },
                        { "ResultCode", "40h" },
                        { "FailureID", "SIMULATE" + instance },
                        { "SerialNumber", "SIMBATTERY" + instance }
                    });
                }
                else
                {
                    attributes.Add(new Dictionary<string, string>
                    {
                        { "d5", "1" },
                        { "z0", "1" },
                        { "e0", "500" },
                        { "z31", instance.ToString() },
                        { "z32", "SIMDISK" + instance },
                        { "z38", "1" }
                    });
                }
            }
            return attributes;
        }
    }
}

using System.Collections.Generic;

namespace ProductConfig
{
    // Data of UsageHistory.json and BatteryHistory.json, serialised by JavaScriptSerializer (SerializeUtils).

    public class CapacityInfo
    {
        public string Capacity { get; set; }
        public string SerialNumber { get; set; }
    }

    public class BatteryHistory
    {
        public List<BatteryInfo> Batteries { get; set; }
    }

    public class BatteryInfo
    {
        public string CTLabel { get; set; }
        public List<Capacity> ChargeCapacity { get; set; }
    }

    /// <summary>
    /// One dated value of a history: D is the date, C the value.
    /// </summary>
    public class Capacity
    {
        /// <summary>
        /// D holds an en-US short date such as "1/1/2020".
        /// </summary>
        public string D { get; set; }
        public string C { get; set; }
    }

    public class EventCode
    {
        public string D { get; set; }
        /// <summary>
        /// C joins the event codes with their impression counts, e.g. "cc010(1830),a1120(1702)".
        /// </summary>
        public string C { get; set; }
    }

    /// <summary>
    /// N is the label code, L the level, S the state, M the product number of a cartridge.
    /// </summary>
    public class Cartridge
    {
        public string N { get; set; }
        public string L { get; set; }
        public string S { get; set; }
        public string M { get; set; }
    }

    public class InkToner
    {
        public string Type { get; set; }
        public Cartridge Cartridge { get; set; }
    }

    public class UsageInfoHistory
    {
        public UsageInfo UsageHistory { get; set; }
    }

    public class UsageInfo
    {
        public string PrinterSerial { get; set; }
        public List<InkLevelsHistory> InkLevels { get; set; }
        public List<Capacity> PaperCounts { get; set; }
        public List<EventCode> EventCodes { get; set; }
    }

    public class InkLevelsHistory
    {
        public string D { get; set; }
        /// <summary>
        /// One Cartridge per supply, all read at date D.
        /// </summary>
        public List<Cartridge> C { get; set; }
    }
}

using Microsoft.Win32;
using System.Management;

namespace ProductConfig
{
    /// <summary>
    /// One device sent to the warranty check. The host PC has IsPrimaryPC set and takes its serial
    /// from the registry or WMI. Other devices take SerialNumber from their registry subkey name.
    /// </summary>
    public class UserDevice
    {
        /// <summary>
        /// The device class to hold regkey
        /// </summary>
        public Microsoft.Win32.RegistryKey DeviceKey { get; set; }

        /// <summary>
        /// full serial number
        /// </summary>
        public string FullSerialNumber { get; set; }

        /// <summary>
        /// true for remote
        /// </summary>
        public bool IsRemote { get; set; }

        /// <summary>
        /// loc
        /// </summary>
        public string Location { get; set; }

        public string ProductAudience { get; set; }

        /// <summary>
        /// product line code
        /// </summary>
        public string ProductLineCode { get; set; }

        /// <summary>
        /// PN
        /// </summary>
        public string ProductNumber { get; set; }

        /// <summary>
        /// PT
        /// </summary>
        public string ProductType { get; set; }

        /// <summary>
        /// SN
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// true for the host pc
        /// </summary>
        public bool IsPrimaryPC {get;set;}
    }
}

/*
 * Reads a device's warranty and lifecycle dates from the local-machine registry, using
 * DateTime.MinValue for unknown. WSD, WED, CED and the message codes come from a key named by
 * FullSerialNumber under ConstantPaths.Warranty_HKLM, which CreateWarrantyKey opens fresh on each
 * read. LiveDate, ObsoleteDate and EOSDate come from a device key that GetRegkey opens once and
 * keeps on UserDevice.DeviceKey. Parsed dates are cached in private fields until CleanData resets
 * them, so reuse for another device needs CleanData or a new instance. GetDefaultEOS derives an
 * end-of-support date and writes the live and obsolete caches as a side effect.
 */
using Microsoft.Win32;
using System;

namespace ProductConfig
{
    /// <summary>
    /// Warranty Model or Context
    /// </summary>
    internal class Warranty
    {
        /// <summary>
        /// User device object
        /// </summary>
        public UserDevice UserDevice { get; set; }

        /// <summary>
        /// The device class to hold warranty key
        /// </summary>
        public Microsoft.Win32.RegistryKey DeviceKey { get; set; }

        /// <summary>
        /// MinValue means "not read yet or unknown". A cache field is only filled while it still
        /// holds MinValue, so the first successful parse stays until CleanData runs.
        /// </summary>
        private DateTime _CED = DateTime.MinValue;
        private DateTime _WSD = DateTime.MinValue;
        private DateTime _LiveDate = DateTime.MinValue;
        private DateTime _ObsoleteDate = DateTime.MinValue;
        private DateTime _OED = DateTime.MinValue;

        /// <summary>
        /// Init UserDevice if it's null
        /// </summary>
        private void InitUserDevice()
        {
            // Only a missing device is replaced. The empty strings let the key-path concatenation
            // and the IsNullOrEmpty serial checks work without null handling.
            if (this.UserDevice == null)
            {
                this.UserDevice = new UserDevice();
                this.UserDevice.SerialNumber = "";
                this.UserDevice.FullSerialNumber = "";
                this.UserDevice.ProductType = "";
                this.UserDevice.ProductLineCode = "";
                this.UserDevice.IsRemote = false;
                this.UserDevice.DeviceKey = null;
            }
        }

        /// <summary>
        /// Create the warranty registry key
        /// </summary>
        public RegistryKey CreateWarrantyKey()
        {
            InitUserDevice();
            // With an empty FullSerialNumber, the base warranty key itself is opened. OpenSubKey
            // with one argument opens the key read-only and returns null when it is missing;
            // callers dispose the result through using.
            string WarrantyRegistryKeyLocalMachine = ConstantPaths.Warranty_HKLM + this.UserDevice.FullSerialNumber;
            var warrantyRegistryKey = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(WarrantyRegistryKeyLocalMachine.Trim());
            return warrantyRegistryKey;
        }

        /// <summary>
        /// Clean dates
        /// </summary>
        public void CleanData()
        {
            _WSD = DateTime.MinValue;
            _WED = DateTime.MinValue;
            _CED = DateTime.MinValue;
            _LiveDate = DateTime.MinValue;
            _ObsoleteDate = DateTime.MinValue;
            _OED = DateTime.MinValue;
            // This UserDevice is not filled by InitUserDevice, so its strings stay null until the
            // caller assigns a device.
            this.UserDevice = new UserDevice();
        }

        /// <summary>
        /// Warranty Expiration Date
        /// </summary>
        private DateTime _WED = DateTime.MinValue;
        /// <summary>
        /// The key is opened on every read, even when the cached value is returned. The value is an
        /// eight-digit string: characters 0–3 are the year, 4–5 the month and 6–7 the day. Empty or
        /// "00000000" means unknown and is not cached, so it is read again next time. A non-string
        /// value, a shorter string or an impossible date throws, and the catch returns MinValue.
        /// </summary>
        public DateTime WED
        {
            get
            {
                try
                {
                    using (RegistryKey warrantyKey = CreateWarrantyKey())
                    {
                        //retreive the value in registry only once
                        if (_WED == DateTime.MinValue)
                        {
                            if (warrantyKey == null)
                                return DateTime.MinValue;

                            string strExpDate = (string)warrantyKey.GetValue("WED", "");

                            if (string.IsNullOrEmpty(strExpDate) || strExpDate.ToLowerInvariant() == "00000000")
                                return DateTime.MinValue;
                            //convert yyyyMMdd to DateTime with yyyy-MM-dd
                            _WED = new System.DateTime(Convert.ToInt32(strExpDate.Substring(0, 4)),
                                                        Convert.ToInt32(strExpDate.Substring(4, 2)),
                                                        Convert.ToInt32(strExpDate.Substring(6, 2)));
                        }

                        return _WED;
                    }

                }
                catch (Exception ex)
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Warranty End Date | Contract Expiration Date
        /// </summary>
        public DateTime CED
        {
            // Same read, parse and cache rules as WED, using the "CED" value.
            get
            {
                try
                {
                    using (RegistryKey warrantyKey = CreateWarrantyKey())
                    {
                        //retreive the value in registry only once
                        if (_CED == DateTime.MinValue)
                        {
                            if (warrantyKey == null)
                                return DateTime.MinValue;

                            string strExpDate = (string)warrantyKey.GetValue("CED", "");

                            if (string.IsNullOrEmpty(strExpDate) || strExpDate.ToLowerInvariant() == "00000000")
                                return DateTime.MinValue;
                            //convert yyyyMMdd to DateTime with yyyy-MM-dd
                            _CED = new System.DateTime(Convert.ToInt32(strExpDate.Substring(0, 4)),
                                                        Convert.ToInt32(strExpDate.Substring(4, 2)),
                                                        Convert.ToInt32(strExpDate.Substring(6, 2)));
                        }

                        return _CED;
                    }

                }
                catch (Exception ex)
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Warranty Start Date
        /// </summary>
        public DateTime WSD
        {
            // Same rules as WED, using the "WSD" value.
            get
            {
                try
                {
                    using (RegistryKey warrantyKey = CreateWarrantyKey())
                    {
                        //retreive the value in registry only once
                        if (_WSD == DateTime.MinValue)
                        {
                            if (warrantyKey == null)
                                return DateTime.MinValue;

                            string strExpDate = (string)warrantyKey.GetValue("WSD", "");

                            if (string.IsNullOrEmpty(strExpDate) || strExpDate.ToLowerInvariant() == "00000000")
                                return DateTime.MinValue;
                            //convert yyyyMMdd to DateTime with yyyy-MM-dd
                            _WSD = new System.DateTime(Convert.ToInt32(strExpDate.Substring(0, 4)),
                                                        Convert.ToInt32(strExpDate.Substring(4, 2)),
                                                        Convert.ToInt32(strExpDate.Substring(6, 2)));
                        }

                        return _WSD;
                    }

                }
                catch (Exception ex)
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// EOS date that replace EOS registry setting
        /// </summary>
        public DateTime EOS
        {
            get
            {
                // The default is computed before the stored value is checked. So every EOS read
                // also runs GetDefaultEOS, which may fill the live and obsolete caches.
                DateTime defaultEOSDate = GetDefaultEOS();

                try
                {
                    string strEOSDate = "";
                    GetRegkey();
                    if (this.UserDevice != null && this.UserDevice.DeviceKey != null)
                    {
                        strEOSDate = (string)this.UserDevice.DeviceKey.GetValue("EOSDate", "");
                    }
                    else
                    {
                        return defaultEOSDate;
                    }

                    if (string.IsNullOrEmpty(strEOSDate))
                        return defaultEOSDate;

                    //convert to DateTime.
                    DateTime _EOS = Convert.ToDateTime(strEOSDate);

                    return _EOS;

                }
                catch (Exception ex)
                {
                    return defaultEOSDate;
                }
            }
        }

        /// <summary>
        /// Offical live date
        /// </summary>
        public DateTime LiveDate
        {
            get
            {
                try
                {
                    string strLiveDate = "";

                    if (_LiveDate == DateTime.MinValue)
                    {
                        GetRegkey();
                        if (
                            this.UserDevice != null
                            && this.UserDevice.DeviceKey != null)
                        {
                            // A missing value defaults to a single space, which IsNullOrEmpty does
                            // not catch. Convert.ToDateTime then fails on it and the catch returns
                            // MinValue, the same outcome as an empty value.
                            strLiveDate = (string)this.UserDevice.DeviceKey.GetValue("LiveDate", " ");
                        }
                        else
                        {
                            return DateTime.MinValue;
                        }
                        if (string.IsNullOrEmpty(strLiveDate) || strLiveDate.ToLowerInvariant() == "00000000")
                            return DateTime.MinValue;
                        //convert to DateTime.
                        _LiveDate = Convert.ToDateTime(strLiveDate);                       
                    }
                    return _LiveDate;

                }
                catch (Exception ex)
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Offical Obsolete date
        /// </summary>
        public DateTime ObsoleteDate
        {
            get
            {
                try
                {
                    string strObsoleteDate = "";

                    // Same flow as LiveDate, using the "ObsoleteDate" value. If GetDefaultEOS has
                    // already filled _ObsoleteDate, the registry is not read.
                    if (_ObsoleteDate == DateTime.MinValue)
                    {
                        GetRegkey();
                        if (
                            this.UserDevice != null
                            && this.UserDevice.DeviceKey != null)
                        {
                            strObsoleteDate = (string)this.UserDevice.DeviceKey.GetValue("ObsoleteDate", " ");
                        }
                        else
                        {
                            return DateTime.MinValue;
                        }

                        if (string.IsNullOrEmpty(strObsoleteDate) || strObsoleteDate.ToLowerInvariant() == "00000000")
                            return DateTime.MinValue;
                        //convert to DateTime.
                        _ObsoleteDate = Convert.ToDateTime(strObsoleteDate);

                    }

                    return _ObsoleteDate;

                }
                catch (Exception ex)
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Offical end of date | Expiration date
        /// </summary>
        public DateTime OED
        {
            get
            {
                try
                {
                    // The later of the two expiry dates wins. If only one is known, that one is
                    // returned; if both are unknown, the result is MinValue. Each comparison reads
                    // WED and CED through their getters, so the warranty key is opened several
                    // times.
                    if (WED > CED)
                        _OED = WED;
                    else
                        _OED = CED;

                    return _OED;

                }
                catch (Exception ex)
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Message Codes
        /// </summary>
        public string MsgCodes
        {
            get
            {
                string msgCodes = "";
                try
                {
                    using (RegistryKey warrantyKey = CreateWarrantyKey())
                    {
                        if (warrantyKey == null)
                            return msgCodes;

                        //200,201,301,302,305,319,401,403,404,405,452,453,454,459,460
                        msgCodes = warrantyKey.GetValue("MsgCodes", "").ToString();

                        return msgCodes;
                    }
                }
                catch (Exception ex)
                {
                    return msgCodes;
                }
            }
        }

        /// <summary>
        /// Calculate the EOS Date if not exist EOS flag
        /// </summary>
        /// <returns></returns>
        public DateTime GetDefaultEOS()
        {
            // Fills gaps in order and writes both into the caches: an unknown live date is taken
            // from the warranty start, then an unknown obsolete date becomes the live date plus
            // one year. For example, if only the warranty start is known, a commercial device ends
            // at start + 6 years and any other serial-numbered device at start + 4 years. With no
            // obsolete date, the result stays MinValue.
            DateTime resultDate = DateTime.MinValue;

            if (WSD != DateTime.MinValue && LiveDate == DateTime.MinValue)
            {
                _LiveDate = WSD;
            }
            if (LiveDate != DateTime.MinValue && ObsoleteDate == DateTime.MinValue)
            {
                _ObsoleteDate = _LiveDate.AddYears(1);
            }
            if (ObsoleteDate != DateTime.MinValue)
            {
                //Commercial devices ("com") – 5 years after their obsolete date
                //Other devices – 3 years after their obsolete date
                if (!string.IsNullOrEmpty(this.UserDevice.SerialNumber))
                {
                    if (Common.GetProductAudience(this.UserDevice.ProductLineCode, this.UserDevice.ProductType) == "com")
                    {
                        resultDate = _ObsoleteDate.AddYears(5);
                    }
                    else
                    {
                        resultDate = _ObsoleteDate.AddYears(3);
                    }
                }
                else
                {
                    //when it is root PC
                    using (var productKey = Registry.LocalMachine.OpenSubKey(ConstantPaths.HPSA_HKLM))
                    {
                        if (productKey != null)
                        {
                            var productAudience = (string)productKey.GetValue("ProductAudience", "");
                            // Only the exact values "com" and "cons" produce a date; any other or
                            // missing audience leaves MinValue.
                            if (productAudience == "com")
                                resultDate = _ObsoleteDate.AddYears(5);
                            else if (productAudience == "cons")
                                resultDate = _ObsoleteDate.AddYears(3);
                        }
                    }
                   
                }
            }

            return resultDate;
        }

        /// <summary>
        /// Gets regkey from user device for further operations
        /// </summary>
        private void GetRegkey()
        {
            // Opens the device key at most once per UserDevice and keeps it on DeviceKey for later
            // reads.
            InitUserDevice();
            string deviceRegistryKeyHKLM = string.Empty;
            if (this.UserDevice.DeviceKey == null)
            {
                //check if it is root PC
                if (string.IsNullOrEmpty(this.UserDevice.SerialNumber))
                {
                    if (Common.IsHPSA8OrLater)
                    {
                        deviceRegistryKeyHKLM = ConstantPaths.Devices_HKLM;
                    }
                    else
                    {
                        deviceRegistryKeyHKLM = "Software\\" + Common.Set64BitPath() + "MellaDor\\HPWarrantyChecker\\";
                    }
                }
                else
                {
                    if (!Common.IsHPSA8OrLater)
                    {
                        deviceRegistryKeyHKLM = "Software\\" + Common.Set64BitPath() + "MellaDor\\HPWarrantyChecker\\Devices\\" + this.UserDevice.SerialNumber;
                    }
                }

                // A missing key leaves DeviceKey null, so the next call tries to open it again.
                this.UserDevice.DeviceKey = Registry.LocalMachine.OpenSubKey(deviceRegistryKeyHKLM);
            }
        }
    }
}

using System;
using Microsoft.Win32;
using IXVEVO.SupportFramework.Common.Utilities;

namespace ProductConfig
{
    public static class UserLocation
    {
        /// <summary>
        /// The two-letter country of the current user's Windows location setting; "" when it is not set.
        /// </summary>
        public static string GetLocation()
        {
            try
            {
                using (RegistryKey geo = Registry.CurrentUser.OpenSubKey("Control Panel\\International\\Geo"))
                {
                    if (geo != null)
                        return ((string)geo.GetValue("Name", "")).ToUpperInvariant();
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("Exception in GetLocation: " + ex.Message);
            }
            return "";
        }
    }
}

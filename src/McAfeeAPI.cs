/*
 * Calls a native security-check library for XML that describes installed security products and
 * turns the AV entries into AVProduct objects. When one entry's name matches, a second native call
 * fills in that product's subscription details. The raw XML from each call and any error text are
 * kept in public fields that the caller can read after GetAVProducts returns.
 */
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.Runtime.InteropServices;
using System.Xml;

namespace ProductConfig
{
    class McAfeeAPI
    {
        /// <summary>
        /// The library is loaded on the first call. If it cannot be found, the resulting exception
        /// is caught in GetAVProducts, which then returns null.
        /// </summary>
        private const string McAfeeAPIDll = "McSysSecCheck.dll";
        /// <summary>
        /// The native side fills a BSTR, which is marshalled back into the string passed by
        /// reference.
        /// </summary>
        [DllImport(McAfeeAPIDll, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetSummaryProtectionStatus([MarshalAs(UnmanagedType.BStr)] ref string pbstrSummaryProtectionStatus);

        [DllImport(McAfeeAPIDll, CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetMcAfeeProtectionStatus([MarshalAs(UnmanagedType.BStr)] ref string pbstrMcAfeeProtectionStatus);

        /// <summary>
        /// Holds the raw XML from the last summary call, and is cleared at the start of each call.
        /// </summary>
        public string SummaryString = string.Empty;
        public string McAfeeProtectionStatusString = string.Empty;
        /// <summary>
        /// Not cleared when a call starts, so it keeps earlier text until a new failure overwrites
        /// it.
        /// </summary>
        public string ExceptionString = string.Empty;

        public AVProduct[] GetAVProducts()
        {
            try
            {
                SummaryString = string.Empty;

                // A return value of 0 means success; any other code is recorded in hexadecimal.
                int dwVal = GetSummaryProtectionStatus(ref SummaryString);
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("SummaryProtectionStatus is:" + dwVal + "summaryString:" + SummaryString, DebugLog.IndentType.None);
                if (dwVal == 0)
                {
                    XmlDocument xmd = new XmlDocument();
                    // With a null resolver, external DTDs and entities referenced by the returned
                    // XML are not fetched.
                    xmd.XmlResolver = null;
                    xmd.LoadXml(SummaryString);
                    // Selects direct children of the root whose product-type is AV.
                    XmlNodeList avNodeList = xmd.DocumentElement.SelectNodes("productdetails[@product-type='AV']");
                    AVProduct[] AVProducts = new AVProduct[avNodeList.Count];
                    AVProduct McAfeeProduct = null;

                    for (int i = 0; i < avNodeList.Count; i++)
                    {
                        AVProducts[i] = new AVProduct();
                        AVProducts[i].Name = avNodeList[i].Attributes["product-name"].Value;
                        // If several names match, the last one found is the one that gets
                        // subscription details.
                        if (AVProducts[i].Name.Contains("McAfee"))
                        {
                            McAfeeProduct = AVProducts[i];
                        }
                        // The numeric status maps by position to StatusType: 0 On, 1 Off, 2
                        // Snoozed, 3 Expired; for example "2" gives Snoozed.
                        AVProducts[i].Status = (AVProduct.StatusType)Convert.ToInt16(avNodeList[i].Attributes["product-status"].Value);
                        // Derived from the same product-status attribute and true only when it
                        // equals "1".
                        AVProducts[i].SignatureUpToDate = avNodeList[i].Attributes["product-status"].Value == "1";
                    }

                    if (McAfeeProduct != null)
                    {
                        McAfeeProtectionStatusString = string.Empty;
                        dwVal = GetMcAfeeProtectionStatus(ref McAfeeProtectionStatusString);
                        if (dwVal == 0)
                        {
                            // The same XmlDocument is reloaded, replacing the summary content.
                            xmd.LoadXml(McAfeeProtectionStatusString);
                            XmlNode expiryDetails = xmd.DocumentElement.SelectSingleNode("mcafeeSubscriptionstatus/expirydetails");
                            // When the node is missing, McAfeeStatus stays null, but the product
                            // list is still returned.
                            if (expiryDetails == null)
                            {
                                ExceptionString = "mcafeeSubscriptionstatus/expirydetails node doesn't exist; Might be an unsupport McAfee suite";
                                if (DebugLog.IsDebug)
                                    DebugLog.LogDebugMessage(ExceptionString, DebugLog.IndentType.None);
                            }
                            else
                            {
                                McAfeeProduct.McAfeeStatus = new McAfeeStatusInfo();
                                // An attribute value of "0" means not expired and not a trial; the
                                // day counts are parsed as integers.
                                McAfeeProduct.McAfeeStatus.IsActive = expiryDetails.Attributes["expired"].Value == "0";
                                McAfeeProduct.McAfeeStatus.IsPaid = expiryDetails.Attributes["trial"].Value == "0";
                                McAfeeProduct.McAfeeStatus.DaysSinceExpiry = Convert.ToInt32(expiryDetails.Attributes["days-since-expiry"].Value);
                                McAfeeProduct.McAfeeStatus.DaysLeft = Convert.ToInt32(expiryDetails.Attributes["days-left"].Value);
                            }
                        }
                        else
                        {
                            // A failed second call records its code, but the product list built so
                            // far is still returned.
                            ExceptionString = "Return code from GetMcAfeeProtectionStatus: " + dwVal.ToString("x");
                        }
                    }
                    return AVProducts;
                }
                else
                    ExceptionString = "Return code from GetSummaryProtectionStatus: " + dwVal.ToString("x");
            }
            catch (Exception ex)
            {
                // Keeps both the message and the stack trace; the method then returns null.
                ExceptionString = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage(ExceptionString, DebugLog.IndentType.None);
            return null;
        }

        public class AVProduct
        {
            public string Name;
            /// <summary>
            /// The order of these members must match the numeric status values used by the cast.
            /// </summary>
            public enum StatusType { On, Off, Snoozed, Expired };
            public StatusType Status;
            public bool SignatureUpToDate;
            public McAfeeStatusInfo McAfeeStatus;
        }

        public class McAfeeStatusInfo
        {
            public bool IsActive;
            public bool IsPaid;
            public int DaysSinceExpiry;
            public int DaysLeft;
        }
    }
}

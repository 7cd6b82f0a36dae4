using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace IXVEVO.SupportAssistant.Engine.Security
{
    /// <summary>
    /// Wraps the Windows Security Center API in wscapi.dll. Only one change registration can exist
    /// at a time, and gHandle.IsAllocated records whether it does.
    /// </summary>
    public static class SecCenter
    {
        /// <summary>
        /// The type of category monitored by the Security Center.
        /// </summary>
        [System.FlagsAttribute]
        public enum WSC_SECURITY_PROVIDER
        {
            /// <summary>
            /// These categories are bit flags and can be ORed into a single query. ALL is the OR of
            /// the seven categories, which is 127.
            /// </summary>
            WSC_SECURITY_PROVIDER_FIREWALL = 1,
            WSC_SECURITY_PROVIDER_AUTOUPDATE_SETTINGS = 2,
            WSC_SECURITY_PROVIDER_ANTIVIRUS = 4,
            WSC_SECURITY_PROVIDER_ANTISPYWARE = 8,
            WSC_SECURITY_PROVIDER_INTERNET_SETTINGS = 16,
            WSC_SECURITY_PROVIDER_USER_ACCOUNT_CONTROL = 32,
            WSC_SECURITY_PROVIDER_SERVICE = 64,
            WSC_SECURITY_PROVIDER_NONE = 0,
            WSC_SECURITY_PROVIDER_ALL = WSC_SECURITY_PROVIDER_ANTISPYWARE | WSC_SECURITY_PROVIDER_ANTIVIRUS
                    | WSC_SECURITY_PROVIDER_AUTOUPDATE_SETTINGS | WSC_SECURITY_PROVIDER_FIREWALL
                    | WSC_SECURITY_PROVIDER_INTERNET_SETTINGS | WSC_SECURITY_PROVIDER_SERVICE
                    | WSC_SECURITY_PROVIDER_USER_ACCOUNT_CONTROL
        }
        /// <summary>
        /// The current health of a category monitored by the Security Center.
        /// </summary>
        [System.FlagsAttribute]
        public enum WSC_SECURITY_PROVIDER_HEALTH
        {
            /// <summary>
            /// Health values are distinct codes from 0 to 4, not combinable bits.
            /// GetSecurityProviderHealth matches them by equality.
            /// </summary>
            WSC_SECURITY_PROVIDER_HEALTH_GOOD = 0,
            WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED = 1,
            WSC_SECURITY_PROVIDER_HEALTH_POOR = 2,
            WSC_SECURITY_PROVIDER_HEALTH_SNOOZE = 3,
            WSC_SECURITY_PROVIDER_HEALTH_UNKNOWN = 4,
        }

        // make sure the GCHandle won't be removed by GC process, since we need the
        // local function address stays unchanged across processs. 
        private static GCHandle gHandle;
        /// <summary>
        /// This holds the registration handle from WscRegisterForChanges. It is only meaningful
        /// while gHandle is allocated, and it is handed back to WscUnRegisterChanges.
        /// </summary>
        private static IntPtr regHandler;


        /// <summary>
        /// This function represents a pointer to an application-defined callback function that is used if the client
        /// register for security health change notifications. This function is registered by using the WscRegisterForChanges 
        /// function. An application must use the WscUnRegisterChanges function to unregister the client-defined callback function.
        /// </summary>
        /// <param name="param">Changed notification parameters.</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void WscChangedNotification(IntPtr param);

        /// <summary>
        /// This function is used to query the health of a security provider. For example, an application uses this
        /// function to obtain the health state of the antivirus application. You can ask for as many categories as you wish to this function call
        /// using the bitwise OR operator.
        /// </summary>
        /// <param name="inValue">Security provider categories to aggregate.</param>
        /// <param name="outValue">A pointer to a variable that receives WSC_SECURITY_PROVIDER_HEALTH value.</param>
        /// <returns>If the function succeeds, the function returns S_OK.Otherwise, it returns an error code.</returns>
        [DllImport("wscapi.dll")]
        public static extern int WscGetSecurityProviderHealth(int inValue, ref int outValue);

        /// <summary>
        /// This function unregisters for changes in the health of a category monitored by the security center.
        /// An application must use this function to unregister the client-defined callback function that is registered
        /// by using the WscRegisterForChanges function. 
        /// </summary>
        /// <param name="hRegistrationHandle">A handle that was obtained in the call to the WscRegisterForChanges function.</param>
        /// <returns>If the function succeeds, the function returns S_OK. Otherwise, it returns an error code.</returns>
        [DllImport("wscapi.dll")]
        public static extern int WscUnRegisterChanges(IntPtr hRegistrationHandle);

        /// <summary>
        /// This function registers the client to receive notifications when the health state of a category monitored by the security
        /// center changes. Instead of handling the notification in the callback, the caller can have the notification message sent
        /// to another thread's message queue or to a window. The thread or window receives the message when the registered client
        /// thread enters an alertable state. The thread can enter an alertable state by using functions such as
        /// SleepEx, WaitForSingleObjectEx, and DialogBox
        /// </summary>
        /// <param name="Reserved">This parameter is reserved and must be 0.</param>
        /// <param name="phCallbackRegistration">A pointer to a WSC_REGISTRATION_HANDLE variable that is to receive a handle.</param>
        /// <param name="lpCallbackAddress">A pointer to the client-defined WscChanged callback function.</param>
        /// <param name="pContext">A pointer to a client-defined context object that the caller defines, this parameter may be NULL.</param>
        /// <returns> If the function succeeds, the function returns S_OK. Otherwise, it returns an HRESULT error code.</returns>
        [DllImport("wscapi.dll")]
        public static extern int WscRegisterForChanges(IntPtr Reserved, out IntPtr phCallbackRegistration,
                                WscChangedNotification lpCallbackAddress, IntPtr pContext);

        /// <summary>
        /// This function is used to query the health of a security provider. For example, an application uses this
        /// function to obtain the health state of the antivirus application. You can ask for as many categories as you wish to this function call
        /// using the WSC_SECURITY_PROVIDER enumeration type.
        /// </summary>
        /// <param name="inputValue">Security provider categories to aggregate.</param>
        /// <returns>Returns WSC_SECURITY_PROVIDER_HEALTH enum</returns>
        public static WSC_SECURITY_PROVIDER_HEALTH GetSecurityProviderHealth(WSC_SECURITY_PROVIDER inputValue)
        {
            // -1 matches no health value. If the API leaves the variable untouched, the result
            // maps to UNKNOWN.
            int outValue = -1; // init to -1 to see if API would change it or not

            // The HRESULT is not checked. A failed call shows up only as an unchanged outValue.
            WscGetSecurityProviderHealth((int)inputValue, ref outValue);


            // Any code outside the defined values 0 to 4 falls through this loop.
            foreach (WSC_SECURITY_PROVIDER_HEALTH val in Enum.GetValues(typeof(WSC_SECURITY_PROVIDER_HEALTH)))
            {
                if (outValue == (int)val)
                    return val;
            }

            // UNKNOWN covers both the API's own UNKNOWN and any unrecognised or untouched code, so
            // callers cannot tell these cases apart.
            return WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_UNKNOWN;
        }

        /// <summary>
        /// Register the specified handler for wsc change events.
        /// </summary>
        /// <param name="handler">Handler for wsc change events.</param>
        /// <remarks>
        ///  Change handler mustn't be already registered.<br/>
        ///  Remember to call SecCenter.UnRegisterForWscChange to unregister.<br/>
        /// </remarks>
        public static void RegisterForWscChange(ref WscChangedNotification handler)
        {
            // A second registration throws instead of replacing the first. Call
            // UnRegisterForWscChange before registering again.
            if (!gHandle.IsAllocated)
            {
                // The handle keeps the delegate reachable, so the callback pointer held by native
                // code stays valid after this method returns. It is allocated before registering
                // so it is already in place if a notification arrives at once.
                gHandle = GCHandle.Alloc(handler);
                int res = WscRegisterForChanges(IntPtr.Zero, out regHandler, handler, IntPtr.Zero);
                if (res != 0)
                {
                    // Freeing here resets IsAllocated, so a later call can retry.
                    gHandle.Free();
                    // The HRESULT is shown in hex. For example, -2147467259 prints as
                    // "0x80004005".
                    throw new ApplicationException("WscRegisterForChanges failed: 0x" + res.ToString("x"));
                }
            }
            else
            {
                throw new ApplicationException("Change handler already registered!");
            }
        }

        /// <summary>
        /// Unregisters a change handler.
        /// </summary>
        public static void UnRegisterForWscChange()
        {
            // This does nothing when nothing is registered. The unregister result is ignored, and
            // the handle is freed either way.
            if (gHandle.IsAllocated)
            {
                // Unregister first so native code stops calling the delegate before it becomes
                // collectible.
                WscUnRegisterChanges(regHandler);
                gHandle.Free();
            }
        }

        /// <summary>
        /// Gets security center status.
        /// </summary>
        /// <returns>the status of each monitored category</returns>
        public static Dictionary<string, string> GetComputerStatus()
        {
            Dictionary<string, string> computerStatus = new Dictionary<string, string>();
            // GetValues also returns NONE and ALL. These are skipped so that each key names a
            // single category.
            Array categoryValues = Enum.GetValues(typeof(WSC_SECURITY_PROVIDER));
            foreach (WSC_SECURITY_PROVIDER categoryValue in categoryValues)
            {
                if (categoryValue != WSC_SECURITY_PROVIDER.WSC_SECURITY_PROVIDER_NONE
                   && categoryValue != WSC_SECURITY_PROVIDER.WSC_SECURITY_PROVIDER_ALL)
                {
                    WSC_SECURITY_PROVIDER_HEALTH health = GetSecurityProviderHealth(categoryValue);
                    // Each key drops the prefix, so WSC_SECURITY_PROVIDER_FIREWALL becomes
                    // "FIREWALL". Each value is the full health name, for example
                    // "WSC_SECURITY_PROVIDER_HEALTH_GOOD". The result has seven entries, one API
                    // call each.
                    computerStatus.Add(categoryValue.ToString().Replace("WSC_SECURITY_PROVIDER_", ""), health.ToString());
                }
            }
            return computerStatus;
        }
    }
}

/*
 * Wraps JavaScriptSerializer so that JSON conversion never throws: failures and empty input become
 * an empty string or null, logged only in debug mode.
 */
using System;
using IXVEVO.SupportFramework.Common.Utilities;
using System.Web.Script.Serialization;

namespace IXVEVO.SupportFramework.Service.Utilities
{
    public static class SerializeUtils
    {
        public static string Serialize<T>(T t)
        {
            try
            {
                // For value types this test is always false, so Serialize(0) returns "0"; only a
                // null reference gives an empty string.
                if (null == t)
                {
                    // Checking IsDebug first skips building the message when logging is off;
                    // LogDebugMessage would drop it anyway.
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage(@"Input object is null in Serialize");
                    return string.Empty;
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Serialize(t);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage(@"Exception in Serialize: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// The class constraint makes default(T) null, so callers get null for null, empty or
        /// malformed input and cannot tell these cases apart.
        /// </summary>
        public static T Deserialize<T>(string input) where T : class
        {
            try
            {
                if (string.IsNullOrEmpty(input))
                {
                    if (DebugLog.IsDebug)
                        DebugLog.LogDebugMessage(@"Input string is empty in Deserialize");
                    return default(T);
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Deserialize<T>(input);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage(@"Exception in Deserialize: " + ex.Message);
                return default(T);
            }
        }
    }
}

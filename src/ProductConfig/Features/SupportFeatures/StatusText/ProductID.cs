/*
 * Answers two kinds of machine questions. Iphlpapi calls the native GetAdaptersInfo, walks the
 * returned adapter list and reports the gateway of the first wireless adapter it finds.
 * ProductInfo answers three yes/no product questions. Each answer first uses a feature-byte string
 * cut out of the SMBIOS blob in the registry. Only when that string is null or empty does it fall
 * back to a flag file, an environment variable or an INI value. The registry is read once, when
 * ProductInfo is constructed, and every later property call reuses that string.
 */
using System;
using System.ServiceProcess;
using System.Text;
using System.Runtime.InteropServices;
using System.Management;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

namespace ProductConfig
{
    internal sealed class Iphlpapi
    {
        /// <summary>
        /// Sequential ANSI layout mirroring the native adapter record, so one block of the buffer
        /// filled by GetAdaptersInfo can be copied into this struct field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct IP_ADAPTER_INFO
        {
            /// <summary>
            /// Pointer to the next record inside the same native buffer, or zero on the last
            /// record; the walk in GetAdapterGateway follows it.
            /// </summary>
            public IntPtr Next;
            public Int32 ComboIndex;
            /// <summary>
            /// Fixed-size inline character arrays; the +4 widens the constant so the marshalled
            /// size matches the native record.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ADAPTER_NAME_LENGTH + 4)]
            public string AdapterName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ADAPTER_DESCRIPTION_LENGTH + 4)]
            public string AdapterDescription;
            public UInt32 AddressLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_ADAPTER_ADDRESS_LENGTH)]
            public byte[] Address;
            public Int32 Index;
            public UInt32 Type;
            public UInt32 DhcpEnabled;
            public IntPtr CurrentIpAddress;
            /// <summary>
            /// Embedded first entries of each address list; only GatewayList.IpAddress is read
            /// here, so only the first gateway of an adapter is ever seen.
            /// </summary>
            public IP_ADDR_STRING IpAddressList;
            public IP_ADDR_STRING GatewayList;
            public IP_ADDR_STRING DhcpServer;
            public bool HaveWins;
            public IP_ADDR_STRING PrimaryWinsServer;
            public IP_ADDR_STRING SecondaryWinsServer;
            public Int32 LeaseObtained;
            public Int32 LeaseExpires;
        }




        /// <summary>
        /// One node of a native linked list of address/mask pairs, embedded by value in the adapter
        /// record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct IP_ADDR_STRING
        {
            public IntPtr Next;
            public IP_ADDRESS_STRING IpAddress;
            public IP_ADDRESS_STRING IpMask;
            public Int32 Context;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IP_ADDRESS_STRING
        {
            /// <summary>
            /// Inline 16-character ANSI buffer holding a dotted-quad address as text.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string Address;
        }

        private const int MAX_ADAPTER_DESCRIPTION_LENGTH = 128;
        /// <summary>
        /// Status GetAdaptersInfo returns when the supplied buffer is too small; the required size
        /// is then written back through pBufOutLen.
        /// </summary>
        private const int ERROR_BUFFER_OVERFLOW = 111;
        private const int MAX_ADAPTER_NAME_LENGTH = 256;
        private const int MAX_ADAPTER_ADDRESS_LENGTH = 8;
        private const int MIB_IF_TYPE_OTHER = 1;
        private const int MIB_IF_TYPE_ETHERNET = 6;
        private const int MIB_IF_TYPE_TOKENRING = 9;
        private const int MIB_IF_TYPE_FDDI = 15;
        private const int MIB_IF_TYPE_PPP = 23;
        private const int MIB_IF_TYPE_LOOPBACK = 24;
        private const int MIB_IF_TYPE_SLIP = 28;
        private const int MIB_IF_TYPE_WIRELESS = 71;

        [DllImport("iphlpapi.dll", CharSet = CharSet.Ansi)]
        public static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref Int64 pBufOutLen);

        /// <summary>
        /// Returns an empty string when no adapter has the wireless type, and throws
        /// InvalidOperationException when the native call fails for a reason other than a too-small
        /// buffer.
        /// </summary>
        public static string GetAdapterGateway()
        {
            string gatewayAddress = string.Empty;
            // Starts with room for exactly one record; with more than one adapter the first call
            // reports overflow and the buffer is grown.
            Int64 adapterInfoSize = Marshal.SizeOf(typeof(IP_ADAPTER_INFO));
            IntPtr adapterInfoPtr = Marshal.AllocHGlobal(new IntPtr(adapterInfoSize));
            int error = GetAdaptersInfo(adapterInfoPtr, ref adapterInfoSize);

            if (error == ERROR_BUFFER_OVERFLOW)  
            {
                // Grows the buffer to the size the first call wrote back, then retries once; a
                // second failure is reported by the throw below.
                adapterInfoPtr = Marshal.ReAllocHGlobal(adapterInfoPtr, new IntPtr(adapterInfoSize));  
                error = GetAdaptersInfo(adapterInfoPtr, ref adapterInfoSize);
            }

            if (error == 0)
            {
                // The records form a chain of Next pointers inside this one allocation, so the
                // buffer must stay allocated until the walk ends.
                IntPtr next = adapterInfoPtr;
                do
                {
                    
                    // Copies the native record at the current position into a managed struct; its
                    // Next field gives the following record's address.
                    IP_ADAPTER_INFO adapter = (IP_ADAPTER_INFO)Marshal.PtrToStructure(next, typeof(IP_ADAPTER_INFO));		
                    // Identify the adapter type.
                    string type = string.Empty;
                    switch (adapter.Type)
                    {
                        case MIB_IF_TYPE_ETHERNET:
                            type = "Ethernet";
                            break;
                        case MIB_IF_TYPE_TOKENRING:
                            type = "Token Ring";
                            break;
                        case MIB_IF_TYPE_FDDI:
                            type = "FDDI";
                            break;
                        case MIB_IF_TYPE_PPP:
                            type = "PPP";
                            break;
                        case MIB_IF_TYPE_LOOPBACK:
                            type = "Loopback";
                            break;
                        case MIB_IF_TYPE_SLIP:
                            type = "Slip";
                            break;
                        default:
                            type = "Other/Unknown";
                            break;
                    }
	
				    // Get the gateway address from a wireless (802.11) adapter.
				    if (adapter.Type == MIB_IF_TYPE_WIRELESS)
                    {
                        gatewayAddress = adapter.GatewayList.IpAddress.Address;
                        // Stops at the first wireless adapter, so later wireless adapters are
                        // never considered.
                        break;
                    }
    			
    				next = adapter.Next;
                } while (next != IntPtr.Zero);

                // Frees the single allocation only after the loop, because every Next pointer
                // points into it.
                Marshal.FreeHGlobal(adapterInfoPtr);
            }
            else  
            {
                Marshal.FreeHGlobal(adapterInfoPtr);
                throw new InvalidOperationException("GetAdaptersInfo failed: " + error);  
            }

            return gatewayAddress;
        }
    }

    public class ProductInfo
    {
        /// <summary>
        /// Holds the feature-byte string and answers each question by looking for a two-character
        /// code in it.
        /// </summary>
        class FeatureByteInfo
        {
            /// <summary>
            /// Null when the marker or terminator is missing or an exception occurs, empty when the
            /// registry key is absent, otherwise the cleaned code string.
            /// </summary>
            private string FByteString;

            //Private members initialization
            public FeatureByteInfo()
            {
                FByteString = GetFeatureByteString();
            }

            public bool FeatureByteIsAvailable()
            {
                return !string.IsNullOrEmpty(FByteString);
            }

            /// <summary>
            /// The outer properties check FeatureByteIsAvailable first, so these empty-string
            /// guards matter only when called directly.
            /// </summary>
            public bool IsMicrosoftSignature
            {
                get
                {
                    if (string.IsNullOrEmpty(FByteString))
                        return false;
                    return CharctersIsPresent('b', 'g');
                }
            }

            public bool IsPremiumProduct
            {
                get
                {
                    if (string.IsNullOrEmpty(FByteString))
                        return false;
                    return CharctersIsPresent('a', 'H');
                }
            }

            public bool IsTouchSmartProduct
            {
                get
                {
                    if (string.IsNullOrEmpty(FByteString))
                        return false;
                    // True if either of the two codes is present.
                    return CharctersIsPresent('7', 'R') || CharctersIsPresent('5', 'G');
                }
            }

            //Retrieves featurebyte signature
            //This funciton makes use of BIOS mapping registry
            private string GetFeatureByteString()
            {
                try
                {
                    // Opened read-only; a missing key yields an empty string rather than null, and
                    // both count as unavailable.
                    RegistryKey rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\services\\mssmbios\\Data", false);

                    if (rk == null)
                        return string.Empty;

                    byte[] buf = (byte[])rk.GetValue("SMBiosData");
                    rk.Close();
                    // Decodes the binary blob with Encoding.Default so the ASCII marker "FBYTE#"
                    // can be found with IndexOf.
                    string smbiosText = Encoding.Default.GetString(buf);

                    //FByteString is contained between FBYTE#  and . char
                    int i = smbiosText.IndexOf("FBYTE#");
                    if (i < 0)
                    {
                        return null;
                    }
                    // Skips the six characters of "FBYTE#". Example: marker at 10 gives i = 16; a
                    // '.' at 20 gives j = 19 and len = 4, selecting the four characters between
                    // them.
                    i += 6;
                    int j = smbiosText.IndexOf('.', i);
                    if (j < 0)
                    {
                        return null;
                    }
                    j--;
                    int len = j - i + 1;

                    //To be on the safer side adding this validation on min and max length
                    if (len < 2 || len > 250)
                        return null;
                    // The length check runs before spaces and nulls are removed, so the returned
                    // string can still be shorter than two characters.
                    string rawFeatureBytes = smbiosText.Substring(i, len);

                    //Remove null characters and spaces
                    string value = rawFeatureBytes.Replace("\0", "");
                    value = value.Replace(" ", "");
                    return value;
                    
                }
                catch
                {
                    return null;
                }
            }

            //2 characters are parsed at at time. Hence length is verified twice.
            private bool CharctersIsPresent(char one, char two)
            {
                // Compares only character pairs at even offsets, so a code that straddles an odd
                // offset does not match.
                try
                {
                    int len = 0;
                    // Picks the last even start index that still has a partner. Length 6 gives len
                    // 4 (starts 0, 2, 4); length 5 gives len 2 (starts 0, 2), ignoring the
                    // trailing character; length 1 gives -2, so the loop never runs.
                    if (FByteString.Length % 2 == 0)
                    {
                        len = FByteString.Length - 2;
                    }
                    else
                        len = FByteString.Length - 3;
                    for (int i = 0; i <= len; i += 2)
                    {
                        if (FByteString[i] == one && FByteString[i + 1] == two)
                            return true;
                    }
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Built once per ProductInfo, so the registry is read at construction and the three
        /// properties below share that single result.
        /// </summary>
        private FeatureByteInfo _featureByteInfo = new FeatureByteInfo();

        public bool IsMicrosoftSignature
        {
            get
            {
                // When a feature-byte string exists its answer is final, even if false; the flag
                // file is consulted only when the string is null or empty.
                if (_featureByteInfo.FeatureByteIsAvailable())
                    return _featureByteInfo.IsMicrosoftSignature;
                else
                    return System.IO.File.Exists(@"C:\SYSTEM.SAV\FLAGS\mssign.flg");
            }
        }

        public bool IsPremiumProduct
        {
            get 
            {
                // Fallback is true only when the variable's value is exactly "1".
                if (_featureByteInfo.FeatureByteIsAvailable())
                    return _featureByteInfo.IsPremiumProduct;
                else if ("1" == Environment.GetEnvironmentVariable("SEG.PRM"))
                {
                    return true;
                }
                else
                    return false;
            }
        }

        public bool IsTouchSmartProduct
        {
            get
            {
                // An undefined variable leaves "%PLT.TOU%" unexpanded, which is not "1", so
                // control falls through to the INI lookup.
                if (_featureByteInfo.FeatureByteIsAvailable())
                    return _featureByteInfo.IsTouchSmartProduct;
                else if ("1" == Environment.ExpandEnvironmentVariables("%PLT.TOU%"))
                {
                    return true;
                }
                else
                {
                    // Never null: both helpers start from an empty string and return it on any
                    // failure, so ToLower is safe here and the comparison ignores case.
                    string pcSUBBRAND = getPCSUBBRANDForCPC();
                    return (pcSUBBRAND.ToLower() == "crossfire");
                }
            }
        }

        /// <summary>
        /// Reads the PC sub-brand from the setup INI file referenced in the registry.
        /// </summary>
        /// <returns>The sub-brand, or an empty string if not found</returns>
        private string getPCSUBBRANDForCPC()
        {
            string retval = "";
            try
            {
                // The INI file path is stored as a value under the default user's hive; a missing
                // key or value leaves the result empty.
                RegistryKey regkey = Registry.Users.OpenSubKey(
                    @".DEFAULT\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders\IXVEVO\WelleLio", false);

                if (regkey == null) { } else
                {
                    // A missing value becomes an empty path, which File.Exists in getINIValue
                    // rejects.
                    string RSFile = Convert.ToString(regkey.GetValue("RStonePost", ""));
                    regkey.Close();

                    retval = getINIValue(RSFile, "PCSUBBRAND=");
                }
            }
            catch (Exception)
            {
            }
            return retval;

        }

        /// <summary>
        /// Reads a value from INI file
        /// </summary>
        /// <param name="RSFile">Fully qualified file path</param>
        /// <param name="searchStr">Key to be searched</param>
        /// <returns>Value against the key</returns>
        private string getINIValue(string RSFile, string searchStr)
        {
            string retval = "";

            try
            {
                if (File.Exists(RSFile))
                {
                    System.IO.StreamReader reader = new System.IO.StreamReader(RSFile);
                    string fileText = reader.ReadToEnd();
                    reader.Close();

                    // Lowercasing both sides makes the key search case-insensitive, while the
                    // index is then applied to the original text so the value keeps its case.
                    string lowerFileText = fileText.ToLower();

                    int index = lowerFileText.IndexOf(searchStr.ToLower());
                    if (index >= 0)
                    {
                        // The value runs up to the first carriage return after the key. A file
                        // with bare "\n" line endings, or a key on the last line without a
                        // trailing "\r", yields an empty result.
                        int endOfLine = fileText.IndexOf("\r", index);
                        if (endOfLine > 0)
                        {
                            // Example: "PCSUBBRAND=Foo\r\n" gives index 0, key length 11 and
                            // endOfLine 14, so Substring(11, 3) returns "Foo". The first
                            // occurrence wins, even inside a longer key name.
                            retval = fileText.Substring(index + searchStr.Length, endOfLine - index - searchStr.Length);
                        }
                    }
                }
                else
                {
                }
            }
            catch (Exception)
            {
            }
            return retval;
        }
    }
}

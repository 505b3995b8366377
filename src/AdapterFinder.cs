using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace OpenOCD
{
    /// <summary>
    /// Lists present USB device instance IDs through the configuration manager and pulls adapter
    /// serials out of them.
    /// </summary>
    public static class AdapterFinder
    {
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_ID_List_SizeW")]
        private static extern int CM_Get_Device_ID_List_SizeW(ref UInt32 idListlen, string filter, UInt32 ulFlags);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CM_Get_Device_ID_ListW")]
        private static extern int CM_Get_Device_ID_ListW(string filter, byte[] bffr, UInt32 bffrLen, UInt32 ulFlags);

        private const uint CM_GETIDLIST_FILTER_ENUMERATOR = 0x00000001;
        private const uint CM_GETIDLIST_FILTER_PRESENT = 0x00000100;

        //  csSerial format:
        //  \\?\USB#VID_0403&PID_6010#FT0R1GJ2#{a5dcbf10-6530-11d2-901f-00c04fb951ed}
        //
        //  instIDString format:
        //  USB\VID_0403&PID_6010\FT0R1GJ2
        //    need to extract this part "FT0R1GJ2" using regex
        public static Task<string[]> GetAdapterSerials(Regex regex)
        {
            // The caller's regex only selects devices. The serial always comes from the last path
            // component.
            List<string> devices = EnumUSBCaseSensitive();
            var collectedSerials = new List<string>(devices.Count);

            foreach (string device in devices)
            {
                if (regex.IsMatch(device))
                {
                    var matches = mSerialRegEx.Match(device);
                    collectedSerials.Add(matches.Groups[1].Value); //  grab the contents of the parens
                }
            }
            return Task.FromResult(collectedSerials.ToArray());
        }

        //  Assumes the list will consist entirely of ASCII char values.
        //  Concatenates the list, separating each QWORD by a single NUL.
        //  Note: we must make sure to filter out some USB#ROOT_HUB20 entries.
        public static List<string> EnumUSBCaseSensitive()
        {
            var result = new List<string>(32);
            UInt32 len = 0;

            //  NOTE: we could filter this by vendor ID, but
            //  choosing not to, so that user can see all devices attached to their host.
            string filter = "USB";

            //  Request the device_id list size first
            int cr = CM_Get_Device_ID_List_SizeW(ref len, filter, CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT);
            if (cr == /*CR_SUCCESS*/ 0)
            {
                // The size call returns a count of characters, not bytes. The extra 4096
                // characters cover devices that appear between the two calls.
                byte[] buff = new byte[2 * (len + 4096)];  //  must double the buffer size (2 bytes per char) + per MSDN we need a 16KiB safety buffer):

                // The length is given in WCHARs, so the byte count is halved.
                cr = CM_Get_Device_ID_ListW(filter, buff, (UInt32)buff.Length / 2u, CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT);
                if (cr == /*CR_SUCCESS*/ 0)
                {  //  MSDN says that the returned buffer is a list of WCHAR4 with a final double-NULL as a string-list terminator.

                    int i = 0, segmentStart, bufLen = buff.Length;
                    while (i < bufLen)
                    {
                        segmentStart = i;

                        //search for NUL NUL:
                        while ((i + 1) < bufLen && (0 != buff[i] || 0 != buff[i + 1]))
                            i += 2;

                        if (i >= bufLen) break;  //  didn't find NULL at all.

                        int segLen = (i - segmentStart);
                        if (segLen == 0)  //  previous iteration found end of list:
                            break;

                        string deviceStr = null;
                        try
                        {
                            deviceStr = System.Text.Encoding.Unicode.GetString(buff, segmentStart, segLen);
                        }
                        catch (System.Exception /*e*/)
                        {
                            Debug.WriteLine("");
                            Debug.WriteLine("Encountered unencodable string, skipping");
                            Debug.WriteLine("");
                        }

                        if (deviceStr != null && mDevIdRegEx.IsMatch(deviceStr))
                        {
                            result.Add(deviceStr);
                        }

                        i += 2;  //  move past next double-NULL
                    }
                }
            }//  if(0 == cr)

            return result;
        }

        /// <summary>
        /// Keeps only IDs with exactly three components whose last part has at least 5 characters
        /// and no ampersand. This drops generated instance IDs such as those of root hubs.
        /// </summary>
        static Regex mDevIdRegEx = new Regex(@"^USB\\[^\\]*\\[^&\\]{5,}$",
            RegexOptions.Compiled);

        static Regex mSerialRegEx = new Regex(@"^USB\\[^\\]*\\([^&\\]{5,})$",
             RegexOptions.Compiled);
    }//  class AdapterFinder
}//  namespace OpenOCD

/*
 * Scans the display adapters WMI reports that have a current bit depth and a current horizontal
 * resolution. It returns the name of the first one whose vendor ID matches one of three IdVendor
 * values, or "None" when no adapter matches or the query fails. The query runs while impersonating
 * the calling client, and the finally block reverts even when the query throws. SessionId is not
 * used.
 */
using Obrotro.Utils.Diagnostics;

namespace Obrotro.HDX.WMI.Provider.VC
{
    using System;
    using System.Management;

    class GfxCommonRegistry
    {
        public static string GetGPUs(uint SessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            Utils.Ole32.Ole32.CoImpersonateClient();
            string[] delimiters = new string[] { @"\", "_", "&" };
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
                foreach (ManagementObject info in searcher.Get())
                {
                    if ((info["CurrentBitsPerPixel"] == null) || (info["CurrentHorizontalResolution"] == null))
                        continue;
                    // The PNP device ID is split on backslash, underscore and ampersand, and the
                    // third piece is taken as the vendor ID. Example: "PCI\VEN_ABCD&DEV_1234"
                    // splits into PCI, VEN, ABCD, so the value becomes "0000ABCD" before it is
                    // compared with the hexadecimal text of the IdVendor values.
                    var vendorId = info["PNPDeviceID"].ToString().Split(delimiters, StringSplitOptions.None)[2].ToString();
                    vendorId = "0000" + vendorId;
                    trace.Log("DeviceID is {0}", vendorId.ToString());
                    if (vendorId == IdVendor.VenIdNvidia.ToString("X"))
                        return "Nvidia";                         
                    if (vendorId == IdVendor.VenIdAmd.ToString("X"))
                        return "AMD";
                    if (vendorId == IdVendor.VenIdIntel.ToString("X"))
                        return "Intel";
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                Utils.Ole32.Ole32.CoRevertToSelf();
            }
            trace.Exit();
            return "None";
        }
    }
}

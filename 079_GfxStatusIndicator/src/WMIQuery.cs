/*
 * Fills the static display fields of GfxStatusIndicatorForm from the Thinwire WMI instances of the
 * current session. ReadWmi first resets those fields, then reads each instance's enabled flag,
 * codec use, codec type, colour space, hardware encoding and visual quality range, and maps them
 * to resource strings. The maximum quality left by the last instance that reached a codec-use
 * branch becomes the visual quality label after the loop, and the collected monitor vendors are
 * de-duplicated and joined into one comma-separated label. An exception while reading sets the
 * fields to Unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

using GfxStatusIndicator.CdfModules;
using GfxStatusIndicator.Properties;

namespace GfxStatusIndicator
{
    class WMIQuery
    {
        public void ReadWmi()
        {
            // The session filter uses Program.sessionID, so Main must have set it before this
            // runs.
            string sQuery = string.Format("SELECT * FROM Obrotro_VirtualChannel_Thinwire_enum where sessionid={0}",
                Program.sessionID);
            // In EnumerationOptions constructor order: no timeout, block size 1, rewindable,
            // returnImmediately false so Get waits for the full result, amended qualifiers,
            // ensureLocatable, directRead and deep enumeration.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\obrotro\\hdx", sQuery,
                new EnumerationOptions(null, TimeSpan.MaxValue, 1, true, false, true, true, false, true, true));
            // Raw vendor string of every enabled instance read, one entry per instance, duplicates
            // included.
            List<string> tempStore = new List<string>();
            // Holds the maximum visual quality of the last instance that reached a codec-use
            // branch; null when none did.
            String lossySwitch = null;
            // Resetting first keeps values from the previous call from surviving when no instance
            // sets them; with no instances, codec type, hardware encoding and colour space keep
            // Not_Applicable and the vendor stays null.
            GfxStatusIndicatorForm.monitorDisplayVendor = null;
            GfxStatusIndicatorForm.videoCodecType = Resources.Not_Applicable;
            GfxStatusIndicatorForm.hardwareEncodeInUse = Resources.Not_Applicable;
            GfxStatusIndicatorForm.videoCodecColorSpace = Resources.Not_Applicable;
            GfxStatusIndicatorForm.visualQuality = null;
            try
            {
                foreach (ManagementObject oReturn in searcher.Get())
                {
                        // The value is compared through its ToString text; a disabled instance
                        // clears the display fields and adds nothing to the vendor list.
                        if (oReturn.GetPropertyValue("Component_Enabled").ToString() == "False")
                        {
                            GfxStatusIndicatorTracer.Cdf.TraceErr("Failed to get WMI query. ComponentEnabled: {0}",
                                "Component_Enabled".ToString());
                            // There is no instance yet for this session, reset display text
                            GfxStatusIndicatorForm.graphicsMode = null;
                            GfxStatusIndicatorForm.videoCodecType = null;
                            GfxStatusIndicatorForm.visualQuality = null;
                            GfxStatusIndicatorForm.monitorDisplayVendor = null;
                            GfxStatusIndicatorForm.hardwareEncodeInUse = null;
                        }
                        else
                        {
                            // Get all monitor vendors for multi-monitor setups
                            tempStore.Add(oReturn.GetPropertyValue("Component_Monitor_DisplayVendor").ToString());
                            // A property that reads as null makes ToString throw, which sends
                            // control to the catch below.
                            string videoCodecMode = oReturn.GetPropertyValue("Component_VideoCodecUse").ToString();
                            string visualQualityMax =
                                oReturn.GetPropertyValue("Component_MaxVisualQuality").ToString();
                            string visualQualityMin =
                                oReturn.GetPropertyValue("Component_MinVisualQuality").ToString();

                            // Hardware encoding, colour space and codec type are read only when
                            // some video codec is in use; with "None" they keep their reset
                            // values.
                            if (videoCodecMode != "None")
                            {
                                // Get hardware encoding status
                                GfxStatusIndicatorForm.hardwareEncodeInUse = oReturn
                                    .GetPropertyValue("Component_Monitor_HardwareEncodeInUse")
                                    .ToString(); //Component_Monitor_HardwareEncodeInUse

                                // Only the text "True" counts as enabled; any other value shows
                                // Disabled.
                                GfxStatusIndicatorForm.hardwareEncodeInUse =
                                    GfxStatusIndicatorForm.hardwareEncodeInUse == "True"
                                        ? Resources.Enabled
                                        : Resources.Disabled;
                                GfxStatusIndicatorForm.videoCodecColorSpace = oReturn
                                    .GetPropertyValue("Component_VideoCodecColorspace")
                                    .ToString(); //Component_VideoCodecColorspace
                                GfxStatusIndicatorForm.videoCodecType = oReturn
                                    .GetPropertyValue("Component_Monitor_VideoCodecType")
                                    .ToString(); //Component_Monitor_VideoCodecType
                                // H265 with colour space value c becomes "h.265 (c)"; codec types
                                // other than H264 and H265 show Not_Applicable.
                                switch (GfxStatusIndicatorForm.videoCodecType)
                                {
                                    case "H264":
                                        GfxStatusIndicatorForm.videoCodecType = "h.264 (" +
                                                                                GfxStatusIndicatorForm
                                                                                    .videoCodecColorSpace + ")";
                                        break;
                                    case "H265":
                                        GfxStatusIndicatorForm.videoCodecType = "h.265 (" +
                                                                                GfxStatusIndicatorForm
                                                                                    .videoCodecColorSpace + ")";
                                        break;
                                    default:
                                        GfxStatusIndicatorForm.videoCodecType = Resources.Not_Applicable;
                                        break;
                                }
                            }

                            // A range from Lossless to Lossless is labelled pixel perfect and
                            // Lossless down to Low as build-to-lossless; other ranges fall through
                            // to the codec-use checks.
                            if (visualQualityMax == "Lossless" && visualQualityMin == "Lossless")
                            {
                                GfxStatusIndicatorForm.graphicsMode = Resources.Pixel_Perfect;
                                GfxStatusIndicatorForm.visualQuality = Resources.Always_Lossless;
                                // The break leaves the foreach, so later instances are not read
                                // and their vendors are not collected; lossySwitch keeps any value
                                // an earlier instance left in it.
                                break;
                            }
                            if (visualQualityMax == "Lossless" && visualQualityMin == "Low")
                            {
                                GfxStatusIndicatorForm.graphicsMode = Resources.Build_To_Pixel_Perfect;
                                GfxStatusIndicatorForm.visualQuality = Resources.Build_To_Lossless;
                                break;
                            }
                            // The codec-use text picks the graphics mode: "FullScreen", "None", or
                            // any other value, which counts as selective codec use.
                            if (videoCodecMode == "FullScreen")
                            {
                                GfxStatusIndicatorForm.graphicsMode = Resources.Full_Screen_Video_Codec;
                                lossySwitch = oReturn.GetPropertyValue("Component_MaxVisualQuality").ToString();
                                //Component_MaxVisualQuality
                            }
                            else if (videoCodecMode == "None")
                            {
                                GfxStatusIndicatorForm.graphicsMode = Resources.Still_Image_Compression;
                                lossySwitch = oReturn.GetPropertyValue("Component_MaxVisualQuality").ToString();
                            }
                            else
                            {
                                if (GfxStatusIndicatorForm.videoCodecType == Resources.Not_Applicable)
                                {
                                    // for H264 and H265 there is a possibility where zero surface will be shared by ctxvd causing session to drop to SIC. 
                                    // In that case this logic is to display inactive if video codec is n/a 
                                    GfxStatusIndicatorForm.videoCodecType = "Inactive";
                                    GfxStatusIndicatorForm.videoCodecColorSpace = null;
                                }

                                GfxStatusIndicatorForm.graphicsMode = Resources.Selective_Codec;
                                lossySwitch = oReturn.GetPropertyValue("Component_MaxVisualQuality").ToString();
                            }
                        }
                }
            }
            catch (Exception e1)
            {

                // Five fields show Unknown; videoCodecColorSpace keeps whatever value it had when
                // the exception occurred.
                GfxStatusIndicatorForm.graphicsMode = Resources.Unknown;
                GfxStatusIndicatorForm.videoCodecType = Resources.Unknown;
                GfxStatusIndicatorForm.hardwareEncodeInUse = Resources.Unknown;
                GfxStatusIndicatorForm.visualQuality = Resources.Unknown;
                GfxStatusIndicatorForm.monitorDisplayVendor = Resources.Unknown;
                GfxStatusIndicatorTracer.Cdf.TraceErr("Failed to get WMI query.", e1.Message, e1.StackTrace);
                
            }
            // Values outside Low, Medium, High and Lossless, null included, leave visualQuality as
            // set above.
            switch (lossySwitch)
            {
                case "Low":
                    GfxStatusIndicatorForm.visualQuality = Resources.Visual_Quality_Low;
                    break;
                case "Medium":
                    GfxStatusIndicatorForm.visualQuality = Resources.Visual_Quality_Medium;
                    break;
                case "High":
                    GfxStatusIndicatorForm.visualQuality = Resources.Visual_Quality_High;
                    break;
                case "Lossless":
                    GfxStatusIndicatorForm.visualQuality = Resources.Always_Lossless;
                    break;
            }
            // GroupBy keeps one entry per distinct vendor in order of first appearance, so
            // instances reporting AMD, AMD and Nvidia give AMD and then Nvidia.
            var counts = tempStore
                .GroupBy(n => n)
                .Select(c => new
                {
                    Key = c.Key,
                    Count = c.Count()
                });
            // Concatenating with a null string yields just the label, so the first name gets no
            // leading comma and later ones follow a comma; the example above ends as "AMD,Nvidia".
            // Vendor names without a case here are left out.
            foreach (var name in counts)
            {
                switch (name.Key)
                {
                    case "Obrotro IDD":
                        // Several vendor names map to one label, so "Obrotro" can appear more
                        // than once in the joined list.
                        GfxStatusIndicatorForm.monitorDisplayVendor =
                            GfxStatusIndicatorForm.monitorDisplayVendor != null
                                ? GfxStatusIndicatorForm.monitorDisplayVendor + ",Obrotro"
                                : GfxStatusIndicatorForm.monitorDisplayVendor + "Obrotro";
                        break;
                    case "Obrotro DOD":
                        GfxStatusIndicatorForm.monitorDisplayVendor =
                            GfxStatusIndicatorForm.monitorDisplayVendor != null
                                ? GfxStatusIndicatorForm.monitorDisplayVendor + ",Obrotro"
                                : GfxStatusIndicatorForm.monitorDisplayVendor + "Obrotro";
                        break;
                    case "AMD":
                        GfxStatusIndicatorForm.monitorDisplayVendor =
                            GfxStatusIndicatorForm.monitorDisplayVendor != null
                                ? GfxStatusIndicatorForm.monitorDisplayVendor + ",AMD"
                                : GfxStatusIndicatorForm.monitorDisplayVendor + "AMD";
                        break;
                    case "Nvidia":
                        GfxStatusIndicatorForm.monitorDisplayVendor =
                            GfxStatusIndicatorForm.monitorDisplayVendor != null
                                ? GfxStatusIndicatorForm.monitorDisplayVendor + ",Nvidia"
                                : GfxStatusIndicatorForm.monitorDisplayVendor + "Nvidia";
                        break;
                    case "Obrotro":
                        GfxStatusIndicatorForm.monitorDisplayVendor =
                            GfxStatusIndicatorForm.monitorDisplayVendor != null
                                ? GfxStatusIndicatorForm.monitorDisplayVendor + ",Obrotro"
                                : GfxStatusIndicatorForm.monitorDisplayVendor + "Obrotro";
                        break;
                }
            }
        }
    }
}

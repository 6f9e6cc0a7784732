/*
 * Reads a session's visual quality through GraphicsAccessors and writes 1 or 0 to the
 * 3DProLosslessSwitch value under the form's losslessSwitchKeyName key to request lossless or
 * lossy mode.
 */
using System;
using Obrotro.GroupPolicy.GpfxObjects;
using Microsoft.Win32;




namespace GfxStatusIndicator
{
    class PixelPerfectSwitch
    {
        public static EnumVisualQuality VisualQuality { get; set; }

        /// <summary>
        /// Both branches yield graphicsAccessors.VisualQuality, so any mode is returned as read.
        /// </summary>
        public EnumVisualQuality GetCodecMode(Int32 sessionID)
        {
            GraphicsAccessors graphicsAccessors = new GraphicsAccessors(sessionID);
            if (graphicsAccessors.VisualQuality == EnumVisualQuality.Lossless)
            {
                return EnumVisualQuality.Lossless;
            }
            else
            {
                return graphicsAccessors.VisualQuality;
            }
        }

        public void EnableLosslessRegistry()
        {
                Registry.SetValue(GfxStatusIndicatorForm.losslessSwitchKeyName, "3DProLosslessSwitch",1);
        }
        public void EnableLossyRegistry()
        {
                Registry.SetValue(GfxStatusIndicatorForm.losslessSwitchKeyName, "3DProLosslessSwitch", 0);
        }
    }
}

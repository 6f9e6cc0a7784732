using System;
using System.Windows.Forms;

namespace GfxStatusIndicator
{
    /// <summary>
    /// Event Args for the event that is fired after any hotkeys have been pressed.
    /// </summary>
    public class HotKeyEventArgs : EventArgs
    {
        public readonly Keys Key;
        public readonly KeyModifiers Modifiers;

        public HotKeyEventArgs(Keys key, KeyModifiers modifiers)
        {
            Key = key;
            Modifiers = modifiers;
        }

        public HotKeyEventArgs(IntPtr hotKeyParam)
        {
            // For WM_HOTKEY, lParam holds the modifiers in the low word and the virtual key in the
            // high word. For example, 0x00730002 decodes to key 0x73 with modifiers 0x0002.
            uint param = (uint)hotKeyParam.ToInt64();
            Key = (Keys)((param & 0xffff0000) >> 16);
            Modifiers = (KeyModifiers)(param & 0x0000ffff);
        }
    }
}

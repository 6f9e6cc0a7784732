/*
 * Bit flags for hotkey modifiers, OR-combined into one registration mask.
 */
using System;
using System.Windows.Forms;

namespace GfxStatusIndicator
{
    [Flags]
    public enum KeyModifiers
    {
        Alt = 0x0001,
        Control = 0x0002,
        Shift = 0x0004,
        Windows = 0x0008,
        NoRepeat = 0x4000
    }
}

/*
 * Turns a registry hotkey setting such as "A=1,S=1,K=7" into a Keys name and a modifier mask, then
 * registers that hotkey through HotKeyManager. ConfigureShortcutKey reads the value and calls
 * ProcessInputString, which fills the iHotKeyModifier field as a side effect, and only then reads
 * that field, so the two calls must keep that order on one instance. RegistryPathListener arms a
 * WMI watcher whose handler, RegHandleEvent, drops the current hotkey and runs the same
 * configuration again, with the static hotKeyId holding the active registration id between runs.
 */
using System;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using Obrotro.GroupPolicy.GpfxObjects;
using GfxStatusIndicator.CdfModules;
using Microsoft.Win32;



namespace GfxStatusIndicator
{
    class ParseHotKeys
    {
        /// <summary>
        /// Starts at 0, and RegHandleEvent stores 0 back when lossless mode makes
        /// ConfigureShortcutKey skip registration.
        /// </summary>
        public static int hotKeyId = 0;

        /// <summary>
        /// Modifier mask handed to RegisterHotKey; ProcessInputString resets it to 0 on each parse.
        /// </summary>
        private uint iHotKeyModifier;

        public string ProcessInputString(string regValue)
        {
            GfxStatusIndicatorTracer.Cdf.TraceMsg("Value from registry {0}", regValue);
            iHotKeyModifier = 0;
            string key = null;
            string[] pairs = null;
            // Entries are split on ',' and then '=' and compared exactly, so "A = 1" yields "A "
            // and " 1", which match nothing and are ignored. Example: "A=1,S=1,K=7" gives mask
            // 0x0001|0x0004 = 0x0005 and key "D7".
            pairs = regValue.Split(',');
            foreach (String pair in pairs)
            {
               
                // Any entry shorter than three characters, such as "A=" or the empty entry after a
                // trailing comma, rejects the whole string.
                if (pair.Length < 3)
                {
                    GfxStatusIndicatorTracer.Cdf.TraceErr("Incorrect shortcut key configuration {0}", pair);
                    return null;
                }
                   
                string[] parts = pair.Split('=');
                // An entry with no '=' and a length of at least 3 leaves parts with one element, so
                // parts[1] throws here.
                if (parts[0].ToUpperInvariant() == "A" && parts[1] == "1")
                {
                    iHotKeyModifier |= (uint)KeyModifiers.Alt;
                }
                if (parts[0].ToUpperInvariant() == "C" && parts[1] == "1")
                {
                    iHotKeyModifier |= (uint)KeyModifiers.Control;
                }
                if (parts[0].ToUpperInvariant() == "S" && parts[1] == "1")
                {
                    iHotKeyModifier |= (uint)KeyModifiers.Shift;
                }
                if (parts[0].ToUpperInvariant() == "W" && parts[1] == "1")
                {
                    iHotKeyModifier |= (uint)KeyModifiers.Windows;
                }
                // Names other than A, C, S, W and K are skipped, and a later K entry replaces an
                // earlier key.
                if (parts[0].ToUpperInvariant() == "K")
                {
                    key = parts[1];
                    // A single digit becomes "D" plus the digit and a single letter becomes its
                    // upper-case form, so "a" gives "A"; any other character returns null.
                    if (key.Length == 1)
                    {
                        if (!IsAlphaNumeric(key)) { return null; }
                        if(key.All(char.IsDigit))
                        {
                            key = "D"+key;
                        }
                        else if (key.All(char.IsLetter))
                        {
                            key = parts[1].ToUpperInvariant(); // converts to virtual key values. Applies only for Digit and Letters. Refer to Keys enum for virtual key codes 
                        }
                        else{ return null; }
                    }
                    else if (key.Length == 4 && (key.Contains("x") || key.Contains("X")))
                    { 
                        int keyCode;
                        try
                        {
                            // Base-16 conversion accepts a "0x" or "0X" prefix, so the
                            // four-character form is that prefix plus two hex digits; "0x77" gives
                            // 119.
                            keyCode = Convert.ToInt32(key, 16);
                        }
                        catch (FormatException)
                        {
                            GfxStatusIndicatorTracer.Cdf.TraceErr("Incorrect shortcut key configuration {0}", key);
                            return null;
                        }
                        // GetName returns the Keys member name for the code, so 119 gives "F8"; an
                        // undefined code gives null, which ends up as an invalid key unless a
                        // later K entry replaces it.
                        key = Enum.GetName(typeof(Keys), keyCode);
                    }
                    else{ return null; }
                }
            }
            GfxStatusIndicatorTracer.Cdf.TraceMsg("Custom shortcut key configured: {0}", key);
            return key;
        }

        public bool IsAlphaNumeric(string key)
        {
           
            if(key.All(char.IsLetterOrDigit))
            {
                return true;

            }
            else
            {
                GfxStatusIndicatorTracer.Cdf.TraceErr("Incorrect shortcut key configuration {0}", key);
                GfxStatusIndicatorTracer.Cdf.TraceMsg("Valid example is A = 1,C = 1,S = 1,K = a.Keys are A, C, W, S, K. Value for A, C, W, S are either 0 or 1 and for K its 0 - 9, a - z, or virtual key code(like 0x77");
                return false;
            }

        }

        public delegate void RegDelegate(object sender, EventArrivedEventArgs e);
        
        public void RegistryPathListener(string regPath, string regValue, RegDelegate regdelegate)
        {
            try
            {
                // Backslashes and single quotes are escaped because WQL string literals use
                // backslash escapes; the hive is fixed to HKEY_LOCAL_MACHINE.
                var query = new WqlEventQuery(String.Format("SELECT * FROM RegistryValueChangeEvent WHERE Hive='HKEY_LOCAL_MACHINE' AND KeyPath='{0}' AND ValueName='{1}'", regPath.Replace("\\", "\\\\").Replace("'", "\\'"), regValue.Replace("\\", "\\\\").Replace("'", "\\'")));
                var watcher = new ManagementEventWatcher(query);
                // The delegate runs for each change event of that value; if the watcher cannot be
                // built or started, the failure is only traced.
                watcher.EventArrived += new EventArrivedEventHandler(regdelegate);
                watcher.Start();
            }
            catch (ManagementException mngEx)
            {
                GfxStatusIndicatorTracer.Cdf.TraceErr("Shortcut keyboard listner failed {0}", mngEx.Message);
            }

        }

        public void RegHandleEvent(Object sender, EventArrivedEventArgs e)
        {
            GfxStatusIndicatorTracer.Cdf.TraceMsg("Shortcut key event triggered from keyboard");
            // Unregistering before reconfiguring keeps the old combination from staying registered
            // next to the new one.
            HotKeyManager.UnregisterHotKey(hotKeyId);
            hotKeyId = ConfigureShortcutKey();
        }

        /// <summary>
        /// Returns the registered id, or 0 without registering when the session's visual quality is
        /// Lossless. A missing value, a non-string value or an invalid string all fall back to
        /// Alt+Shift+1.
        /// </summary>
        public int ConfigureShortcutKey()
        {
            GraphicsAccessors graphicsAccessors = new GraphicsAccessors(Program.sessionID);
            if (graphicsAccessors.VisualQuality == EnumVisualQuality.Lossless)
            {
                GfxStatusIndicatorTracer.Cdf.TraceMsg("Always lossless graphics mode set. Skip configuring short cut key");
                return 0;
            }
            else
            {
                // GetValue gives null when the key is absent and the default 0 when the value is
                // absent; "as string" turns both, and any non-string value, into null.
                string ShortCutValue = Registry.GetValue(GfxStatusIndicatorForm.hotkeypath, "HKLM_Hotkey", 0) as string;

                if (ShortCutValue != null)
                {
                    string key;
                    key = ProcessInputString(ShortCutValue);
                    if (key != null)
                    {
                        hotKeyId = HotKeyManager.RegisterHotKey((Keys)Enum.Parse(typeof(Keys), key), iHotKeyModifier);
                        return hotKeyId;
                    }
                    else
                    {
                        GfxStatusIndicatorTracer.Cdf.TraceErr("Key not valid. Setting to default shortcut key");
                        hotKeyId = HotKeyManager.RegisterHotKey(Keys.D1, (uint)(KeyModifiers.Alt | KeyModifiers.Shift));
                        return hotKeyId;
                    }
                }
                else
                {
                    GfxStatusIndicatorTracer.Cdf.TraceErr("Setting to default shortcut key");
                    hotKeyId = HotKeyManager.RegisterHotKey(Keys.D1, (uint)(KeyModifiers.Alt | KeyModifiers.Shift));
                    return hotKeyId;
                }
            }
        }
    }
}

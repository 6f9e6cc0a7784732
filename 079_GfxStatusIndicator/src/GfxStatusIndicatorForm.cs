/*
 * Runs as a hidden window whose only visible part is a tray icon. The icon's menu shows graphics
 * session details and toggles between lossless ("pixel perfect") and lossy visual quality. The
 * toggle state is the 3DProLosslessSwitch value under the session's graphics key. Menu clicks and
 * hotkey presses read that value and flip both the menu check mark and the registry through
 * PixelPerfectSwitch. Registry listeners react to policy, hotkey-setting and LLIndicator changes.
 * A background thread closes the form when the session-disconnect event or the ctxgfx exit event
 * is signalled.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Management;
using Microsoft.Win32;
using GfxStatusIndicator.CdfModules;
using GfxStatusIndicator.Properties;

namespace GfxStatusIndicator
{
    public class GfxStatusIndicatorForm : Form
    {
        /// <summary>
        /// Program.sessionID is read when this type is first initialized, so it must already be set
        /// by then; the same applies to the three key names below.
        /// </summary>
        public static string APOLLO_LLINDICATOR_REG_KEY = $"{CGFX_REG_PATH}{Program.sessionID}\\LLIndicator";
        /// <summary>
        /// Registry.LocalMachine turns into "HKEY_LOCAL_MACHINE" here. This gives the full
        /// root-qualified path that Registry.GetValue needs.
        /// </summary>
        public static string llIndicatorKeyName = Registry.LocalMachine + "\\" + APOLLO_LLINDICATOR_REG_KEY;
        public static string losslessSwitchKeyName = Registry.LocalMachine + "\\" + CGFX_REG_PATH + $"{Program.sessionID}";
	    public static string hotkeypath = Registry.LocalMachine + "\\" + HOTKEY_PATH;
        /// <summary>
        /// This starts as an unsignalled local event and is replaced in the Load handler by the
        /// named session event. If opening the named event fails, this one is never set, so only
        /// the ctxgfx exit can end the wait in Disconnect.
        /// </summary>
        private static EventWaitHandle disconnectSessionEvent = new AutoResetEvent(false);
        private static EventWaitHandle ctxgfxExitWaitEvent = new AutoResetEvent(false);
        /// <summary>
        /// Kept in a static field so CtxgfxExited can remove the same delegate instance it was
        /// added with.
        /// </summary>
        private static EventHandler ctxgfxExitedEventHandler = new EventHandler(CtxgfxExited);
        private static PixelPerfectSwitch pixelPerfectSwitchObj = new PixelPerfectSwitch();

        /// <summary>
        /// Read into the menu text by OpenContext each time the context menu opens, right after
        /// WMIQuery.ReadWmi runs.
        /// </summary>
        public static string graphicsMode;
        public static string videoCodecType;
        public static string visualQuality;
        public static string monitorDisplayVendor;
        public static string hardwareEncodeInUse;
        public static string videoCodecColorSpace;

        public const string CGFX_REG_PATH = "Software\\Obrotro\\Graphics\\";
        public const string HOTKEY_PATH = "Software\\Obrotro\\HDX3D\\LLIndicator\\";
        public const string hklmHotkey = "HKLM_Hotkey";
        public const string llIndicatorRegName = "LLIndicator";
        public const string losslessSwitchRegName = "3DProLosslessSwitch";

        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem graphicsModeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem vIdeoCodecToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem hardwareEcodeToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem imageQualityToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem monitorsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem switchToPixelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private ParseHotKeys pHotKey = new ParseHotKeys();
        private System.ComponentModel.IContainer components = null;

        public GfxStatusIndicatorForm()
        {
            //
            // The InitializeComponent() call is required for Windows Forms designer support.
            //
            InitializeComponent();
            // Hiding the form and keeping it out of the taskbar leaves the notify icon as the only
            // UI.
            Visible = false;
            ShowInTaskbar = false;
            notifyIcon1.Icon = Resources.LossyIndicator;
            notifyIcon1.Text = "Obrotro Graphics Status Tool";
            // Sets the initial check mark, the lock state and the registry value from the codec
            // policy before the form loads.
            IsAlwaysLosslessPolicyEnabled();
        }

        private void HelpToolStripMenuItemClick(object sender, EventArgs e)
        {
            MessageBox.Show(Resources.Help_Message, Resources.Tool_Caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Event handler for opening the context menu.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenContext(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A new query runs on every menu opening, so the status lines show current values
            // rather than those from startup.
            WMIQuery wmiQuery = new WMIQuery();
            wmiQuery.ReadWmi();
            graphicsModeToolStripMenuItem.Text = graphicsMode;
            // The status lines are disabled so they act as read-only labels; only the switch and
            // help items can be clicked.
            graphicsModeToolStripMenuItem.Enabled = false;
            vIdeoCodecToolStripMenuItem.Text = Resources.Video_Codec + ": " + videoCodecType;
            vIdeoCodecToolStripMenuItem.Enabled = false;
            hardwareEcodeToolStripMenuItem.Text = "" + Resources.Hardware_Encoding + ": " + hardwareEncodeInUse;
            hardwareEcodeToolStripMenuItem.Enabled = false;
            imageQualityToolStripMenuItem.Text ="" + Resources.Image_Quality + ": " + visualQuality;
            imageQualityToolStripMenuItem.Enabled = false;
            monitorsToolStripMenuItem.Text = "" + Resources.Vendor_Monitors + ": " + monitorDisplayVendor;
            monitorsToolStripMenuItem.Enabled = false;
            switchToPixelToolStripMenuItem.Text = Resources.Switch_ToPixelPerfect;
            helpToolStripMenuItem.Text = Resources.Help_Item;
        }

        private void GfxStatusIndicatorFormLoad(object sender, EventArgs e)
        {
            // InitializeComponent sets WindowState to Minimized, so this branch hides the form on
            // every normal load.
            if (FormWindowState.Minimized == WindowState)
            {
                Hide();
            }

            pHotKey.ConfigureShortcutKey();

            // Exit IFM bootstrapper (ctxgfx.exe) when tool gets killed
            Program.ctxgfxProcess.EnableRaisingEvents = true;
            // Exited only fires when EnableRaisingEvents is true.
            Program.ctxgfxProcess.Exited += ctxgfxExitedEventHandler;

            //Listen to the hotkey press from the keyboard
            HotKeyManager.HotKeyPressed += new EventHandler<HotKeyEventArgs>(HotKeyManagerHotKeyPressed);
            
            // Calls RegHandleEvent whenever the HKLM_Hotkey value under HOTKEY_PATH changes.
            pHotKey.RegistryPathListener(HOTKEY_PATH, hklmHotkey, pHotKey. RegHandleEvent);

            // The Global prefix plus the session ID names a per-session event created by another
            // process.
            string disconnectSessionEventName = "Global\\CTX_PICA_STOP_LLINDICATOR_" + Program.sessionID;
            try
            {
                Obrotro.Diagnostics.Trace trace = GfxStatusIndicatorTracer.Cdf;
                trace.TraceMsg("String content from CTX_PICA_STOP is {0}", disconnectSessionEventName);
                // OpenExisting throws when no such event exists. The exception is only traced, and
                // the placeholder event stays in place.
                disconnectSessionEvent = EventWaitHandle.OpenExisting(disconnectSessionEventName);
            }
            catch (Exception ex)
            {
                GfxStatusIndicatorTracer.Cdf.TraceErr(ex.Message);
            }
            string pathName = $"Software\\Policies\\Obrotro\\{Program.sessionID}\\User\\GraphicsPolicies";
            // A change to the per-session VisualQuality policy re-evaluates the lossless policy
            // and the hotkey.
            pHotKey.RegistryPathListener(pathName, "VisualQuality", CtxGraphicsPolicyEvent);

            pHotKey.RegistryPathListener(APOLLO_LLINDICATOR_REG_KEY, llIndicatorRegName, LlIndicatorRegEvent);

            // Create a separate thread which waits for the session disconnect event and close the tool
            Thread thread = new Thread(Disconnect);
            // The thread is a foreground thread; it finishes once WaitAny returns and Close has
            // been invoked.
            thread.Start(disconnectSessionEventName);
        }

        /// <summary>
        /// Detaches itself so it runs at most once, then wakes the Disconnect thread.
        /// </summary>
        private static void CtxgfxExited(object sender, EventArgs e)
        {
            GfxStatusIndicatorTracer.Cdf.TraceMsg("Ctxgfx_Exited: ctxgfx killed");
            Program.ctxgfxProcess.Exited -= ctxgfxExitedEventHandler;
            ctxgfxExitWaitEvent.Set();
        }

        /// <summary>
        /// This is the event handler linked to the session disconnect event. When the session disconnects, we close the tool.
        /// </summary>
        /// <param name="data"></param>
        private void Disconnect(object data)
        {
            // The array order fixes the index that WaitAny returns: 0 for session disconnect, 1
            // for ctxgfx exit.
            WaitHandle[] eventWaitHandles = new WaitHandle[]
            {
                // Set when a session is disconnected externally, e.g. due to logoff.
                disconnectSessionEvent,
                // Set when the ctxgfx process exits.
                ctxgfxExitWaitEvent
            };

            // Blocks with no timeout until one of the two events is signalled.
            int eventTriggerId = WaitHandle.WaitAny(eventWaitHandles);
            GfxStatusIndicatorTracer.Cdf.TraceMsg("Session Disconnected");
            GfxStatusIndicatorTracer.Cdf.TraceMsg("Event trigger ID {0}", eventTriggerId);

            // Close must run on the UI thread, so Invoke marshals it there from this worker
            // thread.
            Invoke(new Action(() => Close()));
        }

        /// <summary>
        /// Handler which enables Lossless mode UI.
        /// </summary>
        /// <param name="mode">If lossless mode comes from the client setting, we disable the Pixel perfect visual quality
        ///                    control in the indicator. The value of mode indicates where the lossless setting comes from.
        ///                    mode - true indicates that the lossless setting is from the policy.
        ///                    mode - false indicates that it's from the client/user. </param>
        public void EnableLosslessUI(bool mode)
        {
            // Pauses the calling thread for 500 ms before setting the check mark. From the
            // constructor or a click handler, this stalls the UI thread.
            Thread.Sleep(500);
            switchToPixelToolStripMenuItem.Checked = true;
            if (mode == true)
            {
                // Locking happens only for policy-forced lossless. A user-chosen lossless state
                // leaves the item clickable so the user can switch back.
                switchToPixelToolStripMenuItem.Enabled = false;
            }
        }

        /// <summary>
        /// Will enable all the lossy mode features to the UI.
        /// </summary>
        public void EnableLossyUI()
        {
            // Remove the locking. No policy set now. We can manually switch to
            // either mode.
            switchToPixelToolStripMenuItem.Checked = false;
            switchToPixelToolStripMenuItem.Enabled = true;
        }
        private void SwitchToPixelToolStripMenuItemClick(object sender, EventArgs e)
        {
            // Registry.GetValue returns null when the key is missing, and Convert.ToInt32(null)
            // gives 0, so a missing key counts as lossy. For example, 0 switches to lossless and 1
            // (or any nonzero value) switches to lossy.
            int index = Convert.ToInt32(Registry.GetValue(losslessSwitchKeyName, losslessSwitchRegName, 0));
            if (index == 0)
            {
                EnableLosslessUI(false);
                pixelPerfectSwitchObj.EnableLosslessRegistry();
            }
            else
            {
                EnableLossyUI();
                pixelPerfectSwitchObj.EnableLossyRegistry();
            }
        }

        /// <summary>
        /// This function gets the current codec mode from the Codec group policy and set the
        /// corresponding values to the shared region.
        /// </summary>
        /// <returns>true if always lossless policy has been enabled.</returns>
        private bool IsAlwaysLosslessPolicyEnabled()
        {
            // Besides reporting the result, this writes the registry. When the policy is not
            // Lossless it always resets the switch to lossy and unlocks the menu item, overriding
            // a user's earlier lossless choice.
            Obrotro.GroupPolicy.GpfxObjects.EnumVisualQuality codecMode = pixelPerfectSwitchObj.GetCodecMode(Program.sessionID);
            if (codecMode == Obrotro.GroupPolicy.GpfxObjects.EnumVisualQuality.Lossless)
            {
                EnableLosslessUI(true);
                pixelPerfectSwitchObj.EnableLosslessRegistry();
                return true;
            }
            EnableLossyUI();
            pixelPerfectSwitchObj.EnableLossyRegistry();
            return false;
        }

        /// <summary>
        /// This function handles the visual quality policy event triggered.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event args.</param>
        public void CtxGraphicsPolicyEvent(Object sender, EventArrivedEventArgs e)
        {
            GfxStatusIndicatorTracer.Cdf.TraceMsg("Policy event triggered");
            // When lossless is forced, the hotkey stays unregistered.
            HotKeyManager.UnregisterHotKey(ParseHotKeys.hotKeyId);
            // The hotkey was unregistered above and stays unregistered while lossless is forced.
            // Otherwise it is re-registered, and the new id is stored for the next unregister.
            if (!IsAlwaysLosslessPolicyEnabled()) // No need to restore hot key if always lossless policy set
            {
                ParseHotKeys.hotKeyId = pHotKey.ConfigureShortcutKey();
            }

        }

        public void LlIndicatorRegEvent(Object sender, EventArrivedEventArgs e)
        {
            GfxStatusIndicatorTracer.Cdf.TraceMsg("LLIndicator regvalue changed");
            int llIndicatorValue = 0;
            // A value of 1 for 3DProLosslessSwitch under the LLIndicator key leaves the icon as it
            // is.
            if ((int)(Registry.GetValue(llIndicatorKeyName, losslessSwitchRegName, 0)) == 1)
            {
                // Don't intervene lossless switch if llisnotification flag has been set to true.
            }
            else
            {
                llIndicatorValue = (int)(Registry.GetValue(llIndicatorKeyName, llIndicatorRegName, 0));
                GfxStatusIndicatorTracer.Cdf.TraceMsg("LLIndicator value: {0}", llIndicatorValue);
                // Only 1 selects the lossless icon; 0, a missing value or any other number shows
                // the lossy icon.
                if (llIndicatorValue == 1)
                {
                    // Use lossless indicator.
                    notifyIcon1.Icon = Resources.LosslessIndicator;
                }
                else
                {
                    // Use lossy indicator.
                    notifyIcon1.Icon = Resources.LossyIndicator;
                }
            }
        }

        public void HotKeyManagerHotKeyPressed(object sender, HotKeyEventArgs e)
        {
            // The default 0 covers a missing value. Null comes back only when the key itself is
            // missing, and that case is traced as an error.
            object objectValue = Registry.GetValue(
                    losslessSwitchKeyName,
                    losslessSwitchRegName,
                    0);
            if (objectValue != null)
            {
                int index = Convert.ToInt32(objectValue);
                if (index == 0)
                {
                    EnableLosslessUI(false);
                    pixelPerfectSwitchObj.EnableLosslessRegistry();
                }
                else
                {
                    EnableLossyUI();
                    pixelPerfectSwitchObj.EnableLossyRegistry();
                }
            }
            else
            {
                GfxStatusIndicatorTracer.Cdf.TraceErr("Failed to get registry value.");
            }
        }
        /// <summary>
        /// Wired to the HKLM_Hotkey registry listener, so it runs when the hotkey setting changes.
        /// It drops the old registration and re-reads the configured shortcut unless lossless is
        /// forced by policy.
        /// </summary>
        public void RegHandleEvent(Object sender, EventArrivedEventArgs e)
        {
            GfxStatusIndicatorTracer.Cdf.TraceMsg("Shortcut key event triggered from keyboard");
            HotKeyManager.UnregisterHotKey(ParseHotKeys.hotKeyId);

            // This check also rewrites the lossless switch value, as IsAlwaysLosslessPolicyEnabled
            // does on every call.
            if (IsAlwaysLosslessPolicyEnabled()) // No need to restore hot key if always lossless policy set
            {       
                GfxStatusIndicatorTracer.Cdf.TraceMsg("Always Lossless policy set, skip configuring shortcut key.");
            }
            else
                ParseHotKeys.hotKeyId = pHotKey.ConfigureShortcutKey();

        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Disposing the container also disposes the notify icon and context menu, which were
            // created with it as their owner.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
  
        /// <summary>
        /// Defines the UI controls of the form.
        /// </summary>
        void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GfxStatusIndicatorForm));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.graphicsModeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.vIdeoCodecToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.hardwareEcodeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imageQualityToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.monitorsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.switchToPixelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            resources.ApplyResources(this.notifyIcon1, "notifyIcon1");
            // 
            // contextMenuStrip1
            // 
            resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
            this.contextMenuStrip1.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.graphicsModeToolStripMenuItem,
            this.vIdeoCodecToolStripMenuItem,
            this.hardwareEcodeToolStripMenuItem,
            this.imageQualityToolStripMenuItem,
            this.monitorsToolStripMenuItem,
            this.toolStripSeparator1,
            this.switchToPixelToolStripMenuItem,
            this.toolStripSeparator2,
            this.helpToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.OpenContext);
            // 
            // graphicsModeToolStripMenuItem
            // 
            this.graphicsModeToolStripMenuItem.Name = "graphicsModeToolStripMenuItem";
            resources.ApplyResources(this.graphicsModeToolStripMenuItem, "graphicsModeToolStripMenuItem");
            // 
            // vIdeoCodecToolStripMenuItem
            // 
            this.vIdeoCodecToolStripMenuItem.Name = "vIdeoCodecToolStripMenuItem";
            resources.ApplyResources(this.vIdeoCodecToolStripMenuItem, "vIdeoCodecToolStripMenuItem");
            // 
            // hardwareEcodeToolStripMenuItem
            // 
            this.hardwareEcodeToolStripMenuItem.Name = "hardwareEcodeToolStripMenuItem";
            resources.ApplyResources(this.hardwareEcodeToolStripMenuItem, "hardwareEcodeToolStripMenuItem");
            // 
            // imageQualityToolStripMenuItem
            // 
            this.imageQualityToolStripMenuItem.Name = "imageQualityToolStripMenuItem";
            resources.ApplyResources(this.imageQualityToolStripMenuItem, "imageQualityToolStripMenuItem");
            // 
            // monitorsToolStripMenuItem
            // 
            this.monitorsToolStripMenuItem.Name = "monitorsToolStripMenuItem";
            resources.ApplyResources(this.monitorsToolStripMenuItem, "monitorsToolStripMenuItem");
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // switchToPixelToolStripMenuItem
            // 
            this.switchToPixelToolStripMenuItem.Name = "switchToPixelToolStripMenuItem";
            resources.ApplyResources(this.switchToPixelToolStripMenuItem, "switchToPixelToolStripMenuItem");
            this.switchToPixelToolStripMenuItem.Click += new System.EventHandler(this.SwitchToPixelToolStripMenuItemClick);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            resources.ApplyResources(this.helpToolStripMenuItem, "helpToolStripMenuItem");
            this.helpToolStripMenuItem.Click += new System.EventHandler(this.HelpToolStripMenuItemClick);
            // 
            // GfxStatusIndicatorForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ContextMenuStrip = this.contextMenuStrip1;
            this.ControlBox = false;
            this.Name = "GfxStatusIndicatorForm";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.GfxStatusIndicatorFormLoad);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}

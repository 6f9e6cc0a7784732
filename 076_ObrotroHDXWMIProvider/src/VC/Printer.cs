/*
 * Models the printer virtual channel for one session and collects the client printer data that
 * shared memory reports for it. The one-argument constructor calls Init with the channel's names
 * and loads the session's printing policy, and that policy sets Enabled. The three-argument
 * constructor runs that first and then looks up a session and printer in a SessionPrinters
 * snapshot. SessionPrinters reads PrinterSharedMemory once when it is built, keeps only in-use
 * sessions, and answers every later lookup from that list. Each step records its failure in
 * LastError and the trace instead of throwing, so failures leave fields unset rather than stopping
 * construction.
 */
using System;
using System.Reflection;
using Obrotro.Utils;
using System.Collections.Generic;
using Obrotro.Utils.Kernel32;
using Obrotro.Diagnostics;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.HDX.WMI.Provider.VC
{
    class Printer : VirtualChannel
    {
       /// <summary>
       /// Null unless the three-argument constructor gets a snapshot. When no session matches, it
       /// ends up holding an empty PrinterSessionInfo rather than null.
       /// </summary>
       public PrinterSessionInfo _sessionInfo { get; private set; }
       public PrinterDeviceInfo _printerInfo { get; private set; }

       public _Policy Policy = new _Policy();

        public Printer(SessionIdentifier sessionIdentifier) : base()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                 Init("Printer", "CTXCPM ", "cpsvc", sessionIdentifier.ID ?? 0);
            }
            catch (Exception e)
            {
                LastError = e.Message;
                trace.Except(e);
            }

            // Runs even when Init failed, so policy and Enabled are still filled in.
            try
            {
                Printer._Policy _Policy = this.Policy;
                uint? id = sessionIdentifier.ID;
                _Policy.Load(id ?? 0);
                // Both conditions must hold: redirection allowed and a nonzero
                // AutoCreateClientPrinters value. An enum member whose value is 0 disables the
                // channel even when redirection is allowed.
                Enabled = Policy.AllowRedirection && (uint)Policy.AutoCreateClientPrinters > 0u;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                trace.Except(e);
            }

            trace.Exit();
        }

        public Printer(SessionIdentifier sessionIdentifier, uint? printerID, SessionPrinters sessionPrinters) : this(sessionIdentifier)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // With no snapshot, both info properties stay null.
            if(sessionPrinters == null)
            {
                return;
            }

            try
            {
                uint? id = sessionIdentifier.ID;

                // Fresh objects are passed by ref, and GetSession only replaces them on a match,
                // so a missing session or printer leaves empty objects instead of null.
                PrinterSessionInfo _sessionInfo = new PrinterSessionInfo();
                PrinterDeviceInfo _printerInfo = new PrinterDeviceInfo();
                sessionPrinters.GetSession(id ?? 0, printerID, ref _sessionInfo, ref _printerInfo);
                
                this._sessionInfo = _sessionInfo;
                this._printerInfo = _printerInfo;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                trace.Except(e);
            }
        }

        internal class _Policy
        {
            public int LimitBw { get; private set; }
            public bool AllowRedirection { get; private set; }
            public int LimitBwPercent { get; private set; }
            public Obrotro.GroupPolicy.GpfxObjects.AutoCreateClientPrintersEnum AutoCreateClientPrinters { get; private set; }
            public bool DisableMappingAtLogon { get; private set; }
      
            /// <summary>
            /// Reads the session's virtual channel and printing policy by session id, cast to int.
            /// DisableMappingAtLogon comes from the user session's policy result and doesn't take
            /// the session id.
            /// </summary>
            public void Load(uint sessionID)
            {
                Obrotro.GroupPolicy.GpfxObjects.VirtualChannelAccessors virtualChannelAccessors = new Obrotro.GroupPolicy.GpfxObjects.VirtualChannelAccessors((int)sessionID);

                AllowRedirection = virtualChannelAccessors.AllowPrinterRedir;
                LimitBw = virtualChannelAccessors.LimitPrinterBw;
                LimitBwPercent = virtualChannelAccessors.LimitPrinterBwPercent;

                Obrotro.GroupPolicy.GpfxObjects.PrintingAccessors printingAccessors = new Obrotro.GroupPolicy.GpfxObjects.PrintingAccessors((int)sessionID);

                AutoCreateClientPrinters = printingAccessors.AutoCreateClientPrinters;

                Obrotro.ICA.CDMSettingsAccessors cDMSettings = new Obrotro.ICA.CDMSettingsAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.FromUserSessionRSOP, Obrotro.GroupPolicy.Accessors.CacheSetting.ReadFromUM);

                DisableMappingAtLogon = cDMSettings.ClientPrinterDisableMappingAtLogon;
            }
        }

    }

  internal class SessionPrinters
  {
      private List<PrinterSessionInfo> _sessions = new List<PrinterSessionInfo>();

    /// <summary>
    /// Any failure while loading is swallowed, so a SessionPrinters object always exists, though
    /// its list may be empty.
    /// </summary>
    public SessionPrinters()
    {
      try
      {
        LoadSessions();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Rebuilds the list from a fresh shared memory read and keeps only in-use sessions. Detach
    /// runs in finally, so the mapping is released even when Attach or GetData throws.
    /// </summary>
    private void LoadSessions()
    {
      _sessions.Clear();
      PrinterSharedMemory memory = new PrinterSharedMemory();
      try
      {
        memory.Attach();
        PrinterSessionInfo[] printer_session_info = memory.GetData();
        if (printer_session_info != null && printer_session_info.Length > 0)
        {
          foreach (PrinterSessionInfo s in printer_session_info)
          {
            if (s.InUse)
            {
              this._sessions.Add(s);
            }
          }
        }
      }
      catch (Exception)
      {
      }
      finally
      {
        memory.Detach();
      }
    }

    /// <summary>
    /// Uses the first session whose id matches. With a null printerID it takes that session's first
    /// printer; otherwise it takes the printer with the same id. For example, printerID 7 with
    /// printers 3 and 7 picks 7. Drive is left as passed when no printer matches, and both refs are
    /// left as passed when no session matches.
    /// </summary>
    public void GetSession(uint sessionID, uint? printerID, ref PrinterSessionInfo Session, ref PrinterDeviceInfo Drive)
    {
      foreach (PrinterSessionInfo s in this._sessions)
      {
        if (s != null && s.SessionID == sessionID)
        {
          Session = s;
          foreach (PrinterDeviceInfo d in s.Printers)
          {
            if (printerID != null)
            {
              if (d.PrinterID != printerID)
                continue;
            }

            Drive = d;
            break;
          }
          break;
        }
      }

    }


    /// <summary>
    /// Collects printers from every matching session entry and skips null entries; it returns an
    /// empty list, never null, when nothing matches.
    /// </summary>
    public List<PrinterDeviceInfo> GetPrinterForSessionID(uint sessionID)
    {
      List<PrinterDeviceInfo> drives = new List<PrinterDeviceInfo>();

      foreach (PrinterSessionInfo s in this._sessions)
      {
        if (s != null && s.SessionID == sessionID)
        {
          foreach (PrinterDeviceInfo d in s.Printers)
          {
            if (d != null)
              drives.Add(d);
          }
        }
      }

      return drives;
    }
  }

  internal class PrinterDeviceInfo
  {
    public uint PrinterID { get; set; }
    public string PrinterName { get; set; }
  }

  internal class PrinterSessionInfo
  {
    public uint SessionID { get; set; }
    public bool InUse { get; set; }
    public uint SequenceNumber { get; set; }
    public uint Count { get; set; }
    public List<PrinterDeviceInfo> Printers { get; set; }
  }

}

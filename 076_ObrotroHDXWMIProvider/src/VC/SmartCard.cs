/*
 * Models the smart card virtual channel for one session, holding that session's reader list and
 * one reader chosen by name. SmartCardSessions reads SmartCardSharedMemory once when it is built,
 * keeps in-use sessions and serves lookups by session ID. SmartCard takes its session from that
 * snapshot in its constructor and derives Active from whether that session lists any readers.
 */
using System;
using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using Obrotro.Diagnostics;
using Obrotro.Utils;

namespace Obrotro.HDX.WMI.Provider.VC
{
  internal class SmartCard : VirtualChannel
  {
    private SmartCardSessionInfo _sessionInfo;
    private SmartCardDeviceInfo _readerInfo;

    /// <summary>
    /// The reader is matched with string.Equals, which is ordinal and case-sensitive, and the first
    /// match wins; with no match or a null name, ReaderInfo stays null.
    /// </summary>
    public SmartCard(SessionIdentifier sessionIdentifier, string readerName, SmartCardSessions readers) : base()
    {
    FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

      try
      {
        // Init runs in the same try as the lookup, so an Init failure also skips the session and
        // reader lookup.
        Init(null, "CTXSCRD", "CtxSmartCardSvc", sessionIdentifier.ID ?? 0);

        if (readers != null)
        {
          this._sessionInfo = readers.GetSession(sessionIdentifier.ID ?? 0);

          if (this._sessionInfo != null && _sessionInfo.Readers != null && readerName != null)
          {
            foreach (SmartCardDeviceInfo r in this._sessionInfo.Readers)
            {
              if (r.ReaderName.Equals(readerName))
              {
                this._readerInfo = r;
                break;
              }
            }
          }

        }

      }
      catch (Exception e)
      {
        LastError = e.Message;
        trace.Except(e);
      }

      trace.Exit();
    }

    public override VirtualChannelActivity? Active
    {
      get
      {
        // Unknown when no session data was found, Inactive when the session lists no readers,
        // otherwise Active.
        if (_sessionInfo == null)
          return VirtualChannelActivity.Unknown;
        if (_sessionInfo.Readers == null || _sessionInfo.Readers.Length == 0)
          return VirtualChannelActivity.Inactive;
        return VirtualChannelActivity.Active;
      }
    }

    public SmartCardSessionInfo SessionInfo
    {
      get	
      { 
        return _sessionInfo; 
      }
    }

    public SmartCardDeviceInfo ReaderInfo
    {
      get
      {
        return _readerInfo;
      }
    }
  }

  internal class SmartCardSessions
  {
    private List<SmartCardSessionInfo> _sessions = new List<SmartCardSessionInfo>();

    /// <summary>
    /// LoadSessionsData has no catch of its own, so errors surface here and are swallowed, leaving
    /// the list empty or partly filled.
    /// </summary>
    public SmartCardSessions()
    {
      try
      {
        LoadSessionsData();
      }
      catch
      {
      }
    }

    private void LoadSessionsData()
    {
      _sessions.Clear();
      SmartCardSharedMemory memory = new SmartCardSharedMemory();
      try
      {
          memory.Attach();
          SmartCardSessionInfo[] sessions_info = memory.GetData();
          if (sessions_info != null && sessions_info.Length > 0)
          {
              foreach (SmartCardSessionInfo s in sessions_info)
              {
                  if (s.InUse)
                  {
                      this._sessions.Add(s);
                  }
              }
          }
      }
      finally
      {
          // Releases the mapping even when Attach or GetData throws, before the exception reaches
          // the constructor.
          memory.Detach();
      }
    }


    /// <summary>
    /// Returns the reader names in stored order, or an empty list when the session is unknown or
    /// has no readers.
    /// </summary>
    public List<string> GetDevicesForSessionID(uint sessionID)
    {
      List<string> drives = new List<string>();

      SmartCardSessionInfo Session = GetSession(sessionID);

      if (Session != null && Session.Readers != null)
      {
        foreach (SmartCardDeviceInfo d in Session.Readers)
        {
          drives.Add(d.ReaderName);
        }
      }

      return drives;
    }

    /// <summary>
    /// Returns the first in-use session with a matching id, or null when there is none.
    /// </summary>
    public SmartCardSessionInfo GetSession(uint sessionID)
    {
      if (this._sessions != null && this._sessions.Count > 0)
      {
        foreach (SmartCardSessionInfo s in this._sessions)
        {
          if (s.SessionID == sessionID)
            return s;
        }
      }

      return null;
    }
  }

}

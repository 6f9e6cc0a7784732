/*
 * Gathers multimedia stream data for every known session from per-session shared memory and
 * answers lookups by session, process and stream ID. LoadSessions fills the list when the object
 * is built, and later lookups read only that snapshot, so fresh data needs another LoadSessions
 * call. MediaStream's second constructor calls GetSession to pick one session and stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrotro.Utils.Diagnostics;
using Microsoft.Win32;
using Obrotro.Common;
using System.Reflection;

namespace Obrotro.HDX.WMI.Provider.VC
{
    /// <summary>
    /// Wrap class for reading session stream data from a mapped section
    /// </summary>
    public class MediaStreamSessionStreams
    {
        List<MediaStreamSessionInfo> _sessions = new List<MediaStreamSessionInfo>();

        public MediaStreamSessionStreams()
        {
            // Failures are swallowed, so the object is still usable with whatever sessions loaded
            // before the error.
            try
            {
                LoadSessions();
            }
            catch
            {

            }
        }

        public void LoadSessions()
        {
            FunctionTrace FuncTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            //
            // clear all sessions
            //
            _sessions.Clear();

            // One reader is reused for every session; the Detach in finally releases each
            // attachment before the next Attach.
            MediaStreamSharedMemory perfData = new MediaStreamSharedMemory();

            Session[] sessions = Sessions.Instance.GetSessions();
            if (sessions != null)
            {
                if (sessions.Length > 0)
                {
                    foreach (Session s in sessions)
                    {
                        // Per-session try, so one session that cannot be read is skipped without
                        // losing the others.
                        try
                        {
                            //
                            // attach to session shared memory
                            //
                            perfData.Attach(s.ID);

                            //
                            // get the session data && add
                            //
                            MediaStreamSessionInfo SessionStreams = perfData.GetData();
                            if (SessionStreams != null)
                            {
                                _sessions.Add(SessionStreams);
                            }
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            perfData.Detach();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops at the first entry with the session ID, setting Session even when no stream passes
        /// the filters. A null processID or streamID matches any value; for example, processID 1200
        /// with a null streamID picks the first non-null stream whose ProcessID is 1200.
        /// </summary>
        public void GetSession(uint sessionID, uint? processID, uint? streamID, ref MediaStreamSessionInfo Session, ref MediaStreamSessionStreamInfo Stream)
        {
            foreach(var data in _sessions)
            {
                if (data != null)
                {
                    if (data.SessionID == sessionID)
                    {
                        Session = data;
                        foreach (var stream in data.Streams)
                        {
                            if (stream != null)
                            {
                                if (processID != null)
                                {
                                    if (stream.ProcessID != processID.GetValueOrDefault())
                                    {
                                        continue;
                                    }
                                }
                                if (streamID != null)
                                {
                                    if (stream.StreamID != streamID.GetValueOrDefault())
                                    {
                                        continue;
                                    }
                                }
                                Stream = stream;
                                return;
                            }
                        }
                        // Returns even when no stream matched, so later entries with the same
                        // session ID are never looked at.
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Get the streams for a session
        /// </summary>
        /// <param name="sessionID">session ID</param>
        /// <returns>list of streams</returns>
        public List<MediaStreamSessionStreamInfo> GetStreamsForSession(uint sessionID)
        {
            // Unlike GetSession, this collects streams from every entry with the session ID and
            // gives an empty list when none match.
            List<MediaStreamSessionStreamInfo> lstStreams = new List<MediaStreamSessionStreamInfo>();

            foreach (MediaStreamSessionInfo session in _sessions)
            {
                if (session != null)
                {
                    if (session.SessionID == sessionID)
                    {
                        foreach (MediaStreamSessionStreamInfo stream in session.Streams)
                        {
                            if (stream != null)
                            {
                                lstStreams.Add(stream);
                            }
                        }
                    }
                }
            }

            return lstStreams;
        }
    }


}

/*
 * Turns a request into a route by running the policy's PAC script in a Jint JavaScript engine.
 * Each policy load downloads and runs the script in a fresh engine and swaps that engine in under
 * m_engineLock. Any other mode, or a failed load, leaves no engine. findRoute calls
 * FindProxyForURL under the same lock and parses only the first entry of the answer. The observer
 * is told only when a script loaded.
 */
using System;
using System.Net;
using Jint;
using Obrotro.GroupPolicy.GpfxObjects.Schemas;

namespace Obrotro.HdxWebProxy
{
    /// <summary>
    /// Loads the PAC file that the policy names and asks its FindProxyForURL(url, host) for the
    /// route of each request. The first entry of the answer counts: "DIRECT", or
    /// "SOCKS5|SOCKS|PROXY host:port", all of which are reached as a SOCKS5 proxy.
    /// </summary>
    public class PacRouteResolver : PortForwardingPolicy.Observer
    {
        public interface Observer
        {
            void onPacFileLoaded();
        }

        // The PAC helper functions that PAC files call.
        const string PacRuntime = @"
function isPlainHostName(host) { return host.indexOf('.') < 0; }
function dnsDomainIs(host, domain) { return host.length >= domain.length && host.substring(host.length - domain.length) == domain; }
function shExpMatch(str, pattern) {
    return new RegExp('^' + pattern.replace(/[.+^${}()|[\]\\]/g, '\\$&').replace(/\*/g, '.*').replace(/\?/g, '.') + '$').test(str);
}";

        static readonly PacRouteResolver o_instance = new PacRouteResolver();
        readonly object m_engineLock = new object();
        /// <summary>
        /// Replaced as a whole on each policy load and not changed in place; null when no PAC file
        /// is loaded.
        /// </summary>
        Engine m_engine;
        Observer m_observer;

        public static PacRouteResolver instance()
        {
            return o_instance;
        }

        public void setObserver(Observer observer)
        {
            m_observer = observer;
        }

        public void onPortForwardingPolicyLoaded()
        {
            var policy = PortForwardingPolicy.instance;
            Engine engine = null;
            if (policy.portForwardingType == PortForwardingModeType.PACFILE)
            {
                try
                {
                    string script;
                    using (var client = new WebClient())
                    {
                        script = client.DownloadString(policy.getPacFileAddress());
                    }
                    engine = new Engine();
                    // Runs before the script so its FindProxyForURL can call these helpers;
                    // shExpMatch escapes regex characters and maps * and ?, so *.example.com
                    // matches a.example.com but not example.com.
                    engine.Execute(PacRuntime);
                    engine.Execute(script);
                }
                catch (Exception e)
                {
                    DebugLogger.instance.Emit(Guid.Empty, "Error loading PAC file " + policy.getPacFileAddress() + ": " + e.Message, CdfMsgType.ERROR);
                    engine = null;
                }
            }
            // The engine is built outside the lock, so a slow download does not hold up findRoute;
            // callers see either the old engine or the new one.
            lock (m_engineLock)
            {
                m_engine = engine;
            }
            if (engine != null && m_observer != null)
            {
                m_observer.onPacFileLoaded();
            }
        }

        /// <summary>
        /// Returns null when no PAC file is loaded or its answer names no route.
        /// </summary>
        public RequestRoute findRoute(HttpRequestHeader request)
        {
            string answer;
            lock (m_engineLock)
            {
                if (m_engine == null)
                {
                    return null;
                }
                // The call stays inside the lock, so the engine runs one call at a time and is not
                // swapped during a call.
                answer = m_engine.Invoke("FindProxyForURL", request.url, request.host).ToString();
            }
            string[] entry = answer.Split(';')[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (entry.Length == 1 && entry[0].ToUpperInvariant() == "DIRECT")
            {
                return new RequestRoute(null, 0, request.host, request.port);
            }
            // LastIndexOf leaves earlier colons in the host, so [::1]:1080 gives host [::1]; colon
            // > 0 also rejects an empty host.
            int colon = entry.Length == 2 ? entry[1].LastIndexOf(':') : -1;
            int port;
            if (colon > 0 && Int32.TryParse(entry[1].Substring(colon + 1), out port) &&
                (entry[0].ToUpperInvariant() == "SOCKS5" || entry[0].ToUpperInvariant() == "SOCKS" || entry[0].ToUpperInvariant() == "PROXY"))
            {
                return new RequestRoute(entry[1].Substring(0, colon), port, request.host, request.port);
            }
            // Any other shape, such as an unknown keyword or a missing port, ends here.
            DebugLogger.instance.Emit(Guid.Empty, "PAC answer names no route: " + answer, CdfMsgType.ERROR);
            return null;
        }
    }
}

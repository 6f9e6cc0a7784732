/*
 * Accepts WebSocket connections through an HttpListener. Start gets the listener from the handler,
 * registers the prefixes, starts it and launches one pump task per ListenerThreads slot, each
 * looping on GetContextAsync. Each WebSocket request is logged with Authorization masked, offered
 * to the handler's ServerAcceptConnectionAsync, upgraded with the chosen subprotocol and passed to
 * HandleNewConnectionAsync on its own task. m_httpListener also serves as the running flag:
 * Dispose swaps it to null, stops the listener and waits up to DisposeTimeout for the pumps.
 */
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
	internal sealed class WebSocketListener : IDisposable
	{
		private HttpListener m_httpListener;
		private IWebSocketListenerHandler m_webSocketListenerHandler;
		/// <summary>
		/// The array length sets how many pump tasks Start launches; by default ProcessorCount * 4,
		/// so 32 on an 8-core machine.
		/// </summary>
		private Task[] m_listenerPumpTasks = new Task[WebSocketListener.DefaultListenerThreads];
		private TimeSpan m_disposeTimeout = WebSocketListener.DefaultDisposeTimeout;



		public static Int32 LowestListenerThreads
		{
			get
			{
				return 1;
			}
		}



		public static Int32 HighestListenerThreads
		{
			get
			{
				return 10000;
			}
		}



		public static Int32 DefaultListenerThreads
		{
			get
			{
				return Environment.ProcessorCount * 4;
			}
		}



		public Int32 ListenerThreads
		{
			get
			{
				return m_listenerPumpTasks.Length;
			}
			set
			{
				// An unchanged value returns before the started check, so setting the current
				// count after Start does not throw.
				if (value == m_listenerPumpTasks.Length)
					return;
				// A non-null listener means Start has run; the array can only be resized before
				// that.
				if (m_httpListener != null)
					throw new InvalidOperationException("ListenerThreads can only be set before starting the listener.");
				// Clamped to the range 1 to 10000; for example 0 becomes 1 and 20000 becomes
				// 10000.
				if (value < WebSocketListener.LowestListenerThreads)
					value = WebSocketListener.LowestListenerThreads;
				if (value > WebSocketListener.HighestListenerThreads)
					value = WebSocketListener.HighestListenerThreads;
				m_listenerPumpTasks = new Task[value];
			}
		}



		public IEnumerable<String> Prefixes
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				// Valid only between Start and Dispose, because m_httpListener is null outside
				// that window.
				return m_httpListener.Prefixes;
			}
		}



		public static TimeSpan DefaultDisposeTimeout
		{
			get
			{
				return TimeSpan.FromSeconds(10);
			}
		}



		public TimeSpan DisposeTimeout
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				return m_disposeTimeout;
			}
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				// Not validated; the value is handed straight to Task.WaitAll in Dispose.
				m_disposeTimeout = value;
			}
		}



		public WebSocketListener(IWebSocketListenerHandler webSocketListenerHandler)
		{
			SetHandler(webSocketListenerHandler);
		}



		public void SetHandler(IWebSocketListenerHandler webSocketListenerHandler)
		{
			// A handler set to null makes the pumps answer WebSocket requests with 403 Forbidden.
			m_webSocketListenerHandler = webSocketListenerHandler;
		}



		/// <exception cref="HttpListenerException">Couldn't register prefix (or another prefix was already registered previously by SetUrlPrefixesToListenFor()).</exception>
		/// <exception cref="ObjectDisposedException">'this' has already been Disposed.</exception>
		/// <exception cref="SecurityException">The caller does not have permission to call this operation.</exception>
		/// <exception cref="ObjectDisposedException">This object is closed.</exception>
		public void Start
		(
			params String[] prefixes
		)
		{
			// The handler builds the listener; assigning it here also locks ListenerThreads
			// against further changes.
			m_httpListener = m_webSocketListenerHandler.CreateHttpListener();
			foreach (String urlPrefix in prefixes)
			{
				m_httpListener.Prefixes.Add(urlPrefix);
			}
			// Every prefix is registered before the listener starts, and only then are the pumps
			// launched.
			m_httpListener.Start();
			for (int i = m_listenerPumpTasks.Length - 1; i >= 0; --i)
			{
				m_listenerPumpTasks[i] = Task.Run(ListenerPumpAsync);
			}
		}



		/// <exception cref="Exception">Various...</exception>
		/// <exception cref="Exception">Expected - google it: HttpListener.BeginGetContext Method</exception>
		/// <exception cref="Exception">Expected</exception>
		/// <exception cref="Exception">Unexpected</exception>
		/// <exception cref="Exception">Unexpected</exception>
		/// <exception cref="Exception">Unexpected</exception>
		private async Task ListenerPumpAsync
		(
		)
		{
			// Each pump ends once Dispose nulls the field; a pump waiting in GetContextAsync sees
			// the failure caused by Stop, lands in the outer catch, and then fails this check.
			while (m_httpListener != null)
			{
				try
				{
					HttpListenerContext httpListenerContext = await m_httpListener.GetContextAsync().ConfigureAwait(false);
					// Plain HTTP requests get 400 Bad Request and the pump moves to the next
					// request.
					if (!httpListenerContext.Request.IsWebSocketRequest)
					{
						httpListenerContext.Response.StatusCode = (Int32)HttpStatusCode.BadRequest;
						httpListenerContext.Response.Close();
						continue;
					}
					// Read into a local once, so a concurrent SetHandler cannot swap handlers
					// midway through one request.
					IWebSocketListenerHandler webSocketListenerHandler = m_webSocketListenerHandler;
					if (webSocketListenerHandler == null)
					{
						httpListenerContext.Response.StatusCode = (Int32)HttpStatusCode.Forbidden;
						httpListenerContext.Response.Close();
						continue;
					}

					System.Collections.Specialized.NameValueCollection headers = httpListenerContext.Request.Headers;
					for (int i = 0; i < headers.Count; ++i)
					{
						String headerName = headers.GetKey(i);
						// Authorization values are logged as *** so credentials never reach the
						// verbose trace.
						String headerValue = StringComparer.OrdinalIgnoreCase.Equals("Authorization", headerName) ? "***" : headers.Get(i);
						Log.Hub.TraceVerbose("WebSocketListener.ListenerPumpAsync - Headers[\"{0}\"]=\"{1}\"", headerName, headerValue);
					}

					RpcServerAcceptConnectionEventArgs acceptConnectionEventArgs = new RpcServerAcceptConnectionEventArgs(httpListenerContext);
					try
					{
						await webSocketListenerHandler.ServerAcceptConnectionAsync(acceptConnectionEventArgs).ConfigureAwait(false);
						// When the handler declines, only a warning is logged before the pump
						// continues.
						if (!acceptConnectionEventArgs.IsAccepted)
						{
							Log.Core.TraceWarning("WebSocketListener.ListenerPumpAsync - Rejected: {0}", acceptConnectionEventArgs);
							continue;
						}
					}
					catch (Exception ex)
					{
						// Errors are logged only while still listening; after Dispose they come
						// from shutdown. The client gets 500 either way.
						if (m_httpListener != null)
						{
							Log.Core.TraceError("WebSocketListener.ListenerPumpAsync - Error: {0}", ex);
						}
						httpListenerContext.Response.StatusCode = (Int32)HttpStatusCode.InternalServerError;
						httpListenerContext.Response.Close();
						continue;
					}
					Log.Core.TraceInformation("WebSocketListener.ListenerPumpAsync - Accepting: {0}", acceptConnectionEventArgs);

					System.Net.WebSockets.WebSocketContext webSocketContext = null;
					try
					{
						// Completes the upgrade with the subprotocol chosen by the handler; a
						// failure here answers 400.
						webSocketContext = await httpListenerContext.AcceptWebSocketAsync(acceptConnectionEventArgs.SelectedSubProtocol).ConfigureAwait(false);
					}
					catch (Exception ex)
					{
						if (m_httpListener != null)
						{
							Log.Core.TraceError("WebSocketListener.ListenerPumpAsync - Error: {0}", ex);
						}
						httpListenerContext.Response.StatusCode = (Int32)HttpStatusCode.BadRequest;
						httpListenerContext.Response.Close();
						continue;
					}

					// Not awaited, so the pump returns to accepting right away while the
					// connection runs on its own task.
					Task.Run(() => webSocketListenerHandler.HandleNewConnectionAsync(acceptConnectionEventArgs, webSocketContext));
				}
				catch (Exception ex)
				{
					if (m_httpListener != null)
					{
						// Logging is wrapped too, so a failing logger cannot end the pump loop.
						try
						{
							Log.Core.TraceError("WebSocketListener.ListenerPumpAsync - Error: {0}", ex);
						}
						catch
						{
						}
					}
					continue;
				}
			}
		}



		// From http://msdn.microsoft.com/en-us/library/b1yfkh5e.aspx
		//	"If you call the Dispose method, any exceptions that are thrown by the Dispose method of a member object are propagated back to the caller."



		public void Dispose()
		{
			if (m_httpListener == null)
				return;
			// The exchange lets only one of several concurrent Dispose calls go on to stop the
			// listener.
			HttpListener httpListener = Interlocked.Exchange(ref m_httpListener, null);
			if (httpListener == null)
				return;

			try
			{
				httpListener.Stop();
			}
			catch (Exception ex)
			{
				try
				{
					Log.Core.TraceError("WebSocketListener.Dispose - Error: {0}", ex);
				}
				catch
				{
				}
			}

			// Don't close the listener - HttpListener does not handle Close() nicely, you can't create a second HttpListener instance from one already closed

			Task[] listenerPumpTasks = m_listenerPumpTasks;
			if (listenerPumpTasks != null)
			{
				try
				{
					// Bounded by DisposeTimeout; any exception, including from faulted pumps, is
					// logged rather than thrown out of Dispose.
					Task.WaitAll(listenerPumpTasks, m_disposeTimeout);
				}
				catch (Exception ex)
				{
					try
					{
						Log.Core.TraceError("WebSocketListener.Dispose - Error: {0}", ex);
					}
					catch
					{
					}
				}
			}
		}
	}
}

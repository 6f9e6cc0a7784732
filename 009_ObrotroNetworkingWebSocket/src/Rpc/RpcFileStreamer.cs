namespace Obrotro.Networking.WebSocket.Rpc {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Obrotro.Diagnostics.Tracing;
    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Networking.WebSocket.Hub;
    using Obrotro.Networking.WebSocket.Tracing;

    /// <summary>
    /// Provides functionality to send and receive files from an RPC streaming service.
    /// </summary>
    public class RpcFileStreamer : RpcStreamer {
        /// <summary>
        /// The default buffer size for a file stream in bytes (16 KBytes).
        /// </summary>
        public const int DefaultBufferSize = 16 * 1024;

        /// <summary>
        /// The default maximum number of files per send request.
        /// </summary>
        public const int DefaultReceiveBatchSize = 10;

        /// <summary>
        /// The default maximum receive concurrency.
        /// </summary>
        public const int DefaultMaxReceiveConcurrency = 10;

        /// <summary>
        /// The default maximum send concurrency.
        /// </summary>
        public const int DefaultMaxSendConcurrency = 100;

        /// <summary>
        /// Gets or sets the file stream buffer size for read and write I/O operations in bytes.
        /// </summary>
        public int BufferSize {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the maximum number of concurrent files to send.
        /// </summary>
        public int MaxSendConcurrency {
            get;
            set;
        }

        /// <summary>
        /// Gets the additional known types when serializing and deserializing the <see cref="IRpcStreamer"/> contract
        /// for this RPC service.
        /// </summary>
        /// <returns>The known types.</returns>
        /// <remarks>
        /// This list must be added to the <see cref="ServiceKnownTypeAttribute"/> when hosting this service over 
        /// WCF using the <see cref="WcfRpcEndpoint"/> class.
        /// </remarks>
        public static Type[] AdditionalKnownTypes {
            get {
                return new Type[] {
                    typeof(RpcFileStreamerCriteria),
                    typeof(RpcFileStreamerFileInfo),
                    typeof(RpcFileStreamerSendStreamsProperties)
                    };
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RpcFileStreamer"/> class.
        /// </summary>
        /// <param name="serviceId">A name that is used to identify or route messages destined for this service by
        /// this service. This value is also used when receiving messages that are sent to this service so that RPC requests
        /// are properly routed to this service from external clients.</param>
        public RpcFileStreamer(string serviceId = null)
            : base(serviceId) {
            using (Log.RpcDebug.TraceEntryExit(new TC(), "RpcFileStreamer.Ctor")) {
                this.BufferSize = RpcFileStreamer.DefaultBufferSize;
                this.MaxSendConcurrency = RpcFileStreamer.DefaultMaxSendConcurrency;
            }
        }

        /// <summary>
        /// Gets a list of files from the receiver.
        /// </summary>
        /// <param name="connection">The sender that is connected to the receiver.</param>
        /// <param name="path">The path in the receiver to match files.</param>
        /// <param name="searchOption">The <see cref="SearchOption"/> that determines
        /// whether to search all sub directories based on their name.</param>
        /// <param name="other">Additional properties sent to the receiver.</param>
        /// <returns>The receiver's files (or an empty dictionary if no matching files were found).</returns>
        public virtual IDictionary<string, RpcFileStreamerFileInfo> GetSources(RpcConnection connection, string path,
            SearchOption searchOption = SearchOption.TopDirectoryOnly, DynamicProperties other = null) {
            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.GetSources")) {
                // Validation
                if (connection == null) { throw new ArgumentNullException("connection"); }

                IRpcStreamer rpcStreamer = connection.GetProxy<IRpcStreamer>(this.Outbound.ServiceId);

                // Request
                if (other != null) { Log.Rpc.TraceInformation(new TC(), "RpcFileStreamer.GetSources - Request.Other =\n{0}", other.ToString(",\n")); }

                RpcStreamingGetSourcesReply reply = rpcStreamer.GetSources(new RpcStreamingGetSourcesRequest() {
                    Criteria = new RpcFileStreamerCriteria() { SourcePath = path, SearchOption = searchOption },
                    Other = other
                });

                if (reply == null || reply.Sources == null) { return new Dictionary<string, RpcFileStreamerFileInfo>(StringComparer.OrdinalIgnoreCase); }

                if (reply.Other != null) { Log.Rpc.TraceInformation(new TC(), "RpcFileStreamer.GetSources - Reply.Other =\n{0}", reply.Other.ToString(",\n")); }

                return reply.Sources.ToDictionary(i => i.Key, i => (RpcFileStreamerFileInfo) i.Properties, StringComparer.OrdinalIgnoreCase);
            }

        }

        /// <summary>
        /// Gets a list of files from the receiver via the hub.
        /// </summary>
        /// <param name="connection">The sender that is connected to the receiver via the hub.</param>
        /// <param name="other">Additional properties sent to the receiver.</param>
        /// <returns>The receiver's files (or an empty dictionary if no matching files were found).</returns>
        public Task<IDictionary<string, RpcFileStreamerFileInfo>> GetSourcesAsync(RpcHubConnection connection,
            DynamicProperties other) {
            return this.GetSourcesAsync(connection, (string) null, SearchOption.TopDirectoryOnly, other);
        }

        /// <summary>
        /// Gets a list of files from the receiver.
        /// </summary>
        /// <param name="connection">The sender that is connected to the receiver.</param>
        /// <param name="other">Additional properties sent to the receiver.</param>
        /// <returns>The receiver's files (or an empty dictionary if no matching files were found).</returns>
        public Task<IDictionary<string, RpcFileStreamerFileInfo>> GetSourcesAsync(RpcConnection connection,
            DynamicProperties other) {
            return this.GetSourcesAsync(connection, (string) null, SearchOption.TopDirectoryOnly, other);
        }

        /// <summary>
        /// Gets a list of files from the receiver.
        /// </summary>
        /// <param name="rpcStreamer">The sender's <see cref="IRpcStreamer"/> proxy for the receiver.</param>
        /// <param name="other">Additional properties sent to the receiver.</param>
        /// <returns>The receiver's files (or an empty dictionary if no matching files were found).</returns>
        public Task<IDictionary<string, RpcFileStreamerFileInfo>> GetSourcesAsync(IRpcStreamer rpcStreamer,
            DynamicProperties other) {
            return this.GetSourcesAsync(rpcStreamer, (string) null, SearchOption.TopDirectoryOnly, other);
        }

        /// <summary>
        /// Gets a list of files from the receiver.
        /// </summary>
        /// <param name="connection">The sender that is connected to the receiver via the hub.</param>
        /// <param name="path">The path in the receiver to match files.</param>
        /// <param name="searchOption">The <see cref="SearchOption"/> that determines
        /// whether to search all sub directories based on their name.</param>
        /// <param name="other">Additional properties sent to the receiver.</param>
        /// <returns>The receiver's files (or an empty dictionary if no matching files were found).</returns>
        public Task<IDictionary<string, RpcFileStreamerFileInfo>> GetSourcesAsync(RpcHubConnection connection,
            string path, SearchOption searchOption = SearchOption.TopDirectoryOnly, DynamicProperties other = null) {
            // Validation
            if (connection == null) { throw new ArgumentNullException("connection"); }

            return this.GetSourcesAsync(connection.GetChannel<IRpcStreamer>(this.Outbound.ServiceId), path, searchOption, other);
        }

        /// <summary>
        /// Gets a list of files from the receiver.
        /// </summary>
        /// <param name="connection">The sender that is connected to the receiver.</param>
        /// <param name="path">The path in the receiver to match files.</param>
        /// <param name="searchOption">The <see cref="SearchOption"/> that determines
        /// whether to search all sub directories based on their name.</param>
        /// <param name="other">Additional properties sent to the receiver.</param>
        /// <returns>The receiver's files (or an empty dictionary if no matching files were found).</returns>
        public Task<IDictionary<string, RpcFileStreamerFileInfo>> GetSourcesAsync(Obrotro.Networking.WebSocket.Rpc.RpcConnection connection,
            string path, SearchOption searchOption = SearchOption.TopDirectoryOnly, DynamicProperties other = null) {
            // Validation
            if (connection == null) { throw new ArgumentNullException("connection"); }

            return this.GetSourcesAsync(connection.GetProxy<IRpcStreamer>(this.Outbound.ServiceId), path, searchOption, other);
        }

        /// <summary>
        /// Gets a list of files from the receiver.
        /// </summary>
        /// <param name="rpcStreamer">The sender's <see cref="IRpcStreamer"/> proxy for the receiver.</param>
        /// <param name="path">The path in the receiver to match files.</param>
        /// <param name="searchOption">The <see cref="SearchOption"/> that determines
        /// whether to search all sub directories based on their name.</param>
        /// <param name="other">Additional properties sent to the receiver.</param>
        /// <returns>The receiver's files (or an empty dictionary if no matching files were found).</returns>
        public virtual async Task<IDictionary<string, RpcFileStreamerFileInfo>> GetSourcesAsync(IRpcStreamer rpcStreamer,
            string path, SearchOption searchOption = SearchOption.TopDirectoryOnly, DynamicProperties other = null) {
            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.GetSourcesAsync")) {
                // Validation
                if (rpcStreamer == null) { throw new ArgumentNullException("rpcStreamer"); }

                // Request
                if (other != null) { Log.Rpc.TraceInformation(new TC(), "RpcFileStreamer.GetSourcesAsync - Request.Other =\n{0}", other.ToString(",\n")); }

                // Request
                RpcStreamingGetSourcesReply reply = await rpcStreamer.GetSourcesAsync(new RpcStreamingGetSourcesRequest() {
                    Criteria = new RpcFileStreamerCriteria() { SourcePath = path, SearchOption = searchOption },
                    Other = other
                })
                    .ConfigureAwait(false);

                if (reply == null || reply.Sources == null) { return new Dictionary<string, RpcFileStreamerFileInfo>(StringComparer.OrdinalIgnoreCase); }

                if (reply.Other != null) { Log.Rpc.TraceInformation(new TC(), "RpcFileStreamer.GetSourcesAsync - Reply.Other =\n{0}", reply.Other.ToString(",\n")); }

                return reply.Sources.ToDictionary(i => i.Key, i => (RpcFileStreamerFileInfo) i.Properties, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Receives one or more files from the specified connection via the specified <see cref="RpcHubConnection"/>.
        /// </summary>
        /// <param name="connection">The <see cref="RpcHubConnection"/>.</param>
        /// <param name="sources">The collection of sources to receive.</param>
        /// <param name="targetPath">The path under which to store any received files.</param>
        /// <param name="flattenChar">The character to use as a separator in place of any sub directory separators. If
        /// no value is specified (default), then the sub directories are included as part of any file located in them.</param>
        /// <param name="maxReceiveConcurrency">The maximum number of asynchronous requests to send at any given time
        /// to complete the receive. If less than or equal to zero, then the <see cref="DefaultMaxReceiveConcurrency"/>
        /// value is used.</param>
        /// <param name="receiveBatchSize">The maximum number of files to receive per send request. If less than or
        /// equal to zero, then <see cref="DefaultReceiveBatchSize"/> is used.</param>
        /// <param name="other">Additional properties sent to the receiver.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public Task ReceiveAsync(RpcHubConnection connection, IDictionary<string, RpcFileStreamerFileInfo> sources, string targetPath,
            char flattenChar = '\0', int maxReceiveConcurrency = 0, int receiveBatchSize = 0, DynamicProperties other = null) {
            return this.ReceiveAsync(connection, (string) null, sources, targetPath, flattenChar, maxReceiveConcurrency, receiveBatchSize, other);
        }

        /// <summary>
        /// Receives one or more files from the specified connection.
        /// </summary>
        /// <param name="connection">The <see cref="RpcConnection"/>.</param>
        /// <param name="sources">The collection of sources to receive.</param>
        /// <param name="targetPath">The path under which to store any received files.</param>
        /// <param name="flattenChar">The character to use as a separator in place of any sub directory separators. If
        /// no value is specified (default), then the sub directories are included as part of any file located in them.</param>
        /// <param name="maxReceiveConcurrency">The maximum number of asynchronous requests to send at any given time
        /// to complete the receive. If less than or equal to zero, then the <see cref="DefaultMaxReceiveConcurrency"/>
        /// value is used.</param>
        /// <param name="receiveBatchSize">The maximum number of files to receive per send request. If less than or
        /// equal to zero, then <see cref="DefaultReceiveBatchSize"/> is used.</param>
        /// <param name="other">Additional properties sent to the receiver.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public Task ReceiveAsync(RpcConnection connection, IDictionary<string, RpcFileStreamerFileInfo> sources, string targetPath,
            char flattenChar = '\0', int maxReceiveConcurrency = 0, int receiveBatchSize = 0, DynamicProperties other = null) {
            return this.ReceiveAsync(connection, (string) null, sources, targetPath, flattenChar, maxReceiveConcurrency, receiveBatchSize, other);
        }

        /// <summary>
        /// Receives one or more files from the specified connection via the specified <see cref="RpcHubConnection"/>.
        /// </summary>
        /// <param name="connection">The <see cref="RpcHubConnection"/>.</param>
        /// <param name="sourcePath">The source path in the receiver in which to find the sources.</param>
        /// <param name="sources">The collection of sources to receive.</param>
        /// <param name="targetPath">The path under which to store any received files.</param>
        /// <param name="flattenChar">The character to use as a separator in place of any sub directory separators. If
        /// no value is specified (default), then the sub directories are included as part of any file located in them.</param>
        /// <param name="maxReceiveConcurrency">The maximum number of asynchronous requests to send at any given time
        /// to complete the receive. If less than or equal to zero, then the <see cref="DefaultMaxReceiveConcurrency"/>
        /// value is used.</param>
        /// <param name="receiveBatchSize">The maximum number of files to receive per send request. If less than or
        /// equal to zero, then <see cref="DefaultReceiveBatchSize"/> is used.</param>
        /// <param name="other">Additional properties sent to the receiver.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public Task ReceiveAsync(RpcHubConnection connection, string sourcePath, IDictionary<string, RpcFileStreamerFileInfo> sources, 
            string targetPath, char flattenChar = '\0', int maxReceiveConcurrency = 0, int receiveBatchSize = 0,
            DynamicProperties other = null) {
            // Validation
            if (connection == null) { throw new ArgumentNullException("connection"); }

            return this.ReceiveAsync(connection.GetChannel<IRpcStreamer>(this.Outbound.ServiceId), sourcePath, sources, targetPath, flattenChar, 
                maxReceiveConcurrency, receiveBatchSize, other);
        }

        /// <summary>
        /// Receives one or more files from the specified connection.
        /// </summary>
        /// <param name="connection">The <see cref="RpcConnection"/>.</param>
        /// <param name="sourcePath">The source path in the receiver in which to find the sources.</param>
        /// <param name="sources">The collection of sources to receive.</param>
        /// <param name="targetPath">The path under which to store any received files.</param>
        /// <param name="flattenChar">The character to use as a separator in place of any sub directory separators. If
        /// no value is specified (default), then the sub directories are included as part of any file located in them.</param>
        /// <param name="maxReceiveConcurrency">The maximum number of asynchronous requests to send at any given time
        /// to complete the receive. If less than or equal to zero, then the <see cref="DefaultMaxReceiveConcurrency"/>
        /// value is used.</param>
        /// <param name="receiveBatchSize">The maximum number of files to receive per send request. If less than or
        /// equal to zero, then <see cref="DefaultReceiveBatchSize"/> is used.</param>
        /// <param name="other">Additional properties sent to the receiver.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public Task ReceiveAsync(RpcConnection connection, string sourcePath, IDictionary<string, RpcFileStreamerFileInfo> sources, 
            string targetPath, char flattenChar = '\0', int maxReceiveConcurrency = 0, int receiveBatchSize = 0,
            DynamicProperties other = null) {
            // Validation
            if (connection == null) { throw new ArgumentNullException("connection"); }

            return this.ReceiveAsync(connection.GetProxy<IRpcStreamer>(this.Outbound.ServiceId), sourcePath, sources, targetPath, flattenChar, 
                maxReceiveConcurrency, receiveBatchSize, other);
        }

        /// <summary>
        /// Receives one or more files from the specified connection.
        /// </summary>
        /// <param name="rpcStreamer">The sender's <see cref="IRpcStreamer"/> proxy for the receiver.</param>
        /// <param name="sourcePath">The source path in the receiver in which to find the sources.</param>
        /// <param name="sources">The collection of sources to receive.</param>
        /// <param name="targetPath">The path under which to store any received files.</param>
        /// <param name="flattenChar">The character to use as a separator in place of any sub directory separators. If
        /// no value is specified (default), then the sub directories are included as part of any file located in them.</param>
        /// <param name="maxReceiveConcurrency">The maximum number of asynchronous requests to send at any given time
        /// to complete the receive. If less than or equal to zero, then the <see cref="DefaultMaxReceiveConcurrency"/>
        /// value is used.</param>
        /// <param name="receiveBatchSize">The maximum number of files to receive per send request. If less than or
        /// equal to zero, then <see cref="DefaultReceiveBatchSize"/> is used.</param>
        /// <param name="other">Additional properties sent to the receiver.</param>
        /// <returns>A <see cref="Task"/> representing the asynchronous operation.</returns>
        public virtual async Task ReceiveAsync(IRpcStreamer rpcStreamer, string sourcePath, IDictionary<string, RpcFileStreamerFileInfo> sources,
            string targetPath, char flattenChar = '\0', int maxReceiveConcurrency = 0,
            int receiveBatchSize = 0, DynamicProperties other = null) {
            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.ReceiveAsync")) {
                // Validation
                if (rpcStreamer == null) { throw new ArgumentNullException("rpcStreamer"); }

                if (maxReceiveConcurrency <= 0) {
                    maxReceiveConcurrency = RpcFileStreamer.DefaultMaxReceiveConcurrency;
                }

                if (receiveBatchSize <= 0) {
                    receiveBatchSize = RpcFileStreamer.DefaultReceiveBatchSize;
                }
              
                IRpcProxy rpcProxy = (IRpcProxy) rpcStreamer;
                RpcConnection connection = rpcProxy.Connection;

                // Always attempt to create the root of the hierarchy
                try {
                    Directory.CreateDirectory(targetPath);
                }
                catch {
                    // Ignore
                }

                // Create the required directories for the file hierarchy
                if (flattenChar == '\0') {
                    foreach (string directoryName in sources.Keys.Select(k => Path.GetDirectoryName(k)).Distinct()) {
                        try {
                            Directory.CreateDirectory(Path.Combine(targetPath, directoryName));
                        }
                        catch {
                            // Ignore
                        }
                    }
                }

                using (SemaphoreSlim semaphore = new SemaphoreSlim(maxReceiveConcurrency)) {
                    // Request
                    await Task.WhenAll(
                        // Batch files
                        sources.SubsetsOf(receiveBatchSize).Select(async delegate (List<KeyValuePair<string, RpcFileStreamerFileInfo>> subset) {
                            // Wait
                            await semaphore.WaitAsync().ConfigureAwait(false);

                            try {
                                using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.ReceiveAsync - Receiving subset of {0}", subset.Count)) {
                                    List<IRpcBytesTargetStream> rpcBytesTargetStreams = new List<IRpcBytesTargetStream>();

                                    try {
                                        RpcStreamingSendStreamsRequest request = new RpcStreamingSendStreamsRequest() {
                                            Targets = new List<RpcStreamingTarget>(),
                                            Properties = new RpcFileStreamerSendStreamsProperties() {
                                                SourcePath = sourcePath
                                            },
                                            Other = other
                                        };

                                        foreach (var pair in subset) {
                                            string targetFilePath;

                                            if (flattenChar == '\0') {
                                                targetFilePath = pair.Key;
                                            }
                                            else {
                                                targetFilePath = pair.Key.Replace(Path.DirectorySeparatorChar, flattenChar);
                                            }

                                            string targetRoot = Path.GetFullPath(targetPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                            string targetFullPath = Path.GetFullPath(Path.Combine(targetPath, targetFilePath));

                                            if (!targetFullPath.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase)) {
                                                throw new InvalidOperationException("The source key resolves outside the target path: " + pair.Key);
                                            }

                                            FileStream fileStream = new FileStream(targetFullPath, FileMode.Create,
                                                FileAccess.Write, FileShare.ReadWrite, this.BufferSize, FileOptions.SequentialScan);

                                            TargetStreamWrapper wrapperStream = new TargetStreamWrapper(this, fileStream);

                                            IRpcBytesTargetStream rpcBytesTargetStream = connection.AddTargetStream(wrapperStream);
                                            rpcBytesTargetStream.Name = pair.Key;
                                            wrapperStream.m_rpcBytesTargetStream = rpcBytesTargetStream;
                                            rpcBytesTargetStreams.Add(rpcBytesTargetStream);

                                            request.Targets.Add(new RpcStreamingTarget() {
                                                Key = pair.Key,
                                                Id = rpcBytesTargetStream.Id
                                            });
                                        }

                                        await rpcStreamer.SendStreamsAsync(request).ConfigureAwait(false);

                                        await Task.WhenAll(rpcBytesTargetStreams.Select(ts => ts.Task)).ConfigureAwait(false);
                                    }
                                    finally {
                                        foreach (IRpcBytesTargetStream rpcBytesTargetStream in rpcBytesTargetStreams) {
                                            try {
                                                connection.TryRemoveTargetStream(rpcBytesTargetStream.Id);
                                            }
                                            catch (Exception e) {
                                                // Best effort...ignore errors         
                                                try {
                                                    Log.Rpc.TraceError(new TC(), "RpcFileStreamer.ReceiveAsync - Error: {0}", e);
                                                }
                                                catch {
                                                    // Ignore all errors if unable to trace
                                                }
                                            }
                                            finally {
                                                Log.Rpc.TraceInformation(new TC(), "RpcFileStreamer.ReceiveAsync - Name=\"{0}\", Length={1}", 
                                                    rpcBytesTargetStream.Name, rpcBytesTargetStream.Stream.Length);

                                                rpcBytesTargetStream.Stream.Dispose();
                                            }
                                        }
                                    }
                                }
                            }
                            finally {
                                semaphore.Release();
                            }
                        })
                    )
                    .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Invoked on the receiver before sending the reply to the sender in response to a
        /// <see cref="IRpcStreamer.GetSourcesAsync(RpcStreamingGetSourcesRequest)"/> request.
        /// </summary>
        /// <param name="eventArgs">The <see cref="GetSourcesEventArgs"/> instance containing the event data.</param>
        /// <remarks>
        /// Override this method to add custom properties to the reply, add sources to the reply, or handle handling of the
        /// receiver's sources from within the pipeline (i.e. perform asynchronous queries).
        /// <para>
        /// If <see cref="RpcStreamingEventArgs.IsHandled"/> is <b>true</b> after the invocation of this method, then the
        /// pipeline is expected to finish determining the sources after which <see cref="RpcStreamer.OnStreamingSourcesCompleted"/>
        /// must be invoked with all sources before returning from this method.
        /// </para>
        /// <para>
        /// If an unhandled exception occurs within the pipeline of the execution of this method and the event is not handled
        /// within this method or <see cref="RpcStreamer.OnStreamingSourcesError"/>, then the <see cref="OnStreamingSourcesError"/>
        /// event is raised.
        /// </para>
        /// </remarks>
        /// <seealso cref="GetSourcesEventArgs"/>
        /// <seealso cref="IRpcStreamer.GetSourcesAsync(RpcStreamingGetSourcesRequest)"/>
        protected internal override void OnBeforeGetSources(GetSourcesEventArgs eventArgs) {
            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.OnBeforeGetSources")) {
                // Validation
                if (eventArgs == null) { throw new ArgumentNullException("eventArgs"); }

                base.OnBeforeGetSources(eventArgs);

                if (eventArgs.IsHandled) { return; }

                // Add all the sources
                eventArgs.Reply.Sources.AddRange(GetStreamingSources((RpcFileStreamerCriteria) eventArgs.Request.Criteria));
            }
        }

        /// <summary>
        /// Invoked on the receiver before sending the reply to the sender in response to a
        /// <see cref="IRpcStreamer.GetSourcesAsync(RpcStreamingGetSourcesRequest)"/> request.
        /// </summary>
        /// <param name="eventArgs">The <see cref="GetSourcesEventArgs"/> instance containing the event data.</param>
        /// <remarks>
        /// Override this method to add custom properties to the reply, add sources to the reply, or handle handling of the
        /// receiver's sources from within the pipeline (i.e. perform asynchronous queries).
        /// <para>
        /// If <see cref="RpcStreamingEventArgs.IsHandled"/> is <b>true</b> after the invocation of this method, then the
        /// pipeline is expected to finish determining the sources after which <see cref="RpcStreamer.OnStreamingSourcesCompleted"/>
        /// must be invoked with all sources before returning from this method.
        /// </para>
        /// <para>
        /// If an unhandled exception occurs within the pipeline of the execution of this method and the event is not handled
        /// within this method or <see cref="RpcStreamer.OnStreamingSourcesError"/>, then the <see cref="OnStreamingSourcesError"/>
        /// event is raised.
        /// </para>
        /// </remarks>
        /// <seealso cref="GetSourcesEventArgs"/>
        /// <seealso cref="IRpcStreamer.GetSourcesAsync(RpcStreamingGetSourcesRequest)"/>
        protected internal override async Task OnBeforeGetSourcesAsync(GetSourcesEventArgs eventArgs) {
            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.OnBeforeGetSourcesAsync")) {
                // Validation
                if (eventArgs == null) { throw new ArgumentNullException("eventArgs"); }

                await base.OnBeforeGetSourcesAsync(eventArgs).ConfigureAwait(false);

                if (eventArgs.IsHandled) { return; }

                // Add all the sources
                eventArgs.Reply.Sources.AddRange(GetStreamingSources((RpcFileStreamerCriteria) eventArgs.Request.Criteria));
            }
        }
        
        /// <summary>
        /// Invoked on the receiver before sending the streams to the receivers in response to a
        /// <see cref="IRpcStreamer.SendStreamsAsync(RpcStreamingSendStreamsRequest)"/> request. The receiver can decide
        /// to continue from an existing <see cref="RpcStreamingSource"/>.Offset value.
        /// </summary>
        /// <param name="eventArgs">The <see cref="SendStreamsEventArgs"/> instance containing the event data.</param>
        /// <remarks>
        /// <para>
        /// Override this method to finish initializing the requested streams. If <see cref="RpcStreamingEventArgs.IsHandled"/>
        /// is <b>false</b> after the invocation of this method, then the list of streams to create is the intersection of
        /// the receiver's request targets and the host's sources (key and stream type only). Streams found to create are 
        /// added to <see cref="SendStreamsEventArgs.Streams"/>.
        /// </para>
        /// <para>
        /// If the pipeline determines a stream's source or target is invalid, then the event arguments must indicate the
        /// request failed using the appropriate properties of the <see cref="RpcStreamingEventArgs"/> supertype (i.e. set
        /// <see cref="RpcStreamingEventArgs.IsHandled"/> and <see cref="RpcStreamingEventArgs.Exception"/>) or the associated
        /// target stream on the receiver will never receive the data because the request never started.
        /// </para>
        /// <para>
        /// If an stream length is required as an async call, then begin the async call within this method and assign the
        /// <see cref="RpcBytesSourceStream.Length"/> value in the method <see cref="RpcBytesSourceStream.Publish"/> so that
        /// the stream request can be received promptly.
        /// </para>
        /// </remarks>
        protected internal override async Task OnBeforeSendStreamsAsync(SendStreamsEventArgs eventArgs) {
            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.OnBeforeSendStreamsAsync")) {
                // Validation
                if (eventArgs == null) { throw new ArgumentNullException("eventArgs"); }

                await base.OnBeforeSendStreamsAsync(eventArgs).ConfigureAwait(false);

                if (eventArgs.IsHandled) { return; }

                RpcFileStreamerSendStreamsProperties properties = (RpcFileStreamerSendStreamsProperties)eventArgs.Request.Properties;

                using (SemaphoreSlim semaphore = new SemaphoreSlim(this.MaxSendConcurrency)) {
                    // Initialize all streams
                    await Task.WhenAll(eventArgs.Request.Targets.Select(async delegate (RpcStreamingTarget rpcStreamingTarget) {
                            // Wait
                            await semaphore.WaitAsync().ConfigureAwait(false);

                            try {
                                using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.OnBeforeSendStreamsAsync - SourceStream=\"{0}\"", rpcStreamingTarget.Key)) {
                                    string sourceRoot = Path.GetFullPath(properties.SourcePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                    string filePath = Path.GetFullPath(Path.Combine(properties.SourcePath, rpcStreamingTarget.Key));

                                    Stream fileStream;
                                    
                                    try {
                                        if (!filePath.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase)) {
                                            throw new InvalidOperationException("The target key resolves outside the source path: " + rpcStreamingTarget.Key);
                                        }

                                        fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, 
                                            FileShare.ReadWrite, this.BufferSize, FileOptions.SequentialScan);
                                    }
                                    catch {
                                        // If an error occurred opening the file, just send back an empty stream
                                        fileStream = new MemoryStream(new byte[0]);
                                    }

                                    using (SourceStreamWrapper wrapperStream = new SourceStreamWrapper(this, fileStream)) {
                                        IRpcBytesSourceStream rpcBytesSourceStream = eventArgs.Connection.AddSourceStream(rpcStreamingTarget.Id, wrapperStream,
                                            bss => {
                                                bss.Name = rpcStreamingTarget.Key;
                                                wrapperStream.m_rpcBytesSourceStream = bss;
                                            });

                                        try {
                                            await rpcBytesSourceStream.Task.ConfigureAwait(false);
                                        }
                                        catch (Exception e) {
                                            // Log error...might be from cancel as well...so be robust...
                                            try {
                                                Log.Rpc.TraceError(new TC(), "RpcFileStreamer.OnBeforeSendStreamsAsync - Error: {0}", e);
                                            }
                                            catch {
                                                // ignore errors...
                                            }

                                            // Fail the stream. No exception will be propagated
                                            rpcBytesSourceStream.TrySetException(e);
                                        }
                                    }
                                }
                            }
                            finally {
                                semaphore.Release();
                            }
                        }
                    ))
                    .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Handles the Removed event of the rpcBytesStream control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private static void RpcBytesStream_Removed(object sender, EventArgs e) {
            IRpcBytesStream rpcBytesStream = (IRpcBytesStream) sender;

            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.RpcBytesStream_Removed({0})", rpcBytesStream.Id)) {
                ((TaskCompletionSource<object>) rpcBytesStream.Tag).SetResult(null);
            }
        }

        /// <summary>
        /// Gets the file sources that match the specified <see cref="RpcFileStreamerCriteria"/>.
        /// </summary>
        /// <param name="rpcFileStreamerCriteria">The <see cref="RpcFileStreamerCriteria"/>.</param>
        /// <returns>The streaming sources.</returns>
        private static IEnumerable<RpcStreamingSource> GetStreamingSources(RpcFileStreamerCriteria rpcFileStreamerCriteria) {
            string sourcePath = Path.GetFullPath(rpcFileStreamerCriteria.SourcePath);

            IEnumerable<FileInfo> fileInfos = Directory.EnumerateFiles(sourcePath, rpcFileStreamerCriteria.SearchPattern ?? "*", 
                    rpcFileStreamerCriteria.SearchOption).Select(f => new FileInfo(f));

            IEnumerable<RpcStreamingSource> streamingSources;

            if (rpcFileStreamerCriteria.SearchOption == SearchOption.TopDirectoryOnly) {
                streamingSources = fileInfos.Select(i => new RpcStreamingSource() {
                    Key = i.Name,
                    Properties = GetFileInfoProperties(i)
                });
            }
            else {
                int subPathOffset = sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1;
                streamingSources = fileInfos.Select(i => new RpcStreamingSource() {
                    Key = i.FullName.Substring(subPathOffset),
                    Properties = GetFileInfoProperties(i)
                });
            }

            return streamingSources;
        }

        /// <summary>
        /// Gets the file information properties.
        /// </summary>
        /// <param name="fileInfo">The <see cref="FileInfo"/>.</param>
        /// <returns>The <see cref="RpcFileStreamerFileInfo"/>.</returns>
        private static RpcFileStreamerFileInfo GetFileInfoProperties(FileInfo fileInfo) {
            return new RpcFileStreamerFileInfo() {
                Name = fileInfo.Name,
                DirectoryName = fileInfo.DirectoryName,
                Length = fileInfo.Length,
                Attributes = fileInfo.Attributes,
                CreationTimeUtc = fileInfo.CreationTimeUtc,
                LastAccessTimeUtc = fileInfo.LastAccessTimeUtc,
                LastWriteTimeUtc = fileInfo.LastWriteTimeUtc
            };
        }

        /// <summary>
        /// Wrapper stream supporting reading and writing.
        /// </summary>
        private abstract class WrapperStream : Stream {
            /// <summary>
            /// The target stream.
            /// </summary>
            protected Stream m_target;

            /// <summary>
            /// The parent RPC file streamer.
            /// </summary>
            protected RpcFileStreamer m_rpcFileStreamer;

            /// <summary>
            /// Initializes a new instance of the <see cref="WrapperStream"/> class.
            /// </summary>
            /// <param name="rpcFileStreamer">The <see cref="RpcFileStreamer"/>.</param>
            /// <param name="target">The target stream.</param>
            protected WrapperStream(RpcFileStreamer rpcFileStreamer, Stream target) {
                m_rpcFileStreamer = rpcFileStreamer;
                m_target = target;
            }

            /// <summary>
            /// Gets a value indicating whether the current stream supports reading.
            /// </summary>
            /// <returns>true if the stream supports reading; otherwise, false.</returns>
            public override bool CanRead {
                get {
                    return m_target.CanRead;
                }
            }

            /// <summary>
            /// Gets a value indicating whether the current stream supports seeking.
            /// </summary>
            /// <returns>true if the stream supports seeking; otherwise, false.</returns>
            public override bool CanSeek {
                get {
                    return m_target.CanSeek;
                }
            }

            /// <summary>
            /// Gets a value indicating whether the current stream supports writing.
            /// </summary>
            /// <returns>true if the stream supports writing; otherwise, false.</returns>
            public override bool CanWrite {
                get {
                    return m_target.CanWrite;
                }
            }

            /// <summary>
            /// Gets the length in bytes of the stream.
            /// </summary>
            /// <returns>A long value representing the length of the stream in bytes.</returns>
            public override long Length {
                get {
                    return m_target.Length;
                }
            }

            /// <summary>
            /// Gets or sets the position within the current stream.
            /// </summary>
            /// <returns>The current position within the stream.</returns>
            public override long Position {
                get {
                    return m_target.Position;
                }
                set {
                    m_target.Position = value;
                }
            }

            /// <summary>
            /// Clears all buffers for this stream and causes any buffered data to be written to the underlying device.
            /// </summary>
            public override void Flush() {
                m_target.Flush();
            }

            /// <summary>
            /// Sets the position within the current stream.
            /// </summary>
            /// <param name="offset">A byte offset relative to the origin parameter.</param>
            /// <param name="origin">A value of type <see cref="SeekOrigin"/> indicating the reference point used to obtain the new position.</param>
            /// <returns>
            /// The new position within the current stream.
            /// </returns>
            public override long Seek(long offset, SeekOrigin origin) {
                return m_target.Seek(offset, origin);
            }

            /// <summary>
            /// Sets the length of the current stream.
            /// </summary>
            /// <param name="value">The desired length of the current stream in bytes.</param>
            public override void SetLength(long value) {
                m_target.SetLength(value);
            }

            /// <summary>
            /// Reads a sequence of bytes from the current stream and advances the position within the stream by the
            /// number of bytes read.
            /// </summary>
            /// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified
            /// byte array with the values between offset and (offset + count - 1) replaced by the bytes read from the
            /// current source.</param>
            /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from
            /// the current stream.</param>
            /// <param name="count">The maximum number of bytes to be read from the current stream.</param>
            /// <returns>
            /// The total number of bytes read into the buffer. This can be less than the number of bytes requested if
            /// that many bytes are not currently available, or zero (0) if the end of the stream has been reached.
            /// </returns>
            public override int Read(byte[] buffer, int offset, int count) {
                return m_target.Read(buffer, offset, count);
            }

            /// <summary>
            /// Writes a sequence of bytes to the current stream and advances the current position within this
            /// stream by the number of bytes written.
            /// </summary>
            /// <param name="buffer">An array of bytes. This method copies count bytes from buffer to the current stream.</param>
            /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the
            /// current stream.</param>
            /// <param name="count">The number of bytes to be written to the current stream.</param>
            public override void Write(byte[] buffer, int offset, int count) {
                m_target.Write(buffer, offset, count);
            }

            /// <summary>
            /// Releases the unmanaged resources used by the
            /// <see cref="T:System.IO.Stream"/> and optionally releases
            /// the managed resources.
            /// </summary>
            /// <param name="disposing">
            /// true to release both managed and unmanaged resources;
            /// false to release only unmanaged resources.
            /// </param>
            protected override void Dispose(bool disposing) {
                if (disposing) {
                    if (m_target != null) {
                        // Dispose our target stream...ignore errors...
                        try {
                            m_target.Dispose();
                        }
                        catch (Exception e) {
                            // Best effort
                            try {
                                Log.Rpc.TraceError(new TC(), "WrapperStream.Dispose - Error: {0}", e);
                            }
                            catch {
                                // Ignore trace errors
                            }
                        }
                        finally {
                            m_target = null;
                        }
                    }
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Wrapper stream supporting writing only.
        /// </summary>
        private sealed class TargetStreamWrapper : WrapperStream {
            /// <summary>
            /// The RPC bytes target stream.
            /// </summary>
            public IRpcBytesTargetStream m_rpcBytesTargetStream;

            /// <summary>
            /// Initializes a new instance of the <see cref="TargetStreamWrapper"/> class.
            /// </summary>
            /// <param name="rpcFileStreamer">The <see cref="RpcFileStreamer"/>.</param>
            /// <param name="target">The target stream.</param>
            public TargetStreamWrapper(RpcFileStreamer rpcFileStreamer, Stream target)
                : base(rpcFileStreamer, target) {
            }

            /// <summary>
            /// Writes a sequence of bytes to the current stream and advances the current position within this
            /// stream by the number of bytes written.
            /// </summary>
            /// <param name="buffer">An array of bytes. This method copies count bytes from buffer to the current
            /// stream.</param>
            /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the
            /// current stream.</param>
            /// <param name="count">The number of bytes to be written to the current stream.</param>
            public override sealed void Write(byte[] buffer, int offset, int count) {
                m_target.Write(buffer, offset, count);
                m_rpcFileStreamer.OnBytesWritten(m_rpcBytesTargetStream, count);
            }
        }

        /// <summary>
        /// Wrapper stream supporting reading only.
        /// </summary>
        private sealed class SourceStreamWrapper : WrapperStream {
            /// <summary>
            /// The RPC bytes source stream.
            /// </summary>
            public IRpcBytesSourceStream m_rpcBytesSourceStream;

            /// <summary>
            /// Initializes a new instance of the <see cref="SourceStreamWrapper"/> class.
            /// </summary>
            /// <param name="rpcFileStreamer">The <see cref="RpcFileStreamer"/>.</param>
            /// <param name="target">The target stream.</param>
            public SourceStreamWrapper(RpcFileStreamer rpcFileStreamer, Stream target)
                : base(rpcFileStreamer, target) {
            }

            /// <summary>
            /// Reads a sequence of bytes from the current stream and advances the position within the stream by the number
            /// of bytes read.
            /// </summary>
            /// <param name="buffer">An array of bytes. When this method returns, the buffer contains the specified byte
            /// array with the values between offset and (offset + count - 1) replaced by the bytes read from the current
            /// source.</param>
            /// <param name="offset">The zero-based byte offset in buffer at which to begin storing the data read from the
            /// current stream.</param>
            /// <param name="count">The maximum number of bytes to be read from the current stream.</param>
            /// <returns>
            /// The total number of bytes read into the buffer. This can be less than the number of bytes requested if that
            /// many bytes are not currently available, or zero (0) if the end of the stream has been reached.
            /// </returns>
            public override sealed int Read(byte[] buffer, int offset, int count) {
                int bytesRead = m_target.Read(buffer, offset, count);
                m_rpcFileStreamer.OnBytesRead(m_rpcBytesSourceStream, bytesRead);
                return bytesRead;
            }
        }
    }
}

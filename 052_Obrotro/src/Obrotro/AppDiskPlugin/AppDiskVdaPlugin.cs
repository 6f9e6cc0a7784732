/*
 * Answers synchronous plugin messages on a desktop agent: OnMessageReceived, registered in
 * StartPlugin, maps the command name of each non-null packet to a handler and collects one
 * response for each such packet. Long jobs are started and the call returns at once: the metadata
 * tool, the OS snapshot chain on a BackgroundWorker, and the layer commands through the CtxAds or
 * CtxPvd executable. Progress is then read through a status command, and results through
 * file-list, size and chunk commands. The started processes, the captured tool output and the
 * snapshot status string are static fields shared between the message thread and the worker, so a
 * new start replaces what an earlier one left. Task files live in a folder under the temp path
 * named from the task id, and chunk reads by file name go through a path check against that
 * folder.
 */
using BriveTor.Asm.Common.Extensions;
using AppDiskDNA;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Obrotro.Fenvavel.CommandQueueInterface;
using Microsoft.Win32;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace Obrotro.AppDiskPlugin
{
    public class AppDiskVdaPlugin : VdaPlugin
    {
        /// <summary>
        /// Each tool path is resolved next to the executing assembly's file, so the helper
        /// executables must sit in the same directory as this plugin. Whether they exist is checked
        /// later, at the point of use.
        /// </summary>
        static private readonly string _metaDataTool = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName, @"MSIXmlCreator.exe");
        static private readonly string _osSnapshotTool = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName, @"OSSnapshot.exe");
        static private readonly string _peDumperTool = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName, @"PEDumper.exe");
        static private readonly string _peDotNumperTool = Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName, @"pedotnumper.exe");
        /// <summary>
        /// Name of the file whose presence at a drive root marks that drive as the AppDisk drive.
        /// It is also the file served by the AppDisk metadata size and chunk commands.
        /// </summary>
        static private string _appDiskMetadatafile = "AppDiskMetadata.xml";
        static private string _appDiskShortCutDataFile = "AppDiskStartMenuScan.xml";
        /// <summary>
        /// Relative to a Program Files folder. CtxAdsCommand tries this path and the CtxPvd path
        /// below, under both Program Files variables.
        /// </summary>
        static private string _ctxadsLocation = @"Obrotro\personal vDisk\bin\CtxAds.exe";
        static private string _ctxpvdLocation = @"Obrotro\personal vDisk\bin\CtxPvd.exe";
        /// <summary>
        /// HKLM key that both layer-creation status commands read for its Status and PercentDone
        /// values.
        /// </summary>
        static private string _ctxAdsStatusKey = @"Software\Obrotro\VirtualDesktopAgent\AppDisksStatus";
        /// <summary>
        /// Prefix of every per-task temp folder; the task id is appended to it, so the folder name
        /// is this prefix followed by the Guid text.
        /// </summary>
        static private string _tempFolderName = "AppDiskVDAPlugin-";
        /// <summary>
        /// Progress text for the OS snapshot chain, written by the worker thread and returned as is
        /// by GetOSSnapshotStatus. The worker sets Starting, OSSnapshot Running, PEDumper Running
        /// and PEDotNumper Running, then Completed or Failed.
        /// </summary>
        static private string _overallSnapshotStatus = "Not Started";

        /// <summary>
        /// Latest process started by CreateBriveTorMetadata. Only one is tracked, so a second start
        /// replaces it, and a Completed status report sets it back to null.
        /// </summary>
        static private Process _briveTorMetaDataProcess;
        /// <summary>
        /// Receives the metadata tool's standard output lines from CollectLines; it is read under
        /// its lock through CollectedText.
        /// </summary>
        static private StringBuilder _briveTorMetaDataOutput;
        /// <summary>
        /// These three are cleared by CreateOSSnapshot and assigned by the worker as each tool
        /// starts.
        /// </summary>
        static private Process _osSnapshotProcess;
        static private Process _peDumperProcess;
        static private Process _peDotNumperProcess;
        /// <summary>
        /// Worker for the current snapshot run; CreateOSSnapshot replaces it on every request.
        /// </summary>
        static BackgroundWorker _osSnapshotWorker;
        /// <summary>
        /// Gzip-compresses a whole buffer in memory.
        /// </summary>
        static public byte[] Compress(byte[] data)
        {
            using (var compressedStream = new MemoryStream())
            {
                // The gzip stream must be disposed before ToArray so that its buffered data and
                // footer reach the memory stream. Reading the array inside this block would return
                // truncated output.
                using (var zipStream = new GZipStream(compressedStream, CompressionMode.Compress))
                {
                    zipStream.Write(data, 0, data.Length);
                }
                return compressedStream.ToArray();
            }
        }

        /// <summary>
        /// Inverse of Compress: inflates a complete gzip buffer into a new array. Input that is not
        /// gzip data makes the gzip stream throw.
        /// </summary>
        static public byte[] Decompress(byte[] data)
        {
            using (var compressedStream = new MemoryStream(data))
            {
                using (var resultStream = new MemoryStream())
                {
                    using (var zipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
                    {
                        // CopyTo reads until the gzip stream reports its end.
                        zipStream.CopyTo(resultStream);
                    }
                    return resultStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Only logs; all behaviour is static, so instances hold no state.
        /// </summary>
        public AppDiskVdaPlugin()
        {
            PluginLogFile.Log("Plugin instance created");
        }
        /// <summary>
        /// Wires the plugin into the host: it registers the command and session listeners, and sets
        /// OnMessageReceived as the handler for synchronous messages, which is where every command
        /// below enters.
        /// </summary>
        public static void StartPlugin()
        {
            PluginLogFile.Log("Plugin started");
            RegisterCommandReceiver(new AppDiskPluginCommandReceiver());
            RegisterSessionEventListener(new AppDiskPluginSessionEventListener());
            CommandQueue.RegisterProcessSynchronousMessageDelegate(OnMessageReceived);

            PluginLogFile.Log("Plugin start completed");
        }

        /// <summary>
        /// Reported as the text "1" in the status message of GetPluginVersion.
        /// </summary>
        private static int Version = 1;

        /// <summary>
        /// Scans drives in the order DriveInfo returns them and picks the first fixed or removable
        /// one whose root holds AppDiskMetadata.xml. With C:\ lacking the file and E:\ holding it,
        /// the result is "E:\". Returns an empty string when no drive matches, which callers test
        /// with IsNullOrEmpty.
        /// </summary>
        private static string GetAppDiskDrive()
        {
            var drives = DriveInfo.GetDrives();

            PluginLogFile.Log("Looking for AppDisk drive");
            foreach (var drive in drives)
            {
                PluginLogFile.Log(string.Format(CultureInfo.CurrentCulture, "Looking at drive '{0}'", drive.Name));
                if ((drive.DriveType == DriveType.Fixed || drive.DriveType == DriveType.Removable))
                {
                    if (File.Exists(drive.RootDirectory.FullName.Combine(_appDiskMetadatafile)))
                    {
                        PluginLogFile.Log(string.Format(CultureInfo.CurrentCulture, "Found AppDisk drive '{0}'", drive.RootDirectory.FullName));
                        return drive.RootDirectory.FullName;
                    }
                }
            }

            PluginLogFile.Log("No AppDisk drive found");
            return string.Empty;
        }

        /// <summary>
        /// Serializes the list with BinaryFormatter, so the receiver must read the payload back
        /// with the same formatter as a List of strings. Used for the file-list and installed-app
        /// responses.
        /// </summary>
        private static byte[] ListToByteArray(List<string> stringList)
        {
            var formatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                formatter.Serialize(stream, stringList);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Launches the layer tool with "-s " placed before the given argument and returns without
        /// waiting. For example, LayerCreationBegin -byBroker becomes "-s LayerCreationBegin
        /// -byBroker". Progress is read later from the registry status key.
        /// </summary>
        public static void CtxAdsCommand(string argument)
        {
            PluginLogFile.Log("Running Ctx command with argument: " + argument);
            string program64Location = Environment.GetEnvironmentVariable("ProgramFiles").Combine(_ctxadsLocation);
            string program32Location = Environment.GetEnvironmentVariable("ProgramFiles(x86)").Combine(_ctxadsLocation);

            string program64PvdLocation = Environment.GetEnvironmentVariable("ProgramFiles").Combine(_ctxpvdLocation);
            string program32PvdLocation = Environment.GetEnvironmentVariable("ProgramFiles(x86)").Combine(_ctxpvdLocation);

            // Search order is CtxAds under ProgramFiles, then under ProgramFiles(x86), then CtxPvd
            // under each; the first file that exists wins. If none exists, the file name stays
            // empty and Start throws, which the calling handlers turn into a FAIL response.
            string ctxAdsLocation = string.Empty;
            if (File.Exists(program64Location))
            {
                ctxAdsLocation = program64Location;
            }
            else if (File.Exists(program32Location))
            {
                ctxAdsLocation = program32Location;
            }
            else if (File.Exists(program64PvdLocation))
            {
                ctxAdsLocation = program64PvdLocation;
            }
            else if (File.Exists(program32PvdLocation))
            {
                ctxAdsLocation = program32PvdLocation;
            }

            PluginLogFile.Log("Ctx Command: AppDisk Tool Location: " + ctxAdsLocation);
            Process ctxAdsProcess = new Process()
            {
                StartInfo =
                {
                    FileName = ctxAdsLocation,
                    Arguments = "-s " + argument
                }
            };
            ctxAdsProcess.Start();
            PluginLogFile.Log("Ctx process started.");
        }

        /// <summary>
        /// Handles one batch. Responses are added in packet order, but a null packet adds none, so
        /// the response list can be shorter than the message list and positions then no longer line
        /// up.
        /// </summary>
        public static PluginSynchronousMessageResponseList OnMessageReceived(PluginSynchronousMessageList message)
        {
            try
            {
                PluginLogFile.Log("A message has been received");
                var response = new PluginSynchronousMessageResponseList { ResponseList = new List<PluginSynchronousMessageResponse>() };
                foreach (var packet in message.MessageList) 
                {
                    // Default for any command name not matched below, so an unknown command still
                    // yields a FAIL response in its slot.
                    var tempResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.FAIL, "Invalid Command", new byte[0]);
                    if (packet == null)
                    {
                        PluginLogFile.Log("Message Received: packet null");
                    }
                    else
                    {
                        PluginLogFile.Log("Message Received: " + packet.CommandName);
                        switch (packet.CommandName)
                        {
                            case "GetPluginVersion":
                                tempResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, Version.ToString(CultureInfo.InvariantCulture), new byte[0]);
                                break;
                            // Snapshot and metadata commands form start, poll and fetch sequences;
                            // the layer commands pair a start with a registry status report.
                            case "CreateOSSnapshot":
                                tempResponse = CreateOSSnapshot(packet);
                                break;
                            case "GetOSSnapshotStatus":
                                tempResponse = GetOSSnapshotStatus();
                                break;
                            case "GetOSSnapshotFiles":
                                tempResponse = GetOSSnapshotFiles(packet);
                                break;
                            case "CreateBriveTorMetadata":
                                tempResponse = CreateBriveTorMetadata(packet);
                                break;
                            case "GetBriveTorMetadataStatus":
                                tempResponse = GetBriveTorMetadataStatus(packet);
                                break;
                            case "GetBriveTorMetadataSize":
                                tempResponse = GetBriveTorMetadataSize(packet);
                                break;
                            case "GetAppDiskMetadataSize":
                                tempResponse = GetAppDiskMetadataSize(_appDiskMetadatafile);
                                break;
                            case "GetAppDiskMetadataChunk":
                                tempResponse = GetAppDiskMetadataChunk(packet, _appDiskMetadatafile);
                                break;
                            case "GetAppDiskShortcutDataSize":
                                tempResponse = GetAppDiskMetadataSize(_appDiskShortCutDataFile);
                                break;
                            case "GetAppDiskShortcutDataChunk":
                                tempResponse = GetAppDiskMetadataChunk(packet, _appDiskShortCutDataFile);
                                break;
                            case "GetBriveTorMetadataChunk":
                                tempResponse = GetBriveTorMetadataChunk(packet);
                                break;
                            case "GetBriveTorMetadataFiles":
                                tempResponse = GetBriveTorMetadataFiles(packet);
                                break;
                            case "LayerCreationBegin":
                                tempResponse = LayerCreationBegin();
                                break;
                            case "ReportLayerCreationBeginStatus":
                                tempResponse = ReportLayerCreationBeginStatus();
                                break;
                            case "LayerCreationEnd":
                                tempResponse = LayerCreationEnd();
                                break;
                            case "ReportLayerCreationEndStatus":
                                tempResponse = ReportLayerCreationEndStatus();
                                break;
                            case "GetLayerInstalledApps":
                                tempResponse = GetLayerInstalledApps();
                                break;
                            case "GetLayerGUID":
                                tempResponse = GetLayerGUID();
                                break;
                        }
                        response.ResponseList.Add(tempResponse);
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                // Most handlers catch their own exceptions and return FAIL. Anything that escapes,
                // such as a null MessageList or a bad Guid in the metadata status handler, is
                // logged and rethrown to the host.
                PluginLogFile.Log("OnMessageReceived failed with exception: " + ex.Message + " StackTrace: " + ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Reports the state of the metadata tool started by CreateBriveTorMetadata. The message must
        /// hold the bytes of the task Guid; a payload of the wrong length makes the Guid
        /// constructor throw, and this method has no catch of its own.
        /// </summary>
        private static PluginSynchronousMessageResponse GetBriveTorMetadataStatus(PluginSynchronousMessage packet)
        {
            if (packet.Message == null)
            {
                return GetFailResponse("Message cannot be null. A Task Guid must be provided.", new byte[0]);
            }

            PluginSynchronousMessageResponse response;

            Guid taskGuid = new Guid(packet.Message);
            // Same folder name that CreateBriveTorMetadata builds from the Guid, so the status
            // refers to that task's output.
            DirectoryInfo dir = new DirectoryInfo(Path.GetTempPath().Combine(_tempFolderName + taskGuid));

            // Every outcome below returns SUCCESS as the message status. The job state travels as
            // the UTF-8 payload Running, Completed or Failed, with details in ErrorMessage.
            if (dir.Exists == false)
            {
                var failMsg = Encoding.UTF8.GetBytes("Failed");
                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success", failMsg)
                {
                    ErrorMessage = "The directory containing the files from the metadata generation could not be found."
                };
            }

            List<FileInfo> files = dir.GetFiles("*.gz").ToList();

            // The process field is global rather than per task, so a poll for an older task sees
            // whichever run was started last.
            if (_briveTorMetaDataProcess == null)
            {
                var failMsg = Encoding.UTF8.GetBytes("Failed");
                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success", failMsg)
                {
                    ErrorMessage = "The AppDisk DNA Metadata generation process could not be found."
                };
            }

            // While the tool runs, the folder may already hold partial .gz files; they are not
            // judged until it exits.
            if (_briveTorMetaDataProcess.HasExited == false)
            {
                var message = Encoding.UTF8.GetBytes("Running");
                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success", message);
            }
            else
            {
                // Completed requires exit code 0, at least one .gz file and no zero-length .gz
                // file. Example: exit 0 with a.gz at 10 bytes and b.gz at 0 bytes falls through to
                // Failed, and the full path of b.gz is listed.
                if (_briveTorMetaDataProcess.ExitCode == 0 && files.Count > 0)
                {
                    if (files.All(f => f.Length > 0))
                    {
                        var message = Encoding.UTF8.GetBytes("Completed");
                        response = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success", message);
                        // Clearing the field means the next poll for any task reports Failed with
                        // the process-not-found message, so callers should stop polling after
                        // Completed.
                        _briveTorMetaDataProcess = null;
                        return response;
                    }
                }

                // The process is kept on failure, so repeated polls give the same Failed report.
                var failmessage = Encoding.UTF8.GetBytes("Failed");
                response = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success", failmessage);

                if (_briveTorMetaDataProcess.ExitCode != 0)
                {
                    // ErrorMessage starts unset, and string concatenation treats that as empty.
                    // The parts therefore accumulate in order: exit code, missing or empty files,
                    // then tool output.
                    response.ErrorMessage += "The BriveTor metadata generation tool failed with exit code " +
                                              _briveTorMetaDataProcess.ExitCode + Environment.NewLine;
                }

                if (files.Count == 0)
                {
                    response.ErrorMessage += "There were no files generated by the BriveTor metadata generation tool.";
                }
                else
                {
                    var emptyFiles = files.Where(x => x.Length == 0).Select(x => x.FullName).ToArray();
                    if (emptyFiles.Any())
                    {
                        response.ErrorMessage += string.Join(Environment.NewLine, emptyFiles);
                    }
                }

                // Standard output is collected while the tool runs; WaitForExit lets the
                // asynchronous reads finish so the whole captured output is available here.
                _briveTorMetaDataProcess.WaitForExit();
                response.ErrorMessage += "Tool Output:" + Environment.NewLine + CollectedText(_briveTorMetaDataOutput);
                return response;
            }
        }

        /// <summary>
        /// Starts the metadata tool against the AppDisk drive and writes its output into the task's
        /// temp folder, then returns at once; progress is polled through GetBriveTorMetadataStatus.
        /// </summary>
        private static PluginSynchronousMessageResponse CreateBriveTorMetadata(PluginSynchronousMessage packet)
        {
            try
            {
                if (packet.Message == null)
                {
                    return GetFailResponse("Message cannot be null. A Task Guid must be provided.", new byte[0]);
                }

                // A payload that is not 16 bytes makes this throw, and the catch below returns the
                // error as a FAIL response.
                Guid taskGuid = new Guid(packet.Message);

                if (!File.Exists(_metaDataTool))
                {
                    return GetFailResponse("Metadata tool not found: " + _metaDataTool, new byte[0]);
                }

                string driveLetter = GetAppDiskDrive();
                if (string.IsNullOrEmpty(driveLetter))
                {
                    return GetFailResponse("AppDisk drive not found.", new byte[0]);
                }

                // Created before the tool starts so the tool can write its .gz output here. An
                // existing folder from an earlier run of the same task is reused with whatever it
                // already holds.
                string tempFolderName = Path.GetTempPath().Combine(_tempFolderName + taskGuid);
                if (!Directory.Exists(tempFolderName))
                {
                    Directory.CreateDirectory(tempFolderName);
                }

                // Redirecting standard output requires UseShellExecute false. The drive root and
                // the folder are passed as the tool's two arguments.
                _briveTorMetaDataProcess = new Process()
                {
                    StartInfo =
                    {
                        FileName = _metaDataTool,
                        Arguments = driveLetter + " " + tempFolderName,
                        RedirectStandardOutput = true,
                        UseShellExecute = false
                    }
                };

                // The collector is subscribed before Start and BeginOutputReadLine so no early
                // line is missed. The new builder replaces any output kept from an earlier run.
                _briveTorMetaDataOutput = CollectLines(handler => _briveTorMetaDataProcess.OutputDataReceived += handler);

                _briveTorMetaDataProcess.Start();
                _briveTorMetaDataProcess.BeginOutputReadLine();

                // Success here means only that the process started; the result is learned by
                // polling GetBriveTorMetadataStatus.
                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Process started", new byte[0]);
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message, new byte[0]);
            }
        }
        private static PluginSynchronousMessageResponse GetOSSnapshotFiles(PluginSynchronousMessage packet)
        {
            try
            {
                if (packet.Message == null)
                {
                    return GetFailResponse("Message cannot be null. A Task Guid must be provided.", new byte[0]);
                }

                Guid taskGuid = new Guid(packet.Message);
                string tempFolderPath = Path.GetTempPath().Combine(_tempFolderName + taskGuid);
                // Returns full paths of the .xml files, then the .msi files, in the task folder,
                // serialized with ListToByteArray. It does not check the snapshot status, and a
                // missing folder throws and becomes a FAIL response.
                var files = Directory.GetFiles(tempFolderPath, "*.xml").ToList();
                files.AddRange(Directory.GetFiles(tempFolderPath, "*.msi"));
                byte[] message = ListToByteArray(files);
                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success",
                    message);
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message, new byte[0]);
            }
        }

        private static PluginSynchronousMessageResponse GetBriveTorMetadataFiles(PluginSynchronousMessage packet)
        {
            try
            {
                if (packet.Message == null)
                {
                    return GetFailResponse("Message cannot be null. A Task Guid must be provided.", new byte[0]);
                }

                Guid taskGuid = new Guid(packet.Message);
                string tempFolderPath = Path.GetTempPath().Combine(_tempFolderName + taskGuid);
                var outFiles = new List<string>();
                // Lists only the .gz outputs, as full paths; a missing task folder throws and is
                // reported as FAIL.
                outFiles.AddRange(Directory.GetFiles(tempFolderPath, "*.gz"));
                byte[] message = ListToByteArray(outFiles);
                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success",
                    message);
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message, new byte[0]);
            }
        }

        private static PluginSynchronousMessageResponse LayerCreationBegin()
        {
            try
            {
                // Started means only that the tool was launched; progress comes from
                // ReportLayerCreationBeginStatus, which reads the registry status key.
                CtxAdsCommand("LayerCreationBegin -byBroker");
                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Started", new byte[0]);
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message + " StackTrace: " + ex.StackTrace, new byte[0]);
            }
        }

        private static PluginSynchronousMessageResponse GetLayerGUID()
        {
            try
            {
                // Opens the disk found by GetAppDiskDrive and returns its GUID text as ASCII
                // bytes; any exception surfaces through the catch as FAIL.
                string responseString = AppDisk.Open(GetAppDiskDrive()).QueryMetadata().AppDiskGUID;
                byte[] responseBytes = Encoding.ASCII.GetBytes(responseString);
                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success", responseBytes);
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message + " StackTrace: " + ex.StackTrace, new byte[0]);
            }
        }

        private static PluginSynchronousMessageResponse ReportLayerCreationBeginStatus()
        {
            try
            {
                // Opens the key read-only. If the key is missing the result is null and the next
                // line throws, which gives a FAIL response.
                RegistryKey reg = Registry.LocalMachine.OpenSubKey(_ctxAdsStatusKey, false);

                // The result travels in the status text as "Status,PercentDone", so Status 2 and
                // PercentDone 45 give "2,45". A missing value reads as null, which Convert.ToInt32
                // turns into 0.
                var status = Convert.ToInt32(reg.GetValue("Status"), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                var percentDone = Convert.ToInt32(reg.GetValue("PercentDone"), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);

                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS,
                    status + "," + percentDone, new byte[0]);
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message + " StackTrace: " + ex.StackTrace, new byte[0]);
            }
        }

        private static PluginSynchronousMessageResponse LayerCreationEnd()
        {
            try
            {
                CtxAdsCommand("LayerCreationEnd");
                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Started", new byte[0]);
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message + " StackTrace: " + ex.StackTrace, new byte[0]);
            }
        }

        private static PluginSynchronousMessageResponse ReportLayerCreationEndStatus()
        {
            try
            {
                // Reads the same key and the same two values as ReportLayerCreationBeginStatus and
                // formats them the same way.
                RegistryKey reg = Registry.LocalMachine.OpenSubKey(_ctxAdsStatusKey);
                var status = Convert.ToInt32(reg.GetValue("Status"), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                var percentDone = Convert.ToInt32(reg.GetValue("PercentDone"), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);

                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS,
                    status + "," + percentDone, new byte[0]);
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message + " StackTrace: " + ex.StackTrace, new byte[0]);
            }
        }

        private static PluginSynchronousMessageResponse GetBriveTorMetadataSize(PluginSynchronousMessage packet)
        {
            try
            {
                if (packet.Message == null)
                {
                    return GetFailResponse("Message cannot be null. A Chunk Request structure must be provided.", new byte[0]);
                }

                // The request supplies the task id and file name, and GetTaskFilePath checks them
                // before any file is touched.
                ChunkRequest request = ChunkRequest.FromBytes(packet.Message);

                FileInfo info = new FileInfo(GetTaskFilePath(request));
                // The length goes back as the 8 bytes of a long in machine byte order, which tells
                // the caller how many chunks to fetch. A missing file throws when Length is read
                // and yields FAIL.
                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success", BitConverter.GetBytes(info.Length));
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message, new byte[0]); ;
            }
        }

        private static PluginSynchronousMessageResponse GetLayerInstalledApps()
        {
            try
            {
                var installedApps = AppDisk.Open(GetAppDiskDrive()).QueryMetadata().InstalledApplicationsInfo;
                // Each app becomes one string with its fields joined by "$$$". For example, name
                // App, publisher Pub, version 1.0 and size 2048 give App$$$Pub$$$1.0$$$2048.
                var items = installedApps.Select(item =>
                    item.Name + "$$$" + item.Publisher + "$$$" + item.Version + "$$$" + item.Size).ToList();

                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success", ListToByteArray(items));
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message + " StackTrace: " + ex.StackTrace, new byte[0]);
            }
        }

        private static PluginSynchronousMessageResponse GetBriveTorMetadataChunk(PluginSynchronousMessage packet)
        {
            try
            {
                if (packet.Message != null)
                {
                    ChunkRequest request = ChunkRequest.FromBytes(packet.Message);
                    // The StreamReader is used only for its underlying stream and never reads
                    // text, so it buffers nothing and the bytes come from the position set below.
                    using (StreamReader sr = new StreamReader(GetTaskFilePath(request)))
                    {
                        using (BinaryReader br = new BinaryReader(sr.BaseStream))
                        {
                            sr.BaseStream.Position = request.Offset;
                            // ReadBytes returns fewer than Size bytes at end of file, and an empty
                            // array once Offset is at or past the end. A negative offset throws on
                            // the Position set and becomes FAIL. Example: a 10,000-byte file read
                            // with Offset 8192 and Size 4096 returns 1808 bytes.
                            byte[] data = br.ReadBytes(request.Size);
                            return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success", data);
                        }
                    }
                }
                // Reached only when the payload is null.
                return GetFailResponse("Command Data was null", new byte[0]);
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message + " StackTrace: " + ex.StackTrace, new byte[0]);
            }
        }

        private static PluginSynchronousMessageResponse CreateOSSnapshot(PluginSynchronousMessage packet)
        {
            try
            {
                // Here the tool is checked before the payload, so a missing tool is reported even
                // for an empty request.
                if (!File.Exists(_osSnapshotTool))
                {
                    return GetFailResponse("OS Snapshot tool not found.", new byte[0]);
                }

                if (packet.Message == null)
                {
                    return GetFailResponse("Message cannot be null. A Task Guid must be provided.", new byte[0]);
                }

                Guid taskGuid = new Guid(packet.Message);
                string tempFolderName = Path.GetTempPath().Combine(_tempFolderName + taskGuid);
                if (!Directory.Exists(tempFolderName))
                {
                    Directory.CreateDirectory(tempFolderName);
                }

                // Clearing the process fields first means none of them refers to a previous run's
                // process while the new worker starts.
                _osSnapshotProcess = null;
                _peDumperProcess = null;
                _peDotNumperProcess = null;

                // A fresh worker runs the tool chain on a thread-pool thread, with the task folder
                // as its argument, and this call returns at once.
                _osSnapshotWorker = new BackgroundWorker();
                _osSnapshotWorker.DoWork += _osSnapshotWorker_DoWork;
                _osSnapshotWorker.RunWorkerCompleted += _osSnapshotWorker_RunWorkerCompleted;
                _osSnapshotWorker.RunWorkerAsync(tempFolderName);

                // Progress is read with GetOSSnapshotStatus and results with GetOSSnapshotFiles.
                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS,
                    "Snapshot Process started", new byte[0]);
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message + " StackTrace: " + ex.StackTrace, new byte[0]);
            }
        }

        private static PluginSynchronousMessageResponse GetOSSnapshotStatus()
        {
            try
            {
                // The payload is the current status text in UTF-8, read without a lock from the
                // field the worker writes.
                var response = Encoding.UTF8.GetBytes(_overallSnapshotStatus);
                var successResponse = new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success", response);
                PluginLogFile.Log("GetOSSnapshotStatus: " + response + " status is: " + _overallSnapshotStatus);
                return successResponse;
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message, new byte[0]);
            }
        }

        private static PluginSynchronousMessageResponse GetAppDiskMetadataChunk(PluginSynchronousMessage packet, string fileName)
        {
            try
            {
                if (packet.Message == null)
                {
                    return GetFailResponse("Command Data was null", new byte[0]);
                }

                // The file comes from the AppDisk drive root and its name is fixed by the
                // dispatcher, so only the Offset and Size of the request are used here.
                string driveLetter = GetAppDiskDrive();
                if (string.IsNullOrEmpty(driveLetter))
                {
                    return GetFailResponse("AppDisk drive not found", new byte[0]);
                }

                string appDiskMetadata = driveLetter.Combine(fileName);
                if (!File.Exists(appDiskMetadata))
                {
                    return GetFailResponse("AppDisk Metadata file not found", new byte[0]);
                }

                // Parsed after the drive and file checks, so a malformed request is reported only
                // when the file exists.
                ChunkRequest request = ChunkRequest.FromBytes(packet.Message);
                using (StreamReader sr = new StreamReader(appDiskMetadata))
                {
                    using (BinaryReader br = new BinaryReader(sr.BaseStream))
                    {
                        // Same positioning as the BriveTor chunk read: the caller walks the file by
                        // offset and size, using the length from GetAppDiskMetadataSize to know
                        // when to stop.
                        sr.BaseStream.Position = request.Offset;
                        byte[] data = br.ReadBytes(request.Size);
                        return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success", data);
                    }
                }
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message + " StackTrace: " + ex.StackTrace, new byte[0]); 
            }
        }

        private static PluginSynchronousMessageResponse GetAppDiskMetadataSize(string fileName)
        {
            try
            {
                string driveLetter = GetAppDiskDrive();
                if (string.IsNullOrEmpty(driveLetter))
                {
                    return GetFailResponse("AppDisk drive not found", new byte[0]);
                }

                // Same drive and file lookup as the chunk command. The size comes back as the 8
                // bytes of a long; a 5000-byte file gives BitConverter.GetBytes(5000L).
                string appDiskMetadata = driveLetter.Combine(fileName);
                if (!File.Exists(appDiskMetadata))
                {
                    return GetFailResponse("AppDisk Metadata file not found", new byte[0]);
                }

                FileInfo info = new FileInfo(appDiskMetadata);
                return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.SUCCESS, "Success", BitConverter.GetBytes(info.Length));
            }
            catch (Exception ex)
            {
                return GetFailResponse(ex.Message, new byte[0]);
            }
        }

        private static void _osSnapshotWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Collects the lines a tool writes to a redirected stream while it runs; subscribe hands
        /// the collecting handler to the stream's DataReceived event.
        /// </summary>
        private static StringBuilder CollectLines(Action<DataReceivedEventHandler> subscribe)
        {
            var lines = new StringBuilder();
            // The handler runs on the process's reader threads, so appends lock the builder that
            // CollectedText also locks. A null Data value marks end of stream and is skipped.
            subscribe((s, args) =>
            {
                if (args.Data != null)
                {
                    lock (lines)
                    {
                        lines.AppendLine(args.Data);
                    }
                }
            });
            // Returned empty and filled later as lines arrive; callers read it through
            // CollectedText.
            return lines;
        }

        private static string CollectedText(StringBuilder lines)
        {
            // Taking the same lock gives a snapshot of whole lines while output may still be
            // arriving.
            lock (lines)
            {
                return lines.ToString();
            }
        }

        private static void _osSnapshotWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs OSSnapshot, then PEDumper, then PEDotNumper. Each is waited on before the next
            // starts, and the shared status is updated before each step.
            PluginLogFile.Log("Beginning snapshot worker thread");
            try
            {
                string tempFolderName = (string) e.Argument;
                bool failed = false;
                _overallSnapshotStatus = "Starting";
                PluginLogFile.Log("Temp Folder is: " + tempFolderName);
                
                //Snapshot
                string pathOfThis = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
                // config.xml is read from the plugin directory. The MSI is written into the task
                // folder, where GetOSSnapshotFiles later lists it.
                string configPath = Path.Combine(pathOfThis, "config.xml");
                string msiFile = tempFolderName.Combine(@"OSSnapshot.msi");

                PluginLogFile.Log("Running OSSnapshot");
                // Neither stream of this tool is redirected, so its output is not captured or
                // logged.
                _osSnapshotProcess = new Process { StartInfo = { FileName = _osSnapshotTool, Arguments = "-cfg:\"" + configPath + "\" -out:\"" + msiFile + "\"" } };
                _osSnapshotProcess.Start();
                _overallSnapshotStatus = "OSSnapshot Running";
                _osSnapshotProcess.WaitForExit();
                // A non-zero exit only sets "Failed"; the later steps still run and the end of the
                // method reports "Failed".
                if (_osSnapshotProcess.ExitCode != 0)
                {
                    _overallSnapshotStatus = "Failed";
                    failed = true;
                    PluginLogFile.Log("OSSnapshot process exited with code: " + _osSnapshotProcess.ExitCode.ToString(CultureInfo.InvariantCulture));
                }

                PluginLogFile.Log("Finished OS Snapshot");

                // PEDumper reads inputPath from the task folder and writes outputPath next to it;
                // PEDotNumper then works from outputPath.
                string inputPath = tempFolderName.Combine(@"OSSnapshot.msi_pedumper.xml");
                string outputPath = tempFolderName.Combine(@"OSSnapshot.msi_pedumper_output.xml");

                //PE Dumper
                if (File.Exists(_peDumperTool))
                {
                    PluginLogFile.Log("Running PeDumper");
                    // CMD performs the < and > redirection. With /C, a command line that starts
                    // with a quote has its outer pair of quotes removed, which leaves the three
                    // quoted paths intact.
                    _peDumperProcess = new Process { StartInfo = { FileName = "CMD.exe", Arguments = "/C \"\"" + _peDumperTool + "\" < \"" + inputPath + "\" > \"" + outputPath + "\"\"" } };
                    _peDumperProcess.StartInfo.RedirectStandardError = true;
                    _peDumperProcess.StartInfo.RedirectStandardOutput = true;
                    _peDumperProcess.StartInfo.UseShellExecute = false;
                    PluginLogFile.Log("PEDumper Arguments: " + _peDumperProcess.StartInfo.Arguments);
                    // Standard error is drained asynchronously while standard output is read to
                    // the end on this thread, so neither pipe can fill up and stall the child
                    // before WaitForExit.
                    var peDumperError = CollectLines(handler => _peDumperProcess.ErrorDataReceived += handler);
                    _peDumperProcess.Start();
                    _peDumperProcess.BeginErrorReadLine();
                    _overallSnapshotStatus = "PEDumper Running";
                    // The tool's own output goes to outputPath through CMD, so this captures only
                    // what CMD itself prints.
                    string peDumperOutput = _peDumperProcess.StandardOutput.ReadToEnd();
                    _peDumperProcess.WaitForExit();
                    PluginLogFile.Log("PEDumper Finished");
                    // A non-zero exit marks the snapshot Failed, but the chain continues.
                    if (_peDumperProcess.ExitCode != 0)
                    {
                        _overallSnapshotStatus = "Failed";
                        failed = true;
                        PluginLogFile.Log("PEDumper process exited with code: " + _peDumperProcess.ExitCode.ToString(CultureInfo.InvariantCulture));
                    }

                    PluginLogFile.Log(string.Empty + "Tool Output:" + Environment.NewLine + peDumperOutput + " Tool Error Output:" + Environment.NewLine + CollectedText(peDumperError));
                }
                else
                {
                    PluginLogFile.Log(_peDumperTool + " could not be found.");
                }

                if (File.Exists(_peDotNumperTool))
                {
                    //PE Dot Numper
                    PluginLogFile.Log("Running PEDotNumper");
                    // Launched through CMD in the same way as PEDumper, with both streams
                    // redirected and drained by the same pattern.
                    _peDotNumperProcess = new Process { StartInfo = { FileName = "CMD.exe", Arguments = "/C \"\"" + _peDotNumperTool + "\" -pedumper_output:\"" + outputPath + "\" -pedotnumper_output: \"" + outputPath + "\"\"" } };
                    _peDotNumperProcess.StartInfo.RedirectStandardError = true;
                    _peDotNumperProcess.StartInfo.RedirectStandardOutput = true;
                    _peDotNumperProcess.StartInfo.UseShellExecute = false;
                    PluginLogFile.Log("PEDotNumper Arguments: " + _peDotNumperProcess.StartInfo.Arguments);
                    var peDotNumperError = CollectLines(handler => _peDotNumperProcess.ErrorDataReceived += handler);
                    _peDotNumperProcess.Start();
                    _peDotNumperProcess.BeginErrorReadLine();
                    _overallSnapshotStatus = "PEDotNumper Running";
                    string peDotNumperOutput = _peDotNumperProcess.StandardOutput.ReadToEnd();
                    _peDotNumperProcess.WaitForExit();
                    PluginLogFile.Log("PEDotNumper finished");
                    // Unlike the first two tools, a non-zero exit here is only logged and does not
                    // set failed.
                    if (_peDotNumperProcess.ExitCode != 0)
                    {
                        PluginLogFile.Log("PEDotNumper process exited with code: " + _peDotNumperProcess.ExitCode.ToString(CultureInfo.InvariantCulture));
                    }

                    PluginLogFile.Log(string.Empty + "Tool Output:" + Environment.NewLine + peDotNumperOutput + " Tool Error Output:" + Environment.NewLine + CollectedText(peDotNumperError));
                }
                else
                {
                    PluginLogFile.Log(_peDotNumperTool + " could not be found.");
                }

                // Reached whenever no exception is thrown; an earlier "Failed" from a non-zero
                // exit code is kept here.
                _overallSnapshotStatus = failed ? "Failed" : "Completed";
                PluginLogFile.Log("Snapshot worker thread has completed.");
            }
            catch (Exception ex)
            {
                // Any exception, such as a tool that fails to start, ends the chain at once with
                // Failed.
                _overallSnapshotStatus = "Failed";
                PluginLogFile.Log("OS Snapshot process exception:" + ex.Message + " StackTrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds and checks the path for the BriveTor size and chunk requests. Both exceptions
        /// below are caught by those handlers and returned as FAIL.
        /// </summary>
        private static string GetTaskFilePath(ChunkRequest request)
        {
            // GetTempPath ends with a separator, so tempRoot.Length is the index where the task
            // folder's own name begins.
            string tempRoot = Path.GetFullPath(Path.GetTempPath());
            string taskFolder = Path.GetFullPath(tempRoot.Combine(_tempFolderName + request.TaskId));
            // Three checks: the folder resolves under the temp root, it is not the root itself,
            // and it has no separator after the root, so it sits one level directly inside temp. A
            // TaskId of a\b resolves to a nested folder and is rejected.
            if (!taskFolder.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase) ||
                taskFolder.Length <= tempRoot.Length ||
                taskFolder.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, tempRoot.Length) >= 0)
            {
                throw new UnauthorizedAccessException("The requested task folder is not valid.");
            }

            // The resolved file must sit inside the task folder. A FileName of ..\other.gz
            // resolves to the temp root and is rejected. Matching on the folder plus a separator
            // keeps a sibling folder whose name merely starts with the same text from passing.
            string filePath = Path.GetFullPath(taskFolder.Combine(request.FileName));
            if (!filePath.StartsWith(taskFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("The requested file is not in the task folder.");
            }

            return filePath;
        }

        /// <summary>
        /// Handlers build their FAIL responses here, with the text prefixed by "AppDiskPlugin: ".
        /// So "AppDisk drive not found" reaches the caller as "AppDiskPlugin: AppDisk drive not
        /// found".
        /// </summary>
        private static PluginSynchronousMessageResponse GetFailResponse(string errMsg, byte[] msg)
        {
            return new PluginSynchronousMessageResponse(PluginSynchronousMessageSuccessStatus.FAIL, "AppDiskPlugin: " + errMsg, msg);
        }
    }
}

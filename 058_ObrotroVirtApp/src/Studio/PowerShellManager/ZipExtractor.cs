/*
 * Looks up single entries inside a zip archive, such as an .appv package, by comparing each
 * entry's stored name with a requested name, ordinal and ignoring case. Extract copies the first
 * matching file entry into memory and returns it, while FileExists only reports whether such an
 * entry exists. Both open the archive afresh on each call and close it before returning, so no
 * archive state is shared between calls. Both log entry and exit, and both log a missing archive
 * or any other I/O failure and rethrow it wrapped in a ZipFileException.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.AccessControl;

namespace Obrotro.VirtApp.Studio.PowerShellManager
{
    /// <summary>
    /// The zip extractor class used for unzipping AppV zip file
    /// </summary>
    class ZipExtractor
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        private ZipExtractor()
        {

        }

        /// <summary>
        /// Extracts the files
        /// </summary>
        /// <param name="zipFile">The zip file.</param>
        /// <param name="fileToExtract">The extract file.</param>
        /// <returns></returns>
        public static Stream Extract(string zipFile, string fileToExtract)
        {
            Logger.LogEntry("Extract");
            try
            {
                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "Extracting {0}", zipFile), "Extract");
                // The matching entry is copied into memory so that the archive can be closed
                // before the stream is returned.
                using (var extractedFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipFile))
                {
                    // Entries are scanned in archive order and directory entries are skipped. The
                    // requested name must equal the full stored name, so "Config.xml" matches
                    // "config.XML" but not "Root/Config.xml".
                    foreach (ZipEntry aFile in extractedFile)
                    {
                        if (aFile.IsFile && (aFile.Name.Equals(fileToExtract, StringComparison.OrdinalIgnoreCase)))
                        {
                            var entryStream = new MemoryStream();
                            using (var inputStream = extractedFile.GetInputStream(aFile))
                            {
                                inputStream.CopyTo(entryStream);
                            }
                            // CopyTo leaves the position at the end of the copied data, so
                            // rewinding lets the caller read from the first byte.
                            entryStream.Position = 0;
                            return entryStream;
                        }
                    }
                }

                Logger.LogMessage(string.Format(CultureInfo.InvariantCulture, "The requested file: {0} was not fond in the zip file.", zipFile), true, "Extract");
                // When nothing matches, an empty stream is returned rather than null, so the
                // stream alone does not show whether the entry was missing or just zero-length.
                return new MemoryStream();
            }
            catch (FileNotFoundException fileNotFoundException)
            {
                // FileNotFoundException derives from IOException, so this handler must stay before
                // the IOException one to receive missing-archive failures.
                Logger.LogError(string.Format(CultureInfo.InvariantCulture, "File Not Found Exception. Zip file : {0} , fileToExtract : {1}", zipFile, fileToExtract), fileNotFoundException, "Extract");
                throw new ZipFileException(" Zip Exception - Error occurred while extracting .appv", fileNotFoundException);
            }

            catch (IOException ioException)
            {
                // The message is compared exactly and case-sensitively, so any other wording of a
                // logon failure takes the generic branch.
                if (ioException.Message.Equals("Logon failure: unknown user name or bad password."))
                {
                    Logger.LogError("Zip extraction failed due to unknown username or bad password.", ioException, "Extract");
                    throw new ZipFileException("Zip extraction failed due to unknown username or bad password.", ioException);
                }
                else
                {
                    Logger.LogError("IO Exception  occurred .", ioException, "Extract");
                    throw new ZipFileException("Zip Exception - Error occurred while extracting .appv", ioException);
                }

            }
            finally
            {
                // Runs on every exit, including the early return from inside the loop and the
                // rethrown exceptions.
                Logger.LogExit("Extract");
            }
        }

        /// <summary>
        /// Returns true at the first file entry whose name matches, ignoring case. The entry's
        /// content is never read, and failures are logged and wrapped the same way as in Extract.
        /// </summary>
        public static bool FileExists(string zipFile, string file)
        {
            Logger.LogEntry("FileExists");
            try
            {
                // The archive is only scanned here and is closed afterwards.
                using (var extractedFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipFile))
                {
                    foreach (ZipEntry aFile in extractedFile)
                    {
                        if (aFile.IsFile && (aFile.Name.Equals(file, StringComparison.OrdinalIgnoreCase)))
                        {
                            return true;
                        }
                    }
                }

                // Not found
                return false;
            }
            catch (FileNotFoundException fileNotFoundException)
            {
                Logger.LogError(string.Format(CultureInfo.InvariantCulture, "Zip Exception - Error occurred while extracting.appv. ZipFile : {0} , file : {1}", zipFile, file), fileNotFoundException, "FileExists");
                throw new ZipFileException("Zip Exception - Error occurred while extracting .appv", fileNotFoundException);
            }
            catch (IOException ioException)
            {
                if (ioException.Message.Equals("Logon failure: unknown user name or bad password."))
                {
                    Logger.LogError("Zip extraction failed due to unknown username or bad password.", ioException, "FileExists");
                    throw new ZipFileException("Zip extraction failed due to unknown username or bad password.", ioException);
                }
                else
                {
                    Logger.LogError("Zip Exception - Error occurred while extracting .appv", ioException, "FileExists");
                    throw new ZipFileException("Zip Exception - Error occurred while extracting .appv", ioException);
                }
            }
            finally
            {
                Logger.LogExit("FileExists");
            }
        }
    }
}

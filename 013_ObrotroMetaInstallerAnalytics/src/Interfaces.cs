using System;

namespace Obrotro.MetaInstaller.Analytics
{

    /// <summary>
    /// The returned names are full file paths, which GetEvents reads directly.
    /// </summary>
    public delegate string[] GetEventsDelegate(string folder); // Single parameter - folder. Used to pass directory containing the events, and return the events as array of event names

    /// <summary>
    /// ITelemetryParser: Read Telemetry (Session Data/Files)
    /// </summary>
    public interface ITelemetryParser
    {
        /// <summary>
        /// Full telemetry location
        /// </summary>
        string Location { get; }

        /// <summary>
        /// Pattern matching specifier to select the session folders
        /// </summary>
        string SessionsFilter { get; }

        /// <summary>
        /// Get List of Session folders
        /// </summary>
        /// <returns>Return all the session folders</returns>
        string[] GetSessionDirs();

        /// <summary>
        /// Gets Last session directory which returned SUCCESS
        /// </summary>
        string GetLastSessionDir();

        /// <summary>
        /// Returns EventFile names inside directory
        /// </summary>
        /// <returns>Return all the event files</returns>
        string[] GetEventNames(string folder, string prefix, string extension);

        /// <summary>
        /// Returns packaged string with session data
        /// </summary>
        /// <returns>Return single string containing contents to post</returns>
        string GetSessionBundle<T>(string folder, int level = 2);

        /// <summary>
        /// Serialize DataPackage into a single blob which will be post to server
        /// </summary>
        /// <returns>Return single string containing contents 'ready to' to post</returns>
        string ConvertBundle(DataBundle pkg, int level);
    }      

    /// <summary>
    /// Takes the JSON produced by ConvertBundle and returns a string result from the upload.
    /// </summary>
    public delegate string UploadDelegate(string jsonData);


}

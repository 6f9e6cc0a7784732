namespace Obrotro.MetaInstaller.Analytics
{
    /// <summary>
    /// Delegate to the method for HttpPost
    /// </summary>
    /// <param name="jsonData">Json data to be sent to Webapi</param>
    public delegate string Uploader(string jsonData);
}

/*
 * Fills the AppxManifest.xml template beside the tests with the given ids and stores it as the
 * only entry of a new zip at path.
 */
namespace Obrotro.Tests.Part058
{
    using System;
    using System.IO;
    using System.Text;
    using ICSharpCode.SharpZipLib.Zip;

    /// <summary>Writes an .appv package for a test: a zip holding AppxManifest.xml with the package's ids.</summary>
    internal static class AppvPackage
    {
        public static string Write(string path, Guid packageId, Guid versionId)
        {
            string manifest = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "058_ObrotroVirtApp", "AppxManifest.xml"))
                .Replace("PACKAGEID", packageId.ToString()).Replace("VERSIONID", versionId.ToString());
            // Disposing the zip stream writes the zip's central directory and closes the file, so
            // the package is complete before path is returned.
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                zip.PutNextEntry(new ZipEntry("AppxManifest.xml"));
                byte[] bytes = Encoding.UTF8.GetBytes(manifest);
                zip.Write(bytes, 0, bytes.Length);
            }
            return path;
        }
    }
}

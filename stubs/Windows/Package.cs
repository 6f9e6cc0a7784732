/* Stand-in for WinRT's Windows.ApplicationModel.Package, PackageId and PackageVersion and for
   Windows.Storage.StorageFolder: one installed package folder (see PackageManager.cs). The identity is read from
   the folder's name; Framework and ResourcePackage from the Properties of its AppxManifest.xml. InstalledLocation
   is the folder. No package is registered in development mode here. */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public class Package
    {
        public PackageId Id { get; private set; }
        public StorageFolder InstalledLocation { get; private set; }
        public bool IsFramework { get; private set; }
        public bool IsResourcePackage { get; private set; }
        public bool IsDevelopmentMode { get { return false; } }

        internal static Package FromFolder(string folder)
        {
            string[] parts = System.IO.Path.GetFileName(folder).Split('_');
            Version version;
            if (parts.Length != 5 || !Version.TryParse(parts[1], out version))
                return null;
            var package = new Package
            {
                Id = new PackageId
                {
                    Name = parts[0],
                    FullName = System.IO.Path.GetFileName(folder),
                    FamilyName = parts[0] + "_" + parts[4],
                    Version = new PackageVersion
                    {
                        Major = (ushort)version.Major, Minor = (ushort)version.Minor,
                        Build = (ushort)Math.Max(version.Build, 0), Revision = (ushort)Math.Max(version.Revision, 0)
                    }
                },
                InstalledLocation = new StorageFolder(folder)
            };
            string manifest = System.IO.Path.Combine(folder, "AppxManifest.xml");
            if (File.Exists(manifest))
            {
                var properties = XDocument.Load(manifest).Root.Elements().Where(e => e.Name.LocalName == "Properties").Elements();
                package.IsFramework = properties.Any(e => e.Name.LocalName == "Framework" && (bool)e);
                package.IsResourcePackage = properties.Any(e => e.Name.LocalName == "ResourcePackage" && (bool)e);
            }
            return package;
        }
    }

    public class PackageId
    {
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public string FamilyName { get; internal set; }
        public PackageVersion Version { get; internal set; }
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }
}

namespace Windows.Storage
{
    public class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }
}

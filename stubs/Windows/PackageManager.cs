/* Stand-in for WinRT's Windows.Management.Deployment.PackageManager (the packages installed on the machine),
   which this host lacks. The installed packages are the folders of the folder that the environment variable
   WINDOWSAPPS names (Windows keeps them in %ProgramFiles%\WindowsApps): each folder is named by its package's
   full name, Name_Version_Architecture_ResourceId_PublisherId, as Windows names it. */
using System;
using System.Collections.Generic;
using System.IO;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        public IEnumerable<Package> FindPackages()
        {
            var packages = new List<Package>();
            string root = Environment.GetEnvironmentVariable("WINDOWSAPPS");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return packages;
            foreach (string folder in Directory.GetDirectories(root))
            {
                var package = Package.FromFolder(folder);
                if (package != null)
                    packages.Add(package);
            }
            return packages;
        }
    }
}

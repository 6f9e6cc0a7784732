namespace Obrotro.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Folders that a test, or what it runs, writes in: at Dispose, what is new in each one that is there now is
    /// deleted again, and each one that is missing now is deleted with all in it and the folders above it that are
    /// missing now too.
    /// </summary>
    internal sealed class NewFolders : IDisposable
    {
        private readonly Dictionary<string, string[]> kept = new Dictionary<string, string[]>();

        public NewFolders(params string[] folders)
        {
            foreach (string folder in folders)
            {
                string top = folder;
                while (!Directory.Exists(Path.GetDirectoryName(top)))
                {
                    top = Path.GetDirectoryName(top);
                }
                kept[top] = Directory.Exists(top) ? Directory.GetFileSystemEntries(top) : null;
            }
        }

        public void Dispose()
        {
            foreach (var folder in kept)
            {
                string[] made = folder.Value == null ? new[] { folder.Key } : Directory.GetFileSystemEntries(folder.Key).Except(folder.Value).ToArray();
                foreach (string entry in made)
                {
                    Delete(entry);
                    File.Delete(entry);
                }
            }
        }

        /// <summary>Deletes the folder, with all in it, where it is there.</summary>
        public static void Delete(string folder)
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }
}

using System;
using System.IO;

namespace BriveTor.Asm.Common.Extensions
{ 
    public static class PathExtensions
    {
        /// <summary>
        /// Combines two paths with System.IO.Path.Combine after making sure that path1 ends with a
        /// directory separator and that path2 does not start with one, so that path2 is always
        /// appended to path1. Returns an empty string if the paths cannot be combined.
        /// </summary>
        public static string Combine(this string path1, string path2)
        {
            try
            {
                // Step1: Make sure path1 ends with a '\'
                if (!string.IsNullOrEmpty(path1))
                {
                    // Path.Combine drops path1 when path2 is rooted, so the separator is added
                    // here and stripped from path2 below. For example, "C:\a" and "\b" give
                    // "C:\a\b".
                    if (!path1.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.CurrentCultureIgnoreCase))
                        path1 += Path.DirectorySeparatorChar;
                }
                // Step2: Trim the '\' from the beginning of path2
                if (!string.IsNullOrEmpty(path2))
                    path2 = path2.TrimStart(Path.DirectorySeparatorChar);
                // Step3: Perform the needed normal flow of creating the 'combined' path
                try
                {
                    // When path1 is null or empty, path2 is passed on as it stands, apart from the
                    // trimmed leading separators.
                    return Path.Combine(path1, path2);
                }
                catch (Exception)
                {
                    // Invalid path characters raise an exception here, and that failure is
                    // reported as an empty string.
                    return string.Empty;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}

/*
 * Joins two path parts with one directory separator between them. A separator is appended to the
 * first part if it lacks one, and leading separators are trimmed from the second, so C:\a and \b
 * give C:\a\b.
 */
using System.IO;

namespace BriveTor.ASM.Common.Extensions
{
    public static class PathExtensions
    {
        public static string Combine( string path1, string path2 )
        {
            if( !string.IsNullOrEmpty( path1 ) )
            {
                if( !path1.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
                {
                    path1 = path1 + Path.DirectorySeparatorChar;
                }
            }

            if( !string.IsNullOrEmpty( path2 ) )
            {
                path2 = path2.TrimStart( Path.DirectorySeparatorChar );
            }

            return Path.Combine( path1, path2 );
        }
    }
}

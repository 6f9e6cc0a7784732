/*
 * Holds the two command-line values, the disk root and the output folder, and prints usage when
 * none are given.
 */
using System;
using System.IO;
using System.Reflection;
using BriveTor.ASM.Common.Extensions;

namespace MsiXMLCreator
{
    sealed class Settings
    {
        public string AppDiskRoot { get; private set; }
        public string OutputPath { get; private set; }

        /// <summary>
        /// Returns null when there are no arguments. The output folder defaults to Metadata under
        /// the root, so D:\disk gives D:\disk\Metadata. Arguments after the second are ignored.
        /// </summary>
        public static Settings Parse( string[] args )
        {
            if( args == null || args.Length == 0 )
                return null;

            return new Settings
            {
                AppDiskRoot = args[0],
                OutputPath = args.Length > 1 ? args[1] : PathExtensions.Combine( args[0], "Metadata" )
            };
        }

        public static void PrintUsage()
        {
            Console.WriteLine( "Given path to the root of sealed AppDisk produces BriveTor import metadata." );
            Console.WriteLine();
            Console.WriteLine( "{0} source [destination]", Path.GetFileNameWithoutExtension( Assembly.GetExecutingAssembly().Location ) );
            Console.WriteLine();
            Console.WriteLine( "  source\tSpecifies the root of the AppDisk" );
            Console.WriteLine( "  output\tSpecifies the output directory for the metadata files" );
            Console.WriteLine();
        }
    }
}

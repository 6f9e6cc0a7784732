/*
 * Command-line program that turns a sealed disk root into installer-table metadata files. Main
 * parses the arguments and builds an empty DataSet from the schema description. It fills the
 * Registry table from the disk's registry values, and the Property, File, Component and Directory
 * tables from the disk's file list. It writes that DataSet to MSITables.xml with a gzip copy, and
 * an unfilled second DataSet to MSIUnknown.xml. It then writes FileDetails.xml, which groups the
 * disk's files by directory with their MD5 hashes, runs PEDumper.exe from its own folder on that
 * file, and streams the tool's standard output into PEDetails.xml, which is gzipped too. Two
 * static counters, _regcount and _fileid, carry numbering across calls within one run.
 */
using System;
using System.IO;
using System.Data;
using System.Xml;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using MsiXMLCreator.Properties;
using AppDiskDNA;
using BriveTor.ASM.Common;
using BriveTor.ASM.Common.Extensions;

namespace MsiXMLCreator
{
    internal class Program
    {

        /// <summary>
        /// Numbers Registry row keys. It is static, so keys stay distinct across every call in the
        /// process.
        /// </summary>
        static int _regcount = 0;
        /// <summary>
        /// Numbers File elements in FileDetails.xml from 1 upward.
        /// </summary>
        static int _fileid = 1;

        /// <summary>
        /// Each table entry is {name, mandatory flag, column entries}. Each column entry is {name,
        /// type name, allows null, max length, mandatory flag, included flag, is-key flag}. The
        /// flags are stored as ExtendedProperties on the table and its columns.
        /// </summary>
        private static DataSet GetValidSchemaDefinition()
        {
            var schema_dataset = new DataSet( "BriveTor.ASMValidMsiSchema" );

            foreach( object[] tableEntry in MsiXMLCreator.MSISchemaDefinition._valid_schema )
            {
                var tableData = new DataTable( (string)tableEntry[0] );

                tableData.ExtendedProperties.Add( "Mandatory", tableEntry[1] );

                var primary_key = new System.Collections.Generic.List<DataColumn>();

                foreach( object[] colEntry in (object[])tableEntry[2] )
                {
                    var col = new DataColumn( (string)colEntry[0], Type.GetType( (string)colEntry[1] ) )
                    {
                        AllowDBNull = (bool)colEntry[2],
                    };
                    // Only string columns read entry [3] as a maximum length; for other types it
                    // is not read.
                    if( col.DataType == Type.GetType( "System.String" ) ) { col.MaxLength = (int)colEntry[3]; }

                    col.ExtendedProperties.Add( "Mandatory", colEntry[4] );
                    col.ExtendedProperties.Add( "Included", colEntry[5] );

                    tableData.Columns.Add( col );

                    // Key columns keep the order in which they are listed, and that order becomes
                    // the key's column order.
                    if( (bool)colEntry[6] )
                        primary_key.Add( col );
                }

                var primary_key_array = new DataColumn[ primary_key.Count ];
                for( int i = 0; i < primary_key.Count; ++i )
                { primary_key_array[i] = primary_key[i]; }

                tableData.PrimaryKey = primary_key_array;
                // Case-sensitive, so key values that differ only in case, such as App and app,
                // count as different rows.
                tableData.CaseSensitive = true;

                schema_dataset.Tables.Add( tableData );
            }

            return schema_dataset;
        }

        /// <summary>
        /// Defines tables for MSI data outside the known schema. One table holds column
        /// definitions, keyed by table name and column index. The other holds cell values,
        /// addressed by table, row and column index and stored as strings. Only the structure is
        /// created here.
        /// </summary>
        private static void init_unknown_msi_data_dataset( DataSet unknown_msi_data )
        {

            var msi_any_column = new DataTable( "msi_any_column" );
            msi_any_column.Columns.Add( "table_name", typeof( string ) );
            msi_any_column.Columns.Add( "name", typeof( string ) );
            msi_any_column.Columns.Add( "index", typeof( int ) );
            msi_any_column.Columns.Add( "type", typeof( string ) );
            msi_any_column.Columns.Add( "size", typeof( int ) );
            msi_any_column.Columns.Add( "nullable", typeof( bool ) );
            msi_any_column.Columns.Add( "localizable", typeof( bool ) );
            msi_any_column.Columns.Add( "temporary", typeof( bool ) );
            msi_any_column.PrimaryKey = new[] { msi_any_column.Columns["table_name"], msi_any_column.Columns["index"] };

            unknown_msi_data.Tables.Add( msi_any_column );

            var msi_any_table_column_value = new DataTable( "msi_any_table_column_value" );
            msi_any_table_column_value.Columns.Add( "table_name", typeof( string ) );
            msi_any_table_column_value.Columns.Add( "row_index", typeof( UInt64 ) );
            msi_any_table_column_value.Columns.Add( "column_index", typeof( int ) );
            msi_any_table_column_value.Columns.Add( "stringized_value", typeof( string ) );

            unknown_msi_data.Tables.Add( msi_any_table_column_value );
        }

        /// <summary>
        /// Adds one Registry row per registry value the disk reports, all placed under
        /// HKEY_LOCAL_MACHINE\SOFTWARE and tied to one fixed component.
        /// </summary>
        private static void PopulateRegistryFromAppDisk( string appdiskpath, DataSet msi_data )
        {
            var registry_table = msi_data.Tables["Registry"];

            var appDisk = AppDisk.Open( appdiskpath );
            foreach( var registryValue in appDisk.EnumerateRegistryValues( 511 ) )
            {
                 var record = registry_table.NewRow();
                // Keys run HKEY_LOCAL_MACHINE0, HKEY_LOCAL_MACHINE1 and so on, from the shared
                // counter.
                record["Registry"] = "HKEY_LOCAL_MACHINE" + _regcount;
                record["Root"] = 2;//HKEY_LOCAL_MACHINE
                // Every key is placed under SOFTWARE, so a disk key Vendor\App becomes
                // SOFTWARE\Vendor\App.
                record["Key"] = "SOFTWARE\\" + registryValue.Key;
                record["Name"] = registryValue.Name;

                if( registryValue.Value == null )
                {
                    record["Value"] = string.Empty;
                }
                else if( registryValue.ValueType == AppDiskRegistryValueInfo.AppDiskRegistryValueType.RegBinary )//REG_BINARY
                {
                    // Binary values become #x followed by uppercase hex digits without separators,
                    // so bytes 0x01 and 0xAB give #x01AB. A value that is not a byte[] gives just
                    // #x.
                    record["Value"] = "#x" + BitConverter.ToString( registryValue.Value as byte[] ?? new byte[] { } ).Replace( "-", string.Empty );
                }
                else
                {
                    record["Value"] = registryValue.Value;
                }

                record["Component_"] = "HKEY_LOCAL_MACHINE_32";

                registry_table.Rows.Add( record );

                _regcount++;
            }
        }

        /// <summary>
        /// Walks the tree depth-first and appends every file path it can list. A folder's own files
        /// come before those of its subfolders.
        /// </summary>
        private static void EnumFolder( string path, List<string> output )
        {
            try
            {
                // If listing files fails, for example when access is denied, that folder's files
                // are skipped silently.
                foreach( var file in Directory.GetFiles( path, "*.*" ) )
                    output.Add( file );
            }
            catch( Exception )
            {
            }


            // This runs even when listing files failed, so subfolders are still visited.
            try
            {
                foreach( var folder in Directory.GetDirectories( path, "*.*" ) )
                    EnumFolder( folder, output );
            }
            catch( Exception )
            {
            }


        }

        /// <summary>
        /// Checks the service entries of the machine running this tool, not those on the disk.
        /// </summary>
        static bool IsDriverRegistered( string filename )
        {
            string key = @"SYSTEM\CurrentControlSet\Services";
            Microsoft.Win32.RegistryKey servicesKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( key );
            string[] subkeyNames = servicesKey.GetSubKeyNames();
            foreach( string skName in subkeyNames )
            {
                string subKeyPath = System.IO.Path.Combine( key, skName );
                Microsoft.Win32.RegistryKey serviceKey = servicesKey.OpenSubKey( skName );
                object val = serviceKey.GetValue( "ImagePath" );
                if( val != null )
                {
                    // Case-insensitive substring test, so foo.sys matches an ImagePath of
                    // \SystemRoot\System32\drivers\foo.sys.
                    if( val.ToString().ToUpper().Contains( filename.ToUpper() ) )
                        return true;
                }
            }

            return false;
        }

        ///<returns>Any non fatal exceptions encountered</returns>
        /// the boolean is to say if they are mounted or not
        private static List<Exception> PopulateMSIData( string path, DataSet msi_data, bool mounteddisk )
        {
            // Every later row is derived from this list of full paths. It comes from the disk's
            // own file list or, when the disk is not mounted, from a directory walk.
            List<string> filelist = new List<string>();

            List<Exception> nonfatalexceptions = new List<Exception>();

            if( mounteddisk )
                EnumerateMountedAppDisk( path, filelist );
            else
                EnumFolder( path, filelist );

            DataTable File = msi_data.Tables["File"];
            DataTable Component = msi_data.Tables["Component"];
            DataTable Directory = msi_data.Tables["Directory"];
            DataTable Property = msi_data.Tables["Property"];

            // ProductVersion is fixed at 1.0.0.0. Main keys Property on its name column, so this
            // row is unique within the dataset.
            DataRow productVersionRecord = Property.NewRow();
            productVersionRecord["Property"] = "ProductVersion";
            productVersionRecord["Value"] = "1.0.0.0";
            Property.Rows.Add( productVersionRecord );

            // Counts how often each bare file name has appeared, so later copies of a name get a
            // numeric suffix.
            Dictionary<string, int> duplicate_file_list = new Dictionary<string, int>();

            foreach( string temp_filename in filelist )
            {
                // An entry that is already rooted comes back unchanged, because Path.Combine
                // ignores the first part in that case.
                string filename = PathExtensions.Combine( path, temp_filename );
                try
                {
                    // A driver file is kept only when some service on this machine references it.
                    if( filename.EndsWith( ".sys", StringComparison.CurrentCultureIgnoreCase ) )
                    {
                        if( IsDriverRegistered( System.IO.Path.GetFileName( filename ) ) == false )
                            continue;
                    }

                    //Add to file
                    DataRow record = File.NewRow();
                    //Add to component table
                    DataRow componentRecord = Component.NewRow();

                    // This holds the full path, with any suffix added; it is the path the
                    // directory rows are built from.
                    string filename_fullpath_new = "";

                    //Add in new values
                    if( duplicate_file_list.ContainsKey( Path.GetFileName( filename ) ) == false )
                    {
                        //For File     
                        record["File"] = Path.GetFileName( filename );
                        filename_fullpath_new = filename;
                        record["Component_"] = Path.GetFileName( filename );  //primary
                        //For component
                        componentRecord["Component"] = Path.GetFileName( filename );
                        // A new GUID is made on every run, so the same file gets a different
                        // ComponentId each time.
                        componentRecord["ComponentId"] = Guid.NewGuid().ToString();
                        componentRecord["Directory_"] = Path.GetFileName( filename );
                        componentRecord["KeyPath"] = Path.GetFileName( filename );

                        // A count of 1 means the next file with this name gets suffix 1.
                        duplicate_file_list.Add( Path.GetFileName( filename ), 1 );
                    }
                    else
                    {
                        //For File     
                        record["File"] = Path.GetFileName( filename ) + duplicate_file_list[Path.GetFileName( filename )];

                        // A second readme.txt becomes readme.txt1 and a third becomes readme.txt2.
                        // The suffix is also added to the full path, so the file's own directory
                        // segment carries it too.
                        filename_fullpath_new = filename + duplicate_file_list[Path.GetFileName( filename )];

                        record["Component_"] = Path.GetFileName( filename ) + duplicate_file_list[Path.GetFileName( filename )];  //primary

                        //For component
                        componentRecord["Component"] = Path.GetFileName( filename ) + duplicate_file_list[Path.GetFileName( filename )];
                        componentRecord["ComponentId"] = Guid.NewGuid().ToString();
                        componentRecord["Directory_"] = Path.GetFileName( filename ) + duplicate_file_list[Path.GetFileName( filename )];
                        componentRecord["KeyPath"] = Path.GetFileName( filename ) + duplicate_file_list[Path.GetFileName( filename )];

                        int current_set = duplicate_file_list[Path.GetFileName( filename )];

                        // Raises the count so the next file with the same name gets the next
                        // suffix.
                        duplicate_file_list[Path.GetFileName( filename )] = current_set + 1;
                    }

                    //for directory
                    string a_full_path = filename_fullpath_new;

                    //Folder list in AppDisks will always be TARGETDIR of some type
                    if( a_full_path.Length > 1 && a_full_path[1] == ':' )//TARGETDIR will be C: or I:
                        a_full_path = "TARGETDIR" + filename_fullpath_new.Substring( 2 );//Skip the C: or I: as this is path depended

                    // Example: C:\Program Files\App\x.dll becomes TARGETDIR\Program
                    // Files\App\x.dll and splits into TARGETDIR, Program Files, App and x.dll. The
                    // last segment is the file name itself, so each file also gets a Directory
                    // row, which its component names in Directory_.
                    var split = a_full_path.Split( '\\' );

                    //Avoid duplicating folder that are the same name - but different path i.e Common Files and Common))(86) Files
                    Dictionary<string, string> dup_folder_check = new Dictionary<string, string>();

                    for( int i = 0; i < split.Length; i++ )
                    {
                        DataRow directoryRecord = Directory.NewRow();
                        // Each segment's parent is the segment before it. The first segment
                        // becomes the root, with an empty parent.
                        if( i > 0 )
                        {
                            directoryRecord["Directory"] = split[i];  //Primary
                            directoryRecord["Directory_Parent"] = split[i - 1];
                            directoryRecord["DefaultDir"] = split[i];
                        }
                        else
                        {
                            directoryRecord["Directory"] = split[i];  //Primary
                            directoryRecord["Directory_Parent"] = "";
                            directoryRecord["DefaultDir"] = split[i];
                        }

                        // Rows are matched by folder name alone. Rows.Contains looks up the
                        // primary key using the row's first column, so it relies on Directory
                        // being the first and only key column. A name already added, from this
                        // path or an earlier one, keeps its first row and parent. dup_folder_check
                        // stops a name that repeats within one path, as in App\App, from being
                        // added twice.
                        if( dup_folder_check.ContainsKey( split[i] ) == false )
                        {
                            if( Directory.Rows.Contains( directoryRecord.ItemArray[0] ) == false )
                            {
                                Directory.Rows.Add( directoryRecord );

                                dup_folder_check.Add( split[i], split[i] );
                            }
                        }
                    }

                    record["FileName"] = Path.GetFileName( filename );

                    try
                    {
                        // The size is cast to int. A file whose length cannot be read is recorded
                        // as 0.
                        record["FileSize"] = (int)new FileInfo( filename ).Length;
                    }
                    catch( Exception )
                    {
                        record["FileSize"] = 0;
                    }

                    // Sequence is 0 for every file.
                    record["Sequence"] = 0;

                    // A file that cannot be read gets an empty hash instead of failing the row.
                    record["file_hash"] = ComputeHash( filename );

                    componentRecord["Attributes"] = 0;
                    componentRecord["Condition"] = "AppDisk";

                    // The component row goes in before the file row. If File.Rows.Add then throws,
                    // the error is swallowed and the component row stays.
                    Component.Rows.Add( componentRecord );

                    try
                    {
                        File.Rows.Add( record );
                    }
                    catch( Exception )
                    {
                    }
                }
                catch( Exception ex )
                {
                    // Any other failure is collected and the loop moves on to the next file. Rows
                    // already added for this file, such as its Directory rows, remain.
                    nonfatalexceptions.Add( ex );
                }
            }

            return nonfatalexceptions;
        }

        /// <summary>
        /// Writes FileDetails.xml as BriveTor &gt; config nodes + FileLocations, with tmp_root set
        /// to the AppDisk path. The document goes to both the output file and saveStream.
        /// </summary>
        private static void CreateFileExtractorXML( string path, string outxmlfilename, Stream saveStream )
        {
            var xmlDoc = new XmlDocument();
            {
                // The config resource is parsed and copied node by node under the root element,
                // ahead of FileLocations.
                var configDoc = new XmlDocument();
                configDoc.LoadXml( MsiXMLCreator.Properties.Resources.spa_config );
                var configReader = new XmlNodeReader( configDoc );
                // Writing through the navigator builds nodes inside xmlDoc. They are complete only
                // when this writer is disposed, which is why saving happens after the using block.
                using( var xmlwriter = xmlDoc.CreateNavigator().AppendChild() )
                {
                    xmlwriter.WriteStartDocument();

                    xmlwriter.WriteStartElement( "BriveTor" );

                    xmlwriter.WriteNode( configReader, false );

                    xmlwriter.WriteStartElement( "FileLocations" );

                    // WriteStartAttribute followed by WriteValue leaves the attribute open, and
                    // the next element or attribute start closes it.
                    xmlwriter.WriteStartAttribute( "tmp_root" );
                    xmlwriter.WriteValue( path );

                    // When there are files, this leaves the last Directory element open. The first
                    // WriteEndElement below then closes it, the second closes FileLocations, and
                    // WriteEndDocument closes whatever is still open.
                    EnumerateAppDiskFileDetails( path, xmlwriter );

                    xmlwriter.WriteEndElement();
                    xmlwriter.WriteEndElement();

                    xmlwriter.WriteEndDocument();
                }
                xmlDoc.Save( outxmlfilename );
                xmlDoc.Save( saveStream );
                configReader.Close();
            }
        }

        /// <summary>
        /// Returns the file's MD5 as lowercase hex with the dashes removed, so A1-B2 becomes a1b2.
        /// If the file cannot be opened or read, it returns an empty string.
        /// </summary>
        static string ComputeHash( string filepath )
        {
            string hashstring = "";
            try
            {
                using( var md5 = System.Security.Cryptography.MD5.Create() )
                {
                    using( var stream = File.OpenRead( filepath ) )
                    {
                        hashstring = BitConverter.ToString( md5.ComputeHash( stream ) ).Replace( "-", "" ).ToLower();
                    }
                }
            }
            catch( Exception )
            {
                hashstring = "";
            }

            return hashstring;
        }

        /// <summary>
        /// Writes one Directory element for each run of consecutive files that share a parent path,
        /// with a File element for each of them. If files of one directory are not listed together,
        /// that directory appears again as a new element.
        /// </summary>
        private static int EnumerateAppDiskFileDetails( string appdiskpath, System.Xml.XmlWriter xmlwriter )
        {
            var nonfatalexceptions = new List<Exception>();

            var appDisk = AppDisk.Open( appdiskpath );
            var FileList = appDisk.EnumerateFiles();
            if( FileList == null )
                throw new InvalidOperationException( "Unable to enumerate mounted AppDisk file details" );

            string previousdirectory = "";
            foreach( AppDiskFileInfo fileinfo in FileList )
            {
                try
                {
                    string filename = PathExtensions.Combine( appdiskpath, fileinfo.FullName );
                    string filepath = PathExtensions.Combine( appdiskpath, fileinfo.Path );

                    // The path changed, so the previous Directory element, if there is one, is
                    // closed before the next one opens.
                    if( filepath != previousdirectory )
                    {
                        if( previousdirectory != "" )
                            xmlwriter.WriteEndElement();

                        xmlwriter.WriteStartElement( "Directory" );
                        xmlwriter.WriteStartAttribute( "path" );
                        xmlwriter.WriteValue( filepath );
                    }

                    xmlwriter.WriteStartElement( "File" );
                    xmlwriter.WriteStartAttribute( "id" );
                    // Ids continue from the static counter, so they keep counting across calls
                    // within one run.
                    xmlwriter.WriteValue( _fileid.ToString() );
                    _fileid++;
                    xmlwriter.WriteStartAttribute( "name" );
                    xmlwriter.WriteValue( Path.GetFileName( filename ) );
                    xmlwriter.WriteStartAttribute( "hash" );
                    xmlwriter.WriteValue( ComputeHash( filename ) );
                    // msi_key is the bare file name. That is the same value PopulateMSIData uses
                    // as the File key for the first file with that name.
                    xmlwriter.WriteStartAttribute( "msi_key" );
                    xmlwriter.WriteValue( Path.GetFileName( filename ) );
                    xmlwriter.WriteStartAttribute( "remove" );
                    xmlwriter.WriteValue( "1" );
                    xmlwriter.WriteEndElement();

                    // Updated only after the File element is written, so a failure earlier in the
                    // iteration leaves the current directory unchanged.
                    previousdirectory = filepath;
                }
                catch( Exception ex )
                {
                    nonfatalexceptions.Add( ex );
                }
            }

            return 0;
        }

        /// <summary>
        /// Appends each file's FullName joined to the disk root. A null file list throws, and a
        /// failure on one entry skips only that entry.
        /// </summary>
        private static void EnumerateMountedAppDisk( string appdiskpath, List<string> outputfilelist )
        {
            var nonfatalexceptions = new List<Exception>();
            var appDisk = AppDisk.Open( appdiskpath );
            var FileList = appDisk.EnumerateFiles();
            if( FileList == null )
                throw new InvalidOperationException( "Unable to enumerate mounted AppDisk files" );

            foreach( AppDiskFileInfo fileinfo in FileList )
            {
                try
                {
                    outputfilelist.Add( PathExtensions.Combine( appdiskpath, fileinfo.FullName ) );
                }
                catch( Exception ex )
                {
                    nonfatalexceptions.Add( ex );
                }
            }
        }

        /// <summary>
        /// Given a path to a local AppDisk file (either mounted or sealed) produce BriveTor import metadata
        /// </summary>
        private static int Main( string[] args )
        {
            const string FILEDETAILSXMLFILE = "FileDetails.xml";
            const string PEDUMPEREXEFILE = "PEDumper.exe";
            const string PEDETAILSXMLFILE = "PEDetails.xml";
            const string MSITABLES = "MSITables.xml";
            const string MSIUNKNOWN = "MSIUnknown.xml";

            // PEDumper.exe is looked up in this executable's own folder.
            string executing_folder = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );

            var settings = Settings.Parse( args );
            // Null means no arguments were given: usage is printed and the exit code is 1.
            if( settings == null )
            {
                Settings.PrintUsage();
                return 1;
            }

            Console.WriteLine( "Time started: " + DateTime.Now.ToString() );

            if( !Directory.Exists( settings.OutputPath ) )
            {
                Directory.CreateDirectory( settings.OutputPath );
            }

            Console.WriteLine( "Creating MSI data..." );
            DataSet MSIData = new DataSet();
            // Only the table structure is defined. MSIUnknown.xml below is written from this
            // dataset.
            init_unknown_msi_data_dataset( MSIData );
            DataSet MSIData_Schema_Valid = GetValidSchemaDefinition();

            // Keys Property on its name column, replacing any key from the schema description,
            // before cloning so that the clone carries this key.
            if( MSIData_Schema_Valid.Tables.Contains( "Property" ) )
                if( MSIData_Schema_Valid.Tables["Property"].Columns.Contains( "Property" ) )
                    MSIData_Schema_Valid.Tables["Property"].PrimaryKey = new[] { MSIData_Schema_Valid.Tables["Property"].Columns["Property"] };


            // Clone copies tables, columns and keys but no rows, which gives an empty dataset to
            // fill.
            DataSet MSIData_Valid = MSIData_Schema_Valid.Clone();

            PopulateRegistryFromAppDisk( settings.AppDiskRoot, MSIData_Valid );

            //populate MSI data

            var nonfatalexceptions = new List<Exception>();

            // true selects the disk's own file list over a directory walk.
            nonfatalexceptions = PopulateMSIData( settings.AppDiskRoot, MSIData_Valid, true );

            if( nonfatalexceptions.Count > 0 )
            {
                Console.WriteLine( "MSI creation encountered " + nonfatalexceptions.Count + " exceptions" );

                // Each exception is logged with its message and stack trace. The log file is
                // created only when there is at least one exception.
                TextWriter tw = new StreamWriter( PathExtensions.Combine( settings.OutputPath, "MSIexceptions.log" ) );
                foreach( Exception nonfatalex in nonfatalexceptions )
                {
                    tw.WriteLine( "" );
                    tw.WriteLine( "" );
                    tw.WriteLine( "Exception:" );
                    tw.WriteLine( "" );
                    tw.WriteLine( nonfatalex.Message );
                    tw.WriteLine( "" );
                    tw.WriteLine( "CallStack" );
                    tw.WriteLine( "" );
                    tw.WriteLine( nonfatalex.StackTrace );
                }
                tw.Close();
            }

            //Write out MSI File
            var settings_xml = new XmlWriterSettings()
            {
                CheckCharacters = false,
                Encoding = System.Text.Encoding.UTF8,
                Indent = true
            };

            // With CheckCharacters off, text containing characters outside XML's allowed set does
            // not stop the writer. WriteSchema embeds the table definitions so ReadXml can restore
            // them.
            var msi_tables_path = PathExtensions.Combine( settings.OutputPath, MSITABLES );
            using( System.Xml.XmlWriter MSIXml = System.Xml.XmlWriter.Create( msi_tables_path, settings_xml ) )
            {
                MSIData_Valid.WriteXml( MSIXml, XmlWriteMode.WriteSchema );
            }
            // The XML is complete once its writer is disposed, so compression runs after the using
            // block. The plain file stays next to its .gz copy.
            Compression.Compress( msi_tables_path, msi_tables_path + ".gz" );

            var msi_unknown_data_path = PathExtensions.Combine( settings.OutputPath, MSIUNKNOWN );
            using( System.Xml.XmlWriter MSIXmlUnknown = System.Xml.XmlWriter.Create( msi_unknown_data_path, settings_xml ) )
            {
                MSIData.WriteXml( MSIXmlUnknown, XmlWriteMode.WriteSchema );
            }

            Compression.Compress( msi_unknown_data_path, msi_unknown_data_path + ".gz" );

            Console.WriteLine( "Retrieving file details..." );

            var outvolume = new MemoryStream();
            // FileDetails.xml must exist before PEDumper runs, because its full path is the tool's
            // only argument.
            CreateFileExtractorXML( settings.AppDiskRoot, PathExtensions.Combine( settings.OutputPath, FILEDETAILSXMLFILE ), outvolume );

            Console.WriteLine( "Performing PE analysis..." );
            Process p = new Process();
            p.StartInfo.FileName = PathExtensions.Combine( executing_folder, PEDUMPEREXEFILE );
            p.StartInfo.Arguments = Path.GetFullPath( PathExtensions.Combine( settings.OutputPath, FILEDETAILSXMLFILE ) );
            p.StartInfo.WorkingDirectory = settings.OutputPath;
            p.StartInfo.UseShellExecute = false;
            // Standard error is read asynchronously by BeginErrorReadLine with no handler
            // attached, so its lines are drained and dropped.
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;

            var peDetailsWriter = new StreamWriter( PathExtensions.Combine( settings.OutputPath, PEDETAILSXMLFILE ) );

            p.Start();
            p.BeginErrorReadLine();

            // Copies the tool's standard output into PEDetails.xml chunk by chunk. The wait ends
            // when that output ends or copying fails.
            var dotnetcheckoutputstreamer = new Streamer( p.StandardOutput, peDetailsWriter );
            dotnetcheckoutputstreamer.BeginStreaming();

            dotnetcheckoutputstreamer.CompleteEvent.WaitOne(); //Wait for the process to finish

            if( dotnetcheckoutputstreamer.Error != null ) Console.WriteLine( "!!!PE Dumper analysis failed to stream between processes: " + dotnetcheckoutputstreamer.Error );

            // Closed before compression so that all written text is in the file.
            peDetailsWriter.Close();
            Console.WriteLine( "Compressing..." );
            Compression.Compress( PathExtensions.Combine( settings.OutputPath, PEDETAILSXMLFILE ), PathExtensions.Combine( settings.OutputPath, PEDETAILSXMLFILE + ".gz" ) );

            Console.WriteLine( "Time ended: " + DateTime.Now );
            Console.WriteLine( "File analysis complete" );

            // Returns 0 even when streaming reported an error above.
            return 0;
        }
    }
}

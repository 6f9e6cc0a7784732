/*
 * Compares what an AppDisk layer records against the live machine and reports the differences. For
 * each folder found under the shared Volumes directory, or for a drive given on the command line,
 * Main opens the layer through AppDiskDNA.AppDisk. It checks that each recorded file exists under
 * C: and, unless -noacl is given, that its security descriptor matches the layer's copy. It then
 * walks the recorded registry values hive by hive through processRegistry. Every finding passes
 * through createEntry, which prints it, writes an HTML table row and files it under one
 * XmlGenerator category. Per-disk HTML and XML reports are saved to the Desktop, and RegHive,
 * RegSAM and RegistryWOW6432 wrap native registry reads with an explicit 32- or 64-bit view but
 * are not called from Main.
 */
using System;
using System.Security.AccessControl;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Xml;

namespace AppDiskTestTool
{
    /// <summary>
    /// Holds the whole check: Main drives the per-disk loop, createEntry records one finding, and
    /// processRegistry compares one hive's recorded values.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Used only as the starting length of the descriptor buffers. If both descriptor reads
        /// fail, both buffers stay 260 zero bytes and compare equal, so no ACL row is written. If
        /// only one read fails, the lengths differ and a mismatch is reported.
        /// </summary>
        const int MAX_PATH = 260;

        /// <summary>
        /// Accepted forms are: no arguments, which scans every volume folder; "-noacl" alone, which
        /// scans every volume folder without ACL checks; a drive such as "E:"; or a drive followed
        /// by "-noacl". A help token prints usage and ends the process.
        /// </summary>
        static void Main(string[] args)
        {

            string DriveLetter = null;
            List<string> appDiskFolders = new List<string>();
            // Root whose subfolder names are taken as volume identifiers in the default mode; the
            // same root is reused below to build the GUID-based layer paths.
            string appDiskDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Obrotro",
                "AppDisks",
                "Volumes");
            // ACL comparison is on by default and adds a descriptor read of both the live copy and
            // the layer copy for every file and key.
            bool checkACL = true;
            if (args.Length > 0)
            {
                // CompareTo is a case-sensitive, culture-aware comparison, so "/HELP" or "-Help"
                // is not treated as a help request and falls through to the drive branch.
                if (args[0].CompareTo("?") == 0 || args[0].CompareTo("/?") == 0 || args[0].CompareTo("-help") == 0 || args[0].CompareTo("/help") == 0)
                {
                    // showUsage calls Environment.Exit, so nothing after this line runs for a help
                    // request.
                    showUsage();
                }
                // "-noacl" as the first argument leaves DriveLetter null, so the default volume
                // scan still runs.
                if (args[0].CompareTo("-noacl") == 0)
                {
                    checkACL = false;
                }
                else
                {
                    // Only the first two characters are kept, so "E:\" and "E:\x" both become
                    // "E:". A GUID typed here would be cut to two characters and not parse as a
                    // GUID, so the GUID path is reached only through the folder scan.
                    DriveLetter = args[0].Substring(0, 2);
                    // The flag is honoured only in second position after a drive; any further
                    // arguments are ignored.
                    if (args.Length > 1 && args[1].CompareTo("-noacl") == 0)
                    {
                        checkACL = false;
                    }
                }
            }
            // Default mode: every subfolder name under the Volumes directory becomes a candidate.
            // Any exception, such as a missing directory, is swallowed, which leaves the list
            // empty so the loop below does nothing.
            if (String.IsNullOrEmpty(DriveLetter))
            {
                // Use default appdisk
                try
                {
                    DirectoryInfo diVolumes = new DirectoryInfo(appDiskDir);
                    Console.WriteLine($"GetDirectories() for: {appDiskDir}");
                    foreach (DirectoryInfo diSub in diVolumes.GetDirectories())
                    {
                        appDiskFolders.Add(diSub.Name);
                        Console.WriteLine($"Adding directory to list: {diSub.Name}");
                    }
                }
                catch
                {
                    
                }
            }
            else
            {
                // Use app disk from command line
                appDiskFolders.Add(DriveLetter);
            }
            // Numbers the disks from 1; the number names the report files, so the first disk
            // writes AppDisk-1.html and AppDisk-1.xml.
            int countAppDisks = 0;
            foreach (var folder in appDiskFolders)
            {
                // DriveLetter is reused as the layer root. For a GUID folder it is overwritten
                // below with the full folder path, so DriveLetter + fi.FullName then points inside
                // that folder instead of at a drive.
                DriveLetter = folder;
                countAppDisks++;
                Console.WriteLine($"Processing AppDisk {countAppDisks} at {DriveLetter}");
                string layerLocation;
                // Declared dynamic so the AppDisk.Open call binds at run time against the value's
                // actual type, Guid or string.
                dynamic pathOrVolumeGuid;
                Guid guid;
                // Folder names under the Volumes directory that parse as a GUID use the metadata
                // path, and the volume's files are read under that folder. Format "B" writes the
                // braced form, e.g. "{0a1b...}". Any other name is treated as a drive letter.
                if (Guid.TryParse(DriveLetter, out guid))
                {
                    pathOrVolumeGuid = guid;
                    layerLocation = Path.Combine(appDiskDir, guid.ToString("B"), "MetaData\\Settings\\LayerDef\\");
                    // The braced form must match the folder name on disk, because the layer files
                    // are opened relative to this path.
                    DriveLetter = Path.Combine(appDiskDir, guid.ToString("B"));
                }
                else
                {
                    // Drive form: for "E:" the layer definition folder is looked for at the root
                    // of E:.
                    layerLocation = DriveLetter + @"\ObrotroPvD\Settings\LayerDef\";
                    pathOrVolumeGuid = DriveLetter;
                }
                Console.WriteLine("Layer path: " + layerLocation);
                // The using block disposes the opened AppDisk after this disk's reports are
                // written.
                using (AppDiskDNA.AppDisk adl = AppDiskDNA.AppDisk.Open(pathOrVolumeGuid))
                {
                    if (adl == null)
                    {
                        Console.WriteLine("Failed to create AppDisk object");
                        // This return leaves Main entirely, so any remaining disks in the list are
                        // not processed.
                        return;
                    }

                    // layerLocation already ends with a backslash, so these paths contain a
                    // doubled separator, which Windows path handling tolerates. Only the presence
                    // of these two files is checked: the file section runs only if
                    // SNAPSHOT.DAT.txt exists, and the registry section only if SOFTWARE.DAT.txt
                    // exists.
                    string layerLocationFs = layerLocation + "\\SNAPSHOT.DAT.txt";
                    string layerLocationReg = layerLocation + "\\SOFTWARE.DAT.txt";

                    // showUsage exits the process, so a missing layer folder ends the run here,
                    // including for any later disks.
                    if (!Directory.Exists(layerLocation))
                    {
                        Console.WriteLine(layerLocation + " folder doesn't exist. Please provide a valid path");
                        showUsage();
                    }
                    try
                    {
                        // Built from the USERPROFILE variable plus Desktop. FileMode.Create
                        // truncates an existing report with the same number.
                        using (FileStream fs = new FileStream(Environment.GetEnvironmentVariable("USERPROFILE") + $"\\Desktop\\AppDisk-{countAppDisks}.html", FileMode.Create))
                        {
                            // A new generator per disk keeps the category counts of one disk out
                            // of the next disk's summary.
                            XmlGenerator xmlGen = new XmlGenerator();
                            using (StreamWriter w = new StreamWriter(fs, Encoding.UTF8))
                            {
                                w.WriteLine("<html><body>");
                                if (!File.Exists(layerLocationFs))
                                {
                                    Console.WriteLine(layerLocationFs + " doesn't exist. Skipping FileSystem processing");
                                }
                                else
                                {
                                    w.WriteLine("<H1>Following files and folders don't exist</H1><br>");
                                    w.WriteLine("<table>");
                                    // Each recorded file's FullName is joined straight onto a
                                    // drive or folder prefix: "C:" for the live machine and
                                    // DriveLetter for the layer copy.
                                    List<AppDiskDNA.AppDiskFileInfo> files = adl.EnumerateFiles(); // Get all the files
                                    if (files != null)
                                    {
                                        foreach (AppDiskDNA.AppDiskFileInfo fi in files)
                                        {
                                            // A file is reported missing only when it is absent
                                            // under C: and its state is not Ignore. A missing file
                                            // in the Ignore state is not reported here and falls
                                            // through to the ACL branch when checks are on.
                                            if (!File.Exists(@"C:" + fi.FullName)
                                                && fi.State != AppDiskDNA.AppDiskFileInfo.AppDiskFileState.Ignore) // If the file doesn't exist
                                            {
                                                createEntry(xmlGen, xmlGen.xmlNotFound, "File", @"C:" + fi.FullName, w);
                                                // A missing file cannot be ACL-checked, so the loop
                                                // moves straight to the next file.
                                                continue; //Move to the next file
                                            }
                                            else if (checkACL)
                                            {
                                                // The descriptors are compared byte for byte, so any
                                                // difference in the sections read, including the
                                                // order of entries, counts as a mismatch. The SDDL
                                                // strings are kept only for the report text.
                                                byte[] sec1 = new byte[MAX_PATH];
                                                byte[] sec2 = new byte[MAX_PATH];
                                                string secString1 = null;
                                                string secString2 = null;
                                                try
                                                {
                                                    // A failure to open or read the live file is only
                                                    // logged; sec1 keeps its zeroed buffer and
                                                    // secString1 stays null, so the comparison below
                                                    // still runs.
                                                    FileStream file1 = File.OpenRead(@"C:" + fi.FullName);
                                                    FileSecurity aclBase = file1.GetAccessControl();
                                                    sec1 = aclBase.GetSecurityDescriptorBinaryForm();
                                                    secString1 = aclBase.GetSecurityDescriptorSddlForm(AccessControlSections.All);
                                                    file1.Close();
                                                }
                                                catch (Exception e)
                                                {
                                                    Console.WriteLine("Base File: {0}", @"C:" + fi.FullName);
                                                    Console.WriteLine("Base ERROR: {0}", e.Message);
                                                }
                                                try
                                                {
                                                    // The layer copy is read from the same relative path
                                                    // under DriveLetter, which is either the drive or
                                                    // the GUID folder path.
                                                    FileStream file2 = File.OpenRead(DriveLetter + fi.FullName);
                                                    FileSecurity aclLayer = file2.GetAccessControl();
                                                    sec2 = aclLayer.GetSecurityDescriptorBinaryForm();
                                                    secString2 = aclLayer.GetSecurityDescriptorSddlForm(AccessControlSections.All);
                                                    file2.Close();
                                                }
                                                catch (Exception e)
                                                {
                                                    Console.WriteLine("Layer Key: {0}", DriveLetter + fi.FullName);
                                                    Console.WriteLine("Layer ERROR: {0}", e.Message);
                                                }
                                                // Example: if the live read succeeds and the layer
                                                // read fails, sec1 holds the real descriptor and
                                                // sec2 the 260 zero bytes, so a mismatch row with an
                                                // empty layer SDDL is written.
                                                if (!sec1.SequenceEqual(sec2))
                                                {
                                                    // The detail string contains <br> tags that
                                                    // createEntry writes unescaped into the HTML cell,
                                                    // so the two SDDL strings appear on separate lines.
                                                    createEntry(xmlGen, xmlGen.xmlACLMismatch, "Access", fi.FullName, w, "Mismatch<br>Base SSDL: " + secString1 + "<br>Layer SSDL: " + secString2);
                                                    Console.WriteLine("ACL did not match.");
                                                }
                                            }
                                        }
                                    }
                                    w.WriteLine("</table>");
                                }

                                if (!File.Exists(layerLocationReg))
                                {
                                    Console.WriteLine(layerLocationReg + " doesn't exist. Skipping FileSystem processing");
                                }
                                else
                                {
                                    w.WriteLine("<br><H1>Following registry keys and values don't exist</H1><br>");
                                    w.WriteLine("<table>");
                                    // Each hive recorded in the layer is checked at its live
                                    // location: Software, System under CurrentControlSet, SAM and
                                    // Security under HKEY_LOCAL_MACHINE, and the default,
                                    // LocalService (S-1-5-19) and NetworkService (S-1-5-20)
                                    // profiles under HKEY_USERS. A null list skips that hive.
                                    List<AppDiskDNA.AppDiskRegistryValueInfo> regValues = adl.EnumerateRegistryValues(AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryHive.Software);
                                    if (regValues != null)
                                    {
                                        processRegistry(Registry.LocalMachine, "Software", regValues, xmlGen, w, checkACL);
                                    }

                                    regValues = adl.EnumerateRegistryValues(AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryHive.System);
                                    if (regValues != null)
                                    {
                                        processRegistry(Registry.LocalMachine, "System\\CurrentControlSet", regValues, xmlGen, w, checkACL);
                                    }

                                    regValues = adl.EnumerateRegistryValues(AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryHive.SAM);
                                    if (regValues != null)
                                    {
                                        processRegistry(Registry.LocalMachine, "SAM", regValues, xmlGen, w, checkACL);
                                    }

                                    regValues = adl.EnumerateRegistryValues(AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryHive.Security);
                                    if (regValues != null)
                                    {
                                        processRegistry(Registry.LocalMachine, "Security", regValues, xmlGen, w, checkACL);
                                    }

                                    regValues = adl.EnumerateRegistryValues(AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryHive.NtdllDefault);
                                    if (regValues != null)
                                    {
                                        processRegistry(Registry.Users, ".DEFAULT", regValues, xmlGen, w, checkACL);
                                    }

                                    regValues = adl.EnumerateRegistryValues(AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryHive.NtuserLocalService);
                                    if (regValues != null)
                                    {
                                        processRegistry(Registry.Users, "S-1-5-19", regValues, xmlGen, w, checkACL);
                                    }

                                    regValues = adl.EnumerateRegistryValues(AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryHive.NtuserNetworkService);
                                    if (regValues != null)
                                    {
                                        processRegistry(Registry.Users, "S-1-5-20", regValues, xmlGen, w, checkACL);
                                    }
                                    // The summary block is written only when the registry section
                                    // ran, but its counts include the file findings recorded above
                                    // in the same generator.
                                    w.WriteLine("</table>");
                                    w.WriteLine("<br><br>Total number of items missing<br><br>");
                                    // Without a tag, GetCount counts every finding in a category.
                                    // With a tag it counts only findings of that item type, so an
                                    // ItemNotFound holding 3 File and 2 Key entries shows 5 items,
                                    // 3 missing files and 2 missing keys.
                                    w.WriteLine("Access Denied\t : {0}<br>", xmlGen.GetCount(xmlGen.xmlAccDenied));
                                    w.WriteLine("Items Not Found\t : {0}<br>", xmlGen.GetCount(xmlGen.xmlNotFound));
                                    w.WriteLine("Value Mismatch\t : {0}<br>", xmlGen.GetCount(xmlGen.xmlValueMismatch));
                                    w.WriteLine("ACL Mismatch\t : {0}<br>", xmlGen.GetCount(xmlGen.xmlACLMismatch));
                                    w.WriteLine("Other Exceptions\t : {0}<br><br>", xmlGen.GetCount(xmlGen.xmlOther));
                                    w.WriteLine("Missing Folders\t : {0}<br>", xmlGen.GetCount(xmlGen.xmlNotFound, "Folder"));
                                    w.WriteLine("Missing Files\t : {0}<br>", xmlGen.GetCount(xmlGen.xmlNotFound, "File"));
                                    w.WriteLine("Missing Keys\t : {0}<br>", xmlGen.GetCount(xmlGen.xmlNotFound, "Key"));
                                    w.WriteLine("Missing Values\t : {0}<br>", xmlGen.GetCount(xmlGen.xmlNotFound, "Value"));
                                    w.WriteLine("Mismatching Values\t : {0}<br>", xmlGen.GetCount(xmlGen.xmlValueMismatch, "Value"));
                                    // The console repeats the same totals so a run can be judged
                                    // without opening the report.
                                    Console.WriteLine();
                                    Console.WriteLine($"Access Denied\t : {xmlGen.GetCount(xmlGen.xmlAccDenied)}");
                                    Console.WriteLine($"Items Not Found\t : {xmlGen.GetCount(xmlGen.xmlNotFound)}");
                                    Console.WriteLine($"Value Mismatch\t : {xmlGen.GetCount(xmlGen.xmlValueMismatch)}");
                                    Console.WriteLine($"ACL Mismatch\t : {xmlGen.GetCount(xmlGen.xmlACLMismatch)}");
                                    Console.WriteLine($"Other Exceptions\t : {xmlGen.GetCount(xmlGen.xmlOther)}");
                                    Console.WriteLine();
                                    Console.WriteLine($"Missing Folders\t : {xmlGen.GetCount(xmlGen.xmlNotFound, "Folder")}");
                                    Console.WriteLine($"Missing Files\t : {xmlGen.GetCount(xmlGen.xmlNotFound, "File")}");
                                    Console.WriteLine($"Missing Keys\t : {xmlGen.GetCount(xmlGen.xmlNotFound, "Key")}");
                                    Console.WriteLine($"Missing Values\t : {xmlGen.GetCount(xmlGen.xmlNotFound, "Value")}");
                                    Console.WriteLine($"Mismatching Values\t : {xmlGen.GetCount(xmlGen.xmlValueMismatch, "Value")}");
                                }
                                w.WriteLine("</body></html>");
                            }
                            // Called after the HTML writer has been disposed. SaveXML attaches the
                            // category elements to the root, so it runs once per generator.
                            xmlGen.SaveXML(Environment.GetEnvironmentVariable("USERPROFILE") + $"\\Desktop\\AppDisk-{countAppDisks}.xml");
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception from creating the report or processing this disk is caught
                        // here, and the loop continues with the next disk.
                        Console.WriteLine("The file could not be read:");
                        Console.WriteLine(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Prints the expected arguments and ends the process with exit code 0, so callers never
        /// continue after it.
        /// </summary>
        static void showUsage()
        {
            Console.WriteLine("\nUsage: AppDiskTestTool.exe <drive letter of the AppDisk>\n");
            Console.WriteLine("E.g. AppDiskTestTool.exe E: [-noacl]");
            Environment.Exit(0);
        }
        /// <summary>
        /// Records one finding in three places: a console line, an XML child of the given category
        /// and an HTML table row. Example: for ("Key", "Software\\X") with no detail in the
        /// not-found category, the console reads "doesn't exist", the XML gains
        /// &lt;Key&gt;Software\X&lt;/Key&gt; and the row's third cell says "Not Found". When a
        /// detail e is given, it replaces the console wording and fills the third cell as-is,
        /// including any &lt;br&gt; tags.
        /// </summary>
        static void createEntry(XmlGenerator xml, XmlElement xmlNode, string itemType, string item, StreamWriter w, string e = null)
        {
            // Wording depends on both the item type and the category: "Access" items and anything
            // in the value-mismatch category read "doesn't match", and everything else reads
            // "doesn't exist".
            if (itemType.CompareTo("Access") == 0 || xmlNode == xml.xmlValueMismatch)
            {
                Console.WriteLine("{0}\t: {1} \t - {2}", itemType, item, e != null ? e : "doesn't match");
            }
            else
            {
                Console.WriteLine("{0}\t: {1} \t - {2}", itemType, item, e != null ? e : "doesn't exist");
            }
            // The item type becomes the XML tag, and GetCount later relies on it when filtering by
            // "File", "Key" or "Value".
            xml.AppendChildXML(xmlNode, itemType, item);
            if (e == null)
            {
                w.WriteLine("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", itemType, item, "Not Found");
            }
            else
            {
                w.WriteLine("<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>", itemType, item, e);
            }
        }
        /// <summary>
        /// For each recorded value, opens hive + Key under the given root key. A missing key is
        /// reported once per recorded value, so a missing key holding three values yields three
        /// entries. With checkACL, the key's descriptor is compared with the copy loaded under
        /// HKLM. The live value is then compared according to the recorded type. The inner catch
        /// files value-level failures, and the outer catch files failures opening the key.
        /// </summary>
        static void processRegistry(RegistryKey hiveLoadLoc, string hive, List<AppDiskDNA.AppDiskRegistryValueInfo> appDiskRegistryValues, XmlGenerator xml, StreamWriter w, bool checkACL)
        {
            RegistryKey regKeyBase = null;
            RegistryKey regKeyLayer = null;
            // The layer's registry is read from keys that must already be loaded beneath this
            // prefix in HKEY_LOCAL_MACHINE; the code only opens them. If the layer key is absent,
            // regKeyLayer is null and sec2 stays zeroed.
            String layerBase = "DEPTL1\\";
            foreach (AppDiskDNA.AppDiskRegistryValueInfo adrv in appDiskRegistryValues) // Go through the registry values
            {
                try { 
                    // hive and adrv.Key are joined with no separator, so a recorded key of "\\Foo"
                    // under "Software" opens Software\Foo.
                    regKeyBase = hiveLoadLoc.OpenSubKey(hive + adrv.Key);
                    if (regKeyBase == null) // If the registry key doesn't exist
                    {
                        createEntry(xml, xml.xmlNotFound, "Key", hive + adrv.Key, w);
                    }
                    else
                    {
                        if (checkACL)
                        {
                            byte[] sec1 = new byte[MAX_PATH];
                            byte[] sec2 = new byte[MAX_PATH];
                            try {
                                RegistrySecurity aclBase = regKeyBase.GetAccessControl();
                                sec1 = aclBase.GetSecurityDescriptorBinaryForm();
                                string sec1String = aclBase.GetSecurityDescriptorSddlForm(AccessControlSections.All);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("Base Key: {0}", regKeyBase.ToString());
                                Console.WriteLine("Base ERROR: {0}", e.Message);
                            }
                            try
                            {
                                // Example: for hive "Software" and key "\\Foo", the layer key
                                // opened is DEPTL1\VM1\REGISTRY\MACHINE\Software\Foo under
                                // HKEY_LOCAL_MACHINE.
                                regKeyLayer = Registry.LocalMachine.OpenSubKey(layerBase + "VM1\\REGISTRY\\MACHINE\\" + hive + adrv.Key);
                                if (regKeyLayer != null)
                                {
                                    RegistrySecurity aclLayer = regKeyLayer.GetAccessControl();
                                    sec2 = aclLayer.GetSecurityDescriptorBinaryForm();
                                    string sec2String = aclLayer.GetSecurityDescriptorSddlForm(AccessControlSections.All);
                                }
                            }
                            catch (Exception e)
                            {
                                if (regKeyLayer != null)
                                {
                                    Console.WriteLine("Layer Key: {0}", regKeyLayer.ToString());
                                }
                                Console.WriteLine("Layer ERROR: {0}", e.ToString());
                            }
                            // As with files, both buffers stay zeroed and compare equal when
                            // neither descriptor could be read.
                            if (!sec1.SequenceEqual(sec2))
                            {
                                createEntry(xml, xml.xmlACLMismatch, "Access", hive + adrv.Key, w, "Mismatch");
                                Console.WriteLine("ACL did not match.");
                            }
                        }
                        try
                        {
                            // GetValue with an empty name reads the key's default value.
                            // RegistryKey.GetValue returns REG_EXPAND_SZ data already expanded,
                            // REG_DWORD as int, REG_QWORD as long, REG_BINARY as byte[] and
                            // REG_MULTI_SZ as string[].
                            Object objValue = regKeyBase.GetValue(adrv.Name);
                            // Only a missing named value is reported. A missing default value,
                            // with an empty name and a null result, is not reported and falls
                            // through to the type comparisons.
                            if (objValue == null && !String.IsNullOrEmpty(adrv.Name)) // If value doesn't exist
                            {
                                createEntry(xml, xml.xmlNotFound, "Value", hive + adrv.Key + " -> " + adrv.Name, w);
                            }
                            else if (objValue != null && adrv.Value == null) //Default key value
                            {
                                string defValue = null;
                                if (objValue.GetType() == Type.GetType("System.Byte[]"))
                                {
                                    // Need to convert to string image
                                    defValue = BitConverter.ToString((byte[])objValue);
                                }
                                if (objValue.GetType() == Type.GetType("System.String[]"))
                                {
                                    // Need to convert to string image
                                    defValue = String.Join("", (string[])objValue);
                                }
                                if (!string.IsNullOrEmpty(defValue))
                                {
                                    createEntry(xml, xml.xmlValueMismatch, "Value", hive + adrv.Key + " -> " + adrv.Name, w, $"Value doesn't match <br>actual: {defValue} <br>expected: {adrv.Value}");
                                }
                            }
                            else if (adrv.ValueType == AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryValueType.RegBinary)
                            {
                                // BitConverter renders bytes as hyphenated hex such as "0A-FF",
                                // and the comparison ignores case. The report text is cut to 50
                                // characters, which is exactly 17 bytes (34 hex digits plus 16
                                // hyphens).
                                string valueString = adrv.Value != null ? BitConverter.ToString((byte[])adrv.Value) : null;
                                string actualString = objValue != null ? BitConverter.ToString((byte[])objValue) : null;
                                if (string.Compare(valueString, actualString, true) != 0)
                                {
                                    createEntry(xml, xml.xmlValueMismatch, "Value", hive + adrv.Key + " -> " + adrv.Name, w, "Value doesn't match <br>actual: " + actualString.Substring(0, actualString.Length > 50 ? 50 : actualString.Length) + "... <br>expected: " + valueString.Substring(0, valueString.Length > 50 ? 50 : valueString.Length) + "...");
                                }
                            }
                            else if (adrv.ValueType == AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryValueType.RegDword)
                            {
                                // int.CompareTo(object) returns 0 only for a boxed int of equal
                                // value. It returns nonzero for a null live value and throws for a
                                // live value of another type, which the catch below files under
                                // Other.
                                int adrvValue = (int)adrv.Value;
                                if (adrvValue.CompareTo(objValue) != 0)
                                {
                                    createEntry(xml, xml.xmlValueMismatch, "Value", hive + adrv.Key + " -> " + adrv.Name, w, $"Value doesn't match <br>actual: {objValue} <br>expected: {adrvValue}");
                                }
                            }
                            else if (adrv.ValueType == AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryValueType.RegQword)
                            {
                                // Same rule as the DWORD branch but with long, which matches the
                                // boxed type GetValue returns for REG_QWORD data.
                                long adrvValue = (long)adrv.Value;
                                if (adrvValue.CompareTo(objValue) != 0)
                                {
                                    createEntry(xml, xml.xmlValueMismatch, "Value", hive + adrv.Key + " -> " + adrv.Name, w, $"Value doesn't match <br>actual: {objValue} <br>expected: {adrvValue}");
                                }
                            }                            
                            else if (adrv.ValueType == AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryValueType.RegSz
                                || adrv.ValueType == AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryValueType.RegMultiSz
                                || adrv.ValueType == AppDiskDNA.AppDiskRegistryValueInfo.AppDiskRegistryValueType.RegExpandSz)
                            {
                                // The recorded data is cast to string, so a non-string recorded
                                // value throws and is filed under Other. A live multi-string is
                                // joined with no separator, so {"a","b"} becomes "ab" before
                                // comparison.
                                String adrvValue = (String)adrv.Value;
                                String fsValue = null;
                                if (objValue.GetType() == Type.GetType("System.String[]"))
                                {
                                    fsValue = String.Join("", (string[])objValue);
                                }
                                else
                                {
                                    fsValue = (String)objValue;
                                }
                                if (adrvValue != null)
                                {
                                    // Embedded nulls are removed and environment variables
                                    // expanded on both sides, so "%SystemRoot%\\x" compares equal
                                    // to the expanded path on this machine. The comparison below
                                    // also ignores case.
                                    adrvValue = Environment.ExpandEnvironmentVariables(adrvValue.Replace("\0", ""));
                                }
                                if (fsValue != null)
                                {
                                    fsValue = Environment.ExpandEnvironmentVariables(fsValue.Replace("\0", ""));
                                }
                                if (string.Compare(adrvValue, fsValue, true) != 0)
                                {
                                    createEntry(xml, xml.xmlValueMismatch, "Value", hive + adrv.Key + " -> " + adrv.Name, w, "Value doesn't match <br>actual: " + fsValue + " <br>expected: " + adrvValue);
                                }
                            }
                        }
                        catch(Exception e)
                        {
                            // Permission failures while reading the value go to AccessDenied; any
                            // other exception goes to Other with its message as the detail.
                            if (e is UnauthorizedAccessException || e is System.Security.SecurityException)
                            {
                                createEntry(xml, xml.xmlAccDenied, "Value", hive + adrv.Key + " -> " + adrv.Name, w, e.Message);
                            }
                            else
                            {
                                createEntry(xml, xml.xmlOther, "Value", hive + adrv.Key + " -> " + adrv.Name, w, e.Message);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures opening the key itself are filed with adrv.Key alone, without the
                    // hive prefix. Permission errors go to AccessDenied, and every other exception
                    // is filed under ItemNotFound.
                    if (e is UnauthorizedAccessException || e is System.Security.SecurityException)
                    {
                        createEntry(xml, xml.xmlAccDenied, "Key", adrv.Key, w, e.Message);
                    }
                    else
                    {
                        createEntry(xml, xml.xmlNotFound, "Key", adrv.Key, w, e.Message);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Predefined root handles, in the unsigned form RegOpenKeyEx expects for HKEY_LOCAL_MACHINE
    /// and HKEY_CURRENT_USER.
    /// </summary>
    public static class RegHive
    {
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
    }

    /// <summary>
    /// Access-mask bits for RegOpenKeyEx, combined with OR. WOW64_64Key and WOW64_32Key pick the
    /// 64-bit or 32-bit registry view regardless of the calling process's bitness. Read and Execute
    /// share one value.
    /// </summary>
    public enum RegSAM
    {
        QueryValue = 0x00000001,
        SetValue = 0x00000002,
        CreateSubKey = 0x00000004,
        EnumerateSubKeys = 0x00000008,
        Notify = 0x00000010,
        CreateLink = 0x00000020,
        WOW64_32Key = 0x00000200,
        WOW64_64Key = 0x00000100,
        WOW64_Res = 0x00000300,
        Read = 0x00020019,
        Write = 0x00020006,
        Execute = 0x00020019,
        AllAccess = 0x000f003f,
    }
    /// <summary>
    /// Reads registry strings through native calls so the caller can choose the registry view; key
    /// handles are passed around as int.
    /// </summary>
    public static class RegistryWOW6432
    {
        [DllImport("Advapi32.dll")]
        static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out int phkResult);

        [DllImport("Advapi32.dll")]
        static extern uint RegCloseKey(int hKey);

        [DllImport("advapi32.dll")]
        public static extern int RegQueryValueEx(int hKey, string lpValueName, int lpReserved, ref uint lpType, StringBuilder lpData, ref uint lpcbData);

        /// <summary>
        /// Win32 code returned when the named value does not exist. Only this code makes the query
        /// return null; other nonzero results still return whatever the buffer holds.
        /// </summary>
        static int ERROR_FILE_NOT_FOUND = 0x2;

        //64 bit registry (64 view from both 32 and 64 bits application) 
        public static String GetRegKey64(UIntPtr inHive, String inKeyName, String inPropertyName)
        {
            return GetRegKey64(inHive, inKeyName, RegSAM.WOW64_64Key, inPropertyName); //64bit
        }
        public static String GetValue(UIntPtr inHive, String inKeyName, String inPropertyName, String is32or64 = "64")
        {
            // "64" selects the 64-bit view, and any other string, including "32", selects the
            // 32-bit view.
            if (is32or64.CompareTo("64") == 0)
            {
                return GetRegKey64(inHive, inKeyName, RegSAM.WOW64_64Key, inPropertyName); //64bit
            }
            else
            {
                return GetRegKey64(inHive, inKeyName, RegSAM.WOW64_32Key, inPropertyName); //32bit
            }
        }

        //32 bit registry (32 view from both 32 and 64 bits application)
        public static String GetRegKey32(UIntPtr inHive, String inKeyName, String inPropertyName)
        {
            return GetRegKey64(inHive, inKeyName, RegSAM.WOW64_32Key, inPropertyName); //32bit
        }

        //Open 64 bit Registry Subkey from HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER etc
        public static String GetRegKey64(UIntPtr inHive, String inKeyName, RegSAM in32or64key, String inPropertyName)
        {
            // hkey stays 0 when the open fails, so the finally block closes only a handle that was
            // actually opened, on every exit path. The key is opened with QueryValue plus the
            // chosen view flag.
            int hkey = 0;
            try
            {
                uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, ((int)RegSAM.QueryValue) | (int)in32or64key, out hkey);
                if (lResult != 0)
                {
                    return null;
                }
                uint lpType = 0;
                // lpcbData tells the API the buffer size in bytes. The returned text is whatever
                // the call placed in the builder.
                uint lpcbData = 1024;
                StringBuilder valueBuffer = new StringBuilder(1024);
                if (RegistryWOW6432.RegQueryValueEx(hkey, inPropertyName, 0, ref lpType, valueBuffer, ref lpcbData) == ERROR_FILE_NOT_FOUND)
                {
                    return null;
                }
                return valueBuffer.ToString();
            }
            finally
            {
                if (hkey != 0)
                    RegCloseKey(hkey);
            }
        }

        /// <summary>
        /// Returns an open native key handle that the caller then owns. Failure throws an Exception
        /// whose message is the numeric Win32 status, for example "2" for a missing key. The view
        /// rule is the same as in GetValue.
        /// </summary>
        public static int OpenSubKey(UIntPtr inHive, String inKeyName, String is32or64 = "64")
        {
            int hkey = 0;
            RegSAM registryView;
            if (is32or64.CompareTo("64") == 0)
            {
                registryView = RegSAM.WOW64_64Key;
            }
            else
            {
                registryView = RegSAM.WOW64_32Key;
            }
            try
            {
                uint lResult = RegOpenKeyEx(inHive, inKeyName, 0, ((int)RegSAM.QueryValue) | (int)registryView, out hkey);
                if (lResult != 0)
                {
                    throw new Exception(lResult.ToString());
                }
                // Zeroing hkey before returning keeps the finally block from closing the handle
                // being handed to the caller.
                int openedKey = hkey;
                hkey = 0;
                return openedKey;
            }
            finally
            {
                if (hkey != 0)
                    RegCloseKey(hkey);
            }
        }
    }
    /// <summary>
    /// Collects findings in five category elements that are created unattached. AppendChildXML adds
    /// to them and GetCount reads them while they are still unattached. SaveXML attaches them to
    /// the AppDisk root in a fixed order and writes the file.
    /// </summary>
    class XmlGenerator
    {
        XmlDocument xmlDoc;

        public XmlElement xmlAccDenied;
        public XmlElement xmlNotFound;
        public XmlElement xmlValueMismatch;
        public XmlElement xmlACLMismatch;
        public XmlElement xmlOther;
        

        public XmlGenerator()
        {
            xmlDoc = new XmlDocument();

            XmlDeclaration xmldecl;
            xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);

            // The document is still empty here, so DocumentElement is null, and InsertBefore with
            // a null reference appends the declaration as the first node.
            XmlElement root = xmlDoc.DocumentElement;
            xmlDoc.InsertBefore(xmldecl, root);

            // The AppDisk root is appended after the declaration, so it is the document's
            // LastChild, which SaveXML relies on.
            XmlElement appDiskElement = xmlDoc.CreateElement("AppDisk");
            xmlDoc.AppendChild(appDiskElement);

            // Create node for support
            xmlAccDenied = xmlDoc.CreateElement("AccessDenied");
            xmlNotFound = xmlDoc.CreateElement("ItemNotFound");
            xmlValueMismatch = xmlDoc.CreateElement("ValueMismatch");
            xmlACLMismatch = xmlDoc.CreateElement("ACLMismatch");
            xmlOther = xmlDoc.CreateElement("Other");
    }
        /// <summary>
        /// Creates a new XML node and adds as child node to the given node
        /// </summary>
        /// <param name="xmlNode"> The node to append to</param>
        /// <param name="itemType"> The XML node tag</param>
        /// <param name="item"> Item to append</param>
        public void AppendChildXML(XmlElement xmlNode, string itemType, string item)
        {
            // The item goes in as a text node, so characters such as & or < in a path are escaped
            // when the document is saved.
            XmlElement xmlChildItemNode = xmlDoc.CreateElement(itemType);
            XmlText xmlChildItemText = xmlDoc.CreateTextNode(item);
            xmlChildItemNode.AppendChild(xmlChildItemText);
            xmlNode.AppendChild(xmlChildItemNode);
        }
        /// <summary>
        /// Returns the count of items in the given node
        /// </summary>
        public int GetCount(XmlElement xmlNode, string itemType="")
        {
            // Example: with 2 Key and 3 Value entries, GetCount(node) returns 5 and GetCount(node,
            // "Value") returns 3.
            if(String.IsNullOrEmpty(itemType))
            {
                return xmlNode.ChildNodes.Count;
            }
            else
            {
                // GetElementsByTagName searches all descendants, but findings are leaf elements
                // directly under the category, so this counts that category's entries of the given
                // type.
                return xmlNode.GetElementsByTagName(itemType).Count;
            }
        }
        /// <summary>
        /// Creates the final XML and saves it to the given location
        /// </summary>
        /// <param name="filename"> Filename of the output XML file</param>
        public void SaveXML(string filename)
        {
            // Attaching happens only here, so the category order in the file is AccessDenied,
            // ItemNotFound, ValueMismatch, ACLMismatch, Other, whatever order findings arrived in.
            xmlDoc.LastChild.AppendChild(xmlAccDenied);
            xmlDoc.LastChild.AppendChild(xmlNotFound);
            xmlDoc.LastChild.AppendChild(xmlValueMismatch);
            xmlDoc.LastChild.AppendChild(xmlACLMismatch);
            xmlDoc.LastChild.AppendChild(xmlOther);
            xmlDoc.Save(filename);
        }
    }
}

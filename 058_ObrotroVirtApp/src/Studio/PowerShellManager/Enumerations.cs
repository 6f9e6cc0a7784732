using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;
using String = System.String;

namespace Obrotro.VirtApp.Studio.PowerShellManager {
    /// <summary>
    /// Flags indicating which application data is requested.
    /// </summary>
    [Flags]
    public enum AppDataRequests {
        None = 0,
        GetFta = 1,
        GetIcon = 2,
        GetArgs = 4,
        GetSeqLoc = 8,
        GetUsers = 16,
        GetPkgName = 32,
        GetWorkingDir = 64,
        GetVersion = 128,
        GetExecPath = 256,
        GetName = 512,
        GetTargetInPackage = 1024,
        GetPackageVersion = 2048,
        GetPackageVersionGuid = 4096,
        GetPackageDescription = 8192
    }

    /// <summary>
    /// Enumerator for AppVService Common Commands
    /// </summary>
    [Flags]
    public enum ServiceCommands {
        None = 0, Stop = 1, Start = 2, Pause = 3
    }

    /// <summary>
    /// Enum that indicates the positions in the application library parameters array sent to appv clients.
    /// </summary>
    public enum AppLibraryParameterPosition {
        ApplicationId, SourcePath, PackageGuid, VersionGuid, ApplicationName
    }

    /// <summary>
    /// An enum that indicates the versioning criteria wrt the required appv version for certain powershell versions/cmdlets.
    /// </summary>
    public enum AppVVersionCheckCriteria { OnlyMajor, Exact, LesserThan, GreaterThan, AtLeastSP1, MinVersionOnly }

    [Flags]
    public enum ProfileValues { NoInterface = 0x0001 }

    public enum HashType { SHA1 = 20, SHA2 = 32, None = 0, md5_trunc16 = 16 }

    public enum HashEncodingType { UNICODE = 0, BASE64 = 1 }

    public enum HResult {
        NoInterface = unchecked((int)0x80004002),
        Ok = unchecked((int)0x00000000),
        Win32ErrorCanceled = 1223,
        Canceled = unchecked((int)0x800704C7),
        ResourceInUse = unchecked((int)0x800700AA),
        AccessDenied = unchecked((int)0x80030005),
        ElementNotFound = unchecked((int)0x80070490),
        TypeElementNotFound = unchecked((int)0x8002802B),
        NoObject = unchecked((int)0x800401E5),
        Fail = unchecked((int)0x80004005),
        OutOfMemory = unchecked((int)0x8007000E),
        InvalidArguments = unchecked((int)0x80070057),
        False = unchecked((int)0x00000001)
    }

    public enum AppVXmlType {
        AppVManifest,
        DeploymentConfig,
        UserConfig
    }

    public enum SpecialFolderCSIDL {
        CSIDL_DESKTOP = 0,
        CSIDL_INTERNET = 1,
        CSIDL_PROGRAMS = 2,
        CSIDL_CONTROLS = 3,
        CSIDL_PRINTERS = 4,
        CSIDL_PERSONAL = 5,
        CSIDL_FAVORITES = 6,
        CSIDL_STARTUP = 7,
        CSIDL_RECENT = 8,
        CSIDL_SENDTO = 9,
        CSIDL_BITBUCKET = 10,
        CSIDL_STARTMENU = 11,
        CSIDL_DESKTOPDIRECTORY = 16,
        CSIDL_DRIVES = 17,
        CSIDL_NETWORK = 18,
        CSIDL_NETHOOD = 19,
        CSIDL_FONTS = 20,
        CSIDL_TEMPLATES = 21,
        CSIDL_COMMON_STARTMENU = 22,
        CSIDL_COMMON_PROGRAMS = 23,
        CSIDL_COMMON_STARTUP = 24,
        CSIDL_COMMON_DESKTOPDIRECTORY = 25,
        CSIDL_APPDATA = 26,
        CSIDL_PRINTHOOD = 27,
        CSIDL_LOCAL_APPDATA = 28,
        CSIDL_ALTSTARTUP = 29,
        CSIDL_COMMON_ALTSTARTUP = 30,
        CSIDL_COMMON_FAVORITES = 31,
        CSIDL_INTERNET_CACHE = 32,
        CSIDL_COOKIES = 33,
        CSIDL_HISTORY = 34,
        CSIDL_COMMON_APPDATA = 35,
        CSIDL_WINDOWS = 36,
        CSIDL_SYSTEM = 37,
        CSIDL_PROGRAM_FILES = 38,
        CSIDL_MYPICTURES = 39,
        CSIDL_PROFILE = 40,
        CSIDL_SYSTEMX86 = 41,
        CSIDL_PROGRAM_FILESX86 = 42,
        CSIDL_PROGRAM_FILES_COMMON = 43,
        CSIDL_PROGRAM_FILES_COMMONX86 = 44,
        CSIDL_COMMON_TEMPLATES = 45,
        CSIDL_COMMON_DOCUMENTS = 46,
        CSIDL_COMMON_ADMINTOOLS = 47,
        CSIDL_ADMINTOOLS = 48,
        CSIDL_CONNECTIONS = 49
    }

    public delegate int TaskDialogCallback(IntPtr window, uint message,
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "wparam")] IntPtr wideData,
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "lparam")] IntPtr largeData,
        IntPtr referenceData);

    [Flags]
    public enum TaskDialogCommonButtonFlags {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32
    }

    [Flags]
    public enum TaskDialogFlags {
        None = 0,
        AllowCancel = 8
    }

    public enum TaskDialogIcon {
        Warning = 65535,
        Error = 65534,
        Information = 65533,
        Shield = 65532,
        None = 0
    }

    public static class PoshScripts {

        public const string SetPackageId =@"$a=Get-AppVServerPackage -PackageId {0}";

        public const string GetPackageDetails = @"$output = @()
              
              for($i=0;$i -lt $a.count;$i++)
              {
                    $pakagedata = New-Object PSObject |  select Id, PackageName, PackageGuid , VersionGuid, Version, Enabled, PackageLocation , AppName, AppId, Users, Description
                    $output += $pakagedata   

                    $output[$i].AppName= $a[$i].applications.name
                    $output[$i].PackageGuid = $a[$i].PackageGuid
                    $output[$i].PackageName = $a[$i].Name
                    $output[$i].AppId= $a[$i].applications.appid
                    $output[$i].Users = $a[$i].Entitlements.GroupName
                    $output[$i].PackageLocation =  $a[$i].PackageUrl
                    $output[$i].Id =  $a[$i].Id
                    $output[$i].VersionGuid =  $a[$i].VersionGuid
                    $output[$i].Enabled = $a[$i].Enabled
                    $output[$i].Version = $a[$i].Version
                    $output[$i].Description = $a[$i].Description
              }
              Write-Output $output";

        public const string GetEnabledApps = @"$a=get-appvserverpackage 
                $output = @()

                $cnenabledpackage = 0


                for($i=0;$i -lt $a.count;$i++)
                {
                    if($a[$i].Enabled -eq $false -or $a[$i].Entitlements.GroupName.Count -eq 0 -or $a[$i].applications.count -eq 0)
                    {
                        #skip disabled apps. 
                        continue
                    }

                    $pakagedata = New-Object PSObject |  select Id, PackageName, PackageGuid , VersionGuid, Version, Enabled, PackageLocation, AppName, AppId, Users, DisabledAppIds, Description
                    $output += $pakagedata    
                    $output[$cnenabledpackage].AppName= $a[$i].applications.name
                    $output[$cnenabledpackage].PackageGuid = $a[$i].PackageGuid
                    $output[$cnenabledpackage].PackageName = $a[$i].Name
                    $output[$cnenabledpackage].AppId= $a[$i].applications.appid
                    $output[$cnenabledpackage].Users = $a[$i].Entitlements.GroupName
                    $output[$cnenabledpackage].PackageLocation =  $a[$i].PackageUrl
                    $output[$cnenabledpackage].Id =  $a[$i].Id
                    $output[$cnenabledpackage].VersionGuid =  $a[$i].VersionGuid
                    $output[$cnenabledpackage].Enabled = $a[$i].Enabled
                    $output[$cnenabledpackage].Version = $a[$i].Version
                    $output[$cnenabledpackage].Description = $a[$i].Description
    

                    #used to keep track whether all users had custom config or not.
                    $userconfigcount = 0

                    #Keeps track of applications disabled for earlier UserConfig runs
                    $prevlist = 'Begin'
                    $applist = $null

                    #Check if any of the user groups have associated config. If yes then skip to next package.
                    for($j=0;$j -lt $output[$cnenabledpackage].Users.count;$j++)
                    {
     
                        try 
                        {
            
                            if ($output[$cnenabledpackage].Users.count -eq 1)
                            {                
                                $usergroup = $output[$cnenabledpackage].Users
               
                            }
                            else
                            {
                                $usergroup = $output[$cnenabledpackage].Users[$j]
                            }

                            [xml]$userconfig = Get-AppvServerPackageUserConfiguration $output[$cnenabledpackage].PackageGuid   -VersionID $output[$cnenabledpackage].VersionGuid -Group $usergroup -ErrorAction Stop            

                            #list of applications disabled for this user group
                            $applist = $userconfig.UserConfiguration.Applications.application | where-object {$_.enabled -eq $false} | select-object @('id')            
                            $applist = $applist.Id

                            if ($prevlist -ne 'Begin')
                            {
                                #if given user config does not have any apps disabled then reset the prevlist
                                if($applist -eq $null)
                                {
                                    $prevlist = $null
                                }
                                else
                                {
                                    #select common applications
                                    $prevlist = foreach($appid in $prevlist)
                                                {                
                                                    $applist | Where-Object {$_ -eq $appid}
                                                }
                                }
                                
                            }
                            else 
                            {                    
                                #Set this only for the first iteration.             
                                $prevlist = $applist      
                            }

                            #we have not seen any exception
                            $userconfigcount += 1
                        
                        }
                        catch [Exception]
                        {            
                            $exception = $true
                        }

                        #last iteration. Do you work.
                        if( $j +1 -eq $output[$cnenabledpackage].Users.count)
                        {
                            #Here a package has no custom config for any user
                            if($userconfigcount -eq 0)
                            {
                                #last user record. This package does not have any custom users
                                #check which apps are enabled in default config. add only those
                                #applications to app list
                                [xml]$deployconfig = Get-AppvServerPackageDeploymentConfiguration $output[$cnenabledpackage].PackageGuid -VersionID $output[$cnenabledpackage].VersionGuid

                                #read DeployConfiguration.applications property and filter out apps who are disabled
                                $applist = $deployconfig.DeploymentConfiguration.UserConfiguration.Applications.application | where-object {$_.enabled -eq $false}

                                if($applist -ne $null)
                                {
                                    #we will add to disabled apps list
                                    $output[$cnenabledpackage].DisabledAppIds = $applist.Id
                                }
                                else
                                {
                                    $output[$cnenabledpackage].DisabledAppIds = $null
                                }
                             }
            
                            #Here a package has custom config for all users
                            #if an application is enabled in deploy config but disabled for all users. add it to disabledapplist
                            if($userconfigcount -eq $output[$cnenabledpackage].Users.count)
                            {
                                #all users have their custom config file. Search for a common application.
                                if($output[$cnenabledpackage].DisabledAppIds -ne $null)                                
                                {
                                    $enabledapps = Compare-Object $output[$cnenabledpackage].AppId $output[$cnenabledpackage].DisabledAppIds -PassThru
                                }
                                else
                                {
                                    $enabledapps = $output[$cnenabledpackage].AppId
                                }

                                #select common applications between enabledlist and prevlist.
                                $output[$cnenabledpackage].DisabledAppIds += 
                                foreach($appid in $prevlist)
                                            {                
                                                $enabledapps | Where-Object {$_ -eq $appid}
                                            }
                            }            
                        }        
                    }
                    #next package
                    $cnenabledpackage ++
                }
                Write-Output $output";
    }

    public static class StringConstants {
        public const string AppVServiceBrokerAgentPipeName = @"galretiaAppVSeviceBrokerAgentPipe";
        public const string AppVServiceUserPipeName = @"galretiaAppVSeviceUserPipe"; 
        public const string Package = "Package";
        public const string Identity = "Identity";
        public const string VersionId = "VersionId";
        public const string PackageId = "PackageId";
        public const string VersionGuid = "VersionGuid";
        public const string PackageGuid = "PackageGuid";
        public const string PackageLocation = "PackageLocation";
        public const string PackageName = "PackageName";
        public const string DeploymentConfiguration = "DeploymentConfiguration";
        public const string UserConfiguration = "UserConfiguration";
        public const string Root = "Root";
        public const string AppVPackageRoot = "AppVPackageRoot";
        public const string ProgramFilesX86 = "ProgramFilesX86";
        public const string ProgramFilesX64 = "ProgramFilesX64";
        public const string ProgramFiles = "ProgramFiles";
        public const string System = "System";
        public const string SystemX86 = "SystemX86";
        public const string ProgramFilesCommon = "ProgramFilesCommon";
        public const string ProgramFilesCommonX86 = "ProgramFilesCommonX86";
        public const string ProgramFilesCommonX64 = "ProgramFilesCommonX64";
        public const string Subsystems = "Subsystems";
        public const string FileTypeAssociations = "FileTypeAssociations";
        public const string Extensions = "Extensions";
        public const string Extension = "Extension";
        public const string Category = "Category";
        public const string AppVFileTypeAssociation = "AppV.FileTypeAssociation";
        public const string FileExtension = "FileExtension";
        public const string ProgId = "ProgId";
        public const string Name = "Name";
        public const string ContentType = "ContentType";
        public const string Description = "Description";
        public const string ShellCommands = "ShellCommands";
        public const string ShellCommand = "ShellCommand";
        public const string ApplicationId = "ApplicationId";
        public const string CommonDesktop = "Common Desktop";
        public const string CommonPrograms = "Common Programs";
        public const string AppVShortcut = "AppV.Shortcut";
        public const string File = "File";
        public const string Icon = "Icon";
        public const string Shortcuts = "Shortcuts";
        public const string Arguments = "Arguments";
        public const string Applications = "Applications";
        public const string Application = "Application";
        public const string Id = "Id";
        public const string VisualElements = "VisualElements";
        public const string Version = "Version";
        public const string WorkingDirectory = "WorkingDirectory";
        public const string TargetInPackage = "TargetInPackage";
        public const string Target = "Target";
        public const string PackageAppVFile = "packageAppVFile";
        public const string AppManifestXml = "AppManifestXml";
        public const string Group = "Group";
        public const string Shortcut = "Shortcut";
        public const string ShowCommand = "ShowCommand";
        public const string Properties = "Properties";
        public const string Programs = "Programs";
        public const string StartMenu = "Start Menu";
        public const string CommonStartMenu = "Common Start Menu";
        public const string DesktopFolder = "ThisPCDesktopFolder";
        public const string Desktop = "Desktop";
        public const string SendTo = "SendTo";
        public const string QuickLaunch = "Quick Launch";
        public const string UserPinned = "User Pinned";
        public const string Startup = "Startup";
        public const string CommonStartup = "Common Startup";
        public const string Links = "Links";
        public const string AppData = "AppData";
    }
}

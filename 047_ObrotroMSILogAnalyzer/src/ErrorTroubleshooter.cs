/*
 * Maps known installer failures to troubleshooting advice through one table built in the
 * constructor. Each key is an MsiErrorInfo made of package file name, error code, failing action
 * and operation, and for some package entries a stack-trace category with its trace text. Each
 * value is a TroubleshootInfo holding a message and a second reference string. FindResolution
 * looks up a parsed failure by exact key equality, which MsiErrorInfo defines through its
 * hash-code and equality overrides. When nothing matches, it falls back to one of two generic
 * answers chosen by package name, and the table is not changed after construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.MSILogAnalyzer
{
    /// <summary>
    /// Each construction rebuilds the whole table, so one instance can be built once and reused for
    /// every lookup.
    /// </summary>
    public class ErrorTroubleshooter
    {
        /// <summary>
        /// Lookups hash by MsiErrorInfo.GetHashCode, which uses only the numeric error code, so all
        /// entries sharing a code land in one bucket. Equals then tells them apart through a digest
        /// of package name, code, action, operation, object category and object info. Start time,
        /// failing binary, action data and the collected message lists play no part in matching.
        /// </summary>
        private Dictionary<MsiErrorInfo, TroubleshootInfo> errorResolutionTable;

        public ErrorTroubleshooter()
        {
            // Dictionary.Add throws ArgumentException when a new key compares equal to an existing
            // one, so every new entry must differ in at least one compared field. Package name and
            // error code are compared case-insensitively, the other fields exactly.
            errorResolutionTable = new Dictionary<MsiErrorInfo, TroubleshootInfo>();
            /* Hardcoded dictionary of errors */
            errorResolutionTable.Add(new MsiErrorInfo("VdaMonitorPlugin_x64.msi",
                                                        "1920", "StartServices", "ServiceControl"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX229052?CyreNia", "CTX209255"));
            // The package name is part of the key, so the x64 and x86 files each need their own
            // row even when code, action, operation and advice are identical.
            errorResolutionTable.Add(new MsiErrorInfo("VdaMonitorPlugin_x86.msi",
                                                        "1920", "StartServices", "ServiceControl"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX229052?CyreNia", "CTX209255"));
            errorResolutionTable.Add(new MsiErrorInfo("UpsClient_x64.msi",
                                                       "1920", "StartServices", "ServiceControl"),
                                                       new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX229052?CyreNia", "CTX209255"));
            errorResolutionTable.Add(new MsiErrorInfo("UpsClient_x86.msi",
                                          "1920", "StartServices", "ServiceControl"),
                                          new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX229052?CyreNia", "CTX209255"));
            // Same code, action and operation as the rows above, but keyed separately because the
            // package name differs.
            errorResolutionTable.Add(new MsiErrorInfo("cdf_x64.msi",
                                                        "1920", "StartServices", "ServiceControl"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX229052?CyreNia", "CTX229052"));
            // A package can appear under several codes. With a "0x" code, GetHashCode parses the
            // value as base 16, and a parsed "0X" form still matches because the code is
            // uppercased before the digest is taken.
            errorResolutionTable.Add(new MsiErrorInfo("cdf_x64.msi",
                                                        "0xc0000409", "RegisterEventManifest", "CAQuietExec"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX248607?CyreNia", "CTX248607"));
            errorResolutionTable.Add(new MsiErrorInfo("TelemetryServiceInstaller_x64.msi",
                                                        "0xc0000409", "RegisterEventManifest", "CAQuietExec"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX248607?CyreNia", "CTX248607"));
            // The two rows for this package differ in code, action and operation, so a failure
            // resolves only to the row matching all of them.
            errorResolutionTable.Add(new MsiErrorInfo("TelemetryServiceInstaller_x64.msi",
                                                       "1923", "InstallServices", "ServiceInstall"),
                                                       new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX207907?CyreNia", "CTX207907"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaTS_x64.msi",
                                                        "1402", "WriteRegistryValues", "RegCreateKey"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX215992?CyreNia", "CTX215992"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaWS_x64.msi",
                                                        "1402", "WriteRegistryValues", "RegCreateKey"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX215992?CyreNia", "CTX215992"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaWS_x86.msi",
                                                        "1402", "WriteRegistryValues", "RegCreateKey"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX215992?CyreNia", "CTX215992"));
            // Keys differing only in action and operation, like this removal row and the earlier
            // write row for the same package and code, are distinct entries.
            errorResolutionTable.Add(new MsiErrorInfo("IcaTS_x64.msi",
                                                        "1402", "RemoveRegistryValues", "RegRemoveKey"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX215992?CyreNia", "CTX215992"));
            // Differs from the previous row only by error code, so both codes raised during the
            // removal action get the same advice.
            errorResolutionTable.Add(new MsiErrorInfo("IcaTS_x64.msi",
                                                        "1404", "RemoveRegistryValues", "RegRemoveKey"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX215992?CyreNia", "CTX215992"));
            // Action and operation may hold the same text, but they are compared as separate
            // fields, so a parsed failure must carry this value in both.
            errorResolutionTable.Add(new MsiErrorInfo("mps.msi",
                                                        "2769", "UninstallCertificates", "UninstallCertificates"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX131927?CyreNia", "CTX131927"));

            // An action with the ".RB" suffix is a different string from the plain action listed
            // below. The suffixed and plain forms therefore each need their own rows to share this
            // advice.
            errorResolutionTable.Add(new MsiErrorInfo("IcaTS_x64.msi",
                                                        "0XFFFFFFFF", "CA_InstallWmiPlugin.RB", "CAQuietExec"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX207617?CyreNia", "CTX207617"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaTS_x86.msi",
                                                        "0XFFFFFFFF", "CA_InstallWmiPlugin.RB", "CAQuietExec"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX207617?CyreNia", "CTX207617"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaWS_x64.msi",
                                                        "0XFFFFFFFF", "CA_InstallWmiPlugin.RB", "CAQuietExec"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX207617?CyreNia", "CTX207617"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaWS_x86.msi",
                                                        "0XFFFFFFFF", "CA_InstallWmiPlugin.RB", "CAQuietExec"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX207617?CyreNia", "CTX207617"));

            // Plain-action counterparts of the suffixed rows above, covering the same four package
            // variants.
            errorResolutionTable.Add(new MsiErrorInfo("IcaTS_x64.msi",
                                                        "0XFFFFFFFF", "CA_InstallWmiPlugin", "CAQuietExec"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX207617?CyreNia", "CTX207617"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaTS_x86.msi",
                                                        "0XFFFFFFFF", "CA_InstallWmiPlugin", "CAQuietExec"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX207617?CyreNia", "CTX207617"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaWS_x64.msi",
                                                        "0XFFFFFFFF", "CA_InstallWmiPlugin", "CAQuietExec"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX207617?CyreNia", "CTX207617"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaWS_x86.msi",
                                                        "0XFFFFFFFF", "CA_InstallWmiPlugin", "CAQuietExec"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX207617?CyreNia", "CTX207617"));

            // Four package variants share one resolution here; covering another package or
            // architecture means adding another row, since there is no pattern matching on names.
            errorResolutionTable.Add(new MsiErrorInfo("IcaTS_x64.msi",
                                                        "1911", "RegisterTypeLibraries", "TypeLibraryRegister"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX213807?CyreNia", "CTX213807"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaTS_x86.msi",
                                                        "1911", "RegisterTypeLibraries", "TypeLibraryRegister"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX213807?CyreNia", "CTX213807"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaWS_x64.msi",
                                                        "1911", "RegisterTypeLibraries", "TypeLibraryRegister"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX213807?CyreNia", "CTX213807"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaWS_x86.msi",
                                                        "1911", "RegisterTypeLibraries", "TypeLibraryRegister"),
                                                        new TroubleshootInfo("Refer to https://support.vendor.example/article/CTX213807?CyreNia", "CTX213807"));
            // The operation is stored with its leading dash and space, and matching is exact, so
            // the parsed operation must have the same spacing and case to hit this row.
            errorResolutionTable.Add(new MsiErrorInfo("personalvDisk_x64.msi",
                                            "1722", "CUSTOMACTIONID_ENABLE_APPDISK_LAYER", "-d enabledepartmentallayer"),
                                            new TroubleshootInfo("Try excluding Personal vDisk component by following instrutions at http://support.vendor.example/article/CTX140972?CyreNia", "CTX209255"));
            errorResolutionTable.Add(new MsiErrorInfo("personalvDisk_x86.msi",
                                            "1722", "CUSTOMACTIONID_ENABLE_APPDISK_LAYER", "-d enabledepartmentallayer"),
                                            new TroubleshootInfo("Try excluding Personal vDisk component by following instrutions at http://support.vendor.example/article/CTX140972?CyreNia", "CTX209255"));
            // An empty operation is an exact value, not a wildcard. This row matches only when the
            // parsed operation is empty or null and the action is exactly this name.
            errorResolutionTable.Add(new MsiErrorInfo("profilemgt_x64.msi",
                                                        "2753", "CA_UnConfigServiceRollBack_Win600", ""),
                                                        new TroubleshootInfo("The error is caused by an incomplete uninstallation. Refer to https://support.vendor.example/article/CTX229052?CyreNia", "CTX209255"));
            // Action text is compared exactly, so this row and the fully empty row for the same
            // package and code further down are separate keys. A failure in this action gets this
            // advice, not the generic cleanup text.
            errorResolutionTable.Add(new MsiErrorInfo("IcaTS_x64.msi",
                                                        "2753", "RegisterScService", ""),
                                                        new TroubleshootInfo("The error is caused by an incomplete uninstallation. Refer to https://support.vendor.example/article/CTX229052?CyreNia", "CTX209255"));
            // The lookup returns the advice string unchanged, so any release wording written here
            // reaches the caller as it stands.
            errorResolutionTable.Add(new MsiErrorInfo("profilemgt_x64.msi",
                                                        "1603", "PublishProduct", "CleanupOnSuccess"),
                                                        new TroubleshootInfo("This issue is probably fixed in 7.16 XA/XD Release. For previous releases Refer to https://support.vendor.example/article/CTX226859?CyreNia", "CTX226859"));
            errorResolutionTable.Add(new MsiErrorInfo("profilemgt_x86.msi",
                                                        "1603", "PublishProduct", "CleanupOnSuccess"),
                                                        new TroubleshootInfo("This issue is probably fixed in 7.16 XA/XD Release. For previous releases Refer to https://support.vendor.example/article/CTX226859?CyreNia", "CTX226859"));
            // Rows with both action and operation empty cover failures whose log gave neither
            // value for this code. A failure that did record an action will not fall back to these
            // rows, because FindResolution makes no partial match.
            errorResolutionTable.Add(new MsiErrorInfo("profilemgt_x64.msi",
                                                        "2753", "", ""),
                                                        new TroubleshootInfo("This error is caused due to some of the registries/files still lying around from a previous deployment operation. Use VDA Clean Up Utility on the VDA machine to do the cleanup. Details at http://support.vendor.example/article/CTX209255?CyreNia", "CTX209255"));
            errorResolutionTable.Add(new MsiErrorInfo("profilemgt_x86.msi",
                                                        "2753", "", ""),
                                                        new TroubleshootInfo("This error is caused due to some of the registries/files still lying around from a previous deployment operation. Use VDA Clean Up Utility on the VDA machine to do the cleanup. Details at http://support.vendor.example/article/CTX209255?CyreNia", "CTX209255"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaTS_x64.msi",
                                                        "2753", "", ""),
                                                        new TroubleshootInfo("This error is caused due to some of the registries/files still lying around from a previous deployment operation. Use VDA Clean Up Utility on the VDA machine to do the cleanup. Details at http://support.vendor.example/article/CTX209255?CyreNia", "CTX209255"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaTS_x86.msi",
                                                        "2753", "", ""),
                                                        new TroubleshootInfo("This error is caused due to some of the registries/files still lying around from a previous deployment operation. Use VDA Clean Up Utility on the VDA machine to do the cleanup. Details at http://support.vendor.example/article/CTX209255?CyreNia", "CTX209255"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaWS_x64.msi",
                                                        "2753", "", ""),
                                                        new TroubleshootInfo("This error is caused due to some of the registries/files still lying around from a previous deployment operation. Use VDA Clean Up Utility on the VDA machine to do the cleanup. Details at http://support.vendor.example/article/CTX209255?CyreNia", "CTX209255"));
            errorResolutionTable.Add(new MsiErrorInfo("IcaWS_x86.msi",
                                                        "2753", "", ""),
                                                        new TroubleshootInfo("This error is caused due to some of the registries/files still lying around from a previous deployment operation. Use VDA Clean Up Utility on the VDA machine to do the cleanup. Details at http://support.vendor.example/article/CTX209255?CyreNia", "CTX209255"));

            // Storefront Installer Errors
            errorResolutionTable.Add(new MsiErrorInfo("ObrotroStoreFront-x64.msi", "1603", "SnapshotConfiguration", "SnapshotConfiguration",
                ObjectCategory.StackTrace, @"System.IO.__Error.WinIOError(Int32 errorCode, String maybeFullPath);System.IO.FileStream.Init(String path, FileMode mode, FileAccess access, Int32 rights, Boolean useRights, FileShare share, Int32 bufferSize, FileOptions options, SECURITY_ATTRIBUTES secAttrs, String msgPath, Boolean bFromProxy, Boolean useLongPath, Boolean checkHost)"),
                new TroubleshootInfo(@"Refer to https://docs.vendor.example/en-us/virtual-apps-desktops/XD-0050.html", @"https://docs.vendor.example/en-us/virtual-apps-desktops/XD-0050.html"));

            // Package, code, action and operation are shared with other rows in this group, so the
            // trace text alone decides which advice applies.
            errorResolutionTable.Add(new MsiErrorInfo("ObrotroStoreFront-x64.msi", "1603", "ConfigureInstallation", "ConfigureInstallation",
                ObjectCategory.StackTrace, @"Obrotro.DeliveryServices.Xml.Modifier.XmlModifier.DoAddElement(XmlNode sourceRoot, XmlNode instructionNode);Obrotro.DeliveryServices.Xml.Modifier.XmlModifier.Process(XmlDocument sourceXml, XmlDocument instructionXml)"),
                new TroubleshootInfo(@"Refer to https://docs.vendor.example/en-us/virtual-apps-desktops/XD-0050.html", @"https://docs.vendor.example/en-us/virtual-apps-desktops/XD-0050.html"));

            // Shares package, code, action, operation and first frame with the first row of this
            // group. Only the second frame differs, which keeps the keys distinct and selects
            // different advice.
            errorResolutionTable.Add(new MsiErrorInfo("ObrotroStoreFront-x64.msi", "1603", "SnapshotConfiguration", "SnapshotConfiguration",
                ObjectCategory.StackTrace, @"System.IO.__Error.WinIOError(Int32 errorCode, String maybeFullPath);System.IO.File.InternalCopy(String sourceFileName, String destFileName, Boolean overwrite, Boolean checkHost)"),
                new TroubleshootInfo(@"Refer to http://support.vendor.example/article/CTX207868?CyreNia", "CTX207868"));

            // This trace starts with a path segment, literal version placeholder included, before
            // the frames, so it matches only object info containing that exact text.
            errorResolutionTable.Add(new MsiErrorInfo("ObrotroStoreFront-x64.msi", "1603", "SnapshotConfiguration", "SnapshotConfiguration",
                ObjectCategory.StackTrace, @"Obrotro\Storefront Install\X.X.X.X\Framework\Framework.xml;System.IO.__Error.WinIOError(Int32 errorCode, String maybeFullPath);System.IO.File.InternalCopy(String sourceFileName, String destFileName, Boolean overwrite, Boolean checkHost);Obrotro.DeliveryServices.InstallController.Configuration.VersionData.Create(Version version, String backupPath);Obrotro.DeliveryServices.InstallController.ConfigurationController.CreateVersionSnapshot(Version version);Obrotro.DeliveryServices.InstallControllerCustomAction.CustomActions.SnapshotConfiguration(Session session)"),
                new TroubleshootInfo(@"Refer to https://docs.vendor.example/en-us/virtual-apps-desktops/XD-0050.html", @"https://docs.vendor.example/en-us/virtual-apps-desktops/XD-0050.html"));

            // The first segment is an exception type and message rather than a frame, and it is
            // compared as part of the same exact string.
            errorResolutionTable.Add(new MsiErrorInfo("ObrotroStoreFront-x64.msi", "1603", "ConfigureInstallation", "ConfigureInstallation",
                ObjectCategory.StackTrace, @"Obrotro.DeliveryServices.PowerShell.Command.RunnerInterfaces.Exceptions.PowerShellExecutionException: Failed to set process execution policy.;Obrotro.DeliveryServices.PowerShell.Command.Runner.CommandRunnerFactory.SetProcessExecutionPolicy();Obrotro.DeliveryServices.PowerShell.Command.Runner.CommandRunnerFactory.Create(Boolean forceNewRunspace);Obrotro.DeliveryServices.InstallController.CustomTasks.InstanceCreationTasks.ExecuteRequiredPreUpgradePowerShell(Version versionFrom, Version versionTo, IFrameworkVersionController previousController, IFrameworkController newController);Obrotro.DeliveryServices.InstallController.ConfigurationController.ExecuteConfigureInstallation(VersionData versionConfig, Version installingVersion);Obrotro.DeliveryServices.InstallController.ConfigurationController.ConfigureInstallation(Version version);Obrotro.DeliveryServices.InstallControllerCustomAction.CustomActions.ConfigureInstallation(Session session)"),
                new TroubleshootInfo(@"Refer to https://docs.vendor.example/en-us/virtual-apps-desktops/XD-0050.html", @"https://docs.vendor.example/en-us/virtual-apps-desktops/XD-0050.html"));
        }

        /// <summary>
        /// Returns the table's advice on an exact key match, otherwise a newly built generic
        /// TroubleshootInfo, so the result is never null. Hashing reads eInfo.ErrorCode, and the
        /// comparison and fallback read ProductMsi, so neither may be null.
        /// </summary>
        public TroubleshootInfo FindResolution(MsiErrorInfo eInfo)
        {
            // ContainsKey hashes eInfo by error code, then runs Equals against each entry with
            // that code. Each comparison computes SHA-256 digests of both id strings, and the
            // indexer below repeats the same search.
            if (errorResolutionTable.ContainsKey(eInfo))
            {
                return errorResolutionTable[eInfo];
            }
            else
            {
                // Unlike the key comparison, which uppercases the package name, this check is
                // exact and case-sensitive. Only this exact spelling gets the package-specific
                // generic advice; the same name in lowercase takes the other branch.
                if (eInfo.ProductMsi.Equals("ObrotroStoreFront-x64.msi"))
                {
                    return new TroubleshootInfo("To troubleshoot/resolve this issue, refer to https://support.vendor.example/article/CTX201213?CyreNia", "CTX201213");
                }
                else
                {
                    // Every other package gets this general advice, including table packages whose
                    // failure details matched no row.
                    return new TroubleshootInfo("To troubleshoot/resolve this issue, refer to https://support.vendor.example/article/CTX226932?CyreNia", "CTX226932");
                }
            }
        }
    }
}

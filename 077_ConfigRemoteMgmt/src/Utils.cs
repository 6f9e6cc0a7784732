/*
 * Static helpers for the configuration code, with no state of their own. They cover Win32 interop
 * for security descriptors and account SIDs, and editing binary DCOM permissions stored under
 * HKEY_CLASSES_ROOT\AppID. They also rebuild a WinRM root SDDL with an ACE placed in canonical
 * order or removed, and run winrm.cmd. Further helpers add or remove accounts in local groups
 * through ADSI and the account-management API, create local groups, and start, stop or change the
 * start mode of services. The process, group, start and stop helpers catch failures and return a
 * bool, while the registry, SDDL and WMI helpers let exceptions through.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.ServiceProcess;
using System.Management;

namespace ConfigRemoteMgmt
{
    class Utils
    {
        /// <summary>
        /// Account kind reported by LookupAccountName; values count up from 1, so SidTypeComputer
        /// is 9.
        /// </summary>
        public enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer
        }

        /// <summary>
        /// Flag bits selecting descriptor sections for the SDDL conversion call; they combine with
        /// |.
        /// </summary>
        [Flags]
        public enum SECURITY_INFORMATION : uint
        {
            OWNER_SECURITY_INFORMATION = 1,
            GROUP_SECURITY_INFORMATION = 2,
            DACL_SECURITY_INFORMATION = 4,
            SACL_SECURITY_INFORMATION = 8,
            PROTECTED_DACL_SECURITY_INFORMATION = 0x80000000,
            PROTECTED_SACL_SECURITY_INFORMATION = 0x40000000,
            UNPROTECTED_DACL_SECURITY_INFORMATION = 0x20000000,
            UNPROTECTED_SACL_SECURITY_INFORMATION = 0x10000000
        }

        /// <summary>
        /// The SDDL string comes back through a pointer the system allocates, so a caller must read
        /// it with Marshal and release it with LocalFree.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "ConvertSecurityDescriptorToStringSecurityDescriptor", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ConvertSecurityDescriptorToStringSecurityDescriptor(
                [In] byte[] SecurityDescriptor,
                [In] int RequestedStringSDRevision,
                [In] SECURITY_INFORMATION SecurityInformation,
                out IntPtr StringSecurityDescriptor,
                out int StringSecurityDescriptorLen);

        /// <summary>
        /// The binary descriptor also comes back as a system-allocated pointer, with its size in
        /// bytes.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptor", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(
                [In] string StringSecurityDescriptor,
                [In] uint StringSDRevision,
                out IntPtr SecurityDescriptor,
                out int SecurityDescriptorSize);

        /// <summary>
        /// The SID buffer is an IntPtr so GetUserOrGroupSidAsString can call this first with no
        /// buffer to learn the required size.
        /// </summary>
        [DllImport("AdvAPI32.DLL", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupAccountName(
                                                string lpSystemName,
                                                string lpAccountName,
                                                IntPtr Sid,
                                                ref int cbSid,
                                                StringBuilder ReferencedDomainName,
                                                ref int cchReferencedDomainName,
                                                out SID_NAME_USE peUse);

        /// <summary>
        /// Writes the SID at the pointer in its S-1-... text form into pStringSid.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool ConvertSidToStringSid(IntPtr sid, [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref String pStringSid);

        /// <summary>
        /// Domain.GetComputerDomain throws ActiveDirectoryObjectNotFoundException when the computer
        /// has no domain, which gives false. Any other exception is swallowed and the method still
        /// returns true.
        /// </summary>
        public static bool IsDomainJoined()
        {
            try
            {
                Domain dm = Domain.GetComputerDomain();
            }
            catch (ActiveDirectoryObjectNotFoundException dirEx)
            {
                return false;
            }
            catch (Exception ex) { }

            return true;
        }

        /// <summary>
        /// Reads the binary descriptor stored in the AppID's named value, inserts the new ACE at
        /// DACL position 0 and writes the whole descriptor back as binary. The value must already
        /// exist as a byte array. The ACE is inserted without searching for an existing entry for
        /// the same SID.
        /// </summary>
        public static void SetDComPermissions(string appGuid, string permissionName, AceFlags aceFlags, AceQualifier aceQualifier, int maskValue, SecurityIdentifier sid)
        {
            // Create ACE to add to security descriptor.

            object regValue = Registry.GetValue("HKEY_CLASSES_ROOT\\AppID\\{" + appGuid + "}", permissionName, null);
            // isCallback false and no opaque data give a plain allow or deny ACE built from the
            // qualifier, mask and SID.
            CommonAce sddlAce = new CommonAce(
                                                        aceFlags,
                                                        aceQualifier,
                                                        maskValue,
                                                        sid,
                                                        false,
                                                        null);

            RawSecurityDescriptor sd = new RawSecurityDescriptor((byte[])regValue, 0);
            sd.DiscretionaryAcl.InsertAce(0, sddlAce);

            // Prepare the security descriptor for storing in the registry.
            byte[] converted = new byte[sd.BinaryLength];
            // The array is sized from the descriptor after the insert, so the added ACE fits in
            // the binary form written back.
            sd.GetBinaryForm(converted, 0);

            // Store the value in the registry.
            Registry.SetValue("HKEY_CLASSES_ROOT\\AppID\\{" + appGuid + "}", permissionName, converted);
        }

        /// <summary>
        /// Reads the rootSDDL value under registryKey, a full path that starts with the hive name
        /// as Registry.GetValue requires, and falls back to a fixed default when the value is
        /// absent. With disableUser it removes the ACE found for the same SID and type. Otherwise
        /// it inserts the new ACE at the position FindIndexInDacl gives, but only when no such ACE
        /// exists, so a repeated grant adds nothing. The whole descriptor is returned as SDDL, and
        /// nothing is written back here.
        /// </summary>
        public static string GetModifiedSDDL(string registryKey, AceFlags aceFlags, AceQualifier aceQualifier, int maskValue, SecurityIdentifier sid, bool disableUser)
        {
            // Get the registry value of winrm ace
            object regValue = Registry.GetValue(registryKey, @"rootSDDL", null);
            if (regValue == null)
            {
                //Default WinRM SDDL: O:NSG:BAD:P(A;;GA;;;BA)S:P(AU;FA;GA;;;WD)(AU;SA;GWGX;;;WD)

                System.Console.WriteLine("Current SDDL for WinRM is default");
                regValue = @"O:NSG:BAD:P(A;;GA;;;BA)S:P(AU;FA;GA;;;WD)(AU;SA;GWGX;;;WD)";
            }
            // Create ACE to add
            CommonAce winrmAce = new CommonAce(
                                                        aceFlags,
                                                        aceQualifier,
                                                        maskValue,
                                                        sid,
                                                        false,
                                                        null);

            var securityDescriptor = new
                        RawSecurityDescriptor(regValue.ToString());
            int index;
            // On a match, winrmUserIndex is -1 and index holds the match's position. Without a
            // match, index stays -1 and winrmUserIndex is the insertion point.
            int winrmUserIndex = FindIndexInDacl(winrmAce, securityDescriptor.DiscretionaryAcl, out index);
            if (disableUser)
            {
                if (index != -1)
                    securityDescriptor.DiscretionaryAcl.RemoveAce(index);
            }
            else
            {
                if (winrmUserIndex != -1)
                {
                    securityDescriptor.DiscretionaryAcl.InsertAce(winrmUserIndex, winrmAce);
                }
            }

            return securityDescriptor.GetSddlForm(AccessControlSections.All);
        }

        /// <summary>
        /// Scans the ACL for an entry with the same SID and ACE type. On a hit it stores the
        /// position in aclIndex and returns -1. Otherwise it returns where the new ACE belongs in
        /// canonical order: an explicit deny goes before the first entry that is not an explicit
        /// deny. An explicit allow goes before the first entry that is neither an explicit allow
        /// nor an explicit deny, and an inherited ACE goes at the end (Count). Example: for
        /// [explicit deny, explicit allow, inherited allow], a new explicit allow for another SID
        /// returns 2.
        /// </summary>
        private static int FindIndexInDacl(CommonAce newPermissionAce, RawAcl rawAcl, out int aclIndex)
        {
            int index = 0;
            aclIndex = -1;
            for (index = 0; index < rawAcl.Count; index++)
            {
                if ((rawAcl[index] is CommonAce) && (((CommonAce)rawAcl[index]).SecurityIdentifier.Value == newPermissionAce.SecurityIdentifier.Value) && (rawAcl[index].AceType == newPermissionAce.AceType))
                {
                    aclIndex = index;
                    // Setting -1 before the break is how the caller tells a found match from an
                    // insertion point.
                    index = -1;
                    break;
                }
                else if (!((newPermissionAce.AceType == AceType.AccessDenied) && (rawAcl[index].AceType == AceType.AccessDenied) && (!newPermissionAce.IsInherited) && (!rawAcl[index].IsInherited))
                    && (((newPermissionAce.AceType == AceType.AccessDenied) && (!newPermissionAce.IsInherited))
                    || (!((newPermissionAce.AceType == AceType.AccessAllowed) && (rawAcl[index].AceType == AceType.AccessAllowed) && (!newPermissionAce.IsInherited) && (!rawAcl[index].IsInherited))
                    && ((newPermissionAce.AceType == AceType.AccessAllowed) && (!newPermissionAce.IsInherited) && !((rawAcl[index].AceType == AceType.AccessDenied) && (!rawAcl[index].IsInherited))))))
                { 
                    break;
                }
            }

            return index;
        }

        /// <summary>
        /// Splits argv[0] on backslashes and keeps the last piece: "C:\tools\app.exe" gives
        /// "app.exe", and a bare name with no backslash is returned as is.
        /// </summary>
        public static string getExeName()
        {
            string fullExeName = Environment.GetCommandLineArgs()[0];
            string[] splitValue = fullExeName.Split(@"\".ToCharArray());
            fullExeName = splitValue[splitValue.Length - (1)];
            return fullExeName;
        }

        /// <summary>
        /// Uses the two-call pattern of LookupAccountName. The first call, with a null buffer and
        /// zero sizes, only reports the byte count the SID needs; the buffer is allocated to that
        /// size and the second call fills it. A null system name resolves the account from the
        /// local computer. If the second lookup fails, the result stays the empty string, and the
        /// buffer is freed either way.
        /// </summary>
        public static string GetUserOrGroupSidAsString(string userOrgroupName)
        {
            StringBuilder sbDomain;
            int size, cchReferencedDomainName;
            IntPtr pSid = IntPtr.Zero;
            IntPtr pDomainName = IntPtr.Zero;
            SID_NAME_USE typeofName;
            string sidString = "";

            size = 0;
            sbDomain = new StringBuilder();
            cchReferencedDomainName = 0;
            LookupAccountName(null, userOrgroupName, pSid, ref size,
                 sbDomain, ref cchReferencedDomainName, out typeofName);

            pSid = Marshal.AllocHGlobal(size);

            if (LookupAccountName(null, userOrgroupName, pSid, ref size,
                    sbDomain, ref cchReferencedDomainName, out typeofName))
            {
                Utils.ConvertSidToStringSid(pSid, ref sidString);
            }

            Marshal.FreeHGlobal(pSid);
            return sidString;
        }

        /// <summary>
        /// Runs winrm.cmd from the system directory with the given arguments, hidden and without a
        /// shell so its streams can be redirected. Success means exit code 0; otherwise the
        /// captured stderr is printed and false returned. A failure to start the process also
        /// yields false through the catch.
        /// </summary>
        public static bool ConfigureWinRM(string arguments)
        {
            try
            {
                System.Diagnostics.ProcessStartInfo sInfo = new System.Diagnostics.ProcessStartInfo();
                sInfo.FileName = Environment.SystemDirectory + @"\winrm.cmd";
                sInfo.Arguments = arguments;
                sInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                sInfo.UseShellExecute = false;
                sInfo.RedirectStandardOutput = true;
                sInfo.RedirectStandardError = true;
                System.Diagnostics.Process winRMprocess = System.Diagnostics.Process.Start(sInfo);
                // Stdout is drained in the background and stderr is read before waiting, so long
                // output cannot fill a pipe and keep the process from exiting.
                winRMprocess.BeginOutputReadLine();
                string errorOutput = winRMprocess.StandardError.ReadToEnd();
                winRMprocess.WaitForExit();
                if (winRMprocess.ExitCode != 0)
                {
                    Console.WriteLine(errorOutput);
                    return false;
                }
                else
                    return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("WinRM configuration Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Splits username at backslashes: "dom\bob" gives domain "dom" and name "bob". A name with
        /// no backslash keeps an empty domain, and only the first two pieces are used. The local
        /// group must exist; otherwise the method prints a message and still returns true. The
        /// account is looked up as a domain user first, then as a domain group, and its WinNT path
        /// is passed to the local group's ADSI Add or Remove.
        /// </summary>
        public static bool AddOrRemoveUserToGroup(string username, string groupToAddToName, bool removeUserFromAllNamespaces)
        {
            string[] splitValue = username.Split(@"\".ToCharArray());
            string userNameWOdomain = username;
            string userDomain = "";
            if (splitValue.Length > 1)
            {
            userDomain = splitValue[0];
            userNameWOdomain = splitValue[1];
            }

            DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + Environment.MachineName + ",Computer");
            PrincipalContext adDomainctx = new PrincipalContext(ContextType.Domain, userDomain);
            GroupPrincipal groupToAdd = GroupPrincipal.FindByIdentity(new PrincipalContext(ContextType.Machine,
                                Environment.MachineName), IdentityType.Name, groupToAddToName);
            if (groupToAdd != null)
            {
                GroupPrincipal groupToAddUser = null;
                UserPrincipal userPrin = UserPrincipal.FindByIdentity(adDomainctx, IdentityType.Name, userNameWOdomain);
                if (userPrin == null)
                {
                    groupToAddUser = GroupPrincipal.FindByIdentity(adDomainctx, IdentityType.Name, userNameWOdomain);
                }
                try
                {
                    string userPath = null;
                    if (userPrin != null)
                    {
                        userPath = String.Format("WinNT://{0}/{1}", userPrin.Context.Name, userPrin.SamAccountName);
                    }
                    else if (groupToAddUser != null)
                    {
                        userPath = String.Format("WinNT://{0}/{1}", groupToAddUser.Context.Name, groupToAddUser.SamAccountName);
                    }

                    // When neither a user nor a group was found, a failure message is printed but
                    // the method still returns true.
                    if (!string.IsNullOrEmpty(userPath))
                    {
                        DirectoryEntry group = (DirectoryEntry)groupToAdd.GetUnderlyingObject();
                        if (removeUserFromAllNamespaces)
                        {
                            Console.WriteLine("Removing " + username + " from " + groupToAddToName + "...");
                            group.Invoke("Remove", new object[] { userPath });
                        }
                        else
                        {
                            Console.WriteLine("Adding " + username + " to " + groupToAddToName + "...");
                            group.Invoke("Add", new object[] { userPath });
                        }
                        group.CommitChanges();
                    }
                    else
                    {
                        Console.WriteLine("Failed to Add/Modify " + username + " to " + groupToAddToName + "...");
                    }

                    return true;
                }
                catch (System.Runtime.InteropServices.COMException comEx)
                {
                    // These two HRESULTs are returned as success without any message.
                    if (comEx.ErrorCode == unchecked((int)0x80070563))
                        return true;
                    else if (comEx.ErrorCode == unchecked((int)0x800708AC))
                        return true;

                    System.Console.WriteLine("AddOrRemoveUserToGroup COM Error: " + comEx.Message + " Error Code :" + comEx.ErrorCode);

                    return false;
                }
                catch (System.Reflection.TargetInvocationException invokEx)
                {
                    // ADSI Invoke wraps the COM failure in a TargetInvocationException, so the
                    // HRESULT is read from the inner exception. The two codes answered with
                    // "Already Exists" and "Account does not Exists" count as success.
                    System.Runtime.InteropServices.COMException comEx = invokEx.InnerException as System.Runtime.InteropServices.COMException;
                    if (comEx != null)
                    {
                        // if user is already present
                        if (comEx.ErrorCode == unchecked((int)0x80070562))
                        {
                            Console.WriteLine("Already Exists");
                            return true;
                        }
                        else if (comEx.ErrorCode == unchecked((int)0x80070561))
                        {
                            Console.WriteLine("Account does not Exists");
                            return true;
                        }
                        else
                        {
                            System.Console.WriteLine("AddOrRemoveUserToGroup Target Invocation Error: " + comEx.Message + " Error Code :" + comEx.ErrorCode);
                        }
                    }
                    else
                    {
                        System.Console.WriteLine("AddOrRemoveUserToGroup TargetInvocation Error: " + invokEx.Message);
                    }

                    return false;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("AddOrRemoveUserToGroup General Error: " + ex.Message);
                    return false;
                }
                finally
                {
                    // Runs on every exit from the try, including the early returns inside the
                    // catches.
                    localMachine.Close();
                }
            }
            else
                System.Console.WriteLine("Group " + groupToAddToName + " does not exists in " + Environment.MachineName + "...");

            return true;
        }

        /// <summary>
        /// Creates a local group through the WinNT provider, sets its description and commits it,
        /// then adds it to Performance Monitor Users when that group is found. A COM failure at any
        /// step jumps to the catch. A failure while creating the group therefore also skips the
        /// membership step, even when that error code is returned as success.
        /// </summary>
        public static bool CreateLocalGroup(string groupName, string groupDescription)
        {
            // To create a user group and add members.
            DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + Environment.MachineName + ",Computer");

            try
            {
                DirectoryEntry NewGroup = localMachine.Children.Add(groupName, "group");
                NewGroup.Properties["description"].Add(groupDescription);
                NewGroup.CommitChanges();

                const string perfMonUsersGroupName = "Performance Monitor Users";
                DirectoryEntry perMonUsersGroup = localMachine.Children.Find(perfMonUsersGroupName, "group");
                if (perMonUsersGroup != null)
                {
                    // The new group is added by its full WinNT ADSI path.
                    perMonUsersGroup.Invoke("Add", new object[] { NewGroup.Path.ToString() });
                    perMonUsersGroup.CommitChanges();
                }

                return true;
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                // if the group is already present
                if (comEx.ErrorCode == unchecked((int)0x80070563))
                    return true;
                else if (comEx.ErrorCode == unchecked((int)0x800708AC))
                    return true;

                System.Console.WriteLine("Create Group Error: " + comEx.Message);
                return false;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Create Group Error: " + ex.Message);
                return false;
            }
            finally
            {
                localMachine.Close();
            }
        }

        /// <summary>
        /// Starts the service and waits up to the timeout for Running. Any exception, including one
        /// for a service that is already running or a wait that times out, yields false.
        /// </summary>
        public static bool StartService(string serviceName, int timeoutMilliseconds)
        {

            using (ServiceController service = new ServiceController(serviceName))
            {
                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A service already stopped or stopping returns true without waiting. Otherwise it is
        /// stopped and awaited up to the timeout, and any exception or timeout yields false.
        /// </summary>
        public static bool StopService(string serviceName, int timeoutMilliseconds)
        {
            using (ServiceController service = new ServiceController(serviceName))
            {
                try
                {
                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                    if ((service.Status != ServiceControllerStatus.Stopped) && (service.Status != ServiceControllerStatus.StopPending))
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }

                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        public static void RefreshService(string serviceName)
        {
            ServiceController svc = new ServiceController(serviceName);
            svc.Refresh();
        }


        /// <summary>
        /// Calls the WMI Win32_Service ChangeStartMode method in the local machine's root\CIMV2
        /// namespace, selecting the service by its Name key. serviceStartType is passed as the
        /// StartMode string, such as "Automatic", "Manual" or "Disabled". The returned status
        /// object is not read, and WMI errors such as an unknown service surface as exceptions.
        /// </summary>
        public static void SetServiceStartType(string serviceName, string serviceStartType)
        {
            ManagementPath uri = new ManagementPath();
            uri.Server = Environment.MachineName;
            uri.NamespacePath = @"root\CIMV2";
            uri.RelativePath = "Win32_Service" +
              ".Name='" + serviceName + "'";


            using (ManagementObject service = new ManagementObject(uri))
            {
                ManagementBaseObject inParams = service.GetMethodParameters("ChangeStartMode"); // Obtain in-parameters for the method

                // Add the input parameters.
                inParams["StartMode"] = serviceStartType;

                // Execute the method and obtain the return values.
                service.InvokeMethod("ChangeStartMode", inParams, null);


            }

        }

    }
}

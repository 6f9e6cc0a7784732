/*
 * Lists the value names under a fixed per-user registry key in HKEY_USERS for the given SID,
 * reading them while impersonating the calling client. SessionId is not used. A null or empty SID,
 * or a missing key, yields an empty list; an exception is traced and returns whatever names were
 * gathered before it.
 */
using Obrotro.Utils.Diagnostics;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.HDX.WMI.Provider.VC
{
    class FlashRegistry
    {
        public List<string> GetData(UInt32 SessionId, String UserSID)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            List<string> items = new List<string>();

            if (!String.IsNullOrEmpty(UserSID))
            {
                // The read runs with the client's rights; CoRevertToSelf after the try block
                // restores the process identity, and the catch handles any exception before that
                // point is reached.
                Utils.Ole32.Ole32.CoImpersonateClient();
                try
                {
                    string keyPath = UserSID + @"\Software\Obrotro\HDXMediaStreamForFlash\Server\PseudoServer\DynamicBlackList";
                    RegistryKey key = Registry.Users.OpenSubKey(keyPath);
                    if (key != null)
                    {
                        // Only the value names are collected; the values themselves are not read.
                        string[] sites = key.GetValueNames();
                        foreach (string site in sites)
                        {
                            items.Add(site);
                        }
                    }
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
                Utils.Ole32.Ole32.CoRevertToSelf();
            }
            trace.Exit();
            return items;
        }
    }
}

/*
 * Installs certificates into the current user's personal store and remembers each one as a value
 * name under a registry key in HKCU, so that all of them can be removed later. InstallCertificate
 * adds the certificate, records its thumbprint, then adds it again with an RSA key bound to a
 * container in a named CSP. List reads the recorded thumbprints, DeleteCertificate removes matches
 * from the store and from the registry, and DeleteCertificates does this for every recorded
 * thumbprint. ShutDown sets a flag under the lock that InstallCertificate holds. Any install
 * already running finishes first and is deleted with the rest, and later installs do nothing.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Obrotro.Authentication.UserCredentialServices.Tracing;
using Microsoft.Win32;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    public class ManagedCertificates
    {
        public static string[] List()
        {
            // OpenHive creates the key if it is missing, so on first use this returns an empty
            // array instead of failing.
            using (RegistryKey obrotroCertificates = OpenHive())
            {
                return obrotroCertificates.GetValueNames();
            }
        }

        public static void InstallCertificate(X509Certificate2 constCertificate)
        {
            lock (ShutdownLock)
            {
                if (_shuttingDown) return;

                // A copy built from RawData, so the private key is attached to this object and not
                // to the caller's certificate.
                X509Certificate2 loadCertificate = new X509Certificate2(constCertificate.RawData);
                X509Store myStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);

                myStore.Open(OpenFlags.ReadWrite);
                try
                {
                    myStore.Add(loadCertificate);
                }
                finally
                {
                    myStore.Close();
                }

                // With UseExistingKey the provider constructor throws if the container does not
                // exist. By then the certificate is already in the store and the registry, with no
                // key attached.
                RSACryptoServiceProvider privateKey;
                using (RegistryKey obrotroCertificates = OpenHive())
                {
                    // Only the value name is read back, by List; the data is the same thumbprint.
                    obrotroCertificates.SetValue(loadCertificate.Thumbprint, loadCertificate.Thumbprint);
                }

                // 1 = PROV_RSA_FULL
                privateKey = new RSACryptoServiceProvider(new CspParameters(1, ObrotroCsp, ContainerPrefix + loadCertificate.Thumbprint)
                    {
                        Flags = CspProviderFlags.UseExistingKey
                    });

                // The key's container name is the prefix followed by the thumbprint, for example
                // \\.\VirtualSmartcard\AB12.
                loadCertificate.PrivateKey = privateKey;
                
                myStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                myStore.Open(OpenFlags.ReadWrite);
                try
                {
                    myStore.Add(loadCertificate);
                }
                finally
                {
                    myStore.Close();
                }
            }
        }

        /// <summary>
        /// Matching ignores case. A copy is returned because the finally block resets every
        /// certificate in the store collection.
        /// </summary>
        public static X509Certificate2 FindCertificate(string thumbprint)
        {
            // ReSharper disable once ConditionIsAlwaysTrueOrFalse
            if (thumbprint == null) return null;

            X509Store myStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            myStore.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certs = null;
            try
            {
                certs = myStore.Certificates;

                foreach (X509Certificate2 cert in certs)
                {
                    if (thumbprint.Equals(cert.Thumbprint, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return new X509Certificate2(cert);
                    }
                }
            }
            finally
            {
                // Runs even after a match is found; the returned copy was made before the reset.
                FreeNativeHandles(certs);
                myStore.Close();
            }

            return null;
        }

        public static void DeleteCertificate(string thumbprint)
        {
            SecurityLoggingBase<CdfModule>.TraceInformation("ManagedCertificates::DeleteCertificate() Thumbprint: {0}", thumbprint);
            
            // ReSharper disable once ConditionIsAlwaysTrueOrFalse
            if (thumbprint == null) return;

            X509Store myStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            myStore.Open(OpenFlags.ReadWrite);
            X509Certificate2Collection certs = null;
            try
            {
                certs = myStore.Certificates;

                // Every store certificate whose thumbprint matches, ignoring case, is gathered
                // first and removed after the scan.
                List<X509Certificate2> toDelete = new List<X509Certificate2>();
                foreach (X509Certificate2 cert in certs)
                {
                    if (thumbprint.Equals(cert.Thumbprint, StringComparison.InvariantCultureIgnoreCase))
                    {
                        toDelete.Add(cert);
                    }
                }

                foreach (X509Certificate2 cert in toDelete)
                {
                    myStore.Remove(cert);
                }
            }
            finally
            {
                FreeNativeHandles(certs);
                myStore.Close();
            }

            using (RegistryKey obrotroCertificates = OpenHive())
            {
                // DeleteValue throws if the thumbprint was never recorded. By that point any store
                // matches have already been removed.
                obrotroCertificates.DeleteValue(thumbprint);
            }

            SecurityLoggingBase<CdfModule>.TraceInformation("ManagedCertificates::DeleteCertificate() OK");
        }

        public static void DeleteCertificates()
        {
            SecurityLoggingBase<CdfModule>.TraceInformation("ManagedCertificates::DeleteCertificates()");

            // List is read once. A failure on one thumbprint is logged and the loop moves on to
            // the next.
            foreach (string thumbprint in List())
            {
                try
                {
                    DeleteCertificate(thumbprint);
                }
                catch (Exception ex)
                {
                    SecurityLoggingBase<CdfModule>.TraceWarning("ManagedCertificates::DeleteCertificates() caught exception: {0}", ex.Message);
                }
            }
        }

        public static void ShutDown()
        {
            // Prevent addition of new certificates being creating while shutting down
            lock (ShutdownLock)
            {
                // Taking the lock waits for any InstallCertificate in progress, so the certificate
                // it adds is included in the deletion below.
                _shuttingDown = true;
            }

            DeleteCertificates();
        }

        private static void FreeNativeHandles(X509Certificate2Collection certs)
        {
            if (certs == null) return;

            foreach (X509Certificate2 cert in certs)
            {
                // Reset releases each certificate's native handle.
                cert.Reset();
            }
        }

        private static RegistryKey OpenHive()
        {
            return Registry.CurrentUser.CreateSubKey(ManagedCertificatesKeyHive);
        }

        public const string ManagedCertificatesKeyHive = @"Software\Obrotro\Authentication\VirtualSmartcard";
        public const string ObrotroCsp = @"ObrotroVirtualSmartcardCsp";
        public const string ContainerPrefix = @"\\.\VirtualSmartcard\";
        /// <summary>
        /// Read and written only under ShutdownLock, and never set back to false.
        /// </summary>
        private static bool _shuttingDown = false;
        private static readonly object ShutdownLock = new object();
    }
}

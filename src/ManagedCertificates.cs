/*
 * Keeps the current user's personal certificate store in step with a per-user registry list of
 * thumbprints. Installing adds the certificate, records its thumbprint, and adds a second copy
 * bound to a private key held by the Obrotro CSP or KSP under a container named from the
 * thumbprint. Lookups and deletions scan the store by thumbprint, ignoring case, and deletion also
 * removes the registry value. A lock and a flag let ShutDown stop new installs, wait for any
 * install under way, and then remove every recorded certificate.
 */
namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    using Obrotro.Authentication.UserCredentialServices;
    using Obrotro.Authentication.UserCredentialServices.Tracing;

    using Microsoft.Win32;

    public static class ManagedCertificates
    {
        public const string ManagedCertificatesKeyHive = @"Software\Obrotro\Authentication\VirtualSmartcard";

        public const string ObrotroCsp = "ObrotroVirtualSmartcardCsp";

        public const string ObrotroKsp = "ObrotroVirtualSmartcardKsp";

        /// <summary>
        /// Put in front of the thumbprint to form the key container name, so a key must exist under
        /// prefix plus thumbprint for binding to succeed.
        /// </summary>
        public const string ContainerPrefix = @"\\.\VirtualSmartcard\";

        #region Fields

        /// <summary>
        /// Held for the whole of InstallCertificate and while ShutDown sets the flag, so ShutDown
        /// waits for an install under way to finish before it deletes anything.
        /// </summary>
        private static readonly object ShutdownLock = new object();

        /// <summary>
        /// Once true, InstallCertificate returns without effect; nothing here sets it back to
        /// false.
        /// </summary>
        private static bool _shuttingDown;

        #endregion

        /// <summary>
        /// Returns the registry value names, which InstallCertificate sets to thumbprints. Because
        /// OpenHive creates the key when it is absent, a fresh user gets an empty array rather than
        /// an error.
        /// </summary>
        public static string[] List()
        {
            using (var key = OpenHive())
            {
                return key.GetValueNames();
            }
        }

        public static void InstallCertificate(X509Certificate2 constCertificate)
        {
            lock (ShutdownLock)
            {
                if (_shuttingDown)
                {
                    return;
                }

                // Built from the raw bytes, so this first store entry holds only the public
                // certificate; the key-bound copy is added further down.
                using (var certificate = new X509Certificate2(constCertificate.RawData))
                {
                    var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadWrite);
                    try
                    {
                        store.Add(certificate);
                    }
                    finally
                    {
                        store.Close();
                    }

                    // Recorded before the key is bound, so if binding throws, the thumbprint is
                    // still listed and a later DeleteCertificates removes the first certificate.
                    using (var key = OpenHive())
                    {
                        key.SetValue(certificate.Thumbprint, certificate.Thumbprint);
                    }

                    // The feature toggle picks CNG key storage or the legacy CSP; both look up the
                    // same container name.
                    using (var signingCertificate = Configuration.IsRemoteKspFeatureToggledOn ? BindKspKeyToCertificate(certificate) : BindCspKeyToCertificate(certificate))
                    {
                        store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                        store.Open(OpenFlags.ReadWrite);
                        try
                        {
                            store.Add(signingCertificate);
                        }
                        finally
                        {
                            store.Close();
                        }
                    }
                }
            }
        }

        private static X509Certificate2 BindCspKeyToCertificate(X509Certificate2 certificate)
        {
            Logging.TraceInformation("ManagedCertificates.BindCspKeyToCertificate");

            // UseExistingKey makes this fail with a CryptographicException when the container does
            // not exist, instead of creating a new key.
            var cryptoServiceProvider = new RSACryptoServiceProvider(
                new CspParameters((int)ProviderType.RsaFull, ObrotroCsp, ContainerPrefix + certificate.Thumbprint)
                {
                    Flags = CspProviderFlags.UseExistingKey,
                });

            return new X509Certificate2(certificate) { PrivateKey = cryptoServiceProvider };
        }

        private static X509Certificate2 BindKspKeyToCertificate(X509Certificate2 certificate)
        {
            Logging.TraceInformation("ManagedCertificates.BindKspKeyToCertificate");

            string containerName = ContainerPrefix + certificate.Thumbprint;
            var keyStorageProvider = new CngProvider(ObrotroKsp);

            // Opening fails when the provider holds no key under this name; the error propagates
            // out of InstallCertificate, so no key-bound copy is added.
            using (CngKey key = CngKey.Open(containerName, keyStorageProvider))
            {
                var rsaCng = new RSACng(key);
                return certificate.CopyWithPrivateKey(rsaCng);
            }
        }

        [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke", Justification = "Valid case")]
        public static X509Certificate2 FindCertificate(string thumbprint)
        {
            if (thumbprint == null)
            {
                return null;
            }

            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certs = null;
            try
            {
                certs = store.Certificates;

                foreach (X509Certificate2 cert in certs)
                {
                    // The comparison ignores case, so a lowercase and an uppercase hex thumbprint
                    // match the same certificate.
                    if (thumbprint.Equals(cert.Thumbprint, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A new object is returned because the finally block resets every
                        // certificate in the collection, the match included; the caller must
                        // dispose it.
                        return new X509Certificate2(cert);
                    }
                }
            }
            finally
            {
                FreeNativeHandles(certs);

                store.Close();
            }

            return null;
        }

        public static void DeleteCertificate(string thumbprint)
        {
            Logging.TraceInformation("ManagedCertificates::DeleteCertificate() Thumbprint: {0}", thumbprint);

            if (thumbprint == null)
            {
                return;
            }

            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            X509Certificate2Collection certs = null;
            try
            {
                // Find all of the unique certificates matching the thumbprint and delete them from the store
                certs = store.Certificates;
                var delete = new List<X509Certificate2>();
                // Matches are gathered first and removed in a second loop so the collection is not
                // changed while it is enumerated. Every match is removed, which includes both
                // copies that InstallCertificate adds.
                foreach (X509Certificate2 cert in certs)
                {
                    if (thumbprint.Equals(cert.Thumbprint, StringComparison.InvariantCultureIgnoreCase))
                    {
                        delete.Add(cert);
                    }
                }

                foreach (var certificate in delete)
                {
                    store.Remove(certificate);
                }
            }
            finally
            {
                FreeNativeHandles(certs);

                store.Close();
            }

            using (var key = OpenHive())
            {
                // DeleteValue throws when the value is missing, and this line is reached only if
                // the store removal succeeded.
                key.DeleteValue(thumbprint);
            }

            Logging.TraceInformation("ManagedCertificates::DeleteCertificate() OK");
        }

        public static void DeleteCertificates()
        {
            Logging.TraceInformation("ManagedCertificates::DeleteCertificates()");

            // Each thumbprint is deleted inside its own try, so one failure is logged and the rest
            // are still removed.
            foreach (var thumbprint in List())
            {
                try
                {
                    DeleteCertificate(thumbprint);
                }
                catch (Exception ex)
                {
                    Logging.TraceWarning("ManagedCertificates::DeleteCertificates() caught exception: {0}", ex.Message);
                }
            }
        }

        public static void ShutDown()
        {
            lock (ShutdownLock)
            {
                // The flag is set under the lock, but deletion runs outside it.
                _shuttingDown = true;
            }

            DeleteCertificates();
        }

        /// <summary>
        /// Reset frees each certificate's native handle; a null collection, left when
        /// store.Certificates was never reached, is skipped.
        /// </summary>
        private static void FreeNativeHandles(X509Certificate2Collection certs)
        {
            if (certs != null)
            {
                foreach (var cert in certs)
                {
                    cert.Reset();
                }
            }
        }

        private static RegistryKey OpenHive()
        {
            // CreateSubKey opens the key or creates it, so callers get a writable key rather than
            // null.
            return Registry.CurrentUser.CreateSubKey(ManagedCertificatesKeyHive);
        }
    }
}

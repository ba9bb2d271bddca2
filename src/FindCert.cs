using System;
using System.Security.Cryptography.X509Certificates;

namespace CertLib
{
    public class FindCert
    {
        public enum CertificateState
        {
            Found,
            NotFound
        }

        public enum CertificateLocation
        {
            Local
        }

        private const string SMARTCARD_LOGON_EKU = "1.3.6.1.4.1.311.20.2.2";

        public static X509Certificate2 FindCertByEKU(string[] ekus, Enrollment.EnrollmentTarget target, CertificateLocation location,
                                                     bool smartCard, bool software, out CertificateState state)
        {
            X509Certificate2 found = null;

            // Windows shows a smart card's certificates in the current user's store, whatever the target
            if (smartCard)
            {
                found = FindInStore(StoreLocation.CurrentUser, ekus, true, found);
            }
            if (software)
            {
                found = FindInStore(target == Enrollment.EnrollmentTarget.User ? StoreLocation.CurrentUser : StoreLocation.LocalMachine,
                                    ekus, false, found);
            }

            state = found == null ? CertificateState.NotFound : CertificateState.Found;
            return found;
        }

        private static X509Certificate2 FindInStore(StoreLocation storeLocation, string[] ekus, bool smartCard, X509Certificate2 found)
        {
            var store = new X509Store(StoreName.My, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            DateTime now = DateTime.Now;

            foreach (X509Certificate2 cert in store.Certificates)
            {
                if (now < cert.NotBefore || now > cert.NotAfter || (found != null && found.NotAfter >= cert.NotAfter))
                {
                    continue;
                }

                bool matches = false;
                bool isSmartCard = false;
                foreach (X509Extension extension in cert.Extensions)
                {
                    if (extension.Oid.Value != "2.5.29.37")
                    {
                        continue;
                    }
                    foreach (var usage in new X509EnhancedKeyUsageExtension(extension, extension.Critical).EnhancedKeyUsages)
                    {
                        isSmartCard |= usage.Value == SMARTCARD_LOGON_EKU;
                        matches |= !String.IsNullOrEmpty(usage.Value) && Array.IndexOf(ekus, usage.Value) >= 0;
                    }
                }

                if (matches && isSmartCard == smartCard)
                {
                    found = cert;
                }
            }

            store.Close();
            return found;
        }
    }
}

// Stand-in for CERTENROLLLib, the interop of Windows' certificate enrollment COM library, and for the
// enterprise CA that it asks: neither exists here. Requests are made, signed and issued for real with
// BouncyCastle. Only the types and members that CertLib's Enrollment.cs calls are here.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace CERTENROLLLib
{
    public enum X509CertificateEnrollmentContext
    {
        ContextUser,
        ContextMachine
    }

    public enum EncodingType
    {
        XCN_CRYPT_STRING_HEX
    }

    public enum X509RequestInheritOptions
    {
        InheritNewSimilarKey
    }

    public enum X509PrivateKeyVerify
    {
        VerifyAllowUI
    }

    public enum EnrollmentEnrollStatus
    {
        Enrolled = 1,
        EnrollDenied
    }

    public class X509EnrollmentStatus
    {
        public EnrollmentEnrollStatus Status { get; internal set; }
    }

    // Mono's X509Store keeps no private keys: each one is kept in a key container named by its certificate's thumbprint.
    internal static class KeyStore
    {
        public static CspParameters Container(string name, bool machine)
        {
            return new CspParameters { KeyContainerName = name, Flags = machine ? CspProviderFlags.UseMachineKeyStore : CspProviderFlags.NoFlags };
        }

        public static RSACryptoServiceProvider Open(string thumbprint, bool machine)
        {
            var parameters = Container(thumbprint, machine);
            parameters.Flags |= CspProviderFlags.UseExistingKey;
            return new RSACryptoServiceProvider(parameters);
        }

        public static void Save(string thumbprint, bool machine, AsymmetricKeyParameter privateKey)
        {
            using (var key = new RSACryptoServiceProvider(Container(thumbprint, machine)))
            {
                key.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)privateKey));
                key.PersistKeyInCsp = true;
            }
        }

        public static X509Certificate2 Decode(string hex)
        {
            return new X509Certificate2(Hex.Decode(hex));
        }

        public static AsymmetricCipherKeyPair NewKey(int size)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), size));
            return generator.GenerateKeyPair();
        }
    }

    public class CSignerCertificateClass
    {
        internal RSACryptoServiceProvider m_key;

        public void Initialize(bool machineContext, X509PrivateKeyVerify verifyType, EncodingType encoding, string certificate)
        {
            m_key = KeyStore.Open(KeyStore.Decode(certificate).Thumbprint, machineContext);
        }
    }

    public class CX509CertificateRequestCmcClass
    {
        internal X509CertificateEnrollmentContext m_context;
        internal string m_templateName;
        internal X509Certificate2 m_oldCertificate;
        internal X509Name m_subject;
        internal IList<string> m_usages;
        internal AsymmetricCipherKeyPair m_keyPair;
        internal List<byte[]> m_signatures = new List<byte[]>();

        public List<CSignerCertificateClass> SignerCertificates = new List<CSignerCertificateClass>();

        public void InitializeFromTemplateName(X509CertificateEnrollmentContext context, string templateName)
        {
            m_context = context;
            m_templateName = templateName;
            m_subject = new X509Name("CN=" + (context == X509CertificateEnrollmentContext.ContextUser ? Environment.UserName : Environment.MachineName));
            m_keyPair = KeyStore.NewKey(2048);
        }

        public void InitializeFromCertificate(X509CertificateEnrollmentContext context, bool renewal, string certificate,
                                              EncodingType encoding, X509RequestInheritOptions inheritOptions)
        {
            var old = KeyStore.Decode(certificate);
            using (var oldKey = KeyStore.Open(old.Thumbprint, context == X509CertificateEnrollmentContext.ContextMachine))
            {
                m_keyPair = KeyStore.NewKey(oldKey.KeySize);
            }
            var parsed = DotNetUtilities.FromX509Certificate(old);
            m_context = context;
            m_oldCertificate = renewal ? old : null;
            m_subject = parsed.SubjectDN;
            m_usages = new List<string>();
            foreach (var usage in parsed.GetExtendedKeyUsage())
            {
                m_usages.Add(usage.Id);
            }
        }

        public void Encode()
        {
            byte[] signed = Arrays.Concatenate(m_subject.GetEncoded(),
                SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(m_keyPair.Public).GetEncoded());
            foreach (var signer in SignerCertificates)
            {
                m_signatures.Add(signer.m_key.SignData(signed, "SHA256"));
            }
        }
    }

    public class CX509EnrollmentClass
    {
        private const string TEMPLATE_CACHE = "Software\\Microsoft\\Cryptography\\CertificateTemplateCache\\";
        private CX509CertificateRequestCmcClass m_request;

        public string CertificateFriendlyName { get; set; }

        public string CertificateDescription { get; set; }

        public X509EnrollmentStatus Status { get; } = new X509EnrollmentStatus();

        public void InitializeFromRequest(CX509CertificateRequestCmcClass request)
        {
            m_request = request;
        }

        // The CA: issues the request for a year, signed by its own key, into the context's My store.
        public void Enroll()
        {
            bool machine = m_request.m_context == X509CertificateEnrollmentContext.ContextMachine;
            IList<string> usages = m_request.m_usages;
            if (m_request.m_templateName != null)
            {
                var root = machine ? Registry.LocalMachine : Registry.CurrentUser;
                using (var template = root.OpenSubKey(TEMPLATE_CACHE + m_request.m_templateName))
                {
                    if (template == null)
                    {
                        Status.Status = EnrollmentEnrollStatus.EnrollDenied;
                        return;
                    }
                    usages = (string[])template.GetValue("pKIExtendedKeyUsage", new string[0]);
                }
            }

            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, new SecureRandom()));
            generator.SetIssuerDN(new X509Name("CN=CertEnroll stand-in CA"));
            generator.SetSubjectDN(m_request.m_subject);
            generator.SetNotBefore(DateTime.UtcNow);
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(m_request.m_keyPair.Public);
            var oids = new List<DerObjectIdentifier>();
            foreach (string usage in usages)
            {
                oids.Add(new DerObjectIdentifier(usage));
            }
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(oids));
            X509Certificate2 issued;
            using (var caKey = new RSACryptoServiceProvider(2048, KeyStore.Container("CertEnroll stand-in CA", true)) { PersistKeyInCsp = true })
            {
                issued = new X509Certificate2(generator.Generate(
                    new Asn1SignatureFactory("SHA256WITHRSA", DotNetUtilities.GetRsaKeyPair(caKey).Private)).GetEncoded());
            }
            KeyStore.Save(issued.Thumbprint, machine, m_request.m_keyPair.Private);

            var store = new X509Store(StoreName.My, machine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            if (m_request.m_oldCertificate != null)
            {
                store.Remove(m_request.m_oldCertificate);
            }
            store.Add(issued);
            store.Close();
            Status.Status = EnrollmentEnrollStatus.Enrolled;
        }
    }
}

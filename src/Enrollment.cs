/*
 * Requests certificates through the Windows certificate enrollment COM API in one of two ways. It
 * renews an existing certificate with a new key, or enrolls from a template with a request signed
 * by a signer certificate found locally. Each public method returns false on failure and puts a
 * message in error. Exceptions from each stage are caught separately, so the message names the
 * stage that failed. A request succeeds only when the enrollment status reports Enrolled.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using CERTENROLLLib;

namespace CertLib
{
    public class Enrollment
    {
        public enum EnrollmentTarget
        {
            Machine,
            User
        }

        /// <summary>
        /// Builds a CMC renewal request from the certificate's hex encoding in the user context for
        /// User and the machine context otherwise. It asks for a new key similar to the old one,
        /// then enrolls with a friendly name and description that include the target name.
        /// </summary>
        public static bool _Renew(X509Certificate2 cert, EnrollmentTarget target, out string error)
        {
            error = null;

            var req = new CX509CertificateRequestCmcClass();
            var context = X509CertificateEnrollmentContext.ContextMachine;
            if (target == EnrollmentTarget.User)
                context = X509CertificateEnrollmentContext.ContextUser;

            try
            {
                req.InitializeFromCertificate(context, true, cert.GetRawCertDataString(), EncodingType.XCN_CRYPT_STRING_HEX,
                                          X509RequestInheritOptions.InheritNewSimilarKey);
            }
            catch (Exception ex)
            {
                error = string.Format("Could not initialize a renewal request for certificate (hash: {0}) : {1}",
                                      cert.GetCertHashString(), ex.Message);
                return false;
            }

            var enrollment = new CX509EnrollmentClass();
            try
            {
                enrollment.InitializeFromRequest(req);
                enrollment.CertificateFriendlyName = string.Format("BRIVIVEL {0} DirectAccess Cert", target.ToString());
                enrollment.CertificateDescription = string.Format("BRIVIVEL {0} DirectAccess Cert", target.ToString());
                enrollment.Enroll();
            }
            catch (Exception ex)
            {
                error = string.Format("Could not renew certificate (hash: {0}) : {1}", cert.GetCertHashString(),
                                      ex.Message);
                return false;
            }

            // Enroll can return without throwing while the status is not Enrolled, for example
            // when the request is pended. That case is reported as a failure with the status in
            // the message.
            if (enrollment.Status.Status != EnrollmentEnrollStatus.Enrolled)
            {
                error = string.Format("An attempt to renew {0} DA certificate (hash: {1}) resulted an error: {2}",
                                      target.ToString(), cert.GetCertHashString(), enrollment.Status.Status);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a request from the template in the target's context, attaches the signer
        /// certificate, encodes the request, and enrolls it. VerifyAllowUI lets the private-key
        /// check show a prompt if the signer's key needs one.
        /// </summary>
        private static bool _EnrollBase(string targetTemplateName, EnrollmentTarget target, X509Certificate2 signerCert, out string error)
        {
            CX509CertificateRequestCmcClass request = null;

            try
            {
                request = new CX509CertificateRequestCmcClass();
                request.InitializeFromTemplateName(
                    target == EnrollmentTarget.User
                        ? X509CertificateEnrollmentContext.ContextUser
                        : X509CertificateEnrollmentContext.ContextMachine, targetTemplateName);
            }
            catch (Exception ex)
            {
                error = string.Format("Could not initialize a request for certificate template {0}: {1}", targetTemplateName, ex.Message);
                return false;
            }

            // sign the request
            try
            {
                var sigcert = new CSignerCertificateClass();
                sigcert.Initialize(false, X509PrivateKeyVerify.VerifyAllowUI, EncodingType.XCN_CRYPT_STRING_HEX, signerCert.GetRawCertDataString());
                request.SignerCertificates.Add(sigcert);
                // Encode runs after the signer is added so that the encoded request carries that
                // signature.
                request.Encode();
            }
            catch (Exception ex)
            {
                error = string.Format("Could not sign a request for certificate template {0}: {1}", targetTemplateName, ex.Message);
                return false;
            }

            var enrollment = new CX509EnrollmentClass();
            try
            {
                enrollment.InitializeFromRequest(request);
                enrollment.CertificateFriendlyName = string.Format("BRIVIVEL {0} DirectAccess Cert", target.ToString());
                enrollment.CertificateDescription = string.Format("BRIVIVEL {0} DirectAccess Cert", target.ToString());
                enrollment.Enroll();
            }
            catch (Exception ex)
            {
                error = string.Format("Could not enroll for certificate template {0}: {1}", targetTemplateName, ex.Message);
                return false;
            }

            if (enrollment.Status.Status != EnrollmentEnrollStatus.Enrolled)
            {
                error = string.Format("An attempt to request certificate template {0} resulted in this message: {1}", targetTemplateName, enrollment.Status.Status);
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// Searches the local store for a signer by EKU for the same target. The two boolean
        /// arguments are always opposite, chosen by signerIsSmartCard. Only a NotFound state stops
        /// here, and any other state passes the certificate to _EnrollBase.
        /// </summary>
        public static bool _Enroll(string targetTemplateName, EnrollmentTarget target, string[] signerEKUs,
                                   bool signerIsSmartCard, out string error)
        {
            error = null;
            // first let's search for the signer certificate
            FindCert.CertificateState state;
            X509Certificate2 signerCert = FindCert.FindCertByEKU(signerEKUs, target, FindCert.CertificateLocation.Local, signerIsSmartCard, !signerIsSmartCard, out state);
            if (state == FindCert.CertificateState.NotFound)
            {
                // EKUs are joined with a comma and a space, so two EKUs A and B give "of type A,
                // B."
                error = string.Format("Could not find a signer certificate of type {0}.", string.Join(", ", signerEKUs));
                return false;
            }

            return _EnrollBase(targetTemplateName, target, signerCert, out error);
        }
    }
}

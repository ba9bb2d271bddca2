// Prepares this machine for the example as group policy and a smart card do on Windows: the DirectAccess
// policy, the user's template cache, and a smart-card certificate enrolled through the CertEnroll stand-in.
using Microsoft.Win32;
using CERTENROLLLib;

var policy = Registry.LocalMachine.CreateSubKey(CertLib.Configuration.DA_REGISTRY_KEY);
policy.SetValue("EnableCertEnroller", 1);
policy.Flush();

var cache = "Software\\Microsoft\\Cryptography\\CertificateTemplateCache\\";
var template = Registry.CurrentUser.CreateSubKey(cache + "BRIVIVELDirectAccess-UserAuth-TPM");
template.SetValue("pKIExtendedKeyUsage", new[] { "1.3.6.1.4.1.311.21.8.7587021.751874.11030412.6202749.3702260.207.3678074.13254096" }, RegistryValueKind.MultiString);
template.Flush();
template = Registry.CurrentUser.CreateSubKey(cache + "BRIVIVELSmartcardLogon");
template.SetValue("pKIExtendedKeyUsage", new[] { "1.3.6.1.4.1.311.20.2.2", "1.3.6.1.4.1.311.42.2.1" }, RegistryValueKind.MultiString);
template.Flush();

var request = new CX509CertificateRequestCmcClass();
request.InitializeFromTemplateName(X509CertificateEnrollmentContext.ContextUser, "BRIVIVELSmartcardLogon");
var enrollment = new CX509EnrollmentClass();
enrollment.InitializeFromRequest(request);
enrollment.Enroll();
Console.WriteLine("Smart card enrollment: " + enrollment.Status.Status);

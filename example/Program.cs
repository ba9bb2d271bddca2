using System;
using System.Diagnostics;

namespace CertLib.Example
{
    // A caller of CertLib: reads the DirectAccess policy and the BitLocker state, and enrolls the user's
    // DirectAccess certificate, signed by the user's smart-card certificate, where the policy enables it.
    public class Program
    {
        public static int Main()
        {
            if (!Configuration.HasPolicy())
            {
                Console.WriteLine("There is no DirectAccess policy (HKLM\\{0}).", Configuration.DA_REGISTRY_KEY);
                BrivivelLog.LogOneEvent(BrivivelLog.EventId.NoGroupPolicy, EventLogEntryType.Warning, "There is no DirectAccess policy.");
                return 1;
            }

            var configuration = new Configuration();
            configuration.Initialize();
            Console.WriteLine("Enrollment enabled: {0}; for this user: {1}", configuration.Enabled, configuration.EnabledForUser);
            Console.WriteLine("User template: {0}", configuration.UserCertificateTemplate);
            Console.WriteLine("Smart-card EKUs: {0}", string.Join(", ", configuration.RACertificateEkus));
            Console.WriteLine("Renewal after {0} hours; manage NRPT: {1}", configuration.CertificateAgeLimit, configuration.ManageNrpt);
            Console.WriteLine("BitLocker: {0}", Configuration.IsBitLockerCompliant());
            if (!configuration.Enabled || !configuration.EnabledForUser)
            {
                return 0;
            }

            string error;
            var log = new BrivivelLog();
            if (!Enrollment._Enroll(configuration.UserCertificateTemplate, Enrollment.EnrollmentTarget.User,
                                    configuration.RACertificateEkus, true, out error))
            {
                Console.WriteLine("Enrollment failed: {0}", error);
                log.LogEvent(BrivivelLog.EventId.UserEnrollFail, EventLogEntryType.Error, error);
                return 1;
            }
            Console.WriteLine("Enrolled the user's DirectAccess certificate.");
            log.LogEvent(BrivivelLog.EventId.Success, EventLogEntryType.Information,
                         "Enrolled the user's DirectAccess certificate from template " + configuration.UserCertificateTemplate);
            return 0;
        }
    }
}

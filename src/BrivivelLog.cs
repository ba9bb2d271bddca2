/*
 * Writes entries to one dedicated Windows event log, registering its event source the first time
 * it is needed. Callers pass an EventId, whose integer value becomes the entry's event ID. They
 * either keep an instance, which registers the source once and reuses one EventLog, or call the
 * static method, which checks the source on every call.
 */
using System;
using System.Diagnostics;

namespace CertLib
{
    public class BrivivelLog
    {
        /// <summary>
        /// Success is 0 and the rest count up from 1000, so MachineEnrollFail is 1001 and
        /// ServiceMachineCertCheck is 1028. Inserting a member in the middle renumbers every later
        /// ID.
        /// </summary>
        public enum EventId
        {
            Success = 0,
            NothingToDo = 1000,
            MachineEnrollFail,
            UserEnrollFail,
            ServiceFailedToStart,
            ServiceStarted,
            ServiceInstallationFailure,
            ServiceInstalled,
            CertificateDidNotChain,
            RenewalFailure,
            CannotConnectToService,
            SingleAppInstance,
            AppEngineCloseForm,
            MissingRACertificate,
            DANotEnabled,
            NoGroupPolicy,
            Exception,
            MissingTemplateInformation,
            NotConnectedToDomainForEnrollment,
            CheckSubjectAltNameAndPrivateKey,
            CheckCertToolResult,
            KspTestResult,
            HibernatePolicyToolResult,
            MissingPolicy,
            TpmFirmware,
            TpmFirmwareNoAcPower,
            MissingNapRegKey,
            EncryptingAndQuiet,
            RestartedNapAgent,
            ServiceMachineCertCheck
        }

        private readonly EventLog m_Log;
        private static string EVENT_LOG = "Setup-DirectAccess-Microsoft-IT";
        private static string EVENT_SOURCE = "Setup-DirectAccess-Microsoft-IT";

        public BrivivelLog()
        {
            // Registering the source under EVENT_LOG is what ties entries written through
            // EVENT_SOURCE to that log. The check stops a second registration.
            if (!EventLog.SourceExists(EVENT_SOURCE))
            {
                EventLog.CreateEventSource(EVENT_SOURCE, EVENT_LOG);
            }
            m_Log = new EventLog();
            m_Log.Source = EVENT_SOURCE;
        }

        public static string LogName
        {
            get { return EVENT_LOG; }
        }

        public void LogEvent(EventId id, EventLogEntryType type, string info)
        {
            // Category is always 0, and info is the only replacement string stored with the entry.
            var inst = new EventInstance((int)id, 0, type);
            m_Log.WriteEvent(inst, info);
        }

        public static void LogOneEvent(EventId id, EventLogEntryType type, string info)
        {
            if (!EventLog.SourceExists(EVENT_SOURCE))
            {
                EventLog.CreateEventSource(EVENT_SOURCE, EVENT_LOG);
            }

            var lg = new EventLog("", ".", EVENT_SOURCE);
            var inst = new EventInstance((int)id, 0, type);
            lg.WriteEvent(inst, info);
        }
    }
}

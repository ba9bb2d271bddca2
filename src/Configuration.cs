/*
 * Reads enrollment policy from a machine registry key and per-user preferences from a current-user
 * key, watches the machine key for changes, and inspects the system volume's BitLocker state
 * through WMI. Initialize loads policy once with ReadPolicy and then starts a background thread
 * that blocks on a registry change notification and reloads policy each time values under the key
 * change. ReadPolicy fills the fields that the read-only properties return, using built-in
 * template names, OIDs, EKUs and an age limit of 168 when values are absent. The static helpers
 * read or write single per-user values, or report BitLocker compliance as a combination of
 * DaBitLockerState flags.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using System.Management;

namespace CertLib
{
    /*
    This class is responsible for:
    - Read configuration from registry
    - Watch for Configuration changes in local registry (device)
    */
    public class Configuration
    {
        /// <summary>
        /// Thrown by GetTemplateOID when a template's cache subkey is absent. The protected
        /// constructor lets the exception be rebuilt during serialization.
        /// </summary>
        [Serializable]
        public class ConfigurationException : Exception
        {
            public ConfigurationException(string message)
                : base(message)
            {
            }

            protected ConfigurationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
                : base(info, context)
            {
            }
        }

        /// <summary>
        /// With async true the call returns at once and signals regEvent when a matching change
        /// occurs. WatchKey relies on this to block in WaitForSingleObject.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "RegNotifyChangeKeyValue")]
        private static extern Int64 RegNotifyChangeKeyValue(IntPtr key, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]bool watchSubTree, int notifyFilter, IntPtr regEvent, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]bool async);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "RegOpenKey")]
        private static extern IntPtr RegOpenKey(IntPtr key, string subKey, out IntPtr resultSubKey);

        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "RegCloseKey")]
        private static extern int RegCloseKey(IntPtr key);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateEvent")]
        private static extern IntPtr CreateEvent(IntPtr eventAttributes, bool manualReset, bool initialState, string name);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")]
        private static extern int WaitForSingleObject(IntPtr handle, int timeOut);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        private static extern IntPtr CloseHandle(IntPtr handle);

        /// <summary>
        /// Machine policy key, opened read-only by the constructor and checked for existence by
        /// HasPolicy.
        /// </summary>
        public const string DA_REGISTRY_KEY = "SOFTWARE\\Policies\\Microsoft IT\\DAHelper";
        /// <summary>
        /// Per-user key holding the EnableForUser, AcceptedPrivacy and NonMobilePreviousRun values.
        /// </summary>
        private const string DA_USER_REGISTRY_KEY = "Software\\Microsoft IT\\DACertMgr";
        /// <summary>
        /// GetTemplateOID appends a template name to this prefix, which is why it ends in a
        /// separator.
        /// </summary>
        private const string DA_CERTIFICATE_TEMPLATE_CACHE = "Software\\Microsoft\\Cryptography\\CertificateTemplateCache\\";
        private const string DA_CERTIFICATE_TEMPLATE_OID_VAL = "msPKI-Cert-Template-OID";
        
        
        /// <summary>
        /// Value names for the machine template settings. Each has a default constant that
        /// ReadPolicy uses when the value is missing.
        /// </summary>
        private const string DA_REGISTRY_MACHINE_TEMPLATE = "TpmComputerCertTemplateName";
        private const string DA_REGISTRY_MACHINE_TEMPLATE_OID = "TpmComputerCertTemplateOid";
        // 1.3.6.1.4.1.311.21.8.7587021.751874.11030412.6202749.3702260.207.4232983.15075755
        private const string DA_DEFAULT_MACHINE_TEMPLATE_OID = "1.3.6.1.4.1.311.21.8.7587021.751874.11030412.6202749.3702260.207.4232983.15075755";
        private const string DA_DEFAULT_MACHINE_TEMPLATE_NAME = "BRIVIVELDirectAccess-MachineAuth-TPM";
        private const string DA_REGISTRY_MACHINE_TEMPLATE_EKU = "MachineDACertificateEKU";
        // 1.3.6.1.4.1.311.21.8.7587021.751874.11030412.6202749.3702260.207.3678074.13254096
        private const string DA_DEFAULT_MACHINE_TEMPLATE_EKU = "1.3.6.1.4.1.311.21.8.7587021.751874.11030412.6202749.3702260.207.3678074.13254096";

        private const string DA_REGISTRY_USER_TEMPLATE = "TpmUserCertTemplateName";
        private const string DA_REGISTRY_USER_TEMPLATE_OID = "TpmUserCertTemplateOid";
        // 1.3.6.1.4.1.311.21.8.7587021.751874.11030412.6202749.3702260.207.4304311.14968489
        private const string DA_DEFAULT_USER_TEMPLATE_OID = "1.3.6.1.4.1.311.21.8.7587021.751874.11030412.6202749.3702260.207.4304311.14968489";
        private const string DA_DEFAULT_USER_TEMPLATE_NAME = "BRIVIVELDirectAccess-UserAuth-TPM";
        private const string DA_REGISTRY_USER_TEMPLATE_EKU = "UserDACertificateEKU";
        // 1.3.6.1.4.1.311.21.8.7587021.751874.11030412.6202749.3702260.207.3678074.13254096
        private const string DA_DEFAULT_USER_TEMPLATE_EKU = "1.3.6.1.4.1.311.21.8.7587021.751874.11030412.6202749.3702260.207.3678074.13254096";

        /// <summary>
        /// ReadPolicy falls back to the two constants below when the SmartcardEku value is absent.
        /// </summary>
        private const string DA_REGISTRY_RA_EKU = "SmartcardEku";
        private const string DA_DEFAULT_RA_EKU1 = "1.3.6.1.4.1.311.42.2.1";
        private const string DA_DEFAULT_RA_EKU2 = "1.3.6.1.4.1.311.20.2.2";

        /// <summary>
        /// Value name for the certificate age limit, which defaults to 168 in ReadPolicy.
        /// </summary>
        private const string DA_REGISTRY_CERT_AGE = "CertAgeForReenroll";

        private const string DA_REGISTRY_MANAGE_NRPT = "ManageNRPT";

        //
        //BitLocker Constants
        //
        private const uint BitLockerProtectionStatus_Off = 0;
        /// <summary>
        /// ProtectionStatus values compared in CheckVolume. Unknown ends the check at once, and Off
        /// removes Compliant from a fully encrypted volume.
        /// </summary>
        private const uint BitLockerProtectionStatus_On = 1;
        private const uint BitLockerProtectionStatus_Unknown = 2;

        /// <summary>
        /// Compared with GetKeyProtectorType results. Only the Tpm, TpmAndPin and
        /// TpmAndPinAndStartupKey values change CheckVolume's result.
        /// </summary>
        private const uint BitLockerKeyProtectorType_NumericPassword            = 3;
        private const uint BitLockerKeyProtectorType_Tpm                        = 1;
        private const uint BitLockerKeyProtectorType_TpmAndPin                 = 4;
        private const uint BitLockerKeyProtectorType_TpmAndPinAndStartupKey    = 6;

        /// <summary>
        /// Compared with the conversion status that GetConversionStatus writes into slot 0 of the
        /// parameter array.
        /// </summary>
        private const uint BitLockerConversionStatus_FullyEncrypted = 1;
        private const uint BitLockerConversionStatus_EncryptionInProgress = 2;
        private const uint BitLockerConversionStatus_DecryptionInProgress = 3;
        private const uint BitLockerConversionStatus_DecryptionPaused = 5;
        private const uint BitLockerConversionStatus_EncryptionPaused = 4;
        private const uint BitLockerConversionStatus_FullyDecrypted = 0;

        /// <summary>
        /// ReadPolicy sets these fields, and so does the watcher thread on each change. The array
        /// properties return the field references themselves.
        /// </summary>
        private int certificateAgeLimit;
        private string[] raCertificateEkus;

        private string userCertificateTPMTemplate;
        private string userCertificateTPMTemplateOID;
        private string[] userCertificateTPMTemplateEKU;

        private string machineCertificateTPMTemplate;
        private string[] machineCertificateTPMTemplateEKU;
        private string machineCertificateTPMTemplateOID;

        private bool enabled;
        private bool enabledNoTPM;
        /// <summary>
        /// Starts true, but ReadEnabledState overwrites it with the user's value, or with false
        /// when the user key could not be opened.
        /// </summary>
        private bool enabledForUser = true;
        private bool manageNrpt;

        /// <summary>
        /// key is null when the policy key does not exist, and ReadPolicy and ReadEnabledState
        /// dereference it. Check HasPolicy before calling them.
        /// </summary>
        private RegistryKey key;
        private RegistryKey userKey;

        private const string DA_ENABLE_CERT_ENROLLER = "EnableCertEnroller";
        private const string DA_ENABLE_CERT_ENROLLER_NO_TPM = "EnableCertEnrollerWhenNoTPM";

        private const string DA_ENABLE_FOR_USER = "EnableForUser";
        private const string DA_USER_ACCEPT_PRIVACY = "AcceptedPrivacy";
        private const string DA_NONMOBILE_PREVIOUSRUN_USER = "NonMobilePreviousRun";

        /// <summary>
        /// Bits combine. A mobile PC with only a TPM protector that is fully encrypted and
        /// protected ends as IsMobilePc | MobilePcNoPin, which is 0x6.
        /// </summary>
        [Flags]
        public enum DaBitLockerState
        {
            Compliant       = 0x1,
            IsMobilePc      = 0x2,
            MobilePcNoPin   = 0x4,
            Suspended       = 0x8,
            Encrypting      = 0x10,
            NoBitLocker     = 0x20,
            NotInstalled   = 0x40,
        };
        
        private const int WAIT_OBJECT_0 = 0;
        private const int INFINITE = -1;
        /// <summary>
        /// Predefined root handle value. WatchKey converts it with unchecked to a negative int so
        /// that IntPtr sign-extends it, matching how the platform defines predefined keys.
        /// </summary>
        private const long HKEY_LOCAL_MACHINE = 0x80000002;
        
        /// <summary>
        /// Filter that reports changes to values only, not the creation or deletion of subkeys.
        /// </summary>
        private const long REG_NOTIFY_CHANGE_LAST_SET = 4;

        public bool ManageNrpt
        {
            get { return manageNrpt; }
        }

        public bool Enabled
        {
            get { return enabled; }
        }

        public bool EnabledNoTPM
        {
            get { return enabledNoTPM; }
        }

        public int CertificateAgeLimit
        {
            get { return certificateAgeLimit; }
        }

        public string UserCertificateTemplate
        {
            get { return userCertificateTPMTemplate; }
        }

        public string[] UserCertificateTemplateEKU
        {
            get { return userCertificateTPMTemplateEKU; }
        }

        public string UserCertificateTemplateOID
        {
            get { return userCertificateTPMTemplateOID; }
        }
        
        public string MachineCertificateTemplate
        {
            get { return machineCertificateTPMTemplate; }
        }

        public string[] MachineCertificateTemplateEKU
        {
            get { return machineCertificateTPMTemplateEKU; }
        }

        public string MachineCertificateTemplateOID
        {
            get { return machineCertificateTPMTemplateOID; }
        }

        public string[] RACertificateEkus
        {
            get { return raCertificateEkus; }
        }

        public bool EnabledForUser
        {
            get { return enabledForUser; }
        }

        /// <summary>
        /// The machine key stays null if it is missing. Creating the user key may fail, and userKey
        /// is then left null, which ReadEnabledState reads as disabled for the user.
        /// </summary>
        public Configuration()
        {
            key = Registry.LocalMachine.OpenSubKey(DA_REGISTRY_KEY);
            try 
            {
                userKey = Registry.CurrentUser.CreateSubKey(DA_USER_REGISTRY_KEY);
            } 
            catch
            {
                userKey = null;
            }
        }

        /// <summary>
        /// Only tests whether the policy key exists, without reading any value.
        /// </summary>
        public static bool HasPolicy()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(DA_REGISTRY_KEY);
            return key != null;
        }

        public static void SetUserEnableState(bool enabled)
        {
            // Stored as 1 or 0 so that GetUserEnableState and ReadEnabledState can treat any
            // nonzero number as enabled.
            int intEnabled = enabled ? 1 : 0;

            RegistryKey userKey = Registry.CurrentUser.CreateSubKey(DA_USER_REGISTRY_KEY);
            userKey.SetValue(DA_ENABLE_FOR_USER, intEnabled);
        }

        public static bool GetUserEnableState()
        {
            int intEnabled;

            RegistryKey userKey = Registry.CurrentUser.CreateSubKey(DA_USER_REGISTRY_KEY);

            // A value never written counts as enabled.
            int defaultValue = 1;
            intEnabled = Convert.ToInt32(userKey.GetValue(DA_ENABLE_FOR_USER, defaultValue));

            return intEnabled != 0;
        }

        public static void SetUserPrivacyAcceptState(bool accept)
        {
            int intAccept = accept ? 1 : 0;

            RegistryKey userKey = Registry.CurrentUser.CreateSubKey(DA_USER_REGISTRY_KEY);
            userKey.SetValue(DA_USER_ACCEPT_PRIVACY, intAccept);
        }

        public static bool GetUserPrivacyAcceptState()
        {
            int intAccept;

            RegistryKey userKey = Registry.CurrentUser.CreateSubKey(DA_USER_REGISTRY_KEY);

            // Privacy counts as not accepted until SetUserPrivacyAcceptState has stored a nonzero
            // value.
            int defaultValue = 0;
            intAccept = Convert.ToInt32(userKey.GetValue(DA_USER_ACCEPT_PRIVACY, defaultValue));

            return intAccept != 0;
        }

        public static void SetUserNonMobilePreviousRun()
        {
            RegistryKey userKey = Registry.CurrentUser.CreateSubKey(DA_USER_REGISTRY_KEY);
            // Only ever writes 1. This class has no call that sets the flag back to 0.
            userKey.SetValue(DA_NONMOBILE_PREVIOUSRUN_USER, 1, RegistryValueKind.DWord);
        }

        public static bool GetUserNonMobilePreviousRun()
        {
            RegistryKey userKey = Registry.CurrentUser.CreateSubKey(DA_USER_REGISTRY_KEY);
            int value = Convert.ToInt32(userKey.GetValue(DA_NONMOBILE_PREVIOUSRUN_USER, 0));
            return value != 0;
        }

        /// <summary>
        /// Builds the flag set for one Win32_EncryptableVolume in three steps: protection status,
        /// then key protector types together with the platform role, then conversion status. Any
        /// WMI call with a nonzero return code returns NoBitLocker alone, dropping the flags
        /// gathered so far.
        /// </summary>
        private static DaBitLockerState CheckVolume(ManagementObject evObj)
        {
            DaBitLockerState state = DaBitLockerState.NoBitLocker;
            object[] outputParams = null;

            uint ProtectionStatus = (uint) evObj["ProtectionStatus"];

            // if protection is unknown we bail out since it's really acting like it's off.
            if (BitLockerProtectionStatus_Unknown == ProtectionStatus)
            {
                // Unknown protection is treated the same as no BitLocker.
                return DaBitLockerState.NoBitLocker;
            }

            //
            //  Now check the protector type
            //
            outputParams = new object[2];
            // InvokeMethod with an object array maps the elements to the method's parameters in
            // order and writes the outputs back into the array. Slot 0 is the input, and slot 1
            // receives the array of protector IDs.
            outputParams[0] = 0;

            if (0 != (uint) evObj.InvokeMethod("GetKeyProtectors", outputParams))
            {
                return DaBitLockerState.NoBitLocker;
            }

            string[] keyIDs = (string[]) outputParams[1];

            if (keyIDs == null)
            {
                return DaBitLockerState.NoBitLocker;
            }

            // A mobile platform role changes how a TPM-only protector is judged below.
            if (PlatformRoleMobile == PowerDeterminePlatformRole()) 
            {
                state = DaBitLockerState.IsMobilePc;
            }

            bool fFoundTpmKeyType = false;

            // Stops at the first TPM-based protector. A volume with, for example, only a numeric
            // password protector never gains Compliant.
            for (int i = 0; i < keyIDs.Length && !fFoundTpmKeyType; i++)
            {
                outputParams[0] = keyIDs[i];
                if (0 != (uint) evObj.InvokeMethod("GetKeyProtectorType", outputParams))
                {
                    return DaBitLockerState.NoBitLocker;
                }

                uint ProtectorType = (uint) outputParams[1];

                switch (ProtectorType)
                {
                    // TPM without a PIN is compliant only on a non-mobile machine. On a mobile PC
                    // it sets MobilePcNoPin instead.
                    case BitLockerKeyProtectorType_Tpm:
                        if ((state & DaBitLockerState.IsMobilePc) != 0)
                        {
                            state |= DaBitLockerState.MobilePcNoPin;
                        }
                        else
                        {
                            state |= DaBitLockerState.Compliant;
                        }
                        fFoundTpmKeyType = true;
                        break;

                    case BitLockerKeyProtectorType_TpmAndPin:
                    case BitLockerKeyProtectorType_TpmAndPinAndStartupKey:
                        state |= DaBitLockerState.Compliant;
                        fFoundTpmKeyType = true;
                        break;
                }
            }

            //
            //  Next we make sure the drive is really active and protecting the system
            //
            outputParams[0] = 0;
            // Both slots are reset before the array is reused, because GetConversionStatus writes
            // its conversion status into slot 0.
            outputParams[1] = 0;

            if (0 != (uint) evObj.InvokeMethod("GetConversionStatus", outputParams))
            {
                return DaBitLockerState.NoBitLocker;
            }

            // A desktop with a TPM and PIN protector that is still encrypting goes from Compliant
            // (0x1) to Encrypting (0x10).
            if (BitLockerConversionStatus_EncryptionInProgress == (uint) outputParams[0])
            {
                state &= (~DaBitLockerState.Compliant);
                state |= DaBitLockerState.Encrypting;

            }
            else if (BitLockerConversionStatus_FullyDecrypted == (uint) outputParams[0])
            {
                // Fully decrypted keeps any mobile bits and adds NoBitLocker. For example, 0x6
                // becomes 0x26.
                state &= (~DaBitLockerState.Compliant);
                state |= DaBitLockerState.NoBitLocker;
            }
            else if (BitLockerConversionStatus_FullyEncrypted != (uint) outputParams[0])
            {
                // covers encryption paused OR decryption paused OR DEcryption in progress
                state &= (~DaBitLockerState.Compliant);
                // Any status other than encrypting, fully decrypted or fully encrypted ends here
                // as Suspended.
                state |= DaBitLockerState.Suspended;
            }
            else if (ProtectionStatus == BitLockerProtectionStatus_Off)
            {
                // fully encrypted volume with protection turned off
                state &= (~DaBitLockerState.Compliant);
                // Reached only for a fully encrypted volume, so Off here means protection is
                // paused on encrypted data.
                state |= DaBitLockerState.Suspended;
            }

            return state;
        }
            

        /// <summary>
        /// Enumerates the encryptable volumes and returns the first one whose DriveLetter begins
        /// with the same character as the SystemDrive variable. A ManagementException from
        /// GetInstances sets isNotInstalled and returns null. If no volume matches, null is
        /// returned and the flag stays false.
        /// </summary>
        public static ManagementObject GetSysVolObj(out Boolean isNotInstalled)
        {
            ManagementObjectCollection resultCollection = null;
            isNotInstalled = false;

            string envSysDrv = System.Environment.GetEnvironmentVariable("SystemDrive");

            ManagementClass cls = new ManagementClass("/root/CIMv2/Security/MicrosoftVolumeEncryption:Win32_EncryptableVolume");
            if (null == cls)
            {
                return null;
            }

            try
            {
                resultCollection = cls.GetInstances();
            }
            catch (System.Management.ManagementException)
            {
                isNotInstalled = true;
                return null;
            }

            foreach (ManagementObject volume in resultCollection)
            {
                string drvLtr = (string) volume.GetPropertyValue("DriveLetter");

                // Volumes without a drive letter are skipped before their first character is read.
                if (!String.IsNullOrEmpty(drvLtr) && 0 == System.StringComparer.CurrentCultureIgnoreCase.Compare(envSysDrv[0], drvLtr[0]))
                {
                    return volume;
                }
            }
            return null;
        }

        /// <summary>
        /// NotInstalled is added only when WMI enumeration threw. A missing system volume gives
        /// NoBitLocker alone, and otherwise CheckVolume decides.
        /// </summary>
        public static DaBitLockerState IsBitLockerCompliant()
        {
            bool isNotInstalled = false;
            ManagementObject sysVolObj = GetSysVolObj(out isNotInstalled);

            if ( null == sysVolObj )
            {
                if (isNotInstalled)
                {
                    return DaBitLockerState.NoBitLocker | DaBitLockerState.NotInstalled;
                }
                else
                {
                    return DaBitLockerState.NoBitLocker;
                }
            }
            return CheckVolume(sysVolObj);
        }

        /// <summary>
        /// Re-enables key protectors and resumes conversion, then rechecks the volume and calls
        /// Encrypt if it still reports Suspended. Returns false when no volume is found or when any
        /// step returns a nonzero code, and skips the steps after it.
        /// </summary>
        public static Boolean UnPauseBitLocker()
        {
            bool isNotInstalled = false;
            ManagementObject sysVolObj = GetSysVolObj(out isNotInstalled);

            if (null == sysVolObj)
            {
                return false;
            }

            // protectors
            object[] parms = {};
            // An empty array passes no arguments, so EnableKeyProtectors and ResumeConversion run
            // with their defaults.
            if (0 != (uint) sysVolObj.InvokeMethod("EnableKeyProtectors", parms))
            {
                return false;
            }

            // Resume conversion
            if (0 != (uint) sysVolObj.InvokeMethod("ResumeConversion", parms))
            {
                return false;
            }

            DaBitLockerState state = CheckVolume(sysVolObj);

            // Turn Encryption on
            if (DaBitLockerState.Suspended == (DaBitLockerState.Suspended & state))
            {
                parms = new object[] {0};
                if (0 != (uint) sysVolObj.InvokeMethod("Encrypt", parms) )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first string of the multi-string OID value cached under the template's name
        /// in the current user's cache. Throws ConfigurationException when that subkey is absent.
        /// </summary>
        private string GetTemplateOID(string templateName)
        {
            var certificateCacheKey = Registry.CurrentUser.OpenSubKey(DA_CERTIFICATE_TEMPLATE_CACHE + templateName);
            if (certificateCacheKey == null)
            {
                throw new ConfigurationException("Missing template information in registry");
            }
            var certificateCacheKeyVal = (String[]) certificateCacheKey.GetValue(DA_CERTIFICATE_TEMPLATE_OID_VAL);

            return certificateCacheKeyVal[0];
        }

        /// <summary>
        /// Reloads every policy field from the machine key. The EKU casts expect multi-string
        /// values, so a value of another kind throws InvalidCastException.
        /// </summary>
        public void ReadPolicy()
        {
            string[] defaultValue = new string[] { DA_DEFAULT_RA_EKU1, DA_DEFAULT_RA_EKU2 };
            raCertificateEkus = (string[])key.GetValue(DA_REGISTRY_RA_EKU, defaultValue);
            userCertificateTPMTemplate = key.GetValue(DA_REGISTRY_USER_TEMPLATE, DA_DEFAULT_USER_TEMPLATE_NAME).ToString();
            machineCertificateTPMTemplate = key.GetValue(DA_REGISTRY_MACHINE_TEMPLATE, DA_DEFAULT_MACHINE_TEMPLATE_NAME).ToString();
            
            defaultValue = new string[] { DA_DEFAULT_USER_TEMPLATE_EKU, String.Empty };
            userCertificateTPMTemplateEKU = (string[]) key.GetValue(DA_REGISTRY_USER_TEMPLATE_EKU, defaultValue);
            
            defaultValue = new string[] { DA_DEFAULT_MACHINE_TEMPLATE_EKU, String.Empty };
            machineCertificateTPMTemplateEKU = (string[])key.GetValue(DA_REGISTRY_MACHINE_TEMPLATE_EKU, defaultValue);
            
            userCertificateTPMTemplateOID = key.GetValue(DA_REGISTRY_USER_TEMPLATE_OID, DA_DEFAULT_USER_TEMPLATE_OID).ToString();
            
            machineCertificateTPMTemplateOID = key.GetValue(DA_REGISTRY_MACHINE_TEMPLATE_OID, DA_DEFAULT_MACHINE_TEMPLATE_OID).ToString();

            // A missing value gives 168. Convert.ToInt32 also accepts a string value that parses
            // as a number.
            certificateAgeLimit = Convert.ToInt32(key.GetValue(DA_REGISTRY_CERT_AGE, 168));

            // The enabled flags are refreshed here as well, so a change picked up by the watcher
            // also updates Enabled, EnabledNoTPM and EnabledForUser.
            ReadEnabledState();

            // ManageNrpt is off unless the value is present and nonzero.
            int defaultEnableValue = 0;
            int intManageNrptValue = Convert.ToInt32(key.GetValue(DA_REGISTRY_MANAGE_NRPT, defaultEnableValue));
            manageNrpt = intManageNrptValue != 0;
        }

        /// <summary>
        /// Each machine flag is true for any value other than 0, so EnableCertEnroller set to 2
        /// still enables it. The user flag defaults to 1 when absent.
        /// </summary>
        public void ReadEnabledState()
        {
            int defaultEnableValue = 0;
            int intEnabled = Convert.ToInt32(key.GetValue(DA_ENABLE_CERT_ENROLLER, defaultEnableValue));
            enabled = intEnabled != defaultEnableValue;

            intEnabled = Convert.ToInt32(key.GetValue(DA_ENABLE_CERT_ENROLLER_NO_TPM, defaultEnableValue));
            enabledNoTPM = intEnabled != defaultEnableValue;

            if ( userKey != null )
            {
                defaultEnableValue = 1;            
                intEnabled = Convert.ToInt32(userKey.GetValue(DA_ENABLE_FOR_USER, defaultEnableValue));
                enabledForUser = intEnabled != 0;
            }
            else
            {
                enabledForUser = false;
            }
        }

        /// <summary>
        /// Loops for the life of the process. Each pass opens a new handle to the policy key and
        /// arms a one-shot asynchronous notification covering the key and its subkeys. It then
        /// blocks until the event fires, rereads policy, and closes both handles. The notification
        /// is armed again on every pass because it fires only once.
        /// </summary>
        private void WatchKey()
        {
            while (true)
            {
                IntPtr nativeHandle = CreateEvent(IntPtr.Zero, false, false, null);
                IntPtr hNewKey;
                RegOpenKey(new IntPtr(unchecked((int)HKEY_LOCAL_MACHINE)), DA_REGISTRY_KEY, out hNewKey);                
                RegNotifyChangeKeyValue(hNewKey, true, (int)REG_NOTIFY_CHANGE_LAST_SET, nativeHandle, true);
                WaitForSingleObject(nativeHandle, INFINITE);
                // Runs on the watcher thread while other threads may read the properties. The
                // fields are replaced one at a time.
                ReadPolicy();
                CloseHandle(nativeHandle);
                RegCloseKey(hNewKey);
            }
        }

        /// <summary>
        /// Policy is loaded synchronously, so the properties are filled when this returns. As a
        /// background thread, the watcher does not keep the process alive.
        /// </summary>
        public void Initialize()
        {
            ReadPolicy();
            var watchThread = new Thread(WatchKey);
            watchThread.IsBackground = true;
            watchThread.Start();
        }

        /// <summary>
        /// Platform role value for a mobile PC, compared with PowerDeterminePlatformRole's result
        /// in CheckVolume.
        /// </summary>
        public static int PlatformRoleMobile = 2;

        [System.Runtime.InteropServices.DllImport("PowrProf.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        public static extern int PowerDeterminePlatformRole();

        public delegate void ConfigurationChange();
    }
}

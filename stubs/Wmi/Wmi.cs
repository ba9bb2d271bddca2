// Stand-in for WMI's BitLocker provider (System.Management, class Win32_EncryptableVolume), which Mono lacks.
// The volumes are read from the text file named by BITLOCKER_VOLUMES, one a line:
// drive letter, ProtectionStatus, ConversionStatus, the key protectors' types comma-separated ("C: 1 1 1,3").
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }

    public class ManagementObjectCollection : ReadOnlyCollection<ManagementObject>
    {
        internal ManagementObjectCollection(IList<ManagementObject> volumes)
            : base(volumes)
        {
        }
    }

    public class ManagementClass
    {
        private readonly string m_path;

        public ManagementClass(string path)
        {
            m_path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            string file = Environment.GetEnvironmentVariable("BITLOCKER_VOLUMES");
            if (!String.Equals(m_path.TrimStart('/'), "root/CIMv2/Security/MicrosoftVolumeEncryption:Win32_EncryptableVolume", StringComparison.OrdinalIgnoreCase)
                || file == null || !File.Exists(file))
            {
                throw new ManagementException("Invalid class");
            }

            var volumes = new List<ManagementObject>();
            string[] lines = File.ReadAllLines(file);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length > 0)
                {
                    volumes.Add(new ManagementObject(file, i, lines[i]));
                }
            }
            return new ManagementObjectCollection(volumes);
        }
    }

    public class ManagementObject
    {
        private readonly string m_file;
        private readonly int m_line;
        private readonly string m_driveLetter;
        private uint m_protectionStatus;
        private uint m_conversionStatus;
        private readonly string[] m_protectors;

        internal ManagementObject(string file, int line, string text)
        {
            string[] fields = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            m_file = file;
            m_line = line;
            m_driveLetter = fields[0];
            m_protectionStatus = UInt32.Parse(fields[1]);
            m_conversionStatus = UInt32.Parse(fields[2]);
            m_protectors = fields.Length > 3 ? fields[3].Split(',') : new string[0];
        }

        public object this[string name]
        {
            get { return GetPropertyValue(name); }
        }

        public object GetPropertyValue(string name)
        {
            switch (name)
            {
                case "DriveLetter":
                    return m_driveLetter;
                case "ProtectionStatus":
                    return m_protectionStatus;
                case "ConversionStatus":
                    return m_conversionStatus;
            }
            throw new ManagementException("Not found: " + name);
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            switch (methodName)
            {
                case "GetKeyProtectors":
                    var ids = new string[m_protectors.Length];
                    for (int i = 0; i < ids.Length; i++)
                    {
                        ids[i] = "{" + i + "}";
                    }
                    args[1] = ids;
                    break;
                case "GetKeyProtectorType":
                    args[1] = UInt32.Parse(m_protectors[Int32.Parse(((string)args[0]).Trim('{', '}'))]);
                    break;
                case "GetConversionStatus":
                    args[0] = m_conversionStatus;
                    args[1] = m_conversionStatus == 1 ? 100u : 0u;
                    break;
                case "EnableKeyProtectors":
                    m_protectionStatus = 1;
                    Save();
                    break;
                case "ResumeConversion":
                    if (m_conversionStatus == 4 || m_conversionStatus == 5)
                    {
                        m_conversionStatus -= 2;
                    }
                    Save();
                    break;
                case "Encrypt":
                    if (m_conversionStatus != 1)
                    {
                        m_conversionStatus = 2;
                    }
                    Save();
                    break;
                default:
                    throw new ManagementException("Invalid method: " + methodName);
            }
            return 0u;
        }

        private void Save()
        {
            string[] lines = File.ReadAllLines(m_file);
            lines[m_line] = String.Format("{0} {1} {2} {3}", m_driveLetter, m_protectionStatus, m_conversionStatus, String.Join(",", m_protectors));
            File.WriteAllLines(m_file, lines);
        }
    }
}

using System;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace CertLib.Tests
{
    public class ConfigurationTests : IDisposable
    {
        private readonly RegistryKey m_policy = Registry.LocalMachine.CreateSubKey(Configuration.DA_REGISTRY_KEY);

        public ConfigurationTests()
        {
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft IT\\DACertMgr", false);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Configuration.DA_REGISTRY_KEY);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Microsoft IT\\DACertMgr", false);
        }

        [Fact]
        public void ReadsPolicyAndDefaults()
        {
            m_policy.SetValue("TpmUserCertTemplateName", "UserTemplate");
            m_policy.SetValue("CertAgeForReenroll", 24);
            m_policy.SetValue("EnableCertEnroller", 1);
            m_policy.SetValue("ManageNRPT", 1);
            Configuration.SetUserEnableState(false);

            Assert.True(Configuration.HasPolicy());
            var configuration = new Configuration();
            configuration.ReadPolicy();
            Assert.Equal("UserTemplate", configuration.UserCertificateTemplate);
            Assert.Equal(24, configuration.CertificateAgeLimit);
            Assert.True(configuration.Enabled);
            Assert.True(configuration.ManageNrpt);
            Assert.False(configuration.EnabledNoTPM);
            Assert.False(configuration.EnabledForUser);
            Assert.Equal("BRIVIVELDirectAccess-MachineAuth-TPM", configuration.MachineCertificateTemplate);
            Assert.Equal(new[] { "1.3.6.1.4.1.311.42.2.1", "1.3.6.1.4.1.311.20.2.2" }, configuration.RACertificateEkus);
            Assert.Equal(new[] { "1.3.6.1.4.1.311.21.8.7587021.751874.11030412.6202749.3702260.207.3678074.13254096", "" },
                         configuration.MachineCertificateTemplateEKU);
        }

        [Fact]
        public void KeepsUserSettings()
        {
            Assert.True(Configuration.GetUserEnableState());
            Assert.False(Configuration.GetUserPrivacyAcceptState());
            Assert.False(Configuration.GetUserNonMobilePreviousRun());

            Configuration.SetUserEnableState(false);
            Configuration.SetUserPrivacyAcceptState(true);
            Configuration.SetUserNonMobilePreviousRun();
            Assert.False(Configuration.GetUserEnableState());
            Assert.True(Configuration.GetUserPrivacyAcceptState());
            Assert.True(Configuration.GetUserNonMobilePreviousRun());
        }

        [Fact]
        public void WatchesPolicyChanges()
        {
            m_policy.SetValue("EnableCertEnroller", 0);
            m_policy.Flush();
            var configuration = new Configuration();
            configuration.Initialize();
            Assert.False(configuration.Enabled);

            // until the watch thread waits on the key, a change can come before it
            for (int i = 0; i < 50 && !configuration.Enabled; i++)
            {
                m_policy.SetValue("EnableCertEnroller", 1);
                m_policy.Flush();
                Thread.Sleep(100);
            }
            Assert.True(configuration.Enabled);
        }
    }
}

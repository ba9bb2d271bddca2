using System;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace CertLib.Tests
{
    public class ConfigurationTests : IDisposable
    {
        private readonly RegistryKey m_policy = Registry.LocalMachine.CreateSubKey(Configuration.DA_REGISTRY_KEY);

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(Configuration.DA_REGISTRY_KEY);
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

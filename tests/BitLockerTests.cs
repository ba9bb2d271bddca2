using System;
using System.IO;
using Xunit;
using State = CertLib.Configuration.DaBitLockerState;

namespace CertLib.Tests
{
    public class BitLockerTests
    {
        private readonly string m_volumes = Path.GetTempFileName();
        private readonly string m_powerSupplies = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        public BitLockerTests()
        {
            Environment.SetEnvironmentVariable("SystemDrive", "C:");
            Environment.SetEnvironmentVariable("BITLOCKER_VOLUMES", m_volumes);
            Environment.SetEnvironmentVariable("POWER_SUPPLY_DIR", m_powerSupplies);
        }

        // on a desktop, CheckVolume keeps the NoBitLocker that it starts from beside what it finds
        [Theory]
        [InlineData("C: 1 1 4", false, State.NoBitLocker | State.Compliant)]
        [InlineData("C: 1 1 1", true, State.IsMobilePc | State.MobilePcNoPin)]
        [InlineData("C: 1 2 4", false, State.NoBitLocker | State.Encrypting)]
        [InlineData("C: 0 1 3,4", false, State.NoBitLocker | State.Suspended)]
        public void ChecksSystemVolume(string volume, bool mobile, State expected)
        {
            File.WriteAllText(m_volumes, "D: 0 0\n" + volume + "\n");
            File.WriteAllText(Directory.CreateDirectory(Path.Combine(m_powerSupplies, "BAT0")).FullName + "/type", mobile ? "Battery\n" : "Mains\n");
            Assert.Equal(expected, Configuration.IsBitLockerCompliant());
        }

        [Fact]
        public void UnPausesSuspendedVolume()
        {
            File.WriteAllText(m_volumes, "D: 0 0\nC: 0 1 3,4\n");
            Assert.True(Configuration.UnPauseBitLocker());
            Assert.Equal(State.NoBitLocker | State.Compliant, Configuration.IsBitLockerCompliant());
        }

        [Fact]
        public void NoBitLockerProvider()
        {
            Environment.SetEnvironmentVariable("BITLOCKER_VOLUMES", m_volumes + ".missing");
            Assert.Equal(State.NoBitLocker | State.NotInstalled, Configuration.IsBitLockerCompliant());
        }
    }
}

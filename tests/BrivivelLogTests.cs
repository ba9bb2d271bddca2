using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CertLib.Tests
{
    public class BrivivelLogTests
    {
        [Fact]
        public void WritesEvents()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            new BrivivelLog().LogEvent(BrivivelLog.EventId.UserEnrollFail, EventLogEntryType.Error, "enrollment failed");
            BrivivelLog.LogOneEvent(BrivivelLog.EventId.Success, EventLogEntryType.Information, "enrolled");

            var entries = new EventLog(BrivivelLog.LogName).Entries;
            Assert.Equal(2, entries.Count);
            Assert.Equal((long)BrivivelLog.EventId.UserEnrollFail, entries[0].InstanceId);
            Assert.Equal(EventLogEntryType.Error, entries[0].EntryType);
            Assert.Equal("enrollment failed", entries[0].Message);
            Assert.Equal((long)BrivivelLog.EventId.Success, entries[1].InstanceId);
            Assert.Equal(EventLogEntryType.Information, entries[1].EntryType);
            Assert.Equal("enrolled", entries[1].Message);
        }
    }
}

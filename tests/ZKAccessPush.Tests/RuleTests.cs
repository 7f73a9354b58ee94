using System;
using Xunit;
using ZKAccessPush.Core;
using ZKAccessPush.Core.Helpers;

namespace ZKAccessPush.Tests
{
    /// <summary>
    /// The test config turns slave devices on and takes stamp types per device; ServiceFixture
    /// writes the mapping files.
    /// </summary>
    [Collection("service")]
    public class RuleTests
    {
        private readonly ServiceFixture service;

        public RuleTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void StampTypeComesFromTheDeviceListAndIgnoredDevicesTakeEveryUpload()
        {
            Assert.Equal(AttendanceStampType.Ignore, Repository.Instance().GetAttendanceStampType("IGN1"));
            Assert.Equal(AttendanceStampType.Use, Repository.Instance().GetAttendanceStampType("USE1"));
            Assert.Equal(AttendanceStampType.Use, Repository.Instance().GetAttendanceStampType("UNLISTED"));

            Repository.Instance().UpdateDeviceStampInfo("IGN1", "ATTLOG", 50);
            Assert.Contains("\r\nAttStamp=2147483646\r\n", service.Get("iclock/cdata?SN=IGN1&options=all&pushver=2.4.1&language=69"));

            // The two uploads come within a second, and each gets its own queue file.
            var body = "7\t2026-12-13 09:00:00\t0\t1\t0\t0\n";
            service.Post("iclock/cdata?SN=IGN1&table=ATTLOG&Stamp=1", body);
            service.Post("iclock/cdata?SN=IGN1&table=ATTLOG&Stamp=1", body);
            Assert.Equal(2, WebJobTests.Lines(Repository.Instance().MainFilename, "IGN1").Length);
        }

        [Fact]
        public void DirectionComesFromTheStateMapOrTheSlaveMapByVerifyMode()
        {
            var repository = Repository.Instance();
            // Face, fingerprint and unknown modes are the master device: the state map applies.
            Assert.Equal("2", repository.GetDirection("1", "111", "SLAVE1"));
            Assert.Equal("2", repository.GetDirection("1", "110", "SLAVE1"));
            Assert.Equal("1", repository.GetDirection("4", "1", "SLAVE1"));
            Assert.Equal("1", repository.GetDirection("99", "1", "SLAVE1"));
            // Card, QR and vein modes are the slave device: its serial's entry, else the global value.
            Assert.Equal("3", repository.GetDirection("1", "101", "SLAVE1"));
            Assert.Equal("3", repository.GetDirection("1", "112", "SLAVE1"));
            Assert.Equal("9", repository.GetDirection("1", "113", "OTHER"));
        }

        [Fact]
        public void DaylightSavingDateIsSentWithMonthAndDayFromZero()
        {
            Assert.Equal("0B1E0300", new DateTime(2026, 12, 31, 3, 0, 0).DSTDateTimeToHex());
        }

        [Fact]
        public void LineWithFewerThanSixFieldsIsSkipped()
        {
            service.Post("iclock/cdata?SN=DEV2&table=ATTLOG&Stamp=2",
                "5\t2026-12-13 10:00:00\t0\t1\t0\n6\t2026-12-13 10:05:00\t0\t1\t0\t0\n");

            Assert.Equal(new[] { "1;2612131005;0000000006;DEV2" }, WebJobTests.Lines(Repository.Instance().MainFilename, "DEV2"));
        }
    }
}

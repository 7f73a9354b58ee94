/*
 * Exercises the device-facing iclock endpoints through the shared fixture: ping, the options
 * reply, ATTLOG uploads, the command poll and the command-result post. The upload tests check what
 * each request leaves behind: the stored stamp, the lines in the main and mirror text files, and
 * the queue files. Lines narrows a file to one device's lines, so rows that other tests write into
 * the same shared files are ignored.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using Xunit;
using ZKAccessPush.Core;
using ZKAccessPush.Core.Helpers;

namespace ZKAccessPush.Tests
{
    [Collection("service")]
    public class WebJobTests
    {
        private readonly ServiceFixture service;

        public WebJobTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void PingAnswersHello()
        {
            Assert.Equal("hello from web server", service.Get("iclock/ping"));
        }

        [Fact]
        public void OptionsCarryTheStoredAttendanceStamp()
        {
            // The stamp is stored first, so the options reply carries 77 as AttStamp, while the
            // other stamps keep the fixed value 2147483646.
            Repository.Instance().UpdateDeviceStampInfo("OPT1", "ATTLOG", 77);

            Assert.Equal("GET OPTION FROM:OPT1\r\nAttStamp=77\r\nOpStamp=2147483646\r\nPhotoStamp=2147483646\r\n" +
                "ErrorDelay=3\r\nDelay=15\r\nTransTimes=00:00;14:05\r\nTransInterval=1\r\nTransFlag=1000000000000\r\n" +
                "Realtime=1\r\nEncrypt=0\r\nTimeZone=2\r\n",
                service.Get("iclock/cdata?SN=OPT1&options=all&pushver=2.4.1&language=69"));
        }

        [Fact]
        public void AttendanceUploadIsStampedWrittenAndQueuedOnce()
        {
            // A snapshot taken before posting, so the new queue file can be found by difference
            // even while other tests' files are present.
            var queued = FileManager.GetQueueFiles().ToList();
            var upload = "iclock/cdata?SN=DEV1&table=ATTLOG&Stamp=5";
            var body = "42\t2026-12-13 08:07:09\t0\t1\t0\t0\n43\t2026-12-13 17:01:00\t1\t1\t0\t0\n";

            Assert.Equal("OK", service.Post(upload, body));
            Assert.Equal(5, Repository.Instance().ReadDeviceStampInfo()["DEV1-ATTLOG"].StampValue);
            // Worked example for the first punch: status 0 becomes the leading 1, the time
            // 2026-12-13 08:07:09 becomes 2612130807 with the seconds dropped, user 42 becomes
            // 0000000042, and DEV1 becomes its mapped name NORTHGATE-ENTRANCE.
            var expected = new[] { "1;2612130807;0000000042;NORTHGATE-ENTRANCE", "2;2612131701;0000000043;NORTHGATE-ENTRANCE" };
            Assert.Equal(expected, Lines(Repository.Instance().MainFilename, "NORTHGATE-ENTRANCE"));
            Assert.Equal(expected, Lines(Repository.Instance().MirrorFilename, "NORTHGATE-ENTRANCE"));
            var queueFile = Assert.Single(FileManager.GetQueueFiles().Except(queued));
            Assert.Equal(new[] { "42", "43" }, FileManager.GetAttendanceItemsFromQueueFile(queueFile).Select(item => item.UserId));

            // Posting the same upload a second time is still answered OK, but it adds no lines to
            // the main file and no second queue file.
            Assert.Equal("OK", service.Post(upload, body));
            Assert.Equal(expected, Lines(Repository.Instance().MainFilename, "NORTHGATE-ENTRANCE"));
            Assert.Single(FileManager.GetQueueFiles().Except(queued));

            // The single-digit hour makes the upload fail, and Post turns the failure status into
            // HttpRequestException; the stored stamp stays at 5 rather than taking 6.
            Assert.Throws<HttpRequestException>(() => service.Post("iclock/cdata?SN=DEV1&table=ATTLOG&Stamp=6", "44\t2026-12-13 8:07:09\t0\t1\t0\t0\n"));
            Assert.Equal(5, Repository.Instance().ReadDeviceStampInfo()["DEV1-ATTLOG"].StampValue);
        }

        [Fact]
        public void UploadThatFailsWhileWritingLeavesTheFileFreeForTheNext()
        {
            // The user id A8 is not numeric, so this upload fails; the next upload from the same
            // device must still be written, which shows the failure leaves the output file usable.
            Assert.Throws<HttpRequestException>(() => service.Post("iclock/cdata?SN=DEV3&table=ATTLOG&Stamp=2", "A8\t2026-12-13 09:30:00\t0\t1\t0\t0\n"));

            Assert.Equal("OK", service.Post("iclock/cdata?SN=DEV3&table=ATTLOG&Stamp=2", "8\t2026-12-13 09:30:00\t0\t1\t0\t0\n"));
            Assert.Equal(new[] { "1;2612130930;0000000008;DEV3" }, Lines(Repository.Instance().MirrorFilename, "DEV3"));
        }

        [Fact]
        public void CommandsSetDaylightSaving()
        {
            // The expected reply is four SET OPTION commands under ID 40, with the daylight-saving
            // start and end taken from the same static Repository methods the service uses.
            Assert.Equal("C:ID40:SET OPTION DaylightSavingTimeOn=1\nC:ID40:SET OPTION DLSTMode=0\n" +
                $"C:ID40:SET OPTION DaylightSavingTime={Repository.GetDSTDaylightSavingTime()}\n" +
                $"C:ID40:SET OPTION StandardTime={Repository.GetDSTStandardTime()}\n",
                service.Get("iclock/getrequest?SN=DEV1"));
        }

        [Fact]
        public void CommandResultsAreAcknowledged()
        {
            Assert.Equal("OK", service.Post("iclock/devicecmd?SN=DEV1", "ID=40&Return=0&CMD=SET OPTION"));
        }

        /// <summary>
        /// Matches on the suffix ";device", so a name that only ends with the given text would also
        /// match; File.ReadAllLines throws when the file is missing.
        /// </summary>
        internal static string[] Lines(string filename, string device)
        {
            return File.ReadAllLines(filename).Where(line => line.EndsWith(";" + device)).ToArray();
        }
    }
}

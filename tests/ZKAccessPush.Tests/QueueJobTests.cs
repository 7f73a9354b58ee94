using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using ZKAccessPush.Core;
using ZKAccessPush.Core.Helpers;

namespace ZKAccessPush.Tests
{
    [Collection("service")]
    public class QueueJobTests
    {
        private readonly ServiceFixture service;

        public QueueJobTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Runs the polling timer until done holds or the time is up.
        /// </summary>
        private static void PollUntil(Func<bool> done, int timeoutMilliseconds)
        {
            // EndPolling in the finally block stops the timer even when done throws, so it does
            // not keep running into later tests.
            Repository.Instance().StartPolling();
            try
            {
                var clock = Stopwatch.StartNew();
                // When the timeout passes, the loop simply stops without failing; the assertions
                // that follow decide the outcome.
                while (!done() && clock.ElapsedMilliseconds < timeoutMilliseconds)
                    Thread.Sleep(100);
            }
            finally
            {
                Repository.Instance().EndPolling();
            }
        }

        [Fact]
        public void QueuedPunchIsStoredIntoDboIoOnTheNextTick()
        {
            service.Post("iclock/cdata?SN=DB1&table=ATTLOG&Stamp=2", "77\t2026-12-13 11:00:00\t1\t1\t0\t0\n");
            Assert.NotEmpty(FileManager.GetQueueFiles());

            PollUntil(() => !FileManager.GetQueueFiles().Any(), 10000);

            Assert.Empty(FileManager.GetQueueFiles());
            // The expected row shows the mapping: card 77 is padded to ten digits, status 1
            // becomes io_io=2, and cc_pos is ADING-DOCK, the last ten characters of
            // SOUTHGATE-LOADING-DOCK, the name the fixture maps DB1 to.
            Assert.Contains("dbo.IO\tio_card=0000000077\tio_dt=2026-12-13 11:00:00.000\tio_io=2\tcc_pos=ADING-DOCK",
                File.ReadAllLines(ServiceFixture.RowsFile));
        }

        [Fact]
        public void QueueFileThatFailsPartWayStoresNoRowAndStaysQueued()
        {
            var queued = FileManager.GetQueueFiles().ToList();
            // SQL Server's datetime starts in 1753, so the second insert fails after the first.
            service.Post("iclock/cdata?SN=DB2&table=ATTLOG&Stamp=2",
                "78\t2026-12-13 12:00:00\t1\t1\t0\t0\n79\t1700-12-13 12:00:00\t1\t1\t0\t0\n");
            var queueFile = Assert.Single(FileManager.GetQueueFiles().Except(queued));

            // The condition is never true, so polling runs for the full 3 seconds and the job gets
            // several ticks to try the file.
            PollUntil(() => false, 3000);

            Assert.True(File.Exists(queueFile));
            // The queue file is deleted here so that the polling in later tests does not try it
            // again.
            FileManager.DeleteQueueFile(queueFile);
            // The rows file exists only once some row has been written, so a missing file counts
            // as containing no rows.
            Assert.DoesNotContain("io_card=0000000078", File.Exists(ServiceFixture.RowsFile) ? File.ReadAllText(ServiceFixture.RowsFile) : "");
        }
    }
}

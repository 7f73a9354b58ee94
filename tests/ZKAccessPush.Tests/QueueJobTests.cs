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

        [Fact]
        public void QueuedPunchIsStoredIntoDboIoOnTheNextTick()
        {
            service.WaitForNextSecond();
            service.Post("iclock/cdata?SN=DB1&table=ATTLOG&Stamp=2", "77\t2026-12-13 11:00:00\t1\t1\t0\t0\n");
            Assert.NotEmpty(FileManager.GetQueueFiles());

            Repository.Instance().StartPolling();
            try
            {
                var clock = Stopwatch.StartNew();
                while (FileManager.GetQueueFiles().Any() && clock.ElapsedMilliseconds < 10000)
                    Thread.Sleep(100);
            }
            finally
            {
                Repository.Instance().EndPolling();
            }

            Assert.Empty(FileManager.GetQueueFiles());
            Assert.Contains("dbo.IO\tio_card=0000000077\tio_dt=2026-12-13 11:00:00.000\tio_io=2\tcc_pos=ADING-DOCK",
                File.ReadAllLines(ServiceFixture.RowsFile));
        }
    }
}

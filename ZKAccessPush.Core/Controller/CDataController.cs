/*
 * Serves a terminal's cdata endpoint. GET replies with a CRLF-separated option block whose
 * AttStamp is the stored ATTLOG stamp when the device's stamp type is Use. POST takes sn and table
 * from the query and hands the body to a stamped or unstamped path chosen by that same per-device
 * setting. Only ATTLOG bodies are parsed into AttendanceItem records, which go to the main and
 * mirror files and then to a queue file. The Repository singleton holds the per-device stamps and
 * the file settings that these methods share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Serilog;
using ZKAccessPush.Core.Entity;
using ZKAccessPush.Core.Helpers;

namespace ZKAccessPush.Core.Controller
{
    public class CDataController : ApiController
    {
        public IHttpActionResult Get(string sn, string options, string pushver, string language)
        {
            // Reading the body with .Result blocks the request thread until the whole body has
            // arrived.
            Log.Verbose("cdata GET " + Request.Content.ReadAsStringAsync().Result);
            AttendanceStampType type = Repository.Instance().GetAttendanceStampType(sn);

            Log.Information("Server Configuration Information Reading - Getting latest stamps");

            // This is int.MaxValue minus one. It is sent when the stamp is not looked up. OpStamp
            // and PhotoStamp always keep this value, because only ATTLOG is read from the
            // repository.
            var lastAttendanceStamp = 0x7ffffffe;
            var lastOperationStamp = 0x7ffffffe;
            var lastPhotoStamp = 0x7ffffffe;

            if (type == AttendanceStampType.Use)
            {
                lastAttendanceStamp = Repository.Instance().GetDeviceStampInfo(sn, "ATTLOG");
                Log.Information("ATTLOG: {lastAttendanceStamp}", lastAttendanceStamp);
            }
            else
            {
                Log.Information("ATTLOG: {lastAttendanceStamp}", "ignore");
            }

            Log.Information("OPLOG: {lastOperationStamp}", lastOperationStamp);
            Log.Information("PHOTOLOG: {lastPhotoStamp}", lastPhotoStamp);

            // These option values are fixed and sent to every device as literal text.
            var ErrorDelay = "3";
            var Delay = "15";
            var TransTimes = "00:00;14:05";
            var TransInterval = "1";
            var TransTables = "1000000000000";
            var Realtime = "1";
            var Encrypt = "0";
            var TimeZone = "2";

            var message = $"GET OPTION FROM:{sn}\r\nAttStamp={lastAttendanceStamp}\r\nOpStamp={lastOperationStamp}\r\nPhotoStamp={lastPhotoStamp}\r\nErrorDelay={ErrorDelay}\r\nDelay={Delay}\r\nTransTimes={TransTimes}\r\nTransInterval={TransInterval}\r\nTransFlag={TransTables}\r\nRealtime={Realtime}\r\nEncrypt={Encrypt}\r\nTimeZone={TimeZone}\r\n";

            return Ok(message);
        }

        /// <summary>
        /// Splits on "\n" only, so with CRLF input a trailing "\r" stays on the last field
        /// (cardNo), which is only logged. If the first line starts with OPLOG, the whole body
        /// yields an empty list.
        /// </summary>
        private List<AttendanceItem> ParseContent(string sn, string content)
        {
            var page = new List<AttendanceItem>();

            var lines = content.Split(new[] {"\n"}, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Count() > 0 && !lines[0].StartsWith("OPLOG"))
            {
                foreach (var line in lines)
                {
                    var values = line.Split(new[] {"\t"}, StringSplitOptions.RemoveEmptyEntries);

                    // RemoveEmptyEntries drops empty columns, so one empty field shifts later
                    // values left. That can push a line below six fields, and it is then skipped.
                    if (values.Length < 6)
                    {
                        Log.Warning("Ignoring line with missing values:{line}", line);
                        continue;
                    }

                    Log.Verbose("processing line: {line}", line);
                    // PIN
                    var badgenumber = values[0];

                    // Verify date (date and time)
                    var verifydatetime = values[1];

                    // Attendance status
                    var attendanceStatus = values[2];

                    // Verify mode
                    var verifyMode = values[3];

                    var eventCode = values[4];

                    var cardNo = values[5];

                    var date = ConvertDateTime(verifydatetime);

                    // eventCode and cardNo are not stored in the item; they appear only in the log
                    // line below.
                    var item = new AttendanceItem(sn, badgenumber, verifyMode, attendanceStatus, date);
                    page.Add(item);

                    var msg =
                        $"User:{badgenumber}\tDate:{verifydatetime}\tAttendanceStatus:{attendanceStatus}\tverifyMode:{verifyMode}\tEventCode:{eventCode}\tCardNo:{cardNo}";
                    Log.Information("ATTENDANCE RECORD: {s}", msg);
                }
            }

            return page;
        }

        /// <summary>
        /// Reads fixed positions from a "yyyy-MM-dd HH:mm:ss"-shaped string, with any single
        /// character allowed as a separator. A shorter string throws ArgumentOutOfRangeException
        /// and non-digits throw FormatException. Both propagate out of Post. The result has
        /// DateTimeKind.Unspecified.
        /// </summary>
        private DateTime ConvertDateTime(string value)
        {
            var year = Convert.ToInt32(value.Substring(0, 4));
            var month = Convert.ToInt32(value.Substring(5, 2));
            var day = Convert.ToInt32(value.Substring(8, 2));
            var hour = Convert.ToInt32(value.Substring(11, 2));
            var minute = Convert.ToInt32(value.Substring(14, 2));
            var second = Convert.ToInt32(value.Substring(17, 2));

            return new DateTime(year, month, day, hour, minute, second);
        }

        public IHttpActionResult Post()
        {
            var content = Request.Content.ReadAsStringAsync().Result;
            var pairs = Request.GetQueryNameValuePairs();

            Log.Verbose("cdata POST: {content}", content);
            LoggerHelper.LogQueryParams("cdata POST", pairs);

            // If the key is absent, FirstOrDefault yields a default pair whose Value is null, and
            // that null is passed on to the repository.
            var sn = pairs.FirstOrDefault(q => q.Key.Equals("sn", StringComparison.OrdinalIgnoreCase));
            var table = pairs.FirstOrDefault(q => q.Key.Equals("table", StringComparison.OrdinalIgnoreCase));

            var stampType = Repository.Instance().GetAttendanceStampType(sn.Value);

            if (stampType == AttendanceStampType.Use)
                ProcessUsingStamps(sn.Value, content, pairs, table.Value);
            else
                ProcessWithoutStamps(sn.Value, content, table.Value);

            return Ok("OK");
        }

        private void ProcessUsingStamps(string sn, string content, IEnumerable<KeyValuePair<string, string>> pairs,
            string table)
        {
            var operationStamp = pairs.FirstOrDefault(q => q.Key.Equals("OpStamp", StringComparison.OrdinalIgnoreCase));
            var stamp = pairs.FirstOrDefault(q => q.Key.Equals("Stamp", StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(table))
            {
                Log.Information("Table:{table}", table);
                // Tables other than OPERLOG, ATTLOG and PHOTOLOG compare against 1.
                // Convert.ToInt32 returns 0 for a missing (null) value and throws on non-numeric
                // text.
                var stampValue = 1;
                if (table == "OPERLOG")
                {
                    stampValue = Convert.ToInt32(operationStamp.Value);
                }
                else if (table == "ATTLOG")
                {
                    stampValue = Convert.ToInt32(stamp.Value);
                }
                else if (table == "PHOTOLOG")
                {
                    stampValue = Convert.ToInt32(stamp.Value);
                }

                var currentStamp = Repository.Instance().GetDeviceStampInfo(sn, table);
                Log.Information("Current stamp:{currentStamp}", currentStamp);
                Log.Information("Obtained stamp:{stampValue}", stampValue);
                // Example: with a stored stamp of 100, an upload with Stamp=120 is processed and
                // 120 is saved. A resend with Stamp=100 is ignored. OPERLOG and PHOTOLOG uploads
                // only advance their stamp; their content is not written.
                if (currentStamp < stampValue)
                {
                    Log.Information("We are lagging behind. Do process values");
                    // The stamp is saved after the content is written, so a failure while writing
                    // leaves the upload to be resent.
                    if (table == "ATTLOG")
                        ProcessContent(sn, content);
                    Repository.Instance().UpdateDeviceStampInfo(sn, table, stampValue);
                }
                else
                {
                    Log.Verbose("No new info. Ignore values");
                }
            }
        }

        /// <summary>
        /// Every ATTLOG upload is written here with no stamp comparison, so a resent upload is
        /// appended again.
        /// </summary>
        private void ProcessWithoutStamps(string sn, string content, string table)
        {
            if (!string.IsNullOrWhiteSpace(table))
            {
                Log.Information("Table:{table}", table);

                Log.Information("Do process values");
                if (table == "ATTLOG")
                    ProcessContent(sn, content);
            }
        }

        /// <summary>
        /// The main file is written first, then the mirror, then the queue. An exception stops the
        /// later writes, while records already appended to earlier files stay there.
        /// </summary>
        private void ProcessContent(string sn, string content)
        {
            var page = ParseContent(sn, content);

            //append logs to file
            FileManager.AppendAttendanceToFile(page, Repository.Instance().MainFilename, Repository.Instance().FileFormat, Repository.Instance().CardMask);
            FileManager.AppendAttendanceToFile(page, Repository.Instance().MirrorFilename, Repository.Instance().FileFormat, Repository.Instance().CardMask);


            // The queue records are appended at one path and then moved to the same name with the
            // extension from GetQueueFileExtension(false). File.Move throws IOException if that
            // target already exists.
            var queueTempFullPath = FileManager.GetQueuePath(FileManager.GetDestFilename(sn, true));
            FileManager.AppendAttendanceToQueueFile(page, queueTempFullPath);
            var queueFileFullPath =
                System.IO.Path.ChangeExtension(queueTempFullPath, "." + FileManager.GetQueueFileExtension(false));

            System.IO.File.Move(queueTempFullPath, queueFileFullPath);
        }
    }
}

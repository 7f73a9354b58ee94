/*
 * Builds paths under the executable's folder and reads and writes the attendance files kept there.
 * Batches go to the queue folder as JSON lists, named by time plus a GUID. The polling code lists
 * the .DAT files, loads each one and deletes it once it is stored. AppendAttendanceToFile instead
 * writes one formatted text line per record, using the Repository's direction and device mappings.
 */
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Text;
using ZKAccessPush.Core.Entity;
using System.Linq.Expressions;
using System.IO;
using System.Collections.Generic;

namespace ZKAccessPush.Core.Helpers
{
    public static class FileManager
    {        
        /// <summary>
        /// lineFormat takes {0} direction, {1} time, {2} masked card number and {3} mapped device
        /// id, one line per record appended to filename.
        /// </summary>
        public static void AppendAttendanceToFile(List<AttendanceItem> attendanceList, string filename, string lineFormat, string cardMask)
        {
            // Encoding.Default is the system ANSI code page, so the output file depends on the
            // machine's locale. Leaving the using block flushes and closes the file, also when a
            // record throws.
            using (StreamWriter fileWriter = new StreamWriter(filename, true, Encoding.Default))
            {
                foreach(var attendance in attendanceList)
                {
                    var direction = Repository.Instance().GetDirection(attendance.AttendanceState, attendance.VerifyMode, attendance.SN);
                    // yyMMddHHmm gives ten digits, two each for year, month, day, hour and minute.
                    string dateTimeOut = attendance.Timepoint.ToString("yyMMddHHmm");
                    // Unlike the database insert, the mapped device id is written in full and is
                    // not cut to its last ten characters.
                    string deviceSN = Repository.Instance().GetDevice(attendance.SN);
                    // A mask of "0000000000" turns user id "123" into "0000000123". A non-numeric
                    // id throws and stops the rest of the batch, but lines already written stay in
                    // the file.
                    string cardNo = DataTypeExtensions.MaskLongValue(attendance.UserId, cardMask);
                    string attOutLine = string.Format(lineFormat, direction, dateTimeOut, cardNo, deviceSN);

                    fileWriter.WriteLine(attOutLine);
                }
            }
        }

        /// <summary>
        /// Replaces filename with the whole list as indented JSON, creating its folder if needed.
        /// </summary>
        public static void AppendAttendanceToQueueFile(List<AttendanceItem> attendanceList, string filename)
        {
            ZKAccessPush.Core.Serializer<List<AttendanceItem>>.SaveToFile(filename, attendanceList);
        }

        public static List<AttendanceItem> GetAttendanceItemsFromQueueFile(string filename)
        {
            var list = new List<AttendanceItem>();
            // An empty file loads as null, which AddRange rejects with an exception.
            list.AddRange(ZKAccessPush.Core.Serializer<List<AttendanceItem>>.LoadFromFile(filename));
            return list;
        }
        
        public static string GetWorkingPath()
        {
            // Splits on backslash or slash and drops the last part, the exe name, leaving its folder.
            var workingPath = Assembly.GetEntryAssembly().Location.Split(new char[] { '\\', '/' });
            var actualPath = string.Empty;
            // The loop stops one short of the end to drop the file name, and the parts are
            // rejoined with backslashes, so "C:\app\svc.exe" gives "C:\app".
            for (int index = 0; index < workingPath.Length - 1; index++)
            {
                if (index > 0) actualPath += "\\";
                actualPath += workingPath[index];
            }
            return actualPath;
        }

        public static void DeleteQueueFile(string queueFile)
        {
            // File.Delete does not throw when the file is already gone.
            System.IO.File.Delete(queueFile);
        }

        public static string GetMirrorPath(string fileName = "")
        {
            // The folder is created on each call when absent, so callers can write into the
            // returned path directly. An empty fileName returns the folder itself.
            string mirrorPath = GetWorkingPath() + "\\" + Constants.FileMirrorDirectory;
            if (!Directory.Exists(mirrorPath))
            {
                Directory.CreateDirectory(mirrorPath);
            }

            if (!string.IsNullOrEmpty(fileName))
            {
                mirrorPath = mirrorPath + "\\" + fileName;
            }

            return mirrorPath;

        }

        public static string GetQueuePath(string fileName = "")
        {
            // Same scheme as GetMirrorPath, for the queue folder.
            string queuePath = GetWorkingPath() + "\\" + Constants.FileQueueDirectory;
            if (!Directory.Exists(queuePath))
            {
                Directory.CreateDirectory(queuePath);
            }

            if (!string.IsNullOrEmpty(fileName))
            {
                queuePath = queuePath + "\\" + fileName;
            }

            return queuePath;
        }

        public static string GetQueueFileExtension(bool isTemp)
        {
            // GetQueueFiles lists only DAT, so a TMP file is not picked up by polling.
            return (isTemp == false) ? "DAT" : "TMP";
        }

        /// <summary>
        /// Names are to the second with a unique suffix, so two batches in the same second get two
        /// files; the sn argument is not used in the name.
        /// </summary>
        public static string GetDestFilename(string sn, bool isTemp)
        {
            var currentDate = DateTime.Now;
            var queueFileExtension = GetQueueFileExtension(isTemp);
            // The date parts are not zero-padded, so 9:05:02 appears as 9_5_2. The GUID in N
            // format is 32 hex digits without dashes.
            return string.Format("ZKPush_{0}_{1}_{2}-{3}_{4}_{5}_{6}.{7}",
                currentDate.Year, currentDate.Month, currentDate.Day,
                currentDate.Hour, currentDate.Minute, currentDate.Second,
                Guid.NewGuid().ToString("N"), queueFileExtension);
        }

        public static IEnumerable<string> GetQueueFiles()
        {
            var queueFileExtension = GetQueueFileExtension(false);
            // The order of the returned names is up to the file system, so batches are stored in
            // no set order.
            return Directory.GetFiles(GetQueuePath(), string.Format("*.{0}", queueFileExtension));
        }
    }
}

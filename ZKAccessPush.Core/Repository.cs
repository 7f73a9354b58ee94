/*
 * Loads settings from the application config, keeps the mapping tables and the per-device stamp
 * values in JSON files, and moves queued attendance batches into SQL Server on a timer. Instance()
 * returns one shared object whose constructor reads the settings, loads or creates each mapping
 * file and tries to open the database connection. Each timer tick checks the connection, reads
 * each .DAT file from the queue folder and inserts its items in one transaction. A file is deleted
 * only when every row was inserted. GetDirection and GetDevice translate a record's state and
 * serial into the values written to the database and the text files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Data.SqlClient;
using System.Configuration;
using System.Transactions;
using ZKAccessPush.Core.Helpers;
using ZKAccessPush.Core.Entity;
using System.Data;
using System.IO;
using Serilog;
using Newtonsoft.Json;

namespace ZKAccessPush.Core
{
    public class Repository
    {
        private static Repository instance;

        /// <summary>
        /// Creates the shared object on first use. If the constructor throws for a missing setting,
        /// no instance is kept and the next call tries again.
        /// </summary>
        public static Repository Instance()
        {
            if (instance == null)
            {
                instance = new Repository();
            }
            return instance;
        }

        public string LogPath { get; private set; }
        public string MainFilename { get; private set; }
        public string MirrorFilename { get; private set; }
        public string FileFormat { get; private set; }
        public string CardMask { get; private set; }
        public int PollingTimerInSecs { get; private set; }
        /// <summary>
        /// This is the path of the JSON file holding the stamp values, not an object of that type.
        /// </summary>
        public string DeviceStampInfo { get; private set; }
        public string AttendanceStateMappingFilename { get; private set; }
        public string DeviceMappingFilename { get; private set; }
        /// <summary>
        /// Turns on the verify-mode check in GetDirection.
        /// </summary>
        public bool GlobalUseSlaveDevice { get; private set; }
        /// <summary>
        /// Direction returned for slave-device records whose serial has no entry in the slave
        /// mapping file.
        /// </summary>
        public string GlobalSlaveDeviceAttendanceStateMapping { get; private set; }
        public string SlaveDeviceAttendanceStateMappingFilename { get; private set; }
        /// <summary>
        /// Selects whether GetAttendanceStampType gives one answer for all devices or looks up each
        /// serial.
        /// </summary>
        public GlobalAttendanceStampType GlobalAttendanceStampTypeSetting { get; private set; }
        public string AttendanceStampPerDeviceConfig { get; private set; }

        /// <summary>
        /// Connection string from SQL_SERVER, kept so that IsSQLReady can build a connection later
        /// if the first one was never made.
        /// </summary>
        private string sqlServer;
        /// <summary>
        /// One connection shared by every database call; it stays open between polls.
        /// </summary>
        private SqlConnection sqlServerConnection;

        /// <summary>
        /// True only while a tick is processing the queue. This flag and the starting and stopping
        /// of the timer are changed under pollingLock.
        /// </summary>
        private bool isPollingRunning;
        private object pollingLock = new object();
        private Timer pollingTimer;

        /// <summary>
        /// Keyed by GetKey, so serial "abc" and table "x" use "ABC-X". Read and changed only under
        /// deviceStampInfoLock.
        /// </summary>
        private Dictionary<string, DeviceStampInfo> latestStampInfo;
        /// <summary>
        /// Maps an attendance state to a direction; used when GetDirection does not take the slave
        /// path.
        /// </summary>
        private Dictionary<string, string> attendanceStateMapping;
        /// <summary>
        /// Maps a device serial to the id that is written out; unknown serials pass through
        /// unchanged.
        /// </summary>
        private Dictionary<string, string> deviceMapping;
        /// <summary>
        /// Maps a device serial to a direction for slave-device records.
        /// </summary>
        private Dictionary<string, string> slaveDeviceAttendanceStateMapping;
        private Dictionary<string, AttendanceStampType> attendanceStampTypePerDevice;

        /// <summary>
        /// Four named parameters, created by PrepareCommand and filled for each item by
        /// AttendanceItem.AssignParameters.
        /// </summary>
        private const string INSERT_STATMENT = "INSERT INTO dbo.IO (io_card, io_dt, io_io, cc_pos) VALUES(@cardNo, @dt, @io, @deviceId)";
        private object deviceStampInfoLock = new object();

        protected Repository()
        {
            // LogPath is the only one of these string settings with a default. The
            // GetConfigFileSetting calls below throw when their key is absent or empty, so the
            // program cannot start without them.
            LogPath = GetConfigFileStringSetting("LogPath", Constants.LogPath);
            MainFilename = GetConfigFileSetting("Filename");
            MirrorFilename = GetConfigFileSetting("MirrorFilename");
            FileFormat = GetConfigFileSetting("FileFormat");
            CardMask = GetConfigFileSetting("CardMask");
            DeviceStampInfo = GetConfigFileSetting("DeviceStampInfo");
            AttendanceStateMappingFilename = GetConfigFileSetting("AttendanceStateMapping");
            DeviceMappingFilename = GetConfigFileSetting("DeviceMapping");
            GlobalUseSlaveDevice = GetConfigFileBoolSetting("GlobalUseSlaveDevice", false);
            GlobalSlaveDeviceAttendanceStateMapping = GetConfigFileSetting("GlobalSlaveDeviceAttendanceStateMapping");
            SlaveDeviceAttendanceStateMappingFilename = GetConfigFileSetting("SlaveDeviceAttendanceStateMapping");
            GlobalAttendanceStampTypeSetting = GetConfigFileGlobalAttendanceStampTypeSetting("AttendanceStampConfig");
            AttendanceStampPerDeviceConfig = GetConfigFileSetting("AttendanceStampPerDeviceConfig");

            // Timer is required and must be a whole number. For example, 30 gives an interval of
            // 30000 ms, and zero or less makes the Interval setter throw.
            PollingTimerInSecs = GetConfigFileIntSetting("Timer");

            isPollingRunning = false;
            // The timer is only created here; no tick runs until StartPolling.
            pollingTimer = new System.Timers.Timer();
            pollingTimer.Interval = PollingTimerInSecs * 1000;
            pollingTimer.Elapsed += PollingTimer_Elapsed;

            // These calls read the file paths set above, so they must stay after the settings.
            InitializeDeviceStampInfo();
            InitializeAttendanceStateMapping();
            InitializeDeviceMapping();
            InitializeSlaveDeviceAttendanceStateMapping();
            InitializeAttendanceStampTypePerDevice();

            // A missing SQL_SERVER setting is not fatal: the connection stays null, IsSQLReady
            // returns false and queued files just wait on disk. A server that fails to open here is
            // tried again by IsSQLReady.
            sqlServer = ConfigurationManager.AppSettings["SQL_SERVER"];
            try
            {
                // A blank setting skips the connection entirely.
                if (!string.IsNullOrWhiteSpace(sqlServer))
                {
                    sqlServerConnection = SqlHelper.GetConnection(sqlServer);
                    if (sqlServerConnection != null) sqlServerConnection.Open();
                }
            }
            catch (System.Exception ex)
            {
                Log.Error("Can't open SQL Server. Check the database connection string and your server installation.");
                Log.Error(ex.Message);
                // A null connection makes IsSQLReady build a fresh one on the next tick.
                sqlServerConnection = null;
            }
        }

        #region Initialization Methods.

        /// <summary>
        /// Loads the stored stamp values, or writes an empty JSON object so that the file exists on
        /// the next start.
        /// </summary>
        public void InitializeDeviceStampInfo()
        {
            if (File.Exists(DeviceStampInfo))
            {
                latestStampInfo = ReadDeviceStampInfo();
            }
            else
            {
                latestStampInfo = new Dictionary<string, DeviceStampInfo>();
                WriteDeviceStampInfo(latestStampInfo);
            }
        }

        public void InitializeAttendanceStateMapping()
        {
            if (File.Exists(AttendanceStateMappingFilename))
            {
                attendanceStateMapping = ReadAttendanceStateMapping();
            }
            else
            {
                attendanceStateMapping = new Dictionary<string, string>();
                // The default table maps even states to "1" and odd ones to "2". It is saved to
                // the file so it can be edited there.
                attendanceStateMapping.Add("0", "1");
                attendanceStateMapping.Add("1", "2");
                attendanceStateMapping.Add("2", "1");
                attendanceStateMapping.Add("3", "2");
                attendanceStateMapping.Add("4", "1");
                attendanceStateMapping.Add("5", "2");
                attendanceStateMapping.Add("6", "1");
                attendanceStateMapping.Add("7", "2");
                WriteAttendanceStateMapping(attendanceStateMapping);
            }
        }

        /// <summary>
        /// Same load-or-create pattern as above, starting from an empty table; the next two methods
        /// do the same for their files.
        /// </summary>
        public void InitializeDeviceMapping()
        {
            if (File.Exists(DeviceMappingFilename))
            {
                deviceMapping = ReadDeviceMapping();
            }
            else
            {
                deviceMapping = new Dictionary<string, string>();
                WriteDeviceMapping(deviceMapping);
            }
        }

        public void InitializeSlaveDeviceAttendanceStateMapping()
        {
            if (File.Exists(SlaveDeviceAttendanceStateMappingFilename))
            {
                slaveDeviceAttendanceStateMapping = ReadSlaveDeviceAttendanceStateMapping();
            }
            else
            {
                slaveDeviceAttendanceStateMapping = new Dictionary<string, string>();
                WriteSlaveDeviceAttendanceStateMapping(slaveDeviceAttendanceStateMapping);
            }
        }

        public void InitializeAttendanceStampTypePerDevice()
        {
            if (File.Exists(AttendanceStampPerDeviceConfig))
            {
                attendanceStampTypePerDevice = ReadAttendanceStampTypePerDevice();
            }
            else
            {
                attendanceStampTypePerDevice = new Dictionary<string, AttendanceStampType>();
                WriteAttendanceStampTypePerDevice(attendanceStampTypePerDevice);
            }
        }

        #endregion

        #region Configuration file setup operation.

        /// <summary>
        /// Each write replaces the whole file with the given table.
        /// </summary>
        public void WriteDeviceStampInfo(Dictionary<string, DeviceStampInfo> stampInfo)
        {
            Serializer<Dictionary<string, DeviceStampInfo>>.SaveToFile(DeviceStampInfo, stampInfo);
        }

        public Dictionary<string, DeviceStampInfo> ReadDeviceStampInfo()
        {
            return Serializer<Dictionary<string, DeviceStampInfo>>.LoadFromFile(DeviceStampInfo);
        }

        public Dictionary<string, AttendanceStampType> ReadAttendanceStampTypePerDevice()
        {
            return Serializer<Dictionary<string, AttendanceStampType>>.LoadFromFile(AttendanceStampPerDeviceConfig);
        }

        public void WriteAttendanceStampTypePerDevice(Dictionary<string, AttendanceStampType> mapping)
        {
            Serializer<Dictionary<string, AttendanceStampType>>.SaveToFile(AttendanceStampPerDeviceConfig, mapping);
        }

        public void WriteAttendanceStateMapping(Dictionary<string, string> attendanceStateMapping)
        {
            Serializer<Dictionary<string, string>>.SaveToFile(AttendanceStateMappingFilename, attendanceStateMapping);
        }

        public Dictionary<string, string> ReadAttendanceStateMapping()
        {
            return Serializer<Dictionary<string, string>>.LoadFromFile(AttendanceStateMappingFilename);
        }

        public void WriteDeviceMapping(Dictionary<string, string> deviceMapping)
        {
            Serializer<Dictionary<string, string>>.SaveToFile(DeviceMappingFilename, deviceMapping);
        }

        public Dictionary<string, string> ReadDeviceMapping()
        {
            return Serializer<Dictionary<string, string>>.LoadFromFile(DeviceMappingFilename);
        }

        public void WriteSlaveDeviceAttendanceStateMapping(Dictionary<string, string> mapping)
        {
            Serializer<Dictionary<string, string>>.SaveToFile(SlaveDeviceAttendanceStateMappingFilename, mapping);
        }

        public Dictionary<string, string> ReadSlaveDeviceAttendanceStateMapping()
        {
            return Serializer<Dictionary<string, string>>.LoadFromFile(SlaveDeviceAttendanceStateMappingFilename);
        }

        #endregion

        #region Database Connectivity Operations.

        /// <summary>
        /// Reopens a connection that has gone closed, or makes the one that failed at start, so one
        /// dropped connection does not stop later polls; an Open failure is not caught here.
        /// </summary>
        public bool IsSQLReady()
        {
            // A new connection is built only when none exists and a connection string was
            // configured.
            if (sqlServerConnection == null && !string.IsNullOrWhiteSpace(sqlServer))
                sqlServerConnection = SqlHelper.GetConnection(sqlServer);
            if (sqlServerConnection != null)
            {
                // Only a Closed connection is reopened, and an Open failure propagates to the
                // caller.
                if (sqlServerConnection.State == ConnectionState.Closed)
                    sqlServerConnection.Open();
                // Returns true only for Open; any other state counts as not ready.
                return (sqlServerConnection.State == ConnectionState.Open);
            }
            else
                return false;
        }

        #endregion

        #region Polling Timer Operations.

        public bool IsPollingRunning()
        {
            lock (pollingLock)
            {
                return isPollingRunning;
            }
        }

        /// <summary>
        /// Takes pollingLock, so it waits for a tick in progress to finish before starting the
        /// timer. Ticks then repeat at each interval.
        /// </summary>
        public void StartPolling()
        {
            lock (pollingLock)
            {
                if (isPollingRunning) return;

                pollingTimer.Start();
            }
        }

        /// <summary>
        /// Waits on pollingLock until any tick in progress has finished, then stops the timer.
        /// </summary>
        public void EndPolling()
        {
            lock (pollingLock)
            {
                if (isPollingRunning) return;

                pollingTimer.Stop();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread at each interval. The lock is held for the whole tick, so
        /// ticks that fall due during a long run wait and then run one after another.
        /// </summary>
        private void PollingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (pollingLock)
            {
                if (isPollingRunning)
                    return;
                try
                {
                    // The flag is set inside try so that finally clears it even when a store
                    // throws.
                    isPollingRunning = true;
                    // With no database, the queue files are left for a later tick.
                    if (IsSQLReady())
                    {
                        Log.Verbose("Start processing queue");
                        // Process files in queue...
                        foreach (var queueFile in FileManager.GetQueueFiles())
                        {
                            Log.Verbose("Start storing {queueFile}.", queueFile);

                            var atts = FileManager.GetAttendanceItemsFromQueueFile(queueFile);

                            // The file is deleted only when the counts match; otherwise it stays
                            // in the queue and is read again on the next tick. An exception from a
                            // store ends this tick, and the remaining files wait for the next one.
                            if (StoreToDB(atts))
                            {
                                FileManager.DeleteQueueFile(queueFile);
                                Log.Verbose("{queueFile} stored successfully.", queueFile);
                            }
                            else
                            {
                                Log.Warning("{queueFile} failed to stored.", queueFile);
                            }
                        }
                    }
                }
                finally
                {
                    Log.Verbose("End processing queue");
                    isPollingRunning = false;
                }
            }
        }

        #endregion

        #region AppConfig Methods.

        /// <summary>
        /// Convert.ToInt32 throws a FormatException for a value that is not a whole number.
        /// </summary>
        protected int GetConfigFileIntSetting(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(value))
            {
                return Convert.ToInt32(value);
            }

            throw (new Exception("The configuration file setting " + key + " does not exist."));
        }

        protected bool GetConfigFileBoolSetting(string key, bool defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(value))
            {
                // Only "true", in any case, counts as true; "1" or "yes" give false, not the
                // default.
                return value.Equals("true", StringComparison.InvariantCultureIgnoreCase);
            }

            return defaultValue;
        }

        protected string GetConfigFileSetting(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }

            throw (new Exception("The configuration file setting " + key + " does not exist."));
        }

        protected string GetConfigFileStringSetting(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
            return defaultValue;
        }

        protected GlobalAttendanceStampType GetConfigFileGlobalAttendanceStampTypeSetting(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            if (!string.IsNullOrEmpty(value))
            {
                // The value is lower-cased so that "PerDevice" matches. Unknown values fall back
                // to Use, like a missing key.
                value = value.ToLower();
                switch (value)
                {
                    case "use":
                        return GlobalAttendanceStampType.Use;
                    case "ignore":
                        return GlobalAttendanceStampType.Ignore;
                    case "perdevice":
                        return GlobalAttendanceStampType.PerDevice;
                    default:
                        return GlobalAttendanceStampType.Use;
                }
            }
            return GlobalAttendanceStampType.Use;
        }

        #endregion

        #region DeviceStampInformation methods.

        public string GetKey(string sn, string table)
        {
            // Both parts are upper-cased so that lookups ignore case; a null argument throws.
            return string.Format("{0}-{1}", sn.ToUpper(), table.ToUpper());
        }

        /// <summary>
        /// An unknown pair gets a stamp of 1 and is added in memory only; it reaches the file with
        /// the next UpdateDeviceStampInfo.
        /// </summary>
        public int GetDeviceStampInfo(string sn, string table)
        {
            lock (deviceStampInfoLock)
            {
                DeviceStampInfo stampInfo;
                string key = GetKey(sn, table);
                if (latestStampInfo.ContainsKey(key))
                {
                    stampInfo = latestStampInfo[key];
                }
                else
                {
                    stampInfo = new DeviceStampInfo { SN = sn, Table = table, StampValue = 1 };
                    latestStampInfo.Add(key, stampInfo);
                }
                return stampInfo.StampValue;
            }
        }

        /// <summary>
        /// Stores the value and rewrites the whole stamp file under the lock, so each update is
        /// written to the file before the call returns.
        /// </summary>
        public void UpdateDeviceStampInfo(string sn, string table, int value)
        {
            lock (deviceStampInfoLock)
            {
                DeviceStampInfo stampInfo;
                string key = GetKey(sn, table);
                if (latestStampInfo.ContainsKey(key))
                {
                    stampInfo = latestStampInfo[key];
                    stampInfo.StampValue = value;
                    latestStampInfo[key] = stampInfo;
                }
                else
                {
                    stampInfo = new DeviceStampInfo { SN = sn, Table = table, StampValue = value };
                    latestStampInfo.Add(key, stampInfo);
                }
                WriteDeviceStampInfo(latestStampInfo);
            }
        }

        #endregion

        #region Methods for storing to database.

        /// <summary>
        /// Parameters are added without values; a command needs all four before AssignParameters
        /// looks them up by name.
        /// </summary>
        private void PrepareCommand(SqlCommand cmd, string commandText)
        {
            cmd.CommandText = commandText;
            cmd.Parameters.Add(new SqlParameter("@cardNo", SqlDbType.VarChar));
            cmd.Parameters.Add(new SqlParameter("@dt", SqlDbType.DateTime));
            cmd.Parameters.Add(new SqlParameter("@io", SqlDbType.VarChar));
            cmd.Parameters.Add(new SqlParameter("@deviceId", SqlDbType.VarChar));
        }

        private void AssignFrom(SqlCommand cmd, AttendanceItem item)
        {
            cmd.Parameters["@cardNo"].Value = item.UserId;
            cmd.Parameters["@dt"].Value = item.Timepoint;
            cmd.Parameters["@io"].Value = item.AttendanceState;
            cmd.Parameters["@deviceId"].Value = item.SN;
        }

        /// <summary>
        /// All inserts share one TransactionScope. If any insert throws, Complete is skipped,
        /// disposing the scope rolls all of them back, and the exception goes to the caller.
        /// </summary>
        private bool StoreToDB(IEnumerable<AttendanceItem> items)
        {
            int total = 0;
            using (var transactionScope = new TransactionScope())
            {
                // The connection was opened before the scope, so it is enlisted by hand.
                sqlServerConnection.EnlistTransaction(Transaction.Current);
                using (var cmd = sqlServerConnection.CreateCommand())
                {
                    PrepareCommand(cmd, INSERT_STATMENT);
                    // The same parameters are reused for each item; each pass overwrites all four
                    // values.
                    foreach (var item in items)
                    {
                        item.AssignParameters(cmd, CardMask);
                        total += cmd.ExecuteNonQuery();
                    }
                }
                transactionScope.Complete();
            }

            // Each insert normally reports one row, so three items give a total of 3 and return
            // true. An empty list gives 0 == 0, which is also true.
            return (items.Count() == total);
        }

        #endregion

        #region Other operations.

        /// <summary>
        /// Names the table GetDirection reads from; Unknown is only the starting value.
        /// </summary>
        enum DirectionSource
        {
            AttendanceStateMapping,
            UseSlaveDevice,
            Unknown,
        }

        /// <summary>
        /// The direction starts as "1" and stays so when the chosen table has no entry for the key.
        /// With GlobalUseSlaveDevice off, state "3" and the default table give "2". With it on,
        /// verify modes 101, 112 and 113 take the slave path and all others take the state table.
        /// </summary>
        public string GetDirection(string attendanceState, string verifyMode, string SN)
        {
            string result = "1";
            var directionSource = DirectionSource.Unknown;
            // verifyMode is read only inside this branch, so a null verifyMode throws only when
            // the setting is on.
            if (GlobalUseSlaveDevice)
            {
                if (verifyMode.Equals("101", StringComparison.OrdinalIgnoreCase)) // FP or Card - assumed master device.
                {
                    directionSource = DirectionSource.UseSlaveDevice;
                }
                else
                if (verifyMode.Equals("111", StringComparison.OrdinalIgnoreCase)) // Face - slave device.
                {
                    directionSource = DirectionSource.AttendanceStateMapping; // Normal operation.
                }
                else if (verifyMode.Equals("112", StringComparison.OrdinalIgnoreCase)) // QR - probably slave device too.
                {
                    directionSource = DirectionSource.UseSlaveDevice;
                }
                else
                if (verifyMode.Equals("113", StringComparison.OrdinalIgnoreCase)) // Vein - either this device is a slave, or it is a master device in a slave unit.
                {
                    directionSource = DirectionSource.UseSlaveDevice;
                }
                else if (verifyMode.Equals("110", StringComparison.OrdinalIgnoreCase)) // Fingerprint?? We're not sure if this is a master or slave.
                {
                    directionSource = DirectionSource.AttendanceStateMapping; // Normal operation.
                }
                else
                { // Not recognized, we presume master device here.
                    directionSource = DirectionSource.AttendanceStateMapping;
                }
            }
            else
            {
                directionSource = DirectionSource.AttendanceStateMapping;
            }

            switch (directionSource)
            {
                case DirectionSource.AttendanceStateMapping:
                    if (attendanceStateMapping.ContainsKey(attendanceState))
                    {
                        result = attendanceStateMapping[attendanceState];
                    }
                    break;
                case DirectionSource.UseSlaveDevice:
                    // The slave path looks up the device serial, not the state. It falls back to
                    // the GlobalSlaveDeviceAttendanceStateMapping setting for serials that are not
                    // listed.
                    if (slaveDeviceAttendanceStateMapping.ContainsKey(SN))
                    {
                        result = slaveDeviceAttendanceStateMapping[SN];
                    }
                    else
                    {
                        result = GlobalSlaveDeviceAttendanceStateMapping;
                    }
                    break;
                // Not reached after the block above, which always picks a source.
                case DirectionSource.Unknown:
                default:
                    result = "1"; // Normal operation.
                    break;
            }

            return result;
        }

        /// <summary>
        /// Keys are matched exactly, case included, unlike the stamp keys; a null id throws.
        /// </summary>
        public string GetDevice(string sourceDeviceId)
        {
            if (deviceMapping.ContainsKey(sourceDeviceId))
            {
                return deviceMapping[sourceDeviceId];
            }
            return sourceDeviceId;
        }

        /// <summary>
        /// The serial is looked up only in PerDevice mode; a missing serial gives Use.
        /// </summary>
        public AttendanceStampType GetAttendanceStampType(string sn)
        {
            switch (GlobalAttendanceStampTypeSetting)
            {
                case GlobalAttendanceStampType.Use:
                    return AttendanceStampType.Use;
                case GlobalAttendanceStampType.Ignore:
                    return AttendanceStampType.Ignore;
                case GlobalAttendanceStampType.PerDevice:
                    if (attendanceStampTypePerDevice.ContainsKey(sn))
                    {
                        return attendanceStampTypePerDevice[sn];
                    }
                    break;
            }
            return AttendanceStampType.Use;
        }

        /// <summary>
        /// Packs the start of daylight saving time in the local zone for the current year into one
        /// int, with month and day counted from 0. For example, 27 March 02:00 becomes 0x021A0200,
        /// which is 35258880.
        /// </summary>
        public static int GetDSTDaylightSavingTime()
        {
            var daylight = TimeZone.CurrentTimeZone.GetDaylightChanges(DateTime.Now.Year);
            return daylight.Start.DSTDateTimeToHex().HexToInt();
        }

        /// <summary>
        /// Same packing for the end of daylight saving time, when standard time resumes.
        /// </summary>
        public static int GetDSTStandardTime()
        {
            var daylight = TimeZone.CurrentTimeZone.GetDaylightChanges(DateTime.Now.Year);
            return daylight.End.DSTDateTimeToHex().HexToInt();
        }

        #endregion
    }
}

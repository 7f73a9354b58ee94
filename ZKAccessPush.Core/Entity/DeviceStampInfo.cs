/*
 * Holds one stored stamp value for a pair of device serial and table name.
 */
namespace ZKAccessPush.Core.Entity
{
    public class DeviceStampInfo
    {
        public string SN { get; set; }
        public string Table { get; set; }
        public int StampValue { get; set; }
    }
}

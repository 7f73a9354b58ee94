/*
 * Defines the stamp-handling modes; the global mode adds PerDevice to Use and Ignore.
 */
namespace ZKAccessPush.Core
{
    public enum GlobalAttendanceStampType
    {
        Use = 0,
        Ignore = 1,
        PerDevice = 2
    }

    public enum AttendanceStampType
    {
        Use = 0,
        Ignore = 1
    }
}

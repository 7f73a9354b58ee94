/*
 * Holds the default log file path and the names of the queue and mirror folders kept under the
 * program's folder.
 */
namespace ZKAccessPush.Core
{
    public class Constants
    {
        public const string LogPath = "ZKPushLogs\\zkaccesspush-{Date}.log";
        public const string FileQueueDirectory = "ZKPushQueue";
        public const string FileMirrorDirectory = "ZKPushMirror";
    }
}

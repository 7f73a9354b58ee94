/*
 * Writes a heading and then each key and value pair at Verbose level, so nothing appears unless
 * the logger's minimum level is Verbose.
 */
using ZKAccessPush.Core.Formatter;
using System.Web.Http;
using System.Collections.Generic;
using Serilog;

namespace ZKAccessPush.Core.Helpers
{
    public static class LoggerHelper
    {
        public static void LogQueryParams(string whatContent, IEnumerable<KeyValuePair<string, string>> param)
        {
            Log.Verbose(whatContent);
            foreach (var key in param)
            {
                Log.Verbose("Key:{Key} Value:{Value}", key.Key, key.Value);
            }
        }
    }
}

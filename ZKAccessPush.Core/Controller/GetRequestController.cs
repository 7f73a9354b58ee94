/*
 * Answers a device's command poll with four ID40 SET OPTION lines: daylight saving on, DLSTMode 0,
 * and DaylightSavingTime and StandardTime values read from Repository. The request body and query
 * parameters are only logged and do not change the reply.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using Serilog;
using ZKAccessPush.Core.Entity;
using ZKAccessPush.Core.Helpers;

namespace ZKAccessPush.Core.Controller
{
    public class GetRequestController : ApiController
    {
        public IHttpActionResult Get(string sn)
        {
            var content = Request.Content.ReadAsStringAsync().Result;
            var pairs = Request.GetQueryNameValuePairs();

            Log.Verbose("GETTING COMMANDS FOR EXECUTION:{sn}", sn);
            Log.Verbose("getrequest GET:{content}", content);
            LoggerHelper.LogQueryParams("getrequest GET", pairs);

            var sb = new StringBuilder();

            sb.Append("C:ID40:SET OPTION DaylightSavingTimeOn=1\n");
            sb.Append("C:ID40:SET OPTION DLSTMode=0\n");
            sb.Append($"C:ID40:SET OPTION DaylightSavingTime={Repository.GetDSTDaylightSavingTime()}\n");
            sb.Append($"C:ID40:SET OPTION StandardTime={Repository.GetDSTStandardTime()}\n");

            return Ok(sb.ToString());
        }
    }
}

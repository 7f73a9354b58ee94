using System.Net.Http;
using System.Web.Http;
using Serilog;
using ZKAccessPush.Core.Entity;
using ZKAccessPush.Core.Helpers;

namespace ZKAccessPush.Core.Controller
{
    /// <summary>
    /// Accepts command results from the terminal and always answers OK; the body is only logged.
    /// </summary>
    public class DeviceCmdController : ApiController
    {
        public IHttpActionResult Post(string sn)
        {
            Log.Verbose("devicecmd POST :{content}",
                Request.Content.ReadAsStringAsync().Result);

            return Ok("OK");
        }
    }
}

/*
 * Returns a fixed greeting on GET, so a client can check that the web server answers.
 */
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Serilog;
using ZKAccessPush.Core.Entity;
using ZKAccessPush.Core.Helpers;

namespace ZKAccessPush.Core.Controller
{
    public class PingController : ApiController
    {
        public string Get()
        {
            return "hello from web server";
        }
    }
}

/*
 * Sets up Web API over OWIN with the plain-text formatter as the only formatter, so actions
 * receive and return raw strings. Requests go to iclock/{controller}, and the HTTP method picks
 * the action.
 */
using Owin;
using System.Web.Http;
using ZKAccessPush.Core.Formatter;

namespace ZKAccessPush.Core
{
    public class Startup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            HttpConfiguration config = new HttpConfiguration();

            config.Formatters.Clear();
            config.Formatters.Add(new TextMediaTypeFormatter());

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "iclock/{controller}"
            );

            appBuilder.UseWebApi(config);
        }
    }
}

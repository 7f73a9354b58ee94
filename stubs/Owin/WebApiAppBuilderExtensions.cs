// Stand-in for UseWebApi of the Microsoft.AspNet.WebApi.Owin package.
using System.Web.Http;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Requests go through Web API's own HttpServer, which runs the configuration's routes,
        /// controllers and formatters.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            return builder.Use(new HttpServer(configuration));
        }
    }
}

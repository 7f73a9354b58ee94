// Stand-in for the Owin package's IAppBuilder: the builder handed to Startup.Configuration.
namespace Owin
{
    public interface IAppBuilder
    {
        /// <summary>
        /// Hands on the component that answers the requests; here an HttpMessageHandler.
        /// </summary>
        IAppBuilder Use(object middleware, params object[] args);
    }
}

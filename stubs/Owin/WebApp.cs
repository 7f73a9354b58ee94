// Stand-in for WebApp of the Microsoft.Owin.Hosting package: serves what the startup class hands
// to its IAppBuilder over System.Net.HttpListener.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>
        /// Creates TStartup, calls its Configuration(IAppBuilder) and listens at url until the
        /// returned handle is disposed.
        /// </summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var builder = new AppBuilder();
            var startup = Activator.CreateInstance<TStartup>();
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) }).Invoke(startup, new object[] { builder });
            return new Server(builder.Handler, url.EndsWith("/") ? url : url + "/");
        }

        private class AppBuilder : IAppBuilder
        {
            public HttpMessageHandler Handler { get; private set; }

            public IAppBuilder Use(object middleware, params object[] args)
            {
                // Each call replaces the handler, so only the component given to the last Use
                // answers requests, whereas the Katana IAppBuilder chains every component it is
                // given into one pipeline.
                Handler = (HttpMessageHandler)middleware;
                return this;
            }
        }

        private class Server : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly HttpMessageInvoker invoker;

            public Server(HttpMessageHandler handler, string prefix)
            {
                invoker = new HttpMessageInvoker(handler);
                listener.Prefixes.Add(prefix);
                listener.Start();
                Task.Run(Listen);
            }

            private async Task Listen()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }
                    var _ = Task.Run(() => Serve(context));
                }
            }

            private async Task Serve(HttpListenerContext context)
            {
                var response = context.Response;
                try
                {
                    var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                    request.Content = new StreamContent(context.Request.InputStream);
                    foreach (var name in context.Request.Headers.AllKeys)
                    {
                        var values = context.Request.Headers.GetValues(name);
                        if (!request.Headers.TryAddWithoutValidation(name, values))
                            request.Content.Headers.TryAddWithoutValidation(name, values);
                    }

                    using (var answer = await invoker.SendAsync(request, CancellationToken.None))
                    {
                        response.StatusCode = (int)answer.StatusCode;
                        var body = answer.Content == null ? new byte[0] : await answer.Content.ReadAsByteArrayAsync();
                        var headers = answer.Content == null ? answer.Headers : answer.Headers.Concat(answer.Content.Headers);
                        foreach (var header in headers.Where(h => h.Key != "Content-Length"))
                            response.Headers.Add(header.Key, string.Join(", ", header.Value));
                        response.ContentLength64 = body.Length;
                        await response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                }
                catch (Exception)
                {
                    response.StatusCode = 500;
                }
                finally
                {
                    response.Close();
                }
            }

            public void Dispose()
            {
                listener.Close();
                invoker.Dispose();
            }
        }
    }
}

// Stand-in for the OWIN packages (Owin, Microsoft.Owin.Hosting, Microsoft.Owin.Host.HttpListener,
// Microsoft.AspNet.WebApi.Owin), which are not served here. WebApp.Start<TStartup>(url) creates TStartup,
// calls its Configuration(IAppBuilder) as the OWIN host does by convention, and serves the HttpConfiguration
// handed to UseWebApi at url through System.Net.HttpListener and Web API's own HttpServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
    }

    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Unlike the real extension, which adds Web API to the OWIN pipeline, this stub only
        /// stores the configuration on its own AppBuilder. The cast fails for any other
        /// IAppBuilder.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            ((Microsoft.Owin.Hosting.AppBuilder)builder).Configuration = configuration;
            return builder;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    internal class AppBuilder : global::Owin.IAppBuilder
    {
        public HttpConfiguration Configuration;
    }

    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            AppBuilder builder = new AppBuilder();
            object startup = Activator.CreateInstance(typeof(TStartup));
            typeof(TStartup).GetMethod("Configuration").Invoke(startup, new object[] { builder });
            return new Host(url, builder.Configuration);
        }

        private sealed class Host : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly HttpMessageInvoker invoker;

            public Host(string url, HttpConfiguration configuration)
            {
                invoker = new HttpMessageInvoker(new HttpServer(configuration));
                listener.Prefixes.Add(url);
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
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Serve(context);
                }
            }

            private async Task Serve(HttpListenerContext context)
            {
                try
                {
                    MemoryStream body = new MemoryStream();
                    await context.Request.InputStream.CopyToAsync(body);
                    HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                    request.Content = new ByteArrayContent(body.ToArray());
                    foreach (string name in context.Request.Headers)
                    {
                        string[] values = context.Request.Headers.GetValues(name);
                        if (!request.Headers.TryAddWithoutValidation(name, values))
                        {
                            request.Content.Headers.TryAddWithoutValidation(name, values);
                        }
                    }

                    using (HttpResponseMessage response = await invoker.SendAsync(request, CancellationToken.None))
                    {
                        context.Response.StatusCode = (int)response.StatusCode;
                        byte[] content = new byte[0];
                        IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers = response.Headers;
                        if (response.Content != null)
                        {
                            content = await response.Content.ReadAsByteArrayAsync();
                            headers = headers.Concat(response.Content.Headers);
                        }
                        foreach (var header in headers)
                        {
                            if (header.Key != "Transfer-Encoding" && header.Key != "Content-Length")
                            {
                                context.Response.AddHeader(header.Key, string.Join(", ", header.Value));
                            }
                        }
                        context.Response.ContentLength64 = content.Length;
                        await context.Response.OutputStream.WriteAsync(content, 0, content.Length);
                    }
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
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

// Stand-in for the maker's Skyline web server bridge: serves a web service interface with GET on a loopback HTTP prefix.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.SkylineUtilities.Http
{
    /// <summary>
    /// Serves the methods of a web service interface on the prefix that the SKYLINE_HTTP_PREFIX environment variable names
    /// (by default http://127.0.0.1:9810/tracelogger/), each at the route that <see cref="TypedEndpointBuilder"/> makes.
    /// </summary>
    /// <typeparam name="T">The web service interface.</typeparam>
    public class HttpHandler<T> : IDisposable
    {
        private readonly T _target;
        private readonly Dictionary<string, MethodInfo> _endpoints;
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _basePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpHandler{T}"/> class, and starts serving.
        /// </summary>
        /// <param name="messageService">The bus of the service.</param>
        /// <param name="workSubscriber">The work subscriber of the service.</param>
        /// <param name="instanceSubscriber">The instance subscriber of the service.</param>
        /// <param name="target">Implements the web service.</param>
        public HttpHandler(MessageService messageService, MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, T target)
        {
            string prefix = Environment.GetEnvironmentVariable("SKYLINE_HTTP_PREFIX") ?? "http://127.0.0.1:9810/tracelogger/";
            _target = target;
            _endpoints = TypedEndpointBuilder.BuildEndpoints(typeof(T));
            _basePath = new Uri(prefix).AbsolutePath;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        /// <summary>Stops serving.</summary>
        public void Shutdown()
        {
            _listener.Stop();
        }

        /// <summary>Releases the listener.</summary>
        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                try
                {
                    this.Answer(_listener.GetContext());
                }
                catch (HttpListenerException)
                {
                    // The listener was stopped.
                }
                catch (ObjectDisposedException)
                {
                    // The listener was closed.
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string[] segments = context.Request.Url.AbsolutePath.Substring(_basePath.Length).Split('/', StringSplitOptions.RemoveEmptyEntries);
            var request = new Request();
            object body = null;
            HttpStatusCode status = HttpStatusCode.OK;
            MethodInfo method;
            if (context.Request.HttpMethod == "GET" && segments.Length > 0 && _endpoints.TryGetValue(segments[0], out method) && method.GetParameters().Length == segments.Length)
            {
                body = method.Invoke(_target, new object[] { request }.Concat(segments.Skip(1)).ToArray());
                status = method.GetCustomAttribute<HttpResponseDataAttribute>().StatusCode;
            }
            else
            {
                request.SendResponse(new HttpResponse(new Error(WebServicesErrorCodes.NotFound)));
            }

            if (request.Response != null)
            {
                status = request.Response.StatusCode;
                body = request.Response.Error;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>The request handed to an endpoint, keeping the response it sends.</summary>
        private class Request : IHttpRequest
        {
            public HttpResponse Response { get; private set; }

            public void SendResponse(HttpResponse response)
            {
                this.Response = response;
            }
        }
    }
}

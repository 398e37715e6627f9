using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServiceHost;
using NationalInstruments.Skyline.TraceLogger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.Skyline.TraceLogger.Tests
{
    /// <summary>
    /// The TraceLogger as the host loads it, by -tl, in a Skyline root and on an HTTP port of its own, with what it publishes kept.
    /// </summary>
    internal sealed class HostedService : IDisposable
    {
        private readonly ManualResetEvent _shutdownEvent = new ManualResetEvent(false);
        private readonly List<GenericMessage> _published = new List<GenericMessage>();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "TraceLoggerTests", Guid.NewGuid().ToString());

        public HostedService()
        {
            // Port 0 makes the OS choose a free port. The listener is stopped so the service can
            // bind that port itself.
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            this.HttpPrefix = $"http://127.0.0.1:{((IPEndPoint)portFinder.LocalEndpoint).Port}/tracelogger/";
            portFinder.Stop();
            // Each host gets a fresh temp root and port, set before Program.Load. These variables
            // are process-wide, which is why the assembly turns off parallel tests.
            Environment.SetEnvironmentVariable("SKYLINE_ROOT", _root);
            Environment.SetEnvironmentVariable("SKYLINE_HTTP_PREFIX", this.HttpPrefix);
            this.Service = (TraceLoggerService)Program.Load("-tl", _shutdownEvent);
            // Subscribed after Load, so only messages published after loading are kept.
            this.Service.MessageService.MessagePublished += message =>
            {
                lock (_published)
                {
                    _published.Add(message);
                }
            };
        }

        public TraceLoggerService Service { get; }

        public string HttpPrefix { get; }

        public string LogDirectory => Path.Combine(_root, "Logs");

        public string ConfigFile => Path.Combine(_root, "Data", "tracelogger.cfg");

        /// <summary>Publishes a message on the bus; returns what was published in answer, by type name.</summary>
        public ILookup<string, JObject> Send(string typeName, object body)
        {
            // Only what is published from here on counts as the answer, so answers must arrive
            // before Publish returns.
            int start = this.Published.Count;
            this.Service.MessageService.Publish(new GenericMessage(typeName, JsonConvert.SerializeObject(body)));
            return this.Published.Skip(start).ToLookup(message => message.TypeName, message => JObject.Parse(message.Body));
        }

        /// <summary>Sends a command; returns its response.</summary>
        public JObject Command(params string[] arguments)
        {
            // Single throws unless exactly one response is published.
            return this.Send("TraceLoggerCommandRequest", new { Origin = "admin", Arguments = arguments })["TraceLoggerCommandResponse"].Single();
        }

        /// <summary>Stores log entries, each a module name and a message.</summary>
        public ILookup<string, JObject> Store(params (string Module, string Message)[] entries)
        {
            return this.Send("TraceLoggerStoreEntriesRoutedMessage", new { Origin = "Bus", Entries = entries.Select(e => new { ModuleName = e.Module, e.Message }) });
        }

        public List<GenericMessage> Published
        {
            get
            {
                lock (_published)
                {
                    // A copy is taken under the lock, because the handler may add messages while a
                    // caller enumerates them.
                    return _published.ToList();
                }
            }
        }

        /// <summary>Shuts the service down as the host does at the end of its input.</summary>
        public void Stop()
        {
            _shutdownEvent.Set();
            this.Service.Dispose();
        }

        public void Dispose()
        {
            // The service must be stopped first so its files are closed before the root is
            // deleted.
            this.Stop();
            Directory.Delete(_root, true);
        }
    }
}

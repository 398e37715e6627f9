// Stand-in for the Skyline service host: composes the service plug-ins beside it with MEF, starts the one whose Option
// is its argument (-tl is the TraceLogger), publishes each line of standard input, "TypeName {json}", on the bus,
// prints each message published there in the same form, and at the end of input shuts the service down.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.ServiceHost
{
    /// <summary>
    /// The service host.
    /// </summary>
    public static class Program
    {
        /// <summary>Runs the service whose option is the first argument.</summary>
        /// <param name="args">The option of the service.</param>
        /// <returns>The exit code.</returns>
        public static int Main(string[] args)
        {
            var shutdownEvent = new ManualResetEvent(false);
            ManagedServiceBase service = args.Length == 1 ? Load(args[0], shutdownEvent) : null;
            if (service == null)
            {
                System.Console.Error.WriteLine("usage: ServiceHost <option of a service, such as -tl>");
                return 2;
            }

            service.MessageService.MessagePublished += message => System.Console.WriteLine(message);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    service.MessageService.Publish(GenericMessage.Parse(line));
                }
            }

            shutdownEvent.Set();
            service.Dispose();
            return 0;
        }

        /// <summary>Composes the service plug-ins in the host's folder (the assemblies built on the Skyline framework) and starts the one with an option.</summary>
        /// <param name="option">The option of the service.</param>
        /// <param name="shutdownEvent">Set to shut the service down.</param>
        /// <returns>The service, or null when no plug-in has that option.</returns>
        public static ManagedServiceBase Load(string option, ManualResetEvent shutdownEvent)
        {
            string framework = typeof(ManagedServiceBase).Assembly.GetName().Name;
            var container = new CompositionContainer(new AggregateCatalog(
                Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
                    .Select(Assembly.LoadFrom)
                    .Where(assembly => assembly.GetReferencedAssemblies().Any(reference => reference.Name == framework))
                    .Select(assembly => new AssemblyCatalog(assembly))));
            container.ComposeExportedValue(shutdownEvent);
            return container.GetExports<ManagedServiceBase, IDictionary<string, object>>()
                .Where(export => option.Equals(export.Metadata["Option"]))
                .Select(export => export.Value)
                .FirstOrDefault();
        }
    }
}

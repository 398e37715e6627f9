using NationalInstruments.Skyline.SkylineUtilities.Http;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineUtilities;
using System.ComponentModel.Composition;

namespace NationalInstruments.Skyline.TraceLogger.Http
{
    /// <summary>
    /// A generated HTTP handler for the TraceLogger web service.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("niwsamqp-openapi-generator", "2.1.4")]
    internal class TraceLoggerHttpHandler : HttpHandler<ITraceLoggerWebService>
    {
        public TraceLoggerHttpHandler (MessageService messageService, MessageSubscriber workSubscriber, MessageSubscriber instanceSubscriber, ITraceLoggerWebService target)
            : base (messageService, workSubscriber, instanceSubscriber, target)
        {
        }
    }
}

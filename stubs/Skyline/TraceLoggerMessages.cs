// Stand-in for the maker's Skyline message library: the TraceLogger's messages and their conversions from the bus.
using System.Collections.Generic;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineUtilities.TraceLogging;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.TraceLoggerMessages
{
    /// <summary>
    /// The setting of one trace point.
    /// </summary>
    public class TracePointSetting
    {
        /// <summary>Gets or sets the name of the trace point.</summary>
        public string Name { get; set; }

        /// <summary>Gets or sets a value indicating whether the trace point is on.</summary>
        public bool Enabled { get; set; }

        /// <summary>Gets or sets the exception filters.</summary>
        public List<string> Exceptions { get; set; }

        /// <summary>Gets or sets the time window, or null.</summary>
        public string Times { get; set; }
    }

    /// <summary>Log entries for the TraceLogger to store.</summary>
    public class TraceLoggerStoreEntriesRoutedMessage : RoutedMessage
    {
        /// <summary>Gets or sets the entries.</summary>
        public List<LogEntry> Entries { get; set; }
    }

    /// <summary>A command for the TraceLogger, its name first, then its arguments.</summary>
    public class TraceLoggerCommandRequest : RoutedMessage
    {
        /// <summary>Gets or sets the command and its arguments.</summary>
        public List<string> Arguments { get; set; }
    }

    /// <summary>The answer to a command: its lines of text, or an error.</summary>
    public class TraceLoggerCommandResponse : ResponseMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TraceLoggerCommandResponse"/> class for a command that succeeded.
        /// </summary>
        /// <param name="request">The command.</param>
        /// <param name="responseText">The lines of the answer.</param>
        public TraceLoggerCommandResponse(TraceLoggerCommandRequest request, List<string> responseText)
            : base(request)
        {
            this.ResponseText = responseText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceLoggerCommandResponse"/> class for a command that failed.
        /// </summary>
        /// <param name="request">The command.</param>
        /// <param name="error">The error.</param>
        public TraceLoggerCommandResponse(TraceLoggerCommandRequest request, Error error)
            : base(request)
        {
            this.Error = error;
        }

        /// <summary>Gets the lines of the answer.</summary>
        public List<string> ResponseText { get; }

        /// <summary>Gets the error, or null.</summary>
        public Error Error { get; }
    }

    /// <summary>Registers a trace point with the TraceLogger.</summary>
    public class TraceLoggerRegisterTracePointRoutedMessage : RoutedMessage
    {
        /// <summary>Gets or sets the name of the trace point.</summary>
        public string TracePointName { get; set; }
    }

    /// <summary>Asks for the trace point settings.</summary>
    public class TraceLoggerTracePointListRequest : RoutedMessage
    {
    }

    /// <summary>The trace point settings asked for.</summary>
    public class TraceLoggerTracePointListResponse : ResponseMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TraceLoggerTracePointListResponse"/> class.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="tracePoints">The trace point settings.</param>
        public TraceLoggerTracePointListResponse(TraceLoggerTracePointListRequest request, List<TracePointSetting> tracePoints)
            : base(request)
        {
            this.TracePoints = tracePoints;
        }

        /// <summary>Gets the trace point settings.</summary>
        public List<TracePointSetting> TracePoints { get; }
    }

    /// <summary>Asks the TraceLogger to broadcast the trace point settings.</summary>
    public class TraceLoggerBroadcastTracePointsRoutedMessage : RoutedMessage
    {
    }

    /// <summary>The trace point settings, for every service.</summary>
    public class TraceLoggerSnapshotBroadcast
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TraceLoggerSnapshotBroadcast"/> class.
        /// </summary>
        /// <param name="tracePoints">The trace point settings.</param>
        public TraceLoggerSnapshotBroadcast(List<TracePointSetting> tracePoints)
        {
            this.TracePoints = tracePoints;
        }

        /// <summary>Gets the trace point settings.</summary>
        public List<TracePointSetting> TracePoints { get; }
    }

    /// <summary>Asks whether the customer experience improvement programme is on.</summary>
    public class TraceLoggerGetIsCeipEnabledRequest : RoutedMessage
    {
    }

    /// <summary>Tells whether the customer experience improvement programme is on.</summary>
    public class TraceLoggerGetIsCeipEnabledResponse : ResponseMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TraceLoggerGetIsCeipEnabledResponse"/> class.
        /// </summary>
        /// <param name="request">The request, as it came from the bus.</param>
        /// <param name="isCeipEnabled">Whether the programme is on.</param>
        public TraceLoggerGetIsCeipEnabledResponse(GenericMessage request, bool isCeipEnabled)
            : base(request.To<RoutedMessage>())
        {
            this.IsCeipEnabled = isCeipEnabled;
        }

        /// <summary>Gets a value indicating whether the programme is on.</summary>
        public bool IsCeipEnabled { get; }
    }

    /// <summary>
    /// Reads the TraceLogger's messages from the bus.
    /// </summary>
    public static class TraceLoggerMessageConversions
    {
        /// <summary>Reads a <see cref="TraceLoggerStoreEntriesRoutedMessage"/>.</summary>
        /// <param name="message">The message from the bus.</param>
        /// <returns>The message.</returns>
        public static TraceLoggerStoreEntriesRoutedMessage ToTraceLoggerStoreEntriesRoutedMessage(this GenericMessage message) => message.To<TraceLoggerStoreEntriesRoutedMessage>();

        /// <summary>Reads a <see cref="TraceLoggerCommandRequest"/>.</summary>
        /// <param name="message">The message from the bus.</param>
        /// <returns>The message.</returns>
        public static TraceLoggerCommandRequest ToTraceLoggerCommandRequest(this GenericMessage message) => message.To<TraceLoggerCommandRequest>();

        /// <summary>Reads a <see cref="TraceLoggerRegisterTracePointRoutedMessage"/>.</summary>
        /// <param name="message">The message from the bus.</param>
        /// <returns>The message.</returns>
        public static TraceLoggerRegisterTracePointRoutedMessage ToTraceLoggerRegisterTracePointRoutedMessage(this GenericMessage message) => message.To<TraceLoggerRegisterTracePointRoutedMessage>();

        /// <summary>Reads a <see cref="TraceLoggerTracePointListRequest"/>.</summary>
        /// <param name="message">The message from the bus.</param>
        /// <returns>The message.</returns>
        public static TraceLoggerTracePointListRequest ToTraceLoggerTracePointListRequest(this GenericMessage message) => message.To<TraceLoggerTracePointListRequest>();

        /// <summary>Reads a <see cref="TraceLoggerBroadcastTracePointsRoutedMessage"/>.</summary>
        /// <param name="message">The message from the bus.</param>
        /// <returns>The message.</returns>
        public static TraceLoggerBroadcastTracePointsRoutedMessage ToTraceLoggerBroadcastTracePointsRoutedMessage(this GenericMessage message) => message.To<TraceLoggerBroadcastTracePointsRoutedMessage>();
    }
}

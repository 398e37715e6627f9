/*
 * Runs the trace logging service. It receives batches of log entries over the message bus, writes
 * each entry to the current log and to any extra log files kept for that entry's module, and
 * rotates the current log once it grows past its size limit. It also keeps a registry of trace
 * points and broadcasts that registry when it changes or when asked. A background thread closes
 * open log files that have been written to, and a timer watches the registry for changes. Both
 * stop in Dispose before the files are closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Diagnostics.CodeAnalysis;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using NationalInstruments.Skyline.SkylineMessageLibrary.TraceLoggerMessages;
using NationalInstruments.Skyline.SkylineUtilities;
using NationalInstruments.Skyline.SkylineUtilities.TraceLogging;
using NationalInstruments.Skyline.SkylineUtilities.WebServices;
using NationalInstruments.Skyline.TraceLogger.Http;

namespace NationalInstruments.Skyline.TraceLogger
{
    /// <summary>
    /// Provides implementation of the TraceLogger service that stores log entries and manages trace points.
    /// </summary>
    [Export(typeof(ManagedServiceBase))]
    [ExportMetadata("ServiceName", Name)]
    [ExportMetadata("Option", "-tl")]
    public class TraceLoggerService : ManagedServiceBase, ITraceLoggerWebService
    {
        /// <summary>
        /// The service name used both in the export metadata and in the service builder.
        /// </summary>
        public const string Name = "TraceLogger";
        /// <summary>
        /// Guards CurrentLogFile and LogListDictionary. It is exposed through SyncRoot so that
        /// command utilities lock the same object while they change logs or trace points.
        /// </summary>
        private readonly object _syncRoot = new object();

        private readonly TracePointRegistry _tracePointRegistry;
        private readonly Thread _fileCloseThread;
        /// <summary>
        /// Volatile so that the FileCloser loop sees the stop request made by Dispose on another
        /// thread.
        /// </summary>
        private volatile bool _fileCloseThreadShouldStop;
        private readonly System.Timers.Timer _tracePointConfigurationChangesTimer;
        /// <summary>
        /// Gate for the change-check timer: 0 means idle, 1 means a callback is running, and -1
        /// means Dispose has taken the gate so no later callback does any work.
        /// </summary>
        private int _timerSync;

        private readonly TraceLoggerHttpHandler _httpHandler;
        private bool _disposed;

        /// <summary>
        /// Gets or sets the list of log files maintained by the TraceLogger
        /// </summary>
        public Dictionary<string, LogFile> LogListDictionary { get; set; }

        /// <summary>
        /// Gets the current log file maintained by the TraceLogger
        /// </summary>
        public LogFile CurrentLogFile { get; private set; }

        /// <summary>
        /// Fixed at 10 by the constructor; the private setter means nothing outside this class can
        /// change it.
        /// </summary>
        public int MaxLogFiles { get; private set; }

        public TracePointRegistry Registry
        {
            get { return _tracePointRegistry; }
        }

        /// <summary>
        /// Shared lock for code outside this class; UtilTracePointControl holds it for the whole of
        /// its run, including its call to PublishTracePoints.
        /// </summary>
        public object SyncRoot
        {
            get { return _syncRoot; }
        }

        private static ManagedServiceBuilder GetServiceBuilder()
        {
            return new ManagedServiceBuilder(Name) { NoConfigurationRequest = true };
        }

        /// <summary>
        /// Order matters here: the log and data directories are created before the first LogFile is
        /// built, and every handler, the thread, the timer and the HTTP handler exist before
        /// Initialize is called last.
        /// </summary>
        [ImportingConstructor]
        public TraceLoggerService([Import] ManualResetEvent shutdownEvent)
            : base(GetServiceBuilder(), shutdownEvent)
        {
            this.MaxLogFiles = 10;
            this.LogListDictionary = new Dictionary<string, LogFile>();

            PathUtilities.CreateDirectory(SkylinePathConstants.LogDirectory);
            PathUtilities.CreateDirectory(SkylinePathConstants.DataDirectory);

            this.CurrentLogFile = new LogFile("log");

            _tracePointRegistry = new TracePointRegistry();

            // Each message type is routed to its own handler; each handler replies to the request
            // it received.
            this.RegisterWorkSubscriberCallback(typeof(TraceLoggerStoreEntriesRoutedMessage), ReceiveEntries);

            this.RegisterWorkSubscriberCallback(typeof(TraceLoggerCommandRequest), ReceiveCommandRequest);

            this.RegisterWorkSubscriberCallback(typeof(TraceLoggerRegisterTracePointRoutedMessage), ReceiveRegisterTracePointRequest);

            this.RegisterWorkSubscriberCallback(typeof(TraceLoggerTracePointListRequest), ReceiveTracePointListRequest);

            this.RegisterWorkSubscriberCallback(typeof(TraceLoggerBroadcastTracePointsRoutedMessage), ReceiveBroadcastTracePoints);

            this.RegisterWorkSubscriberCallback(typeof(TraceLoggerGetIsCeipEnabledRequest), GetIsCeipEnabledRequest);

            // The FileCloser thread starts right away and runs until Dispose sets the stop flag
            // and joins it.
            this._fileCloseThread = new Thread(FileCloseThread);
            this._fileCloseThread.Name = "FileCloser";
            this._fileCloseThreadShouldStop = false;
            this._fileCloseThread.Start();

            // Every 5000 ms the timer checks whether the registry has been modified and broadcasts
            // it if so.
            this._tracePointConfigurationChangesTimer = new System.Timers.Timer();
            this._tracePointConfigurationChangesTimer.Elapsed += CheckForTracePointConfigurationChanges;
            this._tracePointConfigurationChangesTimer.Interval = 5000;
            this._tracePointConfigurationChangesTimer.Enabled = true;

            // The handler receives this service, so HTTP requests reach the ITraceLoggerWebService
            // methods below.
            _httpHandler = new TraceLoggerHttpHandler(MessageService, WorkSubscriber, InstanceSubscriber, this);

            this.Initialize();
        }

        protected override void Shutdown()
        {
            // The state is marked as shutting down before the HTTP handler and the base service
            // are stopped.
            this.CurrentState = ServiceState.ShuttingDown;

            _httpHandler.Shutdown();
            base.Shutdown();
        }

        /// <summary>
        /// Broadcasts the registry snapshot. It is called by the timer, by the broadcast message,
        /// by the "broadcast_tracepoints" command and by UtilTracePointControl.
        /// </summary>
        public void PublishTracePoints()
        {
            PublishBroadcast(
                new TraceLoggerSnapshotBroadcast(
                    this._tracePointRegistry.Snapshot));
        }

        private void ReceiveTracePointListRequest(GenericMessage message)
        {
            TraceLoggerTracePointListRequest originalRequest = message.ToTraceLoggerTracePointListRequest();
            PublishResponse(
                new TraceLoggerTracePointListResponse(
                    originalRequest, this._tracePointRegistry.Snapshot));
        }

        /// <summary>
        /// Broadcasts to all listeners first, then sends a plain acknowledgement to the requester.
        /// </summary>
        private void ReceiveBroadcastTracePoints(GenericMessage message)
        {
            PublishTracePoints();
            PublishGenericResponse(message.ToTraceLoggerBroadcastTracePointsRoutedMessage());
        }

        private void GetIsCeipEnabledRequest(GenericMessage message)
        {
            PublishResponse(
                new TraceLoggerGetIsCeipEnabledResponse(
                    message, IsCeipEnabled()));
        }

        private bool IsCeipEnabled()
        {
            // Only an exact return value of 1 counts as enabled; any other value reads as
            // disabled.
            return NativeMethods.IsUDCEnabled() == 1;
        }

        private void CheckForTracePointConfigurationChanges(object source, ElapsedEventArgs e)
        {
            // System.Timers.Timer can raise Elapsed on pool threads while an earlier callback is
            // still running. Only the caller that moves the gate from 0 to 1 continues, and a
            // value of -1 from Dispose also makes callbacks return.
            if (Interlocked.CompareExchange(ref _timerSync, 1, 0) != 0)
            {
                return;
            }

            if (_tracePointRegistry.Modified)
            {
                PublishTracePoints();
            }

            // Reopens the gate. Dispose spins until it sees this 0 before it takes the gate.
            _timerSync = 0;
        }

        /// <summary> When a log file is opened, it is cached but left open with no buffering and
        /// writes are sent directly to to disk.  This thread will go through all of the open log files
        /// and flush/close them if they need it and it has been five seconds without anything
        /// being flushed.
        /// </summary>
        private void FileCloseThread()
        {
            DateTime whenToClose = DateTime.Now.AddSeconds(5);

            while (!_fileCloseThreadShouldStop)
            {
                Thread.Sleep(250); // The sleep period does not control the period between closes
                                   // since there is a time check below.  This just determines how often
                                   // the shutdown flag is checked.

                if (DateTime.Now < whenToClose)
                {
                    continue;
                }

                // With the 250 ms sleep, each pass starts between 5 and 5.25 seconds after the
                // previous one ended.
                lock (this.SyncRoot)
                {
                    // Only files in LogListDictionary are closed here; CurrentLogFile is flushed
                    // in CheckLogs and closed in Dispose.
                    foreach (LogFile logFile in LogListDictionary.Values.Where(logFile => logFile != null && logFile.HaveWritten))
                    {
                        logFile.FlushAndClose();
                    }
                }

                whenToClose = DateTime.Now.AddSeconds(5);
            }
        }

        /// <summary>
        /// Each entry's text is encoded to UTF-8 once and the same bytes go to every target file.
        /// The lock is taken per entry, so other threads can run between entries of one batch.
        /// </summary>
        private void DumpEntries(IList<LogEntry> entries, string device)
        {
            foreach (LogEntry logEntry in entries)
            {
                string dump = logEntry.Dump();
                byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(dump);
                lock (this.SyncRoot)
                {
                    this.CurrentLogFile.WriteToFile(byteArray);

                    string logServiceName = logEntry.ModuleName;
                    // A module's extra logs are those whose LogServiceName exactly equals the
                    // entry's ModuleName. An entry with no such log goes only to the current log.
                    foreach (LogFile logFile in this.LogListDictionary.Values.Where(logFile => logFile.LogServiceName == logServiceName))
                    {
                        logFile.WriteToFile(byteArray);
                    }
                }
            }

            // Sizes are checked once per batch, after all entries are written, not once per entry.
            lock (this.SyncRoot)
            {
                this.CheckLogs(this.CurrentLogFile);
                foreach (LogFile logFile in this.LogListDictionary.Values)
                {
                    this.CheckLogs(logFile);
                }
            }
        }

        /// <summary>
        /// The flush makes FileInfo.Length include the bytes just written. Only the current log is
        /// rotated, and only when its size is strictly greater than MaxFileSize; extra logs never
        /// rotate here. The rotate result is ignored, and it runs while the caller holds SyncRoot.
        /// </summary>
        private void CheckLogs(LogFile logFile)
        {
            if (!logFile.HaveWritten)
            {
                return;
            }

            logFile.LogFileStream.Flush();
            FileInfo fileInfo = new FileInfo(logFile.LogPathName);
            if (fileInfo.Length <= logFile.MaxFileSize || logFile != this.CurrentLogFile)
            {
                return;
            }

            UtilRotateLog rotateUtility = new UtilRotateLog();
            bool success;
            List<string> responseText;

            rotateUtility.Run(this, out success, out responseText);
        }

        private void ReceiveEntries(GenericMessage message)
        {
            TraceLoggerStoreEntriesRoutedMessage originalRequest = message.ToTraceLoggerStoreEntriesRoutedMessage();

            // Origin fills the device parameter; the entries are written before the
            // acknowledgement is sent.
            DumpEntries(originalRequest.Entries, originalRequest.Origin);

            PublishGenericResponse(originalRequest);
        }

        /// <summary>
        /// When the TL gets a command request, it calls this function
        /// to execute the command.
        /// </summary>
        /// <param name="message"> The generic message that should contain the command request. </param>
        [SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        private void ReceiveCommandRequest(GenericMessage message)
        {
            TraceLoggerCommandRequest originalRequest = message.ToTraceLoggerCommandRequest();
            bool requestSucceeded;
            List<string> responseText;

            // A null argument list gets an ArgumentIsInvalid error naming "Arguments" instead of a
            // command result.
            if (originalRequest.Arguments == null)
            {
                Error errorObject = new Error(ErrorCodes.ArgumentIsInvalid, "Arguments");
                PublishResponse(new TraceLoggerCommandResponse(originalRequest, errorObject));
                return;
            }

            // The command word is lower-cased with the current culture, so "Rotate" and "rotate"
            // both match.
            switch (originalRequest.Arguments[0].ToLower())
            {
                case "clear":
                    UtilClearLog clearUtility = new UtilClearLog();
                    clearUtility.Run(this, out requestSucceeded, out responseText);
                    break;

                case "rotate":
                    UtilRotateLog rotateUtility = new UtilRotateLog();
                    rotateUtility.Run(this, out requestSucceeded, out responseText);
                    break;

                case "capture":
                    UtilCaptureLog captureUtility = new UtilCaptureLog();
                    captureUtility.Run(this, out requestSucceeded, out responseText);
                    break;

                // All four words go to the same utility, which decides from the word whether to
                // enable or disable.
                case "on":
                case "off":
                case "enable":
                case "disable":
                    UtilTracePointControl controlUtility = new UtilTracePointControl();
                    controlUtility.Run(this, originalRequest, out requestSucceeded, out responseText);
                    break;

                case "list":
                    UtilTracePointList listUtility = new UtilTracePointList();
                    listUtility.Run(this, originalRequest, out requestSucceeded, out responseText);
                    break;

                case "broadcast_tracepoints":
                    PublishTracePoints();
                    requestSucceeded = true;
                    responseText = new List<string> { "done" };
                    break;

                // The trace point name is taken from the second argument and registered with
                // default settings.
                case "register":
                    this.Registry.Register(originalRequest.Arguments[1]);
                    requestSucceeded = true;
                    responseText = new List<string> { "done" };
                    break;

                case "create_log":
                    UtilCreateNewLog createNewLog = new UtilCreateNewLog();
                    createNewLog.Run(this, originalRequest, out requestSucceeded, out responseText);
                    break;

                default:
                    requestSucceeded = false;
                    responseText = new List<string> { "Invalid Command '" + originalRequest.Arguments[0] + "'" };
                    break;
            }

            // On failure, all response lines are joined with newlines into one error message with
            // an Unknown code.
            TraceLoggerCommandResponse response = requestSucceeded ?
                new TraceLoggerCommandResponse(originalRequest, responseText) :
                new TraceLoggerCommandResponse(originalRequest, new Error(MessageBus.ErrorCode.Unknown, string.Join(Environment.NewLine, responseText)));
            PublishResponse(response);
        }

        private void ReceiveRegisterTracePointRequest(GenericMessage message)
        {
            var originalRequest = message.ToTraceLoggerRegisterTracePointRoutedMessage();

            // A null or empty name is skipped, but the request is still acknowledged.
            if (!string.IsNullOrEmpty(originalRequest.TracePointName))
            {
                this._tracePointRegistry.Register(originalRequest.TracePointName);
            }

            PublishGenericResponse(originalRequest);
        }

        RootEndpointResponse ITraceLoggerWebService.RootEndpoint(
            IHttpRequest request)
        {
            // Returns a fixed version string together with the v1 operation set.
            return new RootEndpointResponse
            {
                Version = "23.5.1.49187",
                V1 = new V1Operations()
            };
        }

        V1Operations ITraceLoggerWebService.RootEndpointWithVersion(
            IHttpRequest request,
            string version)
        {
            // Only the exact string "v1" is accepted. For any other version a NotFound response is
            // sent directly and null is returned.
            if (version == "v1")
            {
                return new V1Operations();
            }
            request.SendResponse(
                new HttpResponse(
                    new Error(
                        WebServicesErrorCodes.NotFound)));

            return null;
        }

        GetIsCeipEnabledResponse ITraceLoggerWebService.GetIsCeipEnabled(
            IHttpRequest request)
        {
            return new GetIsCeipEnabledResponse
            {
                Enabled = IsCeipEnabled()
            };
        }

        protected override void Dispose(bool disposing)
        {
            // The _disposed flag makes this cleanup run once, while base.Dispose is called every
            // time. The timer stops first. The loop waits for any running callback to release the
            // gate and then sets it to -1. The FileCloser thread is joined before the final flush,
            // so it cannot close files while they are being flushed here.
            if (disposing && !_disposed)
            {
                this._tracePointConfigurationChangesTimer.Stop();
                while (Interlocked.CompareExchange(ref _timerSync, -1, 0) != 0)
                    Thread.Sleep(0);
                this._tracePointConfigurationChangesTimer.Dispose();
                this._fileCloseThreadShouldStop = true;
                this._fileCloseThread.Join();

                lock (SyncRoot)
                {
                    CurrentLogFile.FlushAndClose();

                    foreach (LogFile logFile in LogListDictionary.Values)
                    {
                        logFile.FlushAndClose();
                    }
                }

                _httpHandler.Dispose();

                _disposed = true;
            }
            base.Dispose(disposing);
        }
    }
}

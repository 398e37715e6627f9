using System.Collections.Generic;
using NationalInstruments.Skyline.SkylineMessageLibrary.TraceLoggerMessages;

namespace NationalInstruments.Skyline.TraceLogger
{
    /// <summary>Performs the CreateNewLog Service Method</summary>
    internal class UtilCreateNewLog
    {
        /// <summary>Runs the CreateNewLog Service method.</summary>
        /// <param name="service">The trace logger service.</param>
        /// <param name="request">The request.</param>
        /// <param name="success">Outputs whether the utility was successful.</param>
        /// <param name="responseText">Outputs a list of response lines.</param>
        internal void Run(TraceLoggerService service, TraceLoggerCommandRequest request, out bool success, out List<string> responseText)
        {
            success = true;
            responseText = new List<string>();

            // The second argument names the new service; its log is that name plus .txt in the log
            // directory.
            var serviceToLog = request.Arguments[1];

            // Nothing is opened yet; the file appears on disk at the first write.
            var logFileForNewService = new LogFile(serviceToLog);

            lock (service.SyncRoot)
            {
                service.LogListDictionary.Add(serviceToLog, logFileForNewService);
            }

            //Add a response string that the file was created
            responseText.Add(@"New Log File created: " + logFileForNewService.LogPathName);
        }

    } // class
} // namespace

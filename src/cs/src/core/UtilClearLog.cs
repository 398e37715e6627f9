/*
 * Empties the service's current log file and deletes its numbered rotations, reporting each
 * failure as a response line. Everything runs under the service's SyncRoot so no write can
 * interleave. The current stream is closed first, and the numbered files are only removed once
 * truncation has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.TraceLogger
{
    /// <summary>Performs the ClearLog Utility</summary>
    internal class UtilClearLog
    {
        /// <summary>Runs the ClearLog Utility.</summary>
        /// <param name="service">The service.</param>
        /// <param name="success">Outputs whether the utility was successful.</param>
        /// <param name="responseText">Outputs a list of response lines.</param>
        internal void Run(TraceLoggerService service, out bool success, out List<string> responseText)
        {
            success = true;
            responseText = new List<string>();

            lock (service.SyncRoot)
            {
                // FlushAndClose sets LogFileStream to null, so the next WriteToFile reopens the
                // now-empty file instead of using the old handle.
                service.CurrentLogFile.FlushAndClose();
                try
                {
                    // OpenOrCreate followed by SetLength(0) truncates an existing file or creates
                    // an empty one.
                    using (FileStream stream = File.Open(service.CurrentLogFile.LogPathName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        //Clears the file (or creates a new one if it doesn't already exist)
                        stream.SetLength(0);
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    responseText.Add($"Invalid path: {service.CurrentLogFile.LogPathName}");
                    success = false;
                }
                catch (IOException)
                {
                    responseText.Add($"Log can't be cleared (IO Exception): {service.CurrentLogFile.LogPathName}");
                    success = false;
                }
                catch (UnauthorizedAccessException)
                {
                    responseText.Add(
                        $"Log can't be cleared (Permission denied): {service.CurrentLogFile.LogPathName}");
                    success = false;
                }
                // With MaxLogFiles of 3 this tries log_1.txt, log_2.txt and log_3.txt in
                // LogDirectory.
                if (success)
                {
                    for (int i = 1; i <= service.MaxLogFiles; ++i)
                    {
                        string numbered = Path.Combine(SkylinePathConstants.LogDirectory,
                            "log_" + i + ".txt");
                        try
                        {
                            // File.Delete does not throw for a file that is absent, so gaps in the
                            // numbering are fine; a missing directory is ignored too.
                            File.Delete(numbered);
                        }
                        catch (DirectoryNotFoundException)
                        {
                        }
                        catch (IOException)
                        {
                            responseText.Add($"File <{numbered}> is in use and could not be cleared");
                            success = false;
                        }
                        catch (UnauthorizedAccessException)
                        {
                            responseText.Add($"Could not delete <{numbered}> -- Permission was denied");
                            success = false;
                        }
                    }
                    // Added even when a delete failed, so a response can hold error lines, this
                    // line and success false together.
                    responseText.Add(@"Logfile(s) Cleared");
                }
            }
        }
    } // class
} // namespace

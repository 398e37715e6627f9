using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.TraceLogger
{
    /// <summary>Performs the CaptureLog Utility</summary>
    internal class UtilCaptureLog
    {
        /// <summary> Builds the append command line a string suitable for the COPY step when creating a capture log</summary>
        /// <param name="files">The files containing the log entries.</param>
        /// <param name="tempFileName">The append command's destination file.</param>
        /// <returns> A string containing the appropriate command line for the append step of the capture log</returns>
        private string BuildAppendCommandLine(IEnumerable<string> files, out string tempFileName)
        {
            // Builds a cmd copy that concatenates every file into a new temp file, for example /c
            // copy "a" + "b" x.tmp. The temp name is relative, so it lands in the process working
            // directory.
            var appendBuilder = new StringBuilder(512);
            appendBuilder.Append("/c copy ");
            bool first = true;
            foreach (string file in files)
            {
                if (!first)
                {
                    appendBuilder.Append(" + ");
                }
                appendBuilder.Append("\"");
                appendBuilder.Append(file);
                appendBuilder.Append("\"");
                first = false;
            }
            appendBuilder.Append(" ");
            tempFileName = Guid.NewGuid() + ".tmp";
            appendBuilder.Append(tempFileName);
            // The trailing ping delays cmd's exit by up to about one second, and that time counts
            // against the caller's wait timeout.
            appendBuilder.Append(" & ping 1.1.1.1 -n 1 -w 1000 > nul");

            return appendBuilder.ToString();
        }

        /// <summary>
        /// Builds the sort command line A string suitable for the SORT step when creating a capture log.
        /// </summary>
        /// <param name="tempFileName">The original (unsorted) file.</param>
        /// <param name="captureFileName">The destination (sorted) file.</param>
        /// <returns> A string containing the appropriate command line for the sort step of the capture log</returns>
        private string BuildSortCommandLine(string tempFileName, string captureFileName)
        {
            var sortBuilder = new StringBuilder(512);
            // Sorts whole lines by their text; /REC 65535 raises the longest line sort accepts.
            sortBuilder.Append("/c sort /REC 65535 < \"");
            sortBuilder.Append(tempFileName);
            sortBuilder.Append("\" > \"");
            sortBuilder.Append(captureFileName);
            sortBuilder.Append("\" & ping 1.1.1.1 -n 1 -w 1000 > nul");

            return sortBuilder.ToString();
        }

        /// <summary>Runs the CaptureLog Utility.</summary>
        /// <param name="service">The trace logger service.</param>
        /// <param name="success">Outputs whether the operation was successful.</param>
        /// <param name="responseText">Outputs the response messages.</param>
        [SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        internal void Run(TraceLoggerService service, out bool success, out List<string> responseText)
        {
            success = false;
            responseText = new List<string>();

#pragma warning disable SA1009 // ClosingParenthesisMustBeSpacedCorrectly. Consistent ignore for ReSharper usage
            // The service lock is held for the whole capture, including waits of up to 30 and 60
            // seconds.
            lock (service.SyncRoot)
            {
                // The current log is closed so its pending data is in the file before copying; the
                // next write reopens it.
                service.CurrentLogFile.FlushAndClose();

                // Matches any file whose name starts with "log" in any case, such as log_1.txt.
                List<string> logFiles =
                    Directory.EnumerateFiles(SkylinePathConstants.LogDirectory)
                        .Where(file => Path.GetFileName(file)?.ToLower().StartsWith("log", StringComparison.Ordinal) ?? false).ToList();

                if (logFiles.Count > 0)
                {
                    string fileBaseName;
                    string appendCommand = BuildAppendCommandLine(logFiles, out fileBaseName);
                    MessageBus.Console.WriteLine(appendCommand);
                    var appendParameters = new ProcessStartInfo { WorkingDirectory = SkylinePathConstants.LogDirectory, FileName = "cmd.exe", Arguments = appendCommand };
                    Process process = Process.Start(appendParameters);
                    // A process that fails to start or exceeds the timeout counts as timed out;
                    // the sort runs only after the append has finished.
                    if (process?.WaitForExit(30000) == true)
                    {
                        string captureFileName = "capture-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
                        string sortCommand = BuildSortCommandLine(fileBaseName, captureFileName);
                        var sortParameters = new ProcessStartInfo { WorkingDirectory = SkylinePathConstants.LogDirectory, FileName = "cmd.exe", Arguments = sortCommand };
                        process = Process.Start(sortParameters);
                        if (process?.WaitForExit(60000) == true)
                        {
                            responseText.Add($"Captured and sorted logs into {captureFileName}");
                            success = true;
                        }
                        else
                        {
                            responseText.Add("Timed out waiting for sort");
                        }
                    }
                    else
                    {
                        responseText.Add("Timed out waiting for append");
                    }
                    // Wait for the working file to be free
                    bool workingFileClear = false;
                    // Retries every 100 ms until the temp file can be deleted, since a copy or
                    // sort still running may hold it open. A missing temp file ends the loop
                    // because File.Delete does not throw for it.
                    while (!workingFileClear)
                    {
                        try
                        {
                            File.Delete(Path.Combine(SkylinePathConstants.LogDirectory, fileBaseName));
                            workingFileClear = true;
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(100);
                        }
                    }
                    // On success the logs are cleared, and the clear result replaces success.
                    if (success)
                    {
                        var clearLog = new UtilClearLog();
                        List<string> clearLogResponseText;
                        clearLog.Run(service, out success, out clearLogResponseText);
                        responseText.AddRange(clearLogResponseText);
                    }
                }
                else
                {
                    // Having no log files counts as success.
                    success = true;
                    responseText.Add(@"No logs to capture");
                }
            }
#pragma warning restore SA1009 // ClosingParenthesisMustBeSpacedCorrectly
        }

    } // class
} // namespace

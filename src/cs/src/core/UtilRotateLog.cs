/*
 * Shifts the service's current log into a numbered chain, with log_1.txt newest and
 * log_{MaxLogFiles}.txt oldest, dropping the oldest. Under the service's SyncRoot it closes the
 * current stream, deletes the highest-numbered file, and moves each lower file up one number from
 * the top down. It then renames the current log to log_1.txt. Failures become response lines
 * without stopping later steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.TraceLogger
{
    /// <summary>Performs the RotateLog Utility.</summary>
    internal class UtilRotateLog
    {
        /// <summary>Runs the RotateLog Utility.</summary>
        /// <param name="service"> The trace logger service.</param>
        /// <param name="success">Outputs whether the utility was successful.</param>
        /// <param name="responseText">Outputs a list of response lines.</param>
        internal void Run(TraceLoggerService service, out bool success, out List<string> responseText)
        {
            success = true;
            responseText = new List<string>();

            lock (service.SyncRoot)
            {
                // Releases the handle so the file can be renamed; the next WriteToFile reopens
                // LogPathName with FileMode.Append, which creates a fresh empty file.
                service.CurrentLogFile.FlushAndClose();

                var info = new FileInfo(service.CurrentLogFile.LogPathName);
                if (info.Exists)
                {
                    try
                    {
                        // The oldest slot is freed first because File.Move fails when the
                        // destination exists.
                        File.Delete(Path.Combine(SkylinePathConstants.LogDirectory, "log_" + service.MaxLogFiles + ".txt"));
                    }
                    catch (DirectoryNotFoundException)
                    {
                    }
                    catch (IOException)
                    {
                        responseText.Add("File <log.txt> is in use and could not be cleared");
                        success = false;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        responseText.Add("Could not delete <log.txt> -- Permission was denied");
                        success = false;
                    }
                    // Runs from high to low so each destination was just vacated. With MaxLogFiles
                    // 3, log_2 becomes log_3, then log_1 becomes log_2; with MaxLogFiles 1 the
                    // loop does nothing.
                    for (int i = service.MaxLogFiles - 1; i > 0; i--)
                    {
                        var file =
                            new FileInfo(Path.Combine(SkylinePathConstants.LogDirectory, "log_" + i + ".txt"));
                        if (file.Exists)
                        {
                            try
                            {
                                File.Move(file.FullName,
                                    Path.Combine(SkylinePathConstants.LogDirectory, "log_" + (i + 1) + ".txt"));
                            }
                            catch (IOException e)
                            {
                                responseText.Add(e.Message);
                                success = false;
                            }
                            catch (Exception e)
                            {
                                responseText.Add(e.Message);
                                success = false;
                            }
                        }
                    }
                    try
                    {
                        // If this move fails, the current file stays in place and the next write
                        // appends to it.
                        File.Move(service.CurrentLogFile.LogPathName,
                            Path.Combine(SkylinePathConstants.LogDirectory, "log_1.txt"));
                    }
                    catch (IOException e)
                    {
                        responseText.Add(e.Message);
                        success = false;
                    }
                    catch (Exception e)
                    {
                        responseText.Add(e.Message);
                        success = false;
                    }
                }
                else
                {
                    // A missing current log counts as a failure rather than a no-op.
                    responseText.Add("No logfile to rotate");
                    success = false;
                }
            }
        }
    } // class
} // namespace

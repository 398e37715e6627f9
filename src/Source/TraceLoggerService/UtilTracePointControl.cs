/*
 * Turns a parsed enable, disable, on or off command into trace point changes. The arguments after
 * the command word name the trace points. After "-e" they name exceptions, and after "-t" they
 * give time windows. Every registry entry matching each name is re-registered only when its
 * enabled state, exceptions or time window would change. The updated registry is then broadcast.
 */
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using NationalInstruments.Skyline.SkylineMessageLibrary.TraceLoggerMessages;

namespace NationalInstruments.Skyline.TraceLogger
{
    /// <summary> Used to enable and disable tracepoints
    /// </summary>
    internal class UtilTracePointControl
    {
        /// <summary>
        /// Turn on the tracepoints
        /// </summary>
        [SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        internal void Run(TraceLoggerService service, TraceLoggerCommandRequest request, out bool success, out List<string> responseText)
        {
            success = true;
            responseText = new List<string>();

            lock (service.SyncRoot)
            {
                // "enable" and "on" mean enable; "disable" and "off" mean disable.
                bool enable = (request.Arguments[0].ToLower() == "enable") || (request.Arguments[0].ToLower() == "on");
                List<string> tracepointsToChange = new List<string>();
                List<string> exceptionsToChange = new List<string>();
                string timesToChange = null;

                bool collectingTracepoints = true;
                bool collectingExceptions = false;

                // Example: "enable A B -e X -t 9-17" collects trace points A and B, exception X
                // and time "9-17". Once "-e" or "-t" is seen, later plain arguments are never
                // taken as trace point names again.
                for (int argIndex = 1; argIndex < request.Arguments.Count; argIndex++)
                {
                    if (request.Arguments[argIndex] == "-e")
                    {
                        collectingTracepoints = false;
                        collectingExceptions = true;
                    }
                    else if (request.Arguments[argIndex] == "-t")
                    {
                        collectingTracepoints = false;
                        collectingExceptions = false;
                    }
                    else if (collectingTracepoints)
                    {
                        tracepointsToChange.Add(request.Arguments[argIndex]);
                    }
                    else if (collectingExceptions)
                    {
                        exceptionsToChange.Add(request.Arguments[argIndex]);
                    }
                    else
                    {
                        // With several time arguments, the last one wins. A disable command that
                        // has a time argument inverts the window and then enables. For example,
                        // "off A -t 9-17" enables A with time "17-9".
                        timesToChange = enable ? request.Arguments[argIndex] : InvertTime(request.Arguments[argIndex]);
                        enable = true;
                    }
                }

                foreach (string tracepointName in tracepointsToChange)
                {
                    var matchingTracepoints = service.Registry.GetMatchingTracePoints(tracepointName);

                    // A name that matches nothing adds a message and moves on; the run still
                    // reports success.
                    if (!matchingTracepoints.Any())
                    {
                        responseText.Add("No matching tracepoint: " + tracepointName);
                        continue;
                    }

                    // The list is sorted case-insensitively before it is compared with each trace
                    // point's exceptions.
                    exceptionsToChange.Sort(System.StringComparer.OrdinalIgnoreCase);
                    foreach (var tracepoint in matchingTracepoints)
                    {
                        if (tracepoint.Value.Enabled != enable ||
                            TracePointRegistry.ExceptionsDiffer(exceptionsToChange, tracepoint.Value.Exceptions) ||
                            TracePointRegistry.TimesDiffer(timesToChange, tracepoint.Value.Times))
                        {
                            responseText.Add(string.Format("{0} {1}     Exceptions: {2}     Time Interval: {3}",
                                enable ? "Enabling" : "Disabling", tracepoint.Key, exceptionsToChange.Any() ? string.Join(", ", exceptionsToChange) : "<none>", timesToChange ?? "<none>"));
                            service.Registry.Register(tracepoint.Key, enable, exceptionsToChange, timesToChange);
                        }
                    }
                }

                // The broadcast happens even when nothing changed.
                service.PublishTracePoints();
            }
        }

        private static string InvertTime(string times)
        {
            // Splits on '-' and swaps the first two parts, so "9-17" becomes "17-9".
            string[] startAndEnd = times.Split('-');
            return startAndEnd[1] + "-" + startAndEnd[0];
        }
    }
}

/*
 * Lists registered trace points and their state as text lines for a trace logger command. Run
 * takes the command's arguments after the first as match patterns and queries the service registry
 * for each one while holding the service's lock. It writes the matches grouped by state: disabled,
 * disabled with exceptions, enabled with exceptions, enabled with exceptions and time constraints,
 * enabled with time constraints only, then plainly enabled.
 */
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TraceLoggerMessages;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace NationalInstruments.Skyline.TraceLogger
{
    internal class UtilTracePointList
    {
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        [SuppressMessage("NationalInstruments", "NI1017:ChainOfMethodsWithLambdas", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
        internal void Run(TraceLoggerService service, TraceLoggerCommandRequest request, out bool success, out List<string> responseText)
        {
            success = true;
            responseText = new List<string>();
            // The registry is read only while the service's SyncRoot lock is held.
            lock (service.SyncRoot)
            {
                List<string> args = new List<string>();
                // Index 0 is skipped, so only the later arguments are treated as patterns.
                for (int i = 1; i < request.Arguments.Count; ++i)
                {
                    args.Add(request.Arguments[i]);
                }
                // When no patterns are given, "*" is used and passed to GetMatchingTracePoints
                // like any other pattern.
                if (!args.Any())
                {
                    args.Add("*");
                }
                foreach (string arg in args)
                {
                    List<KeyValuePair<string, TracePointSetting>> levelsRegistered = service.Registry.GetMatchingTracePoints(arg);
                    if (levelsRegistered.Any())
                    {
                        // The ordinal sort orders keys by UTF-16 code unit within each group, so
                        // "B" comes before "a".
                        levelsRegistered.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.Ordinal));

                        responseText.AddRange(levelsRegistered.Where(m => !m.Value.Enabled && !m.Value.Exceptions.Any()).Select(m => $"off {m.Key}"));
                        if (responseText.Any())
                        {
                            responseText.Add(string.Empty);
                        }
                        // groupStart marks where this group begins, so a blank separator is added
                        // only when the group actually produced lines.
                        int groupStart = responseText.Count;
                        responseText.AddRange(levelsRegistered.Where(m => !m.Value.Enabled && m.Value.Exceptions.Any()).Select(m => $"off {m.Key}  {"   !!! Ex: " + string.Join(", ", m.Value.Exceptions)}"));
                        if (responseText.Count > groupStart)
                        {
                            responseText.Add(string.Empty);
                        }
                        groupStart = responseText.Count;
                        // Whether Times is null decides between this group and the next one, so
                        // each enabled point with exceptions appears in exactly one of them.
                        responseText.AddRange(levelsRegistered.Where(m => m.Value.Enabled && m.Value.Exceptions.Any() && m.Value.Times == null).Select(m => $"on {m.Key}  {"   !!! Ex: " + string.Join(", ", m.Value.Exceptions)}"));
                        if (responseText.Count > groupStart)
                        {
                            responseText.Add(string.Empty);
                        }
                        groupStart = responseText.Count;
                        responseText.AddRange(levelsRegistered.Where(m => m.Value.Enabled && m.Value.Exceptions.Any() && m.Value.Times != null).Select(m => $"on {m.Key}  {"   !!! Ex: " + string.Join(", ", m.Value.Exceptions)} {" !!! Time Constraints: " + m.Value.Times}"));
                        if (responseText.Count > groupStart)
                        {
                            responseText.Add(string.Empty);
                        }
                        groupStart = responseText.Count;
                        responseText.AddRange(levelsRegistered.Where(m => m.Value.Enabled && !m.Value.Exceptions.Any() && m.Value.Times != null).Select(m => $"on {m.Key}  {" !!! Time Constraints: " + m.Value.Times} "));
                        if (responseText.Count > groupStart)
                        {
                            responseText.Add(string.Empty);
                        }
                        // The last group gets no trailing blank line; for example, "a" off with no
                        // exceptions and "b" plainly on yields "off a", "", "on b".
                        responseText.AddRange(levelsRegistered.Where(m => m.Value.Enabled && !m.Value.Exceptions.Any() && m.Value.Times == null).Select(m => $"on {m.Key}"));
                    }
                }
            }

            return;
        }
    }
}

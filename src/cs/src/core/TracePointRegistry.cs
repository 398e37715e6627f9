using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TraceLoggerMessages;

namespace NationalInstruments.Skyline.TraceLogger
{
    /// <summary>
    /// Keeps the known trace point settings in sync with the trace point config file.
    /// </summary>
    public class TracePointRegistry
    {
        #region Fields

        private readonly string _filePath;
        private readonly object _syncRoot;
        private readonly Dictionary<string, TracePointSetting> _knownTracePoints;
        private readonly TraceLoggerConfigFile _configFile;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TracePointRegistry"/> class.
        /// </summary>
        public TracePointRegistry()
        {
            // Settings persist in tracelogger.cfg under the data directory.
            _filePath = Path.Combine(SkylinePathConstants.DataDirectory, "tracelogger.cfg");
            _syncRoot = new object();
            _knownTracePoints = new Dictionary<string, TracePointSetting>();
            _configFile = new TraceLoggerConfigFile(_filePath);
            UpdateFromFile();
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets immutable snapshot of trace point settings (expensive, those who care should cache the result).
        /// </summary>
        /// <value>A snapshot of the current TracePointSettings.</value>
        public List<TracePointSetting> Snapshot
        {
            get
            {
                lock (_syncRoot)
                {
                    // The returned list is a new copy, so later registrations do not change its
                    // length.
                    return _knownTracePoints.Values.ToList();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is modified.
        /// </summary>
        /// <value><c>true</c> if modified; otherwise, <c>false</c>.</value>
        public bool Modified
        {
            get
            {
                lock (_syncRoot)
                {
                    if (_configFile.Modified)
                    {
                        // The reload happens under the same lock, so readers that take the lock
                        // see either the old or the reloaded set, never a partial one.
                        UpdateFromFile();
                        return true;
                    }
                    return false;
                }

            }
        }
        #endregion Properties

        #region Methods

        /// <summary>
        /// Loads values stored in config file.
        /// </summary>
        public void UpdateFromFile()
        {
            lock (_syncRoot)
            {
                // Cleared before refilling: entries no longer in the file are dropped, and a
                // missing or unreadable file leaves the registry empty.
                _knownTracePoints.Clear();
                foreach (var file in _configFile.FileContents)
                {
                    _knownTracePoints[file.Key] = file.Value;
                }
            }
        }

        /// <summary>
        /// Registers the specified trace point as disabled if it is not already known.
        /// </summary>
        /// <param name="tracePointName">Name of the trace point.</param>
        public void Register(string tracePointName)
        {
            lock (_syncRoot)
            {
                // Known names keep their settings. A new name is added disabled, with no
                // exceptions and no throttling, and the file is rewritten; the nested lock is
                // reentrant.
                if (_knownTracePoints.ContainsKey(tracePointName))
                {
                    return;
                }
                Register(tracePointName, false, new List<string>(), null);
            }
        }

        /// <summary>
        /// Checks whether two exception filter lists differ.
        /// </summary>
        /// <param name="exceptions1">The first exception list.</param>
        /// <param name="exceptions2">The second exception list.</param>
        /// <returns>True, if exceptions differ; otherwise false.</returns>
        public static bool ExceptionsDiffer(List<string> exceptions1, List<string> exceptions2)
        {
            // Check if lengths differ
            if (exceptions1.Count != exceptions2.Count)
            {
                // Exceptions are compared by position, ignoring case, so the same entries in
                // another order count as different. Neither list may be null.
                return true;
            }
            // Check each exception
            return exceptions1.Where((t, i) => !t.EqualsIgnoringCase(exceptions2[i])).Any();
        }

        /// <summary>
        /// Checks whether two throttling values differ.
        /// </summary>
        /// <param name="times1">The first throttling value.</param>
        /// <param name="times2">The second throttling value.</param>
        /// <returns>True if the times differ, otherwise false.</returns>
        public static bool TimesDiffer(string times1, string times2)
        {
            // Null equals only null; other values compare case-sensitively, so "a" and "A" differ.
            if (times1 == null)
            {
                return times2 != null;
            }
            return !times1.Equals(times2, StringComparison.Ordinal);
        }

        /// <summary>
        /// Registers the specified trace point
        /// </summary>
        /// <param name="tracePointName">Name of the trace point.</param>
        /// <param name="value">Whether trace point is enabled.</param>
        /// <param name="exceptions">Exception filters.</param>
        /// <param name="times">Throttling value</param>
        public void Register(string tracePointName, bool value, List<string> exceptions, string times)
        {
            // Sort exceptions by name
            exceptions.Sort(StringComparer.OrdinalIgnoreCase);

            // The caller's list was sorted in place above and is stored without copying, so later
            // changes by the caller reach the stored setting.
            lock (_syncRoot)
            {
                TracePointSetting setting;
                if (_knownTracePoints.TryGetValue(tracePointName, out setting))
                {
                    // Update the existing setting (if any part of it changed)
                    if (value == setting.Enabled && !ExceptionsDiffer(exceptions, setting.Exceptions) && !TimesDiffer(times, setting.Times))
                    {
                        // Nothing changed, so the file is not rewritten.
                        return;
                    }

                    setting.Enabled = value;
                    setting.Exceptions = exceptions;
                    setting.Times = times;
                }
                else
                {
                    // We do not have this trace point in our list. Add it to list of trace points (and file).
                    _knownTracePoints[tracePointName] = new TracePointSetting
                    {
                        Name = tracePointName,
                        Enabled = value,
                        Exceptions = exceptions,
                        Times = times
                    };
                }

                // Any change rewrites the whole file from the full set of known trace points.
                _configFile.WriteFile(_knownTracePoints);
            }
        }

        /// <summary>
        /// Tells if the tracepoint settings already exists for tracePointName
        /// </summary>
        /// <param name="tracePointName">>Name of the trace point.</param>
        /// <returns>True, if tracepoint settings exists, otherwise false.</returns>
        public bool Exists(string tracePointName)
        {
            lock (_syncRoot)
            {
                return _knownTracePoints.ContainsKey(tracePointName);
            }
        }

        /// <summary>
        /// Finds trace points that fits the filter.
        /// </summary>
        /// <param name="tracePointName">The filter</param>
        /// <returns>List of TracePointSettings of matched trace points. </returns>
        public List<KeyValuePair<string, TracePointSetting>> GetMatchingTracePoints(string tracePointName)
        {
            var settings = new List<KeyValuePair<string, TracePointSetting>>();
            lock (_syncRoot)
            {
                
                // The filter must match the whole name, ignoring case; for example "Svc.*" matches
                // "svc.Start" but not "MySvc.Start".
                Regex regex = WildcardToRegex(tracePointName);
                settings.AddRange(_knownTracePoints.Where(pair => regex.IsMatch(pair.Key)));
            }
            return settings;           
        }

        /// <summary>
        /// Converts trace point name filter to regex.
        /// </summary>
        /// <param name="pattern">Name filter with possible wild cards</param>
        /// <returns>Regex given filter text corresponds to</returns>
        public static Regex WildcardToRegex(string pattern)
        {
            // Regex.Escape turns * into \* and ? into \?, which are then replaced by .* and .;
            // every other character matches literally. For example "a?c*" becomes ^a.c.*$.
            return new Regex("^" + Regex.Escape(pattern).
                Replace("\\*", ".*").
                Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
        }

        #endregion Methods
    } // class
} // namespace

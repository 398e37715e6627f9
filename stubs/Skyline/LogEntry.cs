// Stand-in for the maker's Skyline trace logging utilities: one log entry.
using System;
using System.Globalization;

namespace NationalInstruments.Skyline.SkylineUtilities.TraceLogging
{
    /// <summary>
    /// One entry of a log.
    /// </summary>
    public class LogEntry
    {
        /// <summary>Gets or sets when the entry was made.</summary>
        public DateTime Time { get; set; } = DateTime.Now;

        /// <summary>Gets or sets the module that made the entry.</summary>
        public string ModuleName { get; set; }

        /// <summary>Gets or sets the text of the entry.</summary>
        public string Message { get; set; }

        /// <summary>Writes the entry as one line that starts with its time, so that lines sort in time order.</summary>
        /// <returns>The line, with its line end.</returns>
        public string Dump()
        {
            return this.Time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + this.ModuleName + ": " + this.Message + Environment.NewLine;
        }
    }
}

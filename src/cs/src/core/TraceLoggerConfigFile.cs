using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.TraceLoggerMessages;

namespace NationalInstruments.Skyline.TraceLogger
{
    /// <summary>
    /// Container for information about one service writing to a config data file.
    /// </summary>
    public class TraceLoggerConfigFile : FileMonitor
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceLoggerConfigFile"/> class.
        /// </summary>
        /// <param name="filePath">The file to monitor.</param>
        public TraceLoggerConfigFile(string filePath) : base(filePath)
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets the file contents as a Dictionary.
        /// </summary>
        /// <value>The file contents.</value>
        public Dictionary<string, TracePointSetting> FileContents => GetFileContents();

        #endregion Properties

        #region Methods

        /// <summary>
        /// Re-reads the whole file on every FileContents access. A missing file, a missing
        /// directory or malformed XML give an empty dictionary. A tracepoint element without a name
        /// or enabled attribute makes First throw, and that exception is not caught here.
        /// </summary>
        private Dictionary<string, TracePointSetting> GetFileContents()
        {
            var contents = new Dictionary<string, TracePointSetting>();

            try
            {
                // Read the file contents using an XML reader so that we can handle the carriage returns and new lines
                XDocument doc = XDocument.Load(Name);
                IEnumerable<XElement> descendants = doc.Descendants("tracepoint");
                foreach (XElement n in descendants)
                {
                    // A repeated name keeps the last element's settings.
                    string name = n.Attributes("name").First().Value;
                    // Only "on", in any case, enables the trace point; any other value disables
                    // it.
                    bool enabled = n.Attributes("enabled").First().Value.EqualsIgnoringCase("on");
                    XAttribute times = n.Attribute("times");
                    string timesString = times?.Value;

                    XAttribute exceptions = n.Attributes("exceptions").FirstOrDefault();
                    // Exceptions are split on '|', so "A|B" becomes ["A", "B"]; an absent or empty
                    // attribute gives an empty list. An absent times attribute gives null.
                    contents[name] = new TracePointSetting
                    {
                        Enabled = enabled,
                        Name = name,
                        Exceptions = exceptions == null || string.IsNullOrEmpty(exceptions.Value)
                            ? new List<string>()
                            : exceptions.Value.Split('|').ToList(),
                        Times = timesString
                    };
                }
            }
            catch (FileNotFoundException)
            {
                // We have failed to get trace point setting. No problem right now - when we register with tracelogger
                // later on we will get all the tracepoint settings.
            }
            catch (DirectoryNotFoundException)
            {
                // trace point file was not found. No problem right now - when we register with tracelogger
                // later on we will get all the tracepoint settings.
            }
            catch (XmlException)
            {
                // We do not have any trace point settings in the file. No problem right now - when we register with tracelogger
                // later on we will get all the tracepoint settings.
            }

            return contents;
        }

        /// <summary>
        /// Writes the updated file contents to a file (uses sync I/O instead of async).
        /// </summary>
        /// <param name="newFileContents">The new file contents.</param>
        public void WriteFile(Dictionary<string, TracePointSetting> newFileContents)
        {
            // Overwrites the file. Writing changes its write time, so a later Modified check on
            // the registry reloads what was written here.
            using (var stream = new StreamWriter(Name))
            {
                stream.WriteLine("<tracepoints>");

                var names = newFileContents.Keys.ToList();
                // Sorted names keep the file order stable between writes.
                names.Sort();

                foreach (string name in names)
                {
                    TracePointSetting setting = newFileContents[name];
                    string exceptionsText = string.Join("|", setting.Exceptions);
                    string timesText = null;
                    if (setting.Times != null)
                    {
                        // The times attribute is left out when Times is null, so it reads back as
                        // null. Escape also escapes apostrophes, which keeps the single-quoted
                        // attributes well formed.
                        timesText = "times='" + SecurityElement.Escape(setting.Times) + "'";
                    }

                    stream.WriteLine("    <tracepoint name='{0}' enabled='{1}' exceptions='{2}' {3}/>", SecurityElement.Escape(setting.Name),
                        setting.Enabled ? "on" : "off", SecurityElement.Escape(exceptionsText), timesText ?? string.Empty);
                }

                stream.WriteLine("</tracepoints>");
                stream.Flush();
            }
        }

        #endregion Methods
    } // class
} // namespace

using System;
using System.IO;

namespace NationalInstruments.Skyline.TraceLogger
{
    /// <summary>
    /// Monitors when a cfg file has been modified.
    /// </summary>
    public class FileMonitor
    {
        #region Instance Fields

        private DateTime _savedLastWriteTime;

        #endregion Instance Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FileMonitor"/> class.
        /// </summary>
        /// <param name="filePath">The file to monitor.</param>
        public FileMonitor(string filePath)
        {
            Name = filePath;

            // If the file is missing now, the saved time stays at its default, so the first check
            // after the file appears reports a change.
            if (!File.Exists(Name))
            {
                return;
            }

            _savedLastWriteTime = File.GetLastWriteTime(Name);
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets name of the cfg file to monitor.
        /// </summary>
        /// <value>The name of the file to monitor.</value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is modified.
        /// </summary>
        /// <value><c>true</c> if modified; otherwise, <c>false</c>.</value>
        public bool Modified => CheckModified();

        #endregion Properties

        #region Methods

        /// <summary>
        /// Reading Modified has a side effect: a new write time is stored, so the next check
        /// returns false until the file is written again. A missing file reports no change and
        /// keeps the old time.
        /// </summary>
        private bool CheckModified()
        {
            if (!File.Exists(Name))
            {
                return false;
            }

            DateTime lastWriteTime = File.GetLastWriteTime(Name);
            if (lastWriteTime == _savedLastWriteTime)
            {
                return false;
            }

            _savedLastWriteTime = lastWriteTime;
            return true;
        }

        #endregion Methods
    }
}

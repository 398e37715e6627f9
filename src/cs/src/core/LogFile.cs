using System;
using System.IO;
using System.Threading;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.TraceLogger
{
    /// <summary>
    /// Container for information about service writing to the log file.
    /// </summary>
    public class LogFile
    {
        #region Static and Constant Fields

        private readonly object _logLock = new object();
        private readonly string _logServiceName;

        #endregion Static and Constant Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LogFile" /> class.
        /// </summary>
        /// <param name="serviceName">The service that writes to the log.</param>
        public LogFile(string serviceName): this(serviceName, 10000000)
        {        
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogFile" /> class.
        /// </summary>
        /// <param name="serviceName">The service that writes to the log.</param>
        /// <param name="maxFileSize">Maximum log file size.</param>
        public LogFile(string serviceName, int maxFileSize)
        {
            _logServiceName = serviceName;
            // Nothing is opened here; WriteToFile opens the file on first use.
            LogFileStream = null;
            HaveWritten = false;
            // The single-argument constructor sets this to 10,000,000.
            MaxFileSize = maxFileSize;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the file stream used to store the log file.
        /// </summary>
        /// <value>The log file stream.</value>
        public FileStream LogFileStream { get; set; }

        /// <summary>Have we written to the file since creating the stream.</summary>
        /// <value><c>true</c> if written to; otherwise, <c>false</c>.</value>
        public bool HaveWritten { get; set; }

        /// <summary>Maximum log file size.</summary>
        public int MaxFileSize { get; set; }

        /// <summary>Gets the log service name.</summary>
        /// <value>The name of the log service.</value>
        public string LogServiceName => _logServiceName;

        /// <summary>Gets the base name of the logfile.</summary>
        /// <value>The name of the log file.</value>
        private string LogFileName => $"{_logServiceName}.txt";

        /// <summary>Gets the relative pathname of the current log file.</summary>
        /// <value>The pathname of the log file.</value>
        public string LogPathName => Path.Combine(SkylinePathConstants.LogDirectory, LogFileName);

        #endregion Properties

        #region Methods

        /// <summary>Open the log file.</summary>
        private void OpenFile()
        {
            // Retries for up to 5 seconds with 500 ms between failed attempts, so about ten tries.
            // The lock is held during each sleep, which blocks other writers meanwhile.
            int maxTime = Environment.TickCount + 5000;
            Exception timeOutException = null;
            while (Environment.TickCount < maxTime)
            {
                lock (_logLock)
                {
                    try
                    {
                        PathUtilities.CreateDirectory(SkylinePathConstants.LogDirectory);

                        // Append keeps existing entries; FileShare.Read lets others read the log
                        // while it is open for writing.
                        LogFileStream = new FileStream(LogPathName, FileMode.Append, FileAccess.Write, FileShare.Read);
                        return;
                    }
                    catch (Exception ex)
                    {
                        Thread.Sleep(500);
                        timeOutException = ex;
                    }
                }
            }

            // The last failure is kept as the inner exception.
            throw new IOException("Could not open " + LogPathName, timeOutException);
        }

        /// <summary>Writes to the file.</summary>
        /// <param name="entryBytes">The entry bytes.</param>
        public void WriteToFile(byte[] entryBytes)
        {
            lock (_logLock)
            {
                // OpenFile either sets the stream or throws, so this body runs at most once per
                // call.
                while (LogFileStream == null)
                {
                    OpenFile();
                }
                try
                {
                    LogFileStream.Write(entryBytes, 0, entryBytes.Length);
                    HaveWritten = true;
                }
                catch (IOException)
                {
                    // On a write failure the entry is dropped and the stream closed; the next
                    // write opens the file again.
                    FlushAndClose();
                }
            }
        }

        /// <summary>Flush any pending writes and closes the file.</summary>
        public void FlushAndClose()
        {
            lock (_logLock)
            {
                if (LogFileStream != null)
                {
                    try
                    {
                        // Dispose still runs when Flush fails, so the stream is always released
                        // and the next write reopens the file.
                        LogFileStream.Flush();
                    }
                    catch (IOException)
                    {
                        // The file was already closed
                    }
                    LogFileStream.Dispose();
                    HaveWritten = false;
                    LogFileStream = null;
                }
            }
        }
        #endregion Methods
    } // class
} // namespace

// Stand-in for the maker's Skyline framework utilities: error codes, the Skyline folders and the console.
using System;
using System.IO;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// Identifies a kind of error by its category and name.
    /// </summary>
    public class ErrorCode
    {
        /// <summary>The error whose kind is not known.</summary>
        public static readonly ErrorCode Unknown = Register(string.Empty, "Unknown");

        private ErrorCode(string category, string name)
        {
            this.Category = category;
            this.Name = name;
        }

        /// <summary>Gets the category of the error.</summary>
        public string Category { get; }

        /// <summary>Gets the name of the error.</summary>
        public string Name { get; }

        /// <summary>Makes the code of a kind of error.</summary>
        /// <param name="category">The category of the error.</param>
        /// <param name="name">The name of the error.</param>
        /// <returns>The error code.</returns>
        public static ErrorCode Register(string category, string name)
        {
            return new ErrorCode(category, name);
        }
    }

    /// <summary>
    /// The Skyline folders: Logs/ and Data/ under the root folder named by the SKYLINE_ROOT environment variable
    /// (read when asked), else under Skyline/ in the temporary folder.
    /// </summary>
    public static class SkylinePathConstants
    {
        private static string Root => Environment.GetEnvironmentVariable("SKYLINE_ROOT") ?? Path.Combine(Path.GetTempPath(), "Skyline");

        /// <summary>Gets the folder of the log files.</summary>
        public static string LogDirectory => Path.Combine(Root, "Logs");

        /// <summary>Gets the folder of the data files.</summary>
        public static string DataDirectory => Path.Combine(Root, "Data");
    }

    /// <summary>
    /// Helpers for paths.
    /// </summary>
    public static class PathUtilities
    {
        /// <summary>Creates a folder and its parents, unless it exists.</summary>
        /// <param name="path">The folder.</param>
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Helpers for strings.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>Compares two strings, ignoring case.</summary>
        /// <param name="value">The first string.</param>
        /// <param name="other">The second string.</param>
        /// <returns>True when they are equal but for case.</returns>
        public static bool EqualsIgnoringCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The console of the services: standard error, which keeps standard output for the bus.
    /// </summary>
    public static class Console
    {
        /// <summary>Writes a line.</summary>
        /// <param name="value">The line.</param>
        public static void WriteLine(string value)
        {
            System.Console.Error.WriteLine(value);
        }
    }
}

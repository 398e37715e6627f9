using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.TraceLogger
{
    /// <summary>
    /// Error codes for the Trace Logger Service.
    /// </summary>
    internal static class ErrorCodes
    {
        /// <summary>
        /// A <see cref="ErrorCode" /> for invalid argument.
        /// </summary>
        public static readonly ErrorCode ArgumentIsInvalid = ErrorCode.Register(string.Empty, "ArgumentIsInvalid");
    }
}

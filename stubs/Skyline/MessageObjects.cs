// Stand-in for the maker's Skyline message objects: an error as it travels in a message.
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects
{
    /// <summary>
    /// An error: its code and its arguments.
    /// </summary>
    public class Error
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Error"/> class.
        /// </summary>
        /// <param name="code">The error code.</param>
        /// <param name="args">The arguments of the error.</param>
        public Error(ErrorCode code, params string[] args)
        {
            this.Code = code;
            this.Args = args;
        }

        /// <summary>Gets the error code.</summary>
        public ErrorCode Code { get; }

        /// <summary>Gets the arguments of the error.</summary>
        public string[] Args { get; }
    }
}

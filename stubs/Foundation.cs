// Stand-in for the programmer host's framework: its logger, its error codes and exception, and
// the driver versioning tag. Only the members that the drivers call.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using AlgoFoundation;

namespace DataIO.Logger
{
    /// <summary>
    /// Writes the drivers' log lines to standard error.
    /// </summary>
    public class DAIOLogger
    {
        private readonly string _name;

        /// <summary>
        /// Creates a logger whose lines carry the given class name.
        /// </summary>
        public DAIOLogger(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Writes the text as is.
        /// </summary>
        public void Info(string message)
        {
            Console.Error.WriteLine($"INFO  {_name}: {message}");
        }

        /// <summary>
        /// Writes the text formatted with its arguments.
        /// </summary>
        public void Info(string format, params object[] args)
        {
            Info(string.Format(format, args));
        }

        /// <summary>
        /// Writes an error line.
        /// </summary>
        public void Error(string message)
        {
            Console.Error.WriteLine($"ERROR {_name}: {message}");
        }
    }

    /// <summary>
    /// Hands out the loggers.
    /// </summary>
    public static class DAIOLogManager
    {
        /// <summary>
        /// A logger named after the class whose static initializer asks for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger(new StackFrame(1).GetMethod().DeclaringType.Name);
        }
    }
}

namespace AlgoFoundation
{
    /// <summary>
    /// The error codes a driver reports to the host.
    /// </summary>
    public enum ErrorCodes
    {
        ChipEraseFailed,
        FlashError,
        DownloadError,
        Algorithm,
        SwdError,
        TagMismatchError,
        UnexpectedError,
        NoRegionEnabled
    }

    /// <summary>
    /// Names the FPGA design version that a driver runs on.
    /// </summary>
    public class AlgoVersioning
    {
        /// <summary>
        /// Tags a driver with the FPGA design version.
        /// </summary>
        public AlgoVersioning(string version)
        {
        }
    }
}

namespace ViperExceptions
{
    /// <summary>
    /// A driver failure with the error code the host reports.
    /// </summary>
    public class ViperException : Exception
    {
        /// <summary>
        /// Creates the exception with its code and message.
        /// </summary>
        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        /// <summary>
        /// The error code.
        /// </summary>
        public ErrorCodes ErrorCode { get; }
    }
}

// Stand-in for the host's file-transfer framework: its log, one line a message on standard error,
// and its tracer, one line a message through System.Diagnostics.Trace.
namespace SAP.VE.FileTransfer
{
    using System;
    using System.Diagnostics;
    using System.Globalization;

    public enum LogSeverity
    {
        Error,
        Info,
        Infoex,
        Verbose
    }

    public static class Logger
    {
        public static void Write(LogSeverity severity, string source, string message)
        {
            Console.Error.WriteLine(Format(severity, source, message));
        }

        internal static string Format(LogSeverity severity, string source, string message)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} {1} {2}: {3}",
                DateTime.Now, severity, source, message);
        }
    }

    public static class Tracer
    {
        public static void Write(LogSeverity severity, string source, string message)
        {
            Trace.WriteLine(Logger.Format(severity, source, message));
        }
    }
}

// Stands in for the logging of Alsaren.IUS.Common (not served by any registry): Logger writes each line through the engine
// the host sets (a LogEngine such as FISLogEngine); with none set, lines go to the console's standard error.
using System;

namespace Alsaren.IUS.Common.Log
{
    public enum LogLevel
    {
        Error,
        Warn,
        Info,
        Verbose,
        Debug,
        UserOperation
    }

    public abstract class LogEngine : IDisposable
    {
        public abstract void Write(LogLevel level, string msg);

        public virtual void Dispose()
        {
        }
    }

    public static class Logger
    {
        public static LogEngine Engine { get; set; }

        public static void WriteLineError(string msg) => Write(LogLevel.Error, msg);

        public static void WriteLineWarn(string msg) => Write(LogLevel.Warn, msg);

        public static void WriteLineInfo(string msg) => Write(LogLevel.Info, msg);

        public static void WriteLineVerbose(string msg) => Write(LogLevel.Verbose, msg);

        public static void WriteLineDebug(string msg) => Write(LogLevel.Debug, msg);

        private static void Write(LogLevel level, string msg)
        {
            var engine = Engine;
            if (engine != null)
            {
                engine.Write(level, msg);
            }
            else
            {
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level}: {msg}");
            }
        }
    }
}

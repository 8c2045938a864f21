/*
 * Adapts the static Logger to the ILogWriter interface. Each method passes its message unchanged
 * to the Logger call of the same level, so instances hold no state and all behave alike.
 */
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Log.Interface;

namespace Alsaren.vCloud.Common.FIS.Log
{
    public class LogWriter : ILogWriter
    {
        public void WriteLineDebug(string msg)
        {
            Logger.WriteLineDebug(msg);
        }

        public void WriteLineError(string msg)
        {
            Logger.WriteLineError(msg);
        }

        public void WriteLineInfo(string msg)
        {
            Logger.WriteLineInfo(msg);
        }

        public void WriteLineVerbose(string msg)
        {
            Logger.WriteLineVerbose(msg);
        }

        public void WriteLineWarn(string msg)
        {
            Logger.WriteLineWarn(msg);
        }
    }
}

/*
 * Writes timestamped, level-tagged log lines to a file in CommonParameters.DataFolder. Write takes
 * a lock and calls InitializeLogger on its first call and whenever the calendar day changes. It
 * then formats the line with RecombinateMessage and hands it to WriteMessage, which flushes after
 * each line. The writer and the last day seen are shared state guarded by that lock. Dispose and
 * the finalizer only set the disposed flag.
 */
using System;
using System.IO;
using System.Text;
using Alsaren.IUS.Common;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.FIS.CrossPlatform.Common.Helper;
namespace Alsaren.vCloud.Common.FIS.Log
{
    public class FISLogEngine : LogEngine
    {

        #region Fields

        private const string InfoTag = "I ; ";

        private const string DebugTag = "D ; ";

        private const string WarnTag = "W ; ";

        private const string ErrorTag = "E ; ";

        private const string VerboseTag = "V ; ";

        private const string UserOperationTag = "U ; ";


        private StreamWriter _logWriter;

        /// <summary>
        /// Starts as default(DateTime), which never equals DateTime.Today, so the first Write
        /// always opens a file.
        /// </summary>
        private DateTime _date;

        private readonly object _mutex = new object();

        private bool _disposed = false;

        #endregion Fields


        #region Constructors

        public FISLogEngine()
        {
        }

        ~FISLogEngine()
        {
            this.DoDispose();
        }

        #endregion Constructors


        #region Implementation of ILogEngine

        #region Private Methods

        private void DoDispose()
        {
            if(!_disposed)
            {
                _disposed = true;
            }
        }

        #endregion Private Methods

        #region Protected Methods

        protected void InitializeLogger()
        {
            String path = CommonParameters.DataFolder;
            DirectoryHelper.CreateDirectory(path);
            var now = DateTime.Now;
            // Each call builds a new name from the current time down to the millisecond: a
            // 14-digit timestamp, an underscore and a 3-digit millisecond. A day change therefore
            // gives a fresh file rather than the earlier one.
            String dateTime = String.Format("{0:yyyyMMddHHmmss}_{1:d3}", now, now.Millisecond);
            String logFileName = "FISLog_" + dateTime + ".log";
            String logFilePath = Path.Combine(path, logFileName);
            // If the name already exists, the file is opened and its position set to the end so
            // new lines are appended. Either way the previous writer is closed first, and the
            // stream allows shared read and write.
            if(!File.Exists(logFilePath))
            {
                _logWriter?.Close();
                var stream = new FileStream(logFilePath, FileMode.Create, FileAccess.ReadWrite,
                    FileShare.ReadWrite);
                _logWriter = new StreamWriter(stream);
            }
            else
            {
                _logWriter?.Close();
                var stream = new FileStream(logFilePath, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.ReadWrite);
                stream.Position = stream.Length;
                _logWriter = new StreamWriter(stream);
            }
        }

        #endregion Protected Methods

        public override void Write(LogLevel level, String msg)
        {
            lock(_mutex)
            {
                // Checked inside the lock, so two threads crossing midnight together open only one
                // new file.
                if(DateTime.Today != _date)
                {
                    InitializeLogger();
                    _date = DateTime.Today;
                }

                // Formatting or writing failures are swallowed, so a log call never throws to its
                // caller. InitializeLogger runs outside this try, so its failures still propagate.
                try
                {
                    var message = this.RecombinateMessage(level, msg);
                    this.WriteMessage(message);
                }
                catch(Exception)
                {
                }
            }
        }

        protected void WriteMessage(String message)
        {
            _logWriter.WriteLine(message);
            _logWriter.Flush();
        }

        protected String RecombinateMessage(LogLevel level, String msg)
        {
            var now = DateTime.Now;
            StringBuilder messageBuilder = new StringBuilder();
            // The prefix looks like [yyyyMMddHHmmss,mmm]-, followed by a tag such as "E ; " and
            // then the message text.
            messageBuilder.Append(string.Format("[{0:yyyyMMddHHmmss},{1:d3}]-", now, now.Millisecond));

            // A level not listed here gets no tag, only the timestamp prefix.
            if(level == LogLevel.Error)
            {
                messageBuilder.Append(ErrorTag);
            }
            else if(level == LogLevel.Warn)
            {
                messageBuilder.Append(WarnTag);
            }
            else if(level == LogLevel.Info)
            {
                messageBuilder.Append(InfoTag);
            }
            else if(level == LogLevel.Verbose)
            {
                messageBuilder.Append(VerboseTag);
            }
            else if(level == LogLevel.Debug)
            {
                messageBuilder.Append(DebugTag);
            }
            else if(level == LogLevel.UserOperation)
            {
                messageBuilder.Append(UserOperationTag);
            }

            messageBuilder.Append(msg);
            return messageBuilder.ToString();
        }
        #endregion Implementation of ILogEngine
        public override void Dispose()
        {
            this.DoDispose();
            GC.SuppressFinalize(this);
        }
    }
}

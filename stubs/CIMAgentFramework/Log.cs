// Stand-in for the CIM Agent framework (ChronusENG.Log): every logger writes its lines to standard error.
using System;

namespace Welbetor.IA.iPCS.ChronusENG.Log
{
    /// <summary>
    /// ロガー
    /// </summary>
    public interface ILogger
    {
        void Debug(string message);
        void Debug(string message, Exception exception);
        void Debug(string format, params object[] args);
        void Info(string message);
        void Info(string message, Exception exception);
        void Info(string format, params object[] args);
        void Warn(string message);
        void Warn(string message, Exception exception);
        void Warn(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception exception);
        void Error(string format, params object[] args);
    }

    /// <summary>
    /// ロガーの管理
    /// </summary>
    public class LoggerManager
    {
        public static LoggerManager Instance { get; } = new LoggerManager();

        public ILogger GetLoggerByObject(object source)
        {
            return new Logger(source.GetType().Name);
        }

        private class Logger : ILogger
        {
            private readonly string source;

            public Logger(string source)
            {
                this.source = source;
            }

            public void Debug(string message) { Write("DEBUG", message, null); }
            public void Debug(string message, Exception exception) { Write("DEBUG", message, exception); }
            public void Debug(string format, params object[] args) { Write("DEBUG", string.Format(format, args), null); }
            public void Info(string message) { Write("INFO", message, null); }
            public void Info(string message, Exception exception) { Write("INFO", message, exception); }
            public void Info(string format, params object[] args) { Write("INFO", string.Format(format, args), null); }
            public void Warn(string message) { Write("WARN", message, null); }
            public void Warn(string message, Exception exception) { Write("WARN", message, exception); }
            public void Warn(string format, params object[] args) { Write("WARN", string.Format(format, args), null); }
            public void Error(string message) { Write("ERROR", message, null); }
            public void Error(string message, Exception exception) { Write("ERROR", message, exception); }
            public void Error(string format, params object[] args) { Write("ERROR", string.Format(format, args), null); }

            private void Write(string level, string message, Exception exception)
            {
                Console.Error.WriteLine("{0:s} {1} [{2}] {3}{4}", DateTime.Now, level, source, message,
                    exception == null ? string.Empty : Environment.NewLine + exception);
            }
        }
    }
}

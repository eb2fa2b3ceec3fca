/*
 * A minimal logger behind IElvazoClientLog: GetLogger names each instance after a type's full
 * name, and every method funnels into Write, which emits one Trace line with local timestamp,
 * level and that name. Only three level labels occur: DEBUG, KEY and CLIENT.
 */
using System;
using System.Diagnostics;

namespace ELVAZO.NetworkClient.Model
{
    public interface IElvazoClientLog
    {
        void Debug(string message);
        void Key(string key);
        void DebugFormat(string format, params object[] args);
        void DebugException(Exception exception, string message);
        void ClientFormat(string format, params object[] args);
    }

    /// <summary>
    /// Schreibt jeden Eintrag über System.Diagnostics.Trace
    /// </summary>
    public class ElvazoClientLogger : IElvazoClientLog
    {
        private readonly string name;

        private ElvazoClientLogger(string name)
        {
            this.name = name;
        }

        public static IElvazoClientLog GetLogger(Type type)
        {
            return new ElvazoClientLogger(type.FullName);
        }

        #region IElvazoClientLog

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public void Key(string key)
        {
            Write("KEY", key);
        }

        public void DebugFormat(string format, params object[] args)
        {
            // Formatting happens before writing, so a placeholder without a matching argument
            // throws FormatException here.
            Write("DEBUG", string.Format(format, args));
        }

        public void DebugException(Exception exception, string message)
        {
            // The exception's ToString, including its stack trace, follows the message on a new
            // line.
            Write("DEBUG", message + Environment.NewLine + exception);
        }

        public void ClientFormat(string format, params object[] args)
        {
            Write("CLIENT", string.Format(format, args));
        }

        #endregion

        private void Write(string level, string message)
        {
            // Timestamp in local time with millisecond resolution, followed by level, type name
            // and message.
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, level, name, message));
        }
    }
}

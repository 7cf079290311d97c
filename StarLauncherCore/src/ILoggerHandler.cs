/*
 * Receiver for log output at info, warning, error and exception levels.
 */
using System;

namespace Star.LauncherCore
{
    public interface ILoggerHandler
    {
        void Info(string str);
        void Warning(string str);
        void Error(string str);
        void Exception(Exception ex);
    }
}

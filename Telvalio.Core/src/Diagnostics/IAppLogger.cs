using System;

namespace Telvalio.Core.Diagnostics
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>Log sink of the app; <see cref="AppLoggerExtensions"/> adds the per-level helpers.</summary>
    public interface IAppLogger
    {
        void Log(LogLevel level, string message, Exception? error = null);
    }
}

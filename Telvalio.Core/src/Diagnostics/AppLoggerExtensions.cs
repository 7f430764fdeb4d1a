/*
 * Maps level-named calls onto IAppLogger.Log and supplies two ready implementations: a shared
 * logger that drops every message and one that forwards each call to a delegate given by the
 * caller. Code holding any IAppLogger can use the short helpers whichever implementation sits
 * behind it.
 */
using System;

namespace Telvalio.Core.Diagnostics
{
    /// <summary>Convenience helpers on top of <see cref="IAppLogger"/>.</summary>
    public static class AppLoggerExtensions
    {
        public static void Debug(this IAppLogger log, string message) => log.Log(LogLevel.Debug, message);
        public static void Info(this IAppLogger log, string message) => log.Log(LogLevel.Info, message);
        public static void Warn(this IAppLogger log, string message) => log.Log(LogLevel.Warning, message);
        public static void Error(this IAppLogger log, string message, Exception ex = null) => log.Log(LogLevel.Error, message, ex);
    }

    /// <summary>Logger that discards everything.</summary>
    public sealed class NullAppLogger : IAppLogger
    {
        /// <summary>
        /// The private constructor makes this field the only instance, and it holds no state, so
        /// one object serves every caller.
        /// </summary>
        public static readonly NullAppLogger Instance = new NullAppLogger();
        private NullAppLogger() { }
        public void Log(LogLevel level, string message, Exception error = null) { }
    }

    /// <summary>Delegate-backed logger; handy for wiring to a sink without subclassing.</summary>
    public sealed class DelegateAppLogger : IAppLogger
    {
        private readonly Action<LogLevel, string, Exception> _sink;
        public DelegateAppLogger(Action<LogLevel, string, Exception> sink)
        {
            // A null sink is rejected at construction, so Log never checks it and passes level,
            // message and exception straight through.
            _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        }
        public void Log(LogLevel level, string message, Exception error = null) => _sink(level, message, error);
    }
}

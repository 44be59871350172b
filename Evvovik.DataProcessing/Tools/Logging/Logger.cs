using System;
using System.Globalization;
using Evvovik.DataProcessing.Base.Definitions;

namespace Evvovik.DataProcessing.Tools.Logging
{
    /// <summary>
    /// A named logger.
    /// </summary>
    public interface ILogger
    {
        void Trace(string format, params object[] args);
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
        void Fatal(string format, params object[] args);
        void Log(LogLevel level, string format, params object[] args);

        /// <summary>Formats a message as the log lines are formatted (invariant culture).</summary>
        string Format(string format, params object[] args);
    }

    /// <summary>
    /// A named logger that writes through NLog, so every target of the program's NLog
    /// configuration receives the lines of all components.
    /// </summary>
    public class Logger : ILogger
    {
        private const string ConsoleTarget = "console";
        private readonly NLog.Logger _logger;
        private LogLevel _minLevel = LogLevel.Trace;

        public Logger(string name)
        {
            _logger = NLog.LogManager.GetLogger(name);
        }

        public void Trace(string format, params object[] args) { Log(LogLevel.Trace, format, args); }
        public void Debug(string format, params object[] args) { Log(LogLevel.Debug, format, args); }
        public void Info(string format, params object[] args) { Log(LogLevel.Info, format, args); }
        public void Warn(string format, params object[] args) { Log(LogLevel.Warn, format, args); }
        public void Error(string format, params object[] args) { Log(LogLevel.Error, format, args); }
        public void Fatal(string format, params object[] args) { Log(LogLevel.Fatal, format, args); }

        public void Log(LogLevel level, string format, params object[] args)
        {
            var nlogLevel = ToNLog(level);
            if (level >= _minLevel && _logger.IsEnabled(nlogLevel))
                _logger.Log(nlogLevel, Format(format, args));
        }

        public string Format(string format, params object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// Lets only lines from the level on through this logger: FATAL, ERROR, WARN, INFO, DEBUG
        /// or ALL.
        /// </summary>
        public void SetLevel(string level)
        {
            _minLevel = string.Equals(level, "ALL", StringComparison.OrdinalIgnoreCase)
                ? LogLevel.Trace
                : (LogLevel)Enum.Parse(typeof(LogLevel), level, true);
        }

        /// <summary>Stops writing log lines to the console.</summary>
        public void DetachConsoleRedirector()
        {
            var config = NLog.LogManager.Configuration;
            if (config?.FindTargetByName(ConsoleTarget) == null)
                return;
            config.RemoveTarget(ConsoleTarget);
            NLog.LogManager.Configuration = config;
        }

        /// <summary>Flushes and closes every log target.</summary>
        public void RemoveAllAppender()
        {
            NLog.LogManager.Flush();
            NLog.LogManager.Configuration = null;
        }

        /// <summary>
        /// For the console starts: when no NLog configuration was loaded, lines from the given
        /// level on go to the console.
        /// </summary>
        public static void ConfigureConsole(LogLevel minLevel)
        {
            if (NLog.LogManager.Configuration != null)
                return;
            var config = new NLog.Config.LoggingConfiguration();
            var console = new NLog.Targets.ConsoleTarget(ConsoleTarget) { Layout = "${level:uppercase=true} ${logger}: ${message}" };
            config.AddRule(ToNLog(minLevel), NLog.LogLevel.Fatal, console);
            NLog.LogManager.Configuration = config;
        }

        private static NLog.LogLevel ToNLog(LogLevel level)
        {
            return NLog.LogLevel.FromOrdinal((int)level);
        }
    }
}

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
        private readonly NLog.Logger _logger;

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
            if (_logger.IsEnabled(nlogLevel))
                _logger.Log(nlogLevel, Format(format, args));
        }

        public string Format(string format, params object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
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
            var console = new NLog.Targets.ConsoleTarget("console") { Layout = "${level:uppercase=true} ${logger}: ${message}" };
            config.AddRule(ToNLog(minLevel), NLog.LogLevel.Fatal, console);
            NLog.LogManager.Configuration = config;
        }

        private static NLog.LogLevel ToNLog(LogLevel level)
        {
            return NLog.LogLevel.FromOrdinal((int)level);
        }
    }
}

/*
 * Holds the window-level state of the quality assurance tool: its title, its version text,
 * references to the plot view model and program, and the shared logger. Construction sets up
 * logging first, using the loglevel app setting, so the logger exists before anything else uses
 * it. RaiseMessage and CloseLogger both act on that one logger instance, which the Logger property
 * can replace. Property change notifications go out through RaisePropertyChanged.
 */
using System;
using System.ComponentModel;
using Evvovik.DataProcessing.Tools.Logging;
using Evvovik.DataProcessing.Base.Definitions;
using System.Windows.Threading;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;
using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using System.Configuration;


namespace Evvovik.DataProcessing.Programs.QualityAssurance
{
    public class QualityAssuranceDataContext : INotifyPropertyChanged
    {
        private Logger _logger = null;

        public QualityAssuranceDataContext()
        {
            // Must run before the rest of construction, because it creates _logger, which
            // RaiseMessage and CloseLogger use without a null check.
            SetLogging();
            Title = "Quality Assurance Tool";
           
            ProgramVersion = string.Format("{0}.{1}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major, System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public GraphPlot QualityAssuranceViewModel { get; set; }
		public QualityAssuranceProgram QAProgram { get; set; }
        public string Title { get; set; }

        public string ProgramVersion { get; set; }
        /// <summary>
        /// Replacing the logger here redirects RaiseMessage and CloseLogger to the new instance;
        /// setting it to null makes both throw NullReferenceException.
        /// </summary>
        public Logger Logger
        {
            get => _logger;
            set => _logger = value;
        }

        public void RaiseMessage(string message, LogLevel level)
        {
            // Any level value without a case here falls through the switch and logs nothing.
            switch (level)
            {
                case LogLevel.DEBUG:
                    _logger.Debug(message);
                    break;
                case LogLevel.INFO:
                    _logger.Info(message);
                    break;
                case LogLevel.WARN:
                    _logger.Warn(message);
                    break;
                case LogLevel.ERROR:
                    _logger.Error(message);
                    break;
                case LogLevel.FATAL:
                    _logger.Fatal(message);
                    break;
            }
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            // Does nothing when no handler is subscribed.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Closes logger
        /// </summary>
        protected virtual void CloseLogger()
        {
            _logger.DetachConsoleRedirector();
            _logger.RemoveAllAppender();
        }

        /// <summary>
        /// Set up the app logging facility.
        /// </summary>
        protected void SetLogging()
        {
            string logLevelString = ConfigurationManager.AppSettings["loglevel"];
            _logger = new Logger("QualityAssurance");
            // Uses INFO when the setting is missing or not recognised.
            _logger.SetLevel(GetLogLevel(logLevelString, "INFO"));
            _logger.Info("Version: {0}", Assembly.GetExecutingAssembly().GetName().Version);
        }

        protected string GetLogLevel(string logLevelString, string defaultLogLevel)
        {
            if (logLevelString == null)
                return defaultLogLevel;
            // Only the text before the first '|' counts, compared case-insensitively: "debug|file"
            // yields "DEBUG", while "verbose" or an empty setting yields the default.
            string[] levels = logLevelString.Split('|');
            if (levels.Length == 0)
                return defaultLogLevel;

            string logLevelFirst = levels[0].ToUpper();

            if (logLevelFirst == "FATAL" || logLevelFirst == "ERROR" || logLevelFirst == "WARN" || logLevelFirst == "INFO" || logLevelFirst == "ALL" || logLevelFirst == "DEBUG")
                return logLevelFirst;
            else
                return defaultLogLevel;

        }
    }
}

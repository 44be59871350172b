namespace Evvovik.DataProcessing.Base.Definitions
{
    /// <summary>
    /// Severity of a log line or of an error reported by a component. The spellings the
    /// components use are aliases of one value each.
    /// </summary>
    public enum LogLevel
    {
        Trace = 0,
        Debug = 1,
        DEBUG = Debug,
        Info = 2,
        INFO = Info,
        Warn = 3,
        WARN = Warn,
        Warning = Warn,
        Error = 4,
        ERR = Error,
        ERROR = Error,
        Fatal = 5,
        FATAL = Fatal
    }
}

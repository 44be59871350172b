namespace Evvovik.DataProcessing.Programs.QualityAssurance
{
    using System;
    using Base.Definitions;

    /// <summary>
    /// Class MessageEventArgs.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        /// <summary>
        /// The _date
        /// </summary>
        private readonly DateTime _date;
        /// <summary>
        /// The _message
        /// </summary>
        private readonly string _message;
        /// <summary>
        /// The _level
        /// </summary>
        private readonly LogLevel _level;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageEventArgs" /> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="level">The level.</param>
        public MessageEventArgs(string message, LogLevel level)
        {
            // The time is taken when the event args are created, not when the message is shown,
            // and it is local time.
            _date = DateTime.Now;
            _message = message;
            _level = level;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            // The date is formatted with the current culture, for example "01.02.2024
            // 10:00:00-Info: text".
            return string.Format("{0}-{1}: {2}", _date, _level, _message);
        }
    }
}

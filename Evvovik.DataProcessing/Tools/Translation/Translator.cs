/*
 * Holds fixed English messages that components attach to the errors they report. Each property
 * returns the same literal on every read, so nothing is loaded or cached.
 */
namespace Evvovik.DataProcessing.Tools.Translation
{
    /// <summary>
    /// The user-facing texts that components attach to the errors they report.
    /// </summary>
    public class Translator
    {
        /// <summary>
        /// One shared object, made when the class is first used; callers read the messages through
        /// it.
        /// </summary>
        public static readonly Translator Instance = new Translator();

        public string GENERAL_INTERNALERROR { get { return "An internal error occurred during data processing."; } }

        public string GENERAL_INITIALIZATION { get { return "The data processing could not be initialized."; } }

        public string FBPRCU_NORECTIFICATION { get { return "The projections have not been rectified; the reconstruction cannot run."; } }

        public string QUALITYCHECK_EDGENOTFOUND { get { return "The quality check could not find the edge of the phantom."; } }
    }
}

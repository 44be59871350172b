using System.Xml.Serialization;

namespace Evvovik.Acquisition.Common.Defines
{
    /// <summary>
    /// Recording end: how a take ended, written by the device after the take and read with
    /// XmlSerializer from the image end file.
    /// <code>
    /// &lt;RecordingEnd&gt;
    ///   &lt;Dose&gt;&lt;TerminationState&gt;P2K_TAKE_STATE_OK&lt;/TerminationState&gt;&lt;/Dose&gt;
    /// &lt;/RecordingEnd&gt;
    /// </code>
    /// </summary>
    [XmlRoot("RecordingEnd")]
    public partial class RecordingEnd
    {
        public RecordingEnd()
        {
            Dose = new RecordingEndDose();
        }

        /// <summary>
        /// The dose part: what was applied and how the take ended.
        /// </summary>
        public RecordingEndDose Dose { get; set; }
    }

    /// <summary>
    /// The dose part of a recording end.
    /// </summary>
    public partial class RecordingEndDose
    {
        /// <summary>
        /// How the take ended.
        /// </summary>
        public P2K_TAKE_TERMINATION_STATE TerminationState { get; set; }
    }
}

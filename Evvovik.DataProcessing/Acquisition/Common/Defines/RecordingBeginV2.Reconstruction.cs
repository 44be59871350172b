using Evvovik.Acquisition.Common.Defines.Media;

namespace Evvovik.Acquisition.Common.Defines
{
    /// <summary>
    /// What the reconstruction reads of the positioning besides volume area and program:
    /// <code>
    /// &lt;Position&gt;... &lt;IncisalPoint&gt;&lt;X&gt;0&lt;/X&gt;&lt;Y&gt;32.5&lt;/Y&gt;&lt;Z&gt;-4&lt;/Z&gt;&lt;/IncisalPoint&gt; &lt;/Position&gt;
    /// </code>
    /// </summary>
    public partial class RecordingBeginPosition
    {
        /// <summary>
        /// Position of the incisal (bite) point in mm, in the coordinates of the geometry
        /// calibration; null when the device recorded none.
        /// </summary>
        public Point3D IncisalPoint { get; set; }
    }
}

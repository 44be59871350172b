using System.Collections.Generic;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Base.DataTypes;

namespace Evvovik.DataProcessing.Tools.FFPanCommonWrapper
{
    /// <summary>
    /// What the pan reconstruction engine is set up from (see <see cref="FFPanRCUWrapper"/>): the
    /// program, the raw image size, one projection matrix and one sensor point (x, y, z) per raw
    /// image, and the global and local autofocus grids. A null list or grid leaves the engine's
    /// previous values in place.
    /// </summary>
    public class FFPanRecoData
    {
        public P2K_EO_FCTID_TYPE ProgramType { get; set; }

        public P2K_EO_FCTID_TYPE TmjAngle { get; set; }

        public P2K_EO_FCTID_TYPE JawRegion { get; set; }

        public int PartImage { get; set; }

        public int RawImageWidth { get; set; }

        public int RawImageHeight { get; set; }

        public List<ProjectionMatrix> ProjectionMatrices { get; set; }

        public List<float[]> SensorPoints { get; set; }

        public AutofocusGrid GlobalAutofocus { get; set; }

        public AutofocusGrid LocalAutofocus { get; set; }

        /// <summary>
        /// An autofocus grid of SizeX by SizeY nodes: the beam shift at each node's position
        /// relative to the image.
        /// </summary>
        public class AutofocusGrid
        {
            public int SizeX { get; set; }

            public int SizeY { get; set; }

            public List<AutofocusModification> Modifications { get; set; } = new List<AutofocusModification>();
        }

        public class AutofocusModification
        {
            public float RelX { get; set; }

            public float RelY { get; set; }

            public float BeamShiftValue { get; set; }
        }
    }
}

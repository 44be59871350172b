/*
 * Holds FBPFastRCU plugin settings on top of FBPRCUParameterBase, adding buffer and block sizes,
 * processing and interpolation modes, and a normalization flag; XML serialization uses a Params
 * root.
 */
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.RCUCommon;
using System;
using System.Xml.Serialization;

namespace Evvovik.DataProcessing.Plugins.FBPFastRCU
{

    [Serializable]
    [XmlRoot(ElementName = "Params")]
    public class FBPFastRCUParameter : FBPRCUParameterBase
    {
        /// <summary>
        /// XmlSerializer calls this constructor first, so elements missing from the XML keep these
        /// defaults.
        /// </summary>
        public FBPFastRCUParameter()
        {
            BufferSize = 40;
            BlockSizeX = 256;
            BlockSizeY = 128;
            this.ProcessingMode = ProcessingMode.GPU_AMP;
            InterpolationMode = InterpolationMode.Linear;
            NormalizeToNumProjections = false;
        }

        public int BufferSize { get; set; }

        public int BlockSizeX { get; set; }

        public int BlockSizeY { get; set; }

        public ProcessingMode ProcessingMode { get; set; }

        public InterpolationMode InterpolationMode { get; set; }

        public bool NormalizeToNumProjections { get; set; }

        /// <summary>
        /// Hides base Clone, returning the derived type.
        /// </summary>
        public new FBPFastRCUParameter Clone()
        {
            return (FBPFastRCUParameter)base.Clone();
        }
    }
}

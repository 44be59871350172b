/*
 * Holds tuning values for the vein corrector plugin, serialized to XML under a Params root
 * element, with defaults set by the constructor.
 */
using System.Xml.Serialization;

namespace Evvovik.DataProcessing.Plugins.VeinCorrector
{
    [System.Serializable]
    [XmlRoot(ElementName = "Params")]
    public class VeinCorrectorParameter
    {
        /// <summary>
        /// XmlSerializer runs this parameterless constructor before reading elements, so any value
        /// missing from the XML keeps the default set here.
        /// </summary>
        public VeinCorrectorParameter()
        {
            GrayValPercentageForEdgeDetection = 0.4f;
            PixelPercentageForValidLine = 0.4f;
            DoHistogramEqualization = true;
            NumberOfFramePerGroup = 100;
            PercentageOfValidFrames = 0.4f;
            SafetyBorderLeftInMM = 1.0f;
            SafetyBorderRightInMM = 1.0f;
            SafetyBorderTopInMM = 0.0f;
            SafetyBorderBottomInMM = 0.0f;
            GapHeight = 0;
            NumGaps = 0;
            HybridHeight = 0; //hybrid
            HybridNum = 0; //hybrid
        }
        /// <summary>
        /// XmlIgnore values are neither written nor read, so after deserialization they stay at
        /// zero until code sets them.
        /// </summary>
        [XmlIgnore] public int NumGaps { get; set; }
        [XmlIgnore] public int HybridHeight { get; set; }
        [XmlIgnore] public int HybridNum { get; set; }

        [XmlIgnore] public int GapHeight { get; set; }

        public float SafetyBorderLeftInMM { get; set; }
        public float SafetyBorderRightInMM { get; set; }
        public float SafetyBorderTopInMM { get; set; }
        public float SafetyBorderBottomInMM { get; set; }
        public float GrayValPercentageForEdgeDetection { get; set; }
        public float PixelPercentageForValidLine { get; set; }
        public bool DoHistogramEqualization { get; set; }
        /// <summary>
        /// This is a public field rather than a property, but XmlSerializer still reads and writes
        /// it.
        /// </summary>
        public int NumberOfFramePerGroup;
        public float PercentageOfValidFrames { get; set; }
    }
}

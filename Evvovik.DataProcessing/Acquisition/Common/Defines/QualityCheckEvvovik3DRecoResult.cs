using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evvovik.Acquisition.Common.Defines
{
    /// <summary>
    /// Result record of the 3D quality check (QualityCheck3D): slice positions, the ROIs used and
    /// the measured quality parameters, returned as XML.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(QualityCheckEvvovik3DRecoResultFDA))]
    public class QualityCheckEvvovik3DRecoResult
    {
        /// <summary>Index of the projection whose intensity is checked.</summary>
        public int CheckProjImageNo { get; set; }

        /// <summary>ROI of the projection intensity check.</summary>
        public RoiBaseClass ProjImageRoi { get; set; }

        /// <summary>Projection intensity check.</summary>
        public ParamBaseClass ProjImageQualityParam { get; set; }

        /// <summary>Sagittal slice position (fraction of the volume width).</summary>
        public float SlicePosX { get; set; }

        /// <summary>Coronal slice position (fraction of the volume depth).</summary>
        public float SlicePosY { get; set; }

        /// <summary>Axial slice position (fraction of the volume height).</summary>
        public float SlicePosZ { get; set; }

        /// <summary>First ROI of the contrast measurement.</summary>
        public RoiBaseClass ContrastROI1 { get; set; }

        /// <summary>Second ROI of the contrast measurement.</summary>
        public RoiBaseClass ContrastROI2 { get; set; }

        /// <summary>Contrast check.</summary>
        public ParamBaseClass ContrastQualityParam { get; set; }

        /// <summary>ROI of the MTF10 measurement.</summary>
        public RoiBaseClass MTF10_ROI { get; set; }

        /// <summary>MTF10 in lp/mm.</summary>
        public ParamBaseClass MTF10QualityParam { get; set; }

        /// <summary>ROI of the SNR measurement.</summary>
        public RoiBaseClass SNR_ROI { get; set; }

        /// <summary>Signal-to-noise ratio check.</summary>
        public ParamBaseClass SNRQualityParam { get; set; }

        /// <summary>Length measurement check.</summary>
        public ParamBaseClass LengthMeasurementQualityParam { get; set; }
    }

    /// <summary>
    /// The FDA (21CFR1020.33) form of the 3D quality check result: adds contrast scale, noise,
    /// mean CT numbers of the reference materials, MTF50 and the MTF curve.
    /// </summary>
    [Serializable]
    public class QualityCheckEvvovik3DRecoResultFDA : QualityCheckEvvovik3DRecoResult
    {
        public QualityCheckEvvovik3DRecoResultFDA()
        {
            MTF = new List<float>();
            FreqSamp = new List<float>();
        }

        /// <summary>ROI on reference material 1 (contrast scale, noise, mean CT number).</summary>
        public RoiBaseClass ContrastScaleROI1 { get; set; }

        /// <summary>ROI on reference material 2.</summary>
        public RoiBaseClass ContrastScaleROI2 { get; set; }

        /// <summary>Contrast scale: (mu1 - mu2) / (CT1 - CT2).</summary>
        public ParamBaseClass ContrastScaleQualityParam { get; set; }

        /// <summary>Noise: CT number standard deviation scaled by the contrast scale.</summary>
        public ParamBaseClass NoiseQualityParam { get; set; }

        /// <summary>Mean CT number of reference material 1.</summary>
        public ParamBaseClass MeanRefMaterial1Param { get; set; }

        /// <summary>Mean CT number of reference material 2.</summary>
        public ParamBaseClass MeanRefMaterial2Param { get; set; }

        /// <summary>ROI of the MTF50 measurement.</summary>
        public RoiBaseClass MTF50_ROI { get; set; }

        /// <summary>MTF50 in lp/mm.</summary>
        public ParamBaseClass MTF50QualityParam { get; set; }

        /// <summary>MTF curve, one value per entry of FreqSamp.</summary>
        public List<float> MTF { get; set; }

        /// <summary>Spatial frequencies of the MTF curve in lp/mm.</summary>
        public List<float> FreqSamp { get; set; }
    }
}

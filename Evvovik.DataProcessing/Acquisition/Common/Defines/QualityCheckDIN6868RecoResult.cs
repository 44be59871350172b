using System;
using System.Collections.Generic;

namespace Evvovik.Acquisition.Common.Defines
{
    /// <summary>
    /// Result record of the DIN 6868 quality check (QualityCheck3D_DIN6868): geometry, slice
    /// positions, ROI sets and the measured dose, spatial resolution, MTF, CNR, quality indicator
    /// and homogeneity values. Also the base of the plug-in's parameters, which it fills in place.
    /// </summary>
    [Serializable]
    public class QualityCheckDIN6868RecoResult
    {
        public QualityCheckDIN6868RecoResult()
        {
            MTFCurve = new List<float>();
            MTFFrequencies = new List<float>();
            AxialSlices_Inspection_zPosMM = new float[0];
        }

        #region projection
        /// <summary>Index of the projection that is passed on (diaphragm image).</summary>
        public int CheckProjImageNo { get; set; }
        #endregion

        #region slice positions (mm)
        /// <summary>x position of the sagittal slice in mm.</summary>
        public float SlicePosX { get; set; }

        /// <summary>y position of the coronal slice in mm.</summary>
        public float SlicePosY { get; set; }

        /// <summary>z position of the measuring axial slice in mm (before the structure-element offset).</summary>
        public float SlicePosZ { get; set; }

        /// <summary>z position of the homogeneity axial slice in mm (before the structure-element offset).</summary>
        public float SlicePosZHomogeneity { get; set; }

        /// <summary>z positions in mm of the axial slices for visual inspection.</summary>
        public float[] AxialSlices_Inspection_zPosMM { get; set; }
        #endregion

        #region geometry
        /// <summary>Focus to detector distance in mm.</summary>
        public float FocusDetectorDistanceMM { get; set; }

        /// <summary>Focus to rotation centre distance in mm.</summary>
        public float FocusRotationCenterDistance { get; set; }

        /// <summary>Irradiated detector width in mm.</summary>
        public float RadiatedDetectorWidthMM { get; set; }
        #endregion

        #region ROI sets
        /// <summary>ROIs for the 11x10 volume (and service mode).</summary>
        public QualityCheck3D_ROIDefinitions ROIs_11x10 { get; set; }

        /// <summary>ROIs for the 8x8 volume.</summary>
        public QualityCheck3D_ROIDefinitions ROIs_8x8 { get; set; }
        #endregion

        #region dose
        /// <summary>Acceptance test: the dose farthest from the mean of the three acceptance doses, against that mean.</summary>
        public ParamBaseClass DoseReproducibilityQualityParam { get; set; }

        /// <summary>Dose in the rotation centre in mGy.</summary>
        public ParamBaseClass IsoCenterDoseQualityParam { get; set; }

        /// <summary>Constancy test: dose against the reference dose of the acceptance test.</summary>
        public ParamBaseClass DoseConstancyQualityParam { get; set; }
        #endregion

        #region spatial resolution
        /// <summary>Effective pixel size from the edge distance, against the slice pixel size.</summary>
        public ParamBaseClass SpatialResolutionQualityParam { get; set; }
        #endregion

        #region MTF
        /// <summary>MTF10 in lp/mm.</summary>
        public ParamBaseClass MTF10QualityParam { get; set; }

        /// <summary>MTF50 in lp/mm.</summary>
        public double MTF50 { get; set; }

        /// <summary>Constancy test: MTF50 against the MTF50 of the previous result.</summary>
        public ParamBaseClass MTF50ConstancyQualityParam { get; set; }

        /// <summary>MTF curve, one value per entry of MTFFrequencies.</summary>
        public List<float> MTFCurve { get; set; }

        /// <summary>Spatial frequencies of the MTF curve in lp/mm.</summary>
        public List<float> MTFFrequencies { get; set; }
        #endregion

        #region CNR
        /// <summary>Contrast-to-noise ratio.</summary>
        public double CNR { get; set; }

        /// <summary>Acceptance test: quality indicator CNR / (dose * k^2) * 100 with k = 1 / (2 * MTF50).</summary>
        public ParamBaseClass QualityIndicatorQualityParam { get; set; }

        /// <summary>Constancy test: CNR against the CNR of the previous result.</summary>
        public ParamBaseClass CNRConstancyQualityParam { get; set; }
        #endregion

        #region homogeneity
        /// <summary>Homogeneity of the five homogeneity ROIs.</summary>
        public ParamBaseClass HomogeneityQualityParam { get; set; }
        #endregion

        /// <summary>
        /// True when every performed test (a quality parameter that has a value) passed.
        /// </summary>
        public bool AllPerformedTestsArePassed()
        {
            ParamBaseClass[] tests =
            {
                DoseReproducibilityQualityParam, IsoCenterDoseQualityParam, DoseConstancyQualityParam,
                SpatialResolutionQualityParam, MTF10QualityParam, MTF50ConstancyQualityParam,
                QualityIndicatorQualityParam, CNRConstancyQualityParam, HomogeneityQualityParam
            };

            foreach (ParamBaseClass test in tests)
            {
                if (test != null && test.Value.HasValue && test.Passed != true)
                {
                    return false;
                }
            }

            return true;
        }
    }
}

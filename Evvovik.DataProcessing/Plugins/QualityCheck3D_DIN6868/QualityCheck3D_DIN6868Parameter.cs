/*
 * Builds the default settings for the DIN 6868 3D quality check. All storage is inherited from
 * QualityCheckDIN6868RecoResult, and the class is XML-serialized under the root element "Params".
 * The constructor fills in the quality parameters, slice positions and geometry. It also builds
 * two ROI layouts, 8x8 and 11x10, whose homogeneity squares are derived from each layout's volume
 * diameter, and it sets the axial slice positions. The two ROI properties only forward to the
 * inherited storage.
 */
using System.Xml.Serialization;

namespace Evvovik.DataProcessing.Plugins.QualityCheck3D_DIN6868
{
    using Evvovik.Acquisition.Common.Defines;
    using System;

    /// <summary>
    /// parameter storage for the Din6868 cannot be derived from parameter base class
    /// since this class is the data source for other objects that need access to all properties
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Params")]
    public class QualityCheck3D_DIN6868Parameter : QualityCheckDIN6868RecoResult
    {
        /// <summary>
        /// Every value set here is a default, and a deserialized file or a caller can overwrite it
        /// afterwards.
        /// </summary>
        public QualityCheck3D_DIN6868Parameter()
        {
            #region required quality params
            DoseReproducibilityQualityParam = new ParamBaseClass(0, 10, 10);
            IsoCenterDoseQualityParam = new ParamBaseClass(50, 100, 0);
            #endregion
            CheckProjImageNo = 100;

            //transience fit slice pos
            SlicePosX = 10;
            SlicePosY = -10;
            SlicePosZ = 0;
            SlicePosZHomogeneity = -25;

            SpatialResolutionQualityParam = new ParamBaseClass(40, 1, 1, null, 4);

            MTF10QualityParam = new ParamBaseClass(1, 0, double.PositiveInfinity);

            MTF50 = 0;

            //Section to calculate CNR
            CNR = 0;

            QualityIndicatorQualityParam = new ParamBaseClass(100, 0, double.PositiveInfinity);

            //Geometry.
            FocusDetectorDistanceMM = 524.0f;
            FocusRotationCenterDistance = 332.3f;
            RadiatedDetectorWidthMM = 157.0f; // is calculated for each object

            HomogeneityQualityParam = new ParamBaseClass(5, 0, double.PositiveInfinity);

            QualityCheck3D_ROIDefinitions tmpROIs_for_8x8_and_Inspection = default(QualityCheck3D_ROIDefinitions);
            tmpROIs_for_8x8_and_Inspection.Spatial_ROI1 = new RoiBaseClass(-12, 18, 25, 8);
            tmpROIs_for_8x8_and_Inspection.Spatial_ROI2 = new RoiBaseClass(-12, -22, 25, 8);
            tmpROIs_for_8x8_and_Inspection.HorizontalEdge = true;
            tmpROIs_for_8x8_and_Inspection.MTF_ROI1 = new RoiBaseClass(-15, 18.5, 5, 8);
            tmpROIs_for_8x8_and_Inspection.MTF_ROI2 = new RoiBaseClass(10, 18.5, 5, 8);
            tmpROIs_for_8x8_and_Inspection.CNR_ROI1 = new RoiBaseClass(-7, 7.5, 10, 8);
            tmpROIs_for_8x8_and_Inspection.CNR_ROI2 = new RoiBaseClass(-3, 7.5, 10, 8);
            tmpROIs_for_8x8_and_Inspection.VolumeDiameterMM = 80; //diameter in mm
            // The side grows with the diameter, giving a square area of 0.02 × diameter². Worked
            // example: 80 × 0.1414 = 11.31, which rounds up to 12.
            float squareSize = (float) Math.Ceiling(tmpROIs_for_8x8_and_Inspection.VolumeDiameterMM*Math.Sqrt(0.02));
            // With 80 mm the shift is 20, so the four outer squares sit 20 mm from the centre
            // square along each axis.
            float shift = tmpROIs_for_8x8_and_Inspection.VolumeDiameterMM/4.0f;

            // Both offsets are half the side, so the 80 mm layout gives (-6, -6, 12, 12).
            tmpROIs_for_8x8_and_Inspection.Homogeneity_ROICenter =
                new RoiBaseClass(-squareSize/2, -squareSize/2, squareSize, squareSize);

            // The 80 mm layout gives (-6, -26, 12, 12), which is the centre square moved by -shift
            // in the second coordinate.
            tmpROIs_for_8x8_and_Inspection.Homogeneity_ROIUp = new RoiBaseClass(-squareSize/2, -shift - squareSize/2,
                squareSize, squareSize);

            // The 80 mm layout gives (-6, 14, 12, 12), which is the centre square moved by +shift
            // in the second coordinate.
            tmpROIs_for_8x8_and_Inspection.Homogeneity_ROIDown = new RoiBaseClass(-squareSize/2, shift - squareSize/2,
                squareSize, squareSize);

            // The 80 mm layout gives (-26, -6, 12, 12), with the shift applied to the first
            // coordinate.
            tmpROIs_for_8x8_and_Inspection.Homogeneity_ROILeft = new RoiBaseClass(-shift - squareSize/2,
                -squareSize/2, squareSize, squareSize);

            // The 80 mm layout gives (14, -6, 12, 12).
            tmpROIs_for_8x8_and_Inspection.Homogeneity_ROIRight = new RoiBaseClass(shift - squareSize/2, -squareSize/2,
                squareSize, squareSize);
            ROIs_8x8 = tmpROIs_for_8x8_and_Inspection;

            // This layout repeats the steps of the 8x8 layout, with its own edge, MTF and CNR ROIs
            // and a 110 mm diameter.
            QualityCheck3D_ROIDefinitions tmpROIs_for_11x10_and_Service = default(QualityCheck3D_ROIDefinitions);
            tmpROIs_for_11x10_and_Service.Spatial_ROI1 = new RoiBaseClass(-5, 7.5, 28.5, 8);
            tmpROIs_for_11x10_and_Service.Spatial_ROI2 = new RoiBaseClass(-5, -32.5, 28.5, 8);
            tmpROIs_for_11x10_and_Service.HorizontalEdge = true;
            tmpROIs_for_11x10_and_Service.MTF_ROI1 = new RoiBaseClass(-5, 7.5, 5, 8);
            tmpROIs_for_11x10_and_Service.MTF_ROI2 = new RoiBaseClass(18.5, 7.5, 5, 8);
            tmpROIs_for_11x10_and_Service.CNR_ROI1 = new RoiBaseClass(2, -2.5, 10, 8);
            tmpROIs_for_11x10_and_Service.CNR_ROI2 = new RoiBaseClass(6, -2.5, 10, 8);
            tmpROIs_for_11x10_and_Service.VolumeDiameterMM = 110; //diameter in mm
            // Worked example: 110 × 0.14142 = 15.56, which rounds up to a 16 mm side.
            squareSize = (float) Math.Ceiling((tmpROIs_for_11x10_and_Service.VolumeDiameterMM*
                                               (float) Math.Sqrt(0.02)));
            // The shift is 27.5, so the centre square is (-8, -8, 16, 16) and the up square is
            // (-8, -35.5, 16, 16).
            shift = tmpROIs_for_11x10_and_Service.VolumeDiameterMM/4.0f;

            tmpROIs_for_11x10_and_Service.Homogeneity_ROICenter =
                new RoiBaseClass(-squareSize/2, -squareSize/2, squareSize, squareSize);

            tmpROIs_for_11x10_and_Service.Homogeneity_ROIUp = new RoiBaseClass(-squareSize/2, -shift - squareSize/2,
                squareSize, squareSize);

            tmpROIs_for_11x10_and_Service.Homogeneity_ROIDown = new RoiBaseClass(-squareSize/2, shift - squareSize/2,
                squareSize, squareSize);

            tmpROIs_for_11x10_and_Service.Homogeneity_ROILeft = new RoiBaseClass(-shift - squareSize/2,
                -squareSize/2, squareSize, squareSize);

            tmpROIs_for_11x10_and_Service.Homogeneity_ROIRight = new RoiBaseClass(shift - squareSize/2, -squareSize/2,
                squareSize, squareSize);
            ROIs_11x10 = tmpROIs_for_11x10_and_Service;

            // Seventeen positions run from 37.5 down to -52.5. The spacing is 7.5, narrowing to
            // 2.5 between 7.5 and -7.5.
            AxialSlices_Inspection_zPosMM = new float[]
            {
                37.5f, 30, 22.5f, 15, 7.5f, 5, 2.5f, 0, -2.5f, -5, -7.5f, -15, -22.5f, -30, -37.5f, -45, -52.5f
            };

            DoseConstancyQualityParam = new ParamBaseClass(0, 40, 40);

            MTF50ConstancyQualityParam = new ParamBaseClass(0, 50, 50);

            CNRConstancyQualityParam = new ParamBaseClass(0, 40, 40);
        }

        /// <summary>
        /// gets or sets Qas-11x10 Rois and limits for 3D homogeneity Qa
        /// </summary>
        public QualityCheck3D_ROIDefinitions ROIs_11x10
        {
            // The property keeps no state of its own. It hides the inherited member of the same
            // name and reads and writes that member.
            get { return base.ROIs_11x10; }
            set { base.ROIs_11x10 = value; }
        }

        /// <summary>
        /// gets or sets Qas-8x8 Rois and limits for 3D homogeneity Qa
        /// </summary>
        public QualityCheck3D_ROIDefinitions ROIs_8x8
        {
            // Like ROIs_11x10, this property only passes values to and from the inherited member.
            get { return base.ROIs_8x8; }
            set { base.ROIs_8x8 = value; }
        }
    }
}

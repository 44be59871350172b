using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Tools.QualityCheck3DCommon;

// ReSharper disable CheckNamespace

namespace Evvovik.DataProcessing.Plugins.QualityCheck3D
{
    // ReSharper restore CheckNamespace

    /// <summary>
    /// provide infrastructure to Quality Check bundle creation, xml serialization, and later on export
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Params")]
    public class QualityCheck3DParameter
    {
        /// <summary>
        /// default ctor
        /// </summary>
        public QualityCheck3DParameter()
        {
            // The remaining defaults give one complete configuration, so an instance that has just
            // been created can be converted without any further setup.
            CheckProjImageNo = 20;

            ProjImageRoi = new QualityCheck3DROI(-40f, -15f, 10.0f, 10.0f);
            ProjImageQualityParam = new QualityCheck3DQualityParam(22000.0f, 15.0f, 100f);

            // The default of 0.5 on each axis places the slices at mid-volume, assuming these
            // positions are fractions of the volume extent.
            SlicePosX = 0.5f;
            SlicePosY = 0.5f;
            SlicePosZ = 0.5f;

            ContrastROI1 = new QualityCheck3DROI(-31.4f, -12.2f, 3.2f, 3.2f);
            ContrastROI2 = new QualityCheck3DROI(11.0f, 3.5f, 3.2f, 3.2f);
            ContrastQualityParam = new QualityCheck3DQualityParam(0.08f, 50.0f, 100.0f);

            // ContrastScaleROI1 has the same values as ContrastROI2, but the two are separate
            // instances, so editing one does not change the other.
            ContrastScaleROI1 = new QualityCheck3DROI(11.0f, 3.5f, 3.2f, 3.2f);
            ContrastScaleROI2 = new QualityCheck3DROI(-32.0f, -14.0f, 3.2f, 3.2f);
            // The tolerances of 10000 here and on the noise and reference material parameters are
            // far larger than their reference values, so these limits hardly ever reject a result.
            ContrastScaleQualityParam = new QualityCheck3DQualityParam(0.0002f, 10000.0f, 10000.0f);

            NoiseQualityParam = new QualityCheck3DQualityParam(2.31f, 10000.0f, 10000.0f);

            MeanRefMaterial1Param = new QualityCheck3DQualityParam(1065.0f, 10000.0f, 10000.0f);
            MeanRefMaterial2Param = new QualityCheck3DQualityParam(859.0f, 10000.0f, 10000.0f);

            // MTF10 and MTF50 use identical but separate ROI instances.
            MTF10_ROI = new QualityCheck3DROI(2.6f, 3.0f, 8.0f, 8.0f);
            // A lower tolerance of 0 together with an infinite upper tolerance leaves the range
            // open at the top. Only the lower side can fail the check.
            MTF10QualityParam = new QualityCheck3DQualityParam(1.7f, 0.0f, float.PositiveInfinity);

            MTF50_ROI = new QualityCheck3DROI(2.6f, 3.0f, 8.0f, 8.0f);
            MTF50QualityParam = new QualityCheck3DQualityParam(0.7f, 0.0f, float.PositiveInfinity);

            // The lists start empty so that the FDA conversion never passes null for MTF or
            // FreqSamp.
            ModulationTransfer = new List<float>();
            FrequencySampling = new List<float>();

            MinVariationThresh = 0.5f;
            MinGVOffset = 25.0f;

            // This is the only non-square ROI, measuring 6.4 wide and 10 high.
            SNR_ROI = new QualityCheck3DROI(10.2f, 3.4f, 6.4f, 10.0f);
            SNRQualityParam = new QualityCheck3DQualityParam(25.0f, 25f, 100.0f);

            //default export
            ExportAxial = true;
            ExportCoronal = true;
            ExportSagittal = true;
            ExportProjection = true;

            // Tolerance is ±0.794 around 63, so an accepted length lies between 62.206 and 63.794.
            LengthMeasurementQualityParam = new QualityCheck3DQualityParam(63.0f, 0.794f, 0.794f);

            DoFDACheck = false;

            // These constants are used as given and are never derived from measurements inside
            // this class.
            LinearAttenuationMaterial1 = 0.24103859f; // must be determined before
            LinearAttenuationMaterial2 = 0.3056562f; // must be determined before

            // With false as the default, the ROI2 structure is treated as not darker than ROI1.
            IsROI2DarkStructure = false;
        }

        /// <summary>
        /// allow to specify a fda check at calculation time, certain values like ExportAxial etc are autoamticaly adjusted accordingly
        /// </summary>
        /// <param name="useFDACheck">alert mode: show all results, allows to export/forward the actual values. example: fda XLSX report</param>
        public QualityCheck3DParameter(bool useFDACheck)
            : this()
        {
            // Turns off every export except sagittal. A false argument keeps the defaults of the
            // parameterless constructor unchanged, with all four exports on.
            if (useFDACheck)
            {
                DoFDACheck = true;
                ExportAxial = false;
                ExportCoronal = false;
                ExportSagittal = true;
                ExportProjection = false;
            }
        }

        #region ProjectionImageMeasure Data

        // checkProjImageNo to 20L;
        // checkProjRoi x => -40  , y => -15, h => 10, w => 10
        public uint CheckProjImageNo { get; set; }

        public QualityCheck3DROI ProjImageRoi { get; set; }

        /// <summary>
        /// 22000L, 15f, 100f
        /// </summary>
        public QualityCheck3DQualityParam ProjImageQualityParam { get; set; }
        #endregion

        #region ContrastMeasureData
        /// <summary>     
        /// at slice 50 (start)
        /// </summary>
        public QualityCheck3DQualityParam ContrastQualityParam { get; set; }

        /// <summary>
        ///inner roi of contrast scale measurement
        /// aka Slice 80 (end) roi
        ///parameters as documented for 2D devices, file "contrast_scale_parameters.txt"
        /// </summary>
        public QualityCheck3DROI ContrastROI1 { get; set; }

        /// <summary>
        /// outer roi of contrast scale measurement
        /// aka Slice 731 (end) roi
        ///parameters as documented for 2D devices, file "contrast_scale_parameters.txt"
        /// </summary>
        public QualityCheck3DROI ContrastROI2 { get; set; }

        #endregion

        #region ContrastScaleData

        /// <summary>
        ///contrast scale contrast difference must be best more than (see Lengthmeasurement definitions)
        ///parameters as documented for 2D devices, file "contrast_parameters.txt"
        /// </summary>
        public QualityCheck3DQualityParam ContrastScaleQualityParam { get; set; }

        public QualityCheck3DROI ContrastScaleROI1 { get; set; }

        public QualityCheck3DROI ContrastScaleROI2 { get; set; }

        /// <summary>
        /// if structure in ROI2 is darker than ROI1
        /// this means e.g. in contrast scale image that the contrast scale line at slice 731 (end) slice is negative
        /// i.e. "3mk" line is darker as the background
        /// in this case the absolut value is type double
        /// </summary>
        public bool IsROI2DarkStructure { get; set; }
        #endregion

        #region FDA data
        /// <summary>
        /// only usefull for projection images showing
        /// a drill or chamfer cube, all other devices should consider this parameter to be false
        /// </summary>
        public bool DoFDACheck { get; set; }

        /// <summary>
        /// allows to configure export of axial images
        /// </summary>
        public bool ExportAxial { get; set; }

        /// <summary>
        /// allows to configure export of coronal images
        /// </summary>
        public bool ExportCoronal { get; set; }

        /// <summary>
        /// allows to configure export of projection images
        /// </summary>
        public bool ExportProjection { get; set; }

        /// <summary>
        /// allows to configure export of sagittal images
        /// </summary>
        public bool ExportSagittal { get; set; }
        #endregion


        #region MTFData
        /// <summary>
        /// holds per spatial line pair value on actual mtf line
        /// </summary>
        public List<float> FrequencySampling { get; set; }

        /// <summary>
        /// we request fda mtf10 delivery report, thus calculated and not measured
        ///{ 2.6, 3.0, 8.0, 8.0 };
        /// </summary>
        public QualityCheck3DROI MTF10_ROI { get; set; }
        /// <summary>
        /// MTF10 must be more than {@value}
        ///special for 3D System!
        /// </summary>
        public QualityCheck3DQualityParam MTF10QualityParam { get; set; }

        /// <summary>
        /// we request fda mtf50 delivery report, thus calculated and not measured
        ///{ 2.6, 3.0, 8.0, 8.0 };
        /// </summary>
        public QualityCheck3DROI MTF50_ROI { get; set; }

        /// <summary>
        /// MTF50 must be more than {@value}
        ///special for 3D System!
        /// </summary>
        public QualityCheck3DQualityParam MTF50QualityParam { get; set; }

        /// <summary>
        /// holds per spatial line pair value on actual mtf line
        /// </summary>
        public List<float> ModulationTransfer { get; set; }

        #endregion

        #region LengthMeasurementQualityData
        /// <summary>
        /// Lengthmeasurement must be not greater than @value <br/>
        /// special for 3D System!
        /// </summary>
        public QualityCheck3DQualityParam LengthMeasurementQualityParam { get; set; }
        #endregion

        #region MeanRefMaterial1Data
        /// <summary>
        /// { 1065., 10000., 10000. };
        /// </summary>
        public QualityCheck3DQualityParam MeanRefMaterial1Param { get; set; }
        #endregion

        #region MeanRefMaterial2Data
        /// <summary>
        /// { 859., 10000., 10000. };
        /// </summary>
        public QualityCheck3DQualityParam MeanRefMaterial2Param { get; set; }
        #endregion

        #region NoiseData
        /// <summary>
        /// { 2.31, 10000.0 ,10000.0 }:
        /// </summary>
        public QualityCheck3DQualityParam NoiseQualityParam { get; set; }
        #endregion

        #region SignalNoiseRatioData

        /// <summary>
        /// 20% of the value of the low contrast material must be more than {@value}
        /// </summary>
        public float MinVariationThresh { get; set; }
        /// <summary>
        /// SNR must be more than {@value}
        /// </summary>
        public QualityCheck3DQualityParam SNRQualityParam { get; set; }

        /// <summary>
        /// SNR_ROI;
        /// </summary>
        public QualityCheck3DROI SNR_ROI { get; set; }

        #endregion

        /// <summary>
        /// SNR and MTF greyvalue offset threshold
        /// </summary>
        public float MinGVOffset { get; set; }

        #region SliceData
        /// <summary>
        /// PosX
        /// </summary>
        public float SlicePosX { get; set; }

        /// <summary>
        /// PosY
        /// </summary>
        public float SlicePosY { get; set; }

        /// <summary>
        /// PosZ
        /// </summary>
        public float SlicePosZ { get; set; }
        #endregion

        public float LinearAttenuationMaterial1 { get; set; }

        /// <summary>
        /// The constructor gives this value its default, and it is left out of both result records.
        /// </summary>
        public float LinearAttenuationMaterial2 { get; set; }

        /// <summary>
        /// convert this instance to a status package, no calculation/update of data included
        /// 
        /// Difference: no data like milestone config
        /// </summary>
        /// <returns>dto instance</returns>
        public QualityCheckEvvovik3DRecoResult ConvertToQualityCheckEvvovik3DRecoResult()
        {
            // This record leaves out the contrast scale, noise, reference material and MTF50
            // entries, and the MTF curves. Only MTF10 is included from the MTF data.
            return new QualityCheckEvvovik3DRecoResult
            {
                CheckProjImageNo = (int) CheckProjImageNo,

                ProjImageRoi = ConvertRoi(ProjImageRoi),
                ProjImageQualityParam = ConvertQualityParam(ProjImageQualityParam),

                SlicePosX = SlicePosX,
                SlicePosY = SlicePosY,
                SlicePosZ = SlicePosZ,

                ContrastROI1 = ConvertRoi(ContrastROI1),
                ContrastROI2 = ConvertRoi(ContrastROI2),
                ContrastQualityParam = ConvertQualityParam(ContrastQualityParam),

                MTF10_ROI = ConvertRoi(MTF10_ROI),
                MTF10QualityParam = ConvertQualityParam(MTF10QualityParam),

                SNR_ROI = ConvertRoi(SNR_ROI),
                SNRQualityParam = ConvertQualityParam(SNRQualityParam),


                LengthMeasurementQualityParam = ConvertQualityParam(LengthMeasurementQualityParam)
            };
        }

        /// <summary>
        /// convert this instance to a status package, no calculation/update of data included
        /// 
        /// Difference: contains data like milestone config
        /// </summary>
        /// <returns>dto instance</returns>
        public QualityCheckEvvovik3DRecoResultFDA ConvertToQualityCheckEvvovik3DRecoResultFDA()
        {
            // Unlike the plain result, this record carries the contrast scale, noise, reference
            // material and MTF50 data, each with its own precision. The MTF and frequency lists
            // are handed over as the same list objects, so later changes to ModulationTransfer or
            // FrequencySampling show up in the result.
            return new QualityCheckEvvovik3DRecoResultFDA
            {
                CheckProjImageNo = (int)CheckProjImageNo,

                ProjImageRoi = ConvertRoi(ProjImageRoi),
                ProjImageQualityParam = ConvertQualityParam(ProjImageQualityParam),

                SlicePosX = SlicePosX,
                SlicePosY = SlicePosY,
                SlicePosZ = SlicePosZ,

                ContrastROI1 = ConvertRoi(ContrastROI1),
                ContrastROI2 = ConvertRoi(ContrastROI2),
                ContrastQualityParam = ConvertQualityParam(ContrastQualityParam),
                
                ContrastScaleROI1 = ConvertRoi(ContrastScaleROI1),
                ContrastScaleROI2 = ConvertRoi(ContrastScaleROI2),
                ContrastScaleQualityParam = ConvertQualityParam(ContrastScaleQualityParam, 6),
                
                NoiseQualityParam = ConvertQualityParam(NoiseQualityParam, 4), //prec ==4

                MeanRefMaterial1Param = ConvertQualityParam(MeanRefMaterial1Param, 4),//prec ==4
                MeanRefMaterial2Param = ConvertQualityParam(MeanRefMaterial2Param, 4),//prec ==4

                MTF10_ROI = ConvertRoi(MTF10_ROI),
                MTF10QualityParam = ConvertQualityParam(MTF10QualityParam),

                MTF50_ROI = ConvertRoi(MTF50_ROI),
                MTF50QualityParam = ConvertQualityParam(MTF50QualityParam),
                MTF = ModulationTransfer,
                FreqSamp = FrequencySampling,

                SNR_ROI = ConvertRoi(SNR_ROI),
                SNRQualityParam = ConvertQualityParam(SNRQualityParam),

                LengthMeasurementQualityParam = ConvertQualityParam(LengthMeasurementQualityParam)
            };
        }

        /// <summary>
        /// Unless a caller passes a precision, results are written with 2 decimals. Value becomes
        /// -1 and Passed becomes false while no measurement has filled them, so an unmeasured check
        /// reads as failed rather than as zero. A null qualityParam throws here, so every quality
        /// property must be set before converting.
        /// </summary>
        private ParamBaseClass ConvertQualityParam(QualityCheck3DQualityParam qualityParam, int precision = 2)
        {
            return new ParamBaseClass
            {
                Precision = precision,
                Reference = qualityParam.Reference,
                LowerTolerance = qualityParam.LowerTolerance,
                UpperTolerance = qualityParam.UpperTolerance,
                Value = qualityParam.Value ?? -1,
                Passed = qualityParam.Passed ?? false
            };
        }

        /// <summary>
        /// Copies the four millimetre values field by field. A null roi throws, so all ROI
        /// properties must be set before converting.
        /// </summary>
        private RoiBaseClass ConvertRoi(QualityCheck3DROI roi)
        {
            return new RoiBaseClass
            {
                HeightMM = roi.HeightMM,
                WidthMM = roi.WidthMM,
                XPosMM = roi.XPosMM,
                YPosMM = roi.YPosMM
            };
        }
    }
}

/*
 * Holds an XML-serializable parameter set, written under the root element "Params", that groups
 * general reconstruction flags with nested beam, global and region-of-interest settings. The
 * constructor gives every value a default and creates the three nested objects. The
 * fraction-valued properties pass each assignment, including the constructors' own, through
 * MiscStaticTools.PropertyCheck with a range condition. Two logging methods write the current
 * values to a supplied Logger and differ in which groups they include. String key constants and
 * two enums are declared alongside for callers.
 */
using System;
using System.Xml.Serialization;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Tools.CommonUtils;
using Evvovik.DataProcessing.Tools.Logging;

namespace Evvovik.DataProcessing.Tools.FFPanCommonWrapperInterop
{
    /// <summary>
    /// The numbers are set explicitly, so reordering the members does not change each member's
    /// integer value.
    /// </summary>
    public enum InterpolationModes
    {
        NearestNeighbour = 0,
        Linear = 1,
        Bilinear = 2
    }

    /// <summary>
    /// The first member is 0, which is also default(MultiPartRecoMode). FFPanRCUParameter's
    /// constructor picks AllPartImages (1) instead, so a value not set by that constructor starts
    /// as RequestedPartImageOnly.
    /// </summary>
    public enum MultiPartRecoMode
    {
        /// <summary>
        ///     From a scan sequence only a single part image is used
        ///     (e.g. the one belonging to the tooth, which will be displayed).
        /// </summary>
        RequestedPartImageOnly = 0,

        /// <summary>
        ///     The complete stripe sequence is used in the current algorithms.
        /// </summary>
        AllPartImages,
    }

    /// <summary>
    /// XmlSerializer builds instances through the public parameterless constructor and then assigns
    /// the elements it finds. Elements missing from the XML keep the constructor defaults, and
    /// elements present go through the property setters and their range checks.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Params")]
    public class FFPanRCUParameter
    {
        public const string DATAPROCESSINGVERSION = "RCUVersion";
        public const string FFPANRECODATA = "FFPanRecoData";
        public const string FFPANRECODATABLOB = "FFPanRecoDataBlob";
        public const string PARTIALIMAGE_METADATA = "PartialImageMetaData";
        public const string PROJECTIONMATRICES = "ProjectionMatrices";
        public const string SENSORPOINTS = "SensorPoints";
        public const string TRACKDATA = "TrackData";
        public const string TRACKDATABLOB = "TrackDataBlob";
        /// <summary>
        /// Backing field for ScaleFactor, written only through the checked setter.
        /// </summary>
        private float _scaleFactor;

        public FFPanRCUParameter()
        {
            // Defaults: scan mode on, ROI off, all part images used, and every option off except
            // keeping the initial layer.
            IsScanMode = true;
            // This goes through the property, so the default of 1.0 is itself checked against (0,
            // 1] and passes.
            ScaleFactor = 1.0f;
            RoiActive = false;
            ConstantMeshScale = false;
            ReferenceLayer = false;
            InitialAutofocus = false;
            MultiPartRecoMode = MultiPartRecoMode.AllPartImages;
            SupportPreCalculationsInScanMode = false;


            KeepInitialLayerAfterGlobalModifications = true;
            ApplyBeamModifications = false;

            // Both logging methods dereference Beam, Global and Roi without null checks. If one of
            // these properties is set to null, those methods throw a NullReferenceException.
            Global = new GlobalParameter();
            Roi = new RoiParameter();
            Beam = new BeamParameter();
        }


        public bool ApplyBeamModifications { get; set; }



        public BeamParameter Beam { get; set; }


        public bool ConstantMeshScale { get; set; }


        public GlobalParameter Global { get; set; }


        public bool InitialAutofocus { get; set; }


        public bool IsScanMode { get; set; }

        public bool KeepInitialLayerAfterGlobalModifications { get; set; }


        /// <summary>
        /// Both logging methods print Roi.PartImageIndex only when this is RequestedPartImageOnly.
        /// </summary>
        public MultiPartRecoMode MultiPartRecoMode { get; set; }

        public bool ReferenceLayer { get; set; }


        public RoiParameter Roi { get; set; }


        public bool RoiActive { get; set; }


        /// <summary>
        /// The allowed range is (0, 1]. For example, 1.0 and 0.25 satisfy the condition, while 0
        /// and 1.5 do not. The stored value is whatever PropertyCheck returns for the value and
        /// that condition.
        /// </summary>
        public float ScaleFactor
        {
            get { return _scaleFactor; }
            set
            {
                _scaleFactor = MiscStaticTools.PropertyCheck(value, 0.0f < value && value <= 1.0f, "Must be >0 and <=1");
            }
        }

        public bool SupportPreCalculationsInScanMode { get; set; }

        /// <summary>
        /// Writes every group, including the beam settings and the initial autofocus flag. A null
        /// logger throws before anything is written.
        /// </summary>
        public void DumpParameterSettings(Logger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException("log");
            }
            logger.Debug("General Parameters");
            // The part image index is logged only in single-part mode.
            if (MultiPartRecoMode == MultiPartRecoMode.AllPartImages)
            {
                logger.Debug("  MultiPartRecoMode : AllPartImages");
            }
            else
            {
                logger.Debug("  MultiPartRecoMode : RequestedPartImageOnly");
                logger.Debug("  PartImageIndex    : {0}", Roi.PartImageIndex);
            }
            logger.Debug("  Initial Auto focus : " + InitialAutofocus.ToString());
            logger.Debug("  Reference Layer   : {0}", ReferenceLayer);
            logger.Debug("  Constant Scale    : {0}", ConstantMeshScale);
            logger.Debug("  Scale Factor      :  {0}", ScaleFactor);
            logger.Debug("  Keep initial layer after global modifications : {0}", KeepInitialLayerAfterGlobalModifications);
            logger.Debug("  Apply beam modifications                      : {0}", ApplyBeamModifications);

            logger.Debug("Beam Parameters");
            logger.Debug("  Thickness         : {0}", Beam.Thickness);
            logger.Debug("  Angle             : {0}", Beam.Angle);

            logger.Debug("Global Parameters");
            logger.Debug("  Jaw Type          : {0}", Global.JawShape);
            logger.Debug("  ShiftX            : {0}", Global.ShiftX);
            logger.Debug("  ShiftY            : {0}", Global.ShiftY);
            logger.Debug("  ShiftZ            : {0}", Global.ShiftZ);
            logger.Debug("  TiltX             : {0}", Global.TiltX);
            logger.Debug("  TiltY             : {0}", Global.TiltY);
            logger.Debug("  TiltZ             : {0}", Global.TiltZ);
            logger.Debug("  ScaleX            :  {0}", Global.ScaleX);
            logger.Debug("  ScaleY            : {0}", Global.ScaleY);
            logger.Debug("  ScaleZ            : {0}", Global.ScaleZ);

            logger.Debug("Local Parameters");
            logger.Debug("  Roi active        : {0}", RoiActive);
            logger.Debug("  RelX              : {0}", Roi.RelativeX);
            logger.Debug("  RelY              : {0}", Roi.RelativeY);
            logger.Debug("  RelWidth          : {0}", Roi.RelativeWidth);
            logger.Debug("  RelHeight         : {0}", Roi.RelativeHeight);
            logger.Debug("  Shift             : {0}", Roi.Shift);
            logger.Debug("  Tilt              : {0}", Roi.Tilt);
        }

        /// <summary>
        ///     Logs parameters which can be adjusted by the user via UI
        /// </summary>
        public void LogParameterSettings(Logger logger)
        {
            // Unlike DumpParameterSettings, this leaves out the beam group and the initial
            // autofocus flag, and wraps the output in start and end marker lines. A null logger
            // throws before any output.
            if (logger == null)
            {
                throw new ArgumentNullException("log");
            }
            logger.Debug("DumpParameterSettings start");
            logger.Debug("General auto-focus parameters");

            logger.Debug("General reconstruction parameters");
            logger.Debug("  Reference Layer                            : {0}", ReferenceLayer);
            logger.Debug("  Constant Scale                             : {0}", ConstantMeshScale);
            logger.Debug("  Scale Factor                               : {0}", ScaleFactor);
            logger.Debug("  KeepInitialLayerAfterGlobalModifications   : {0}", KeepInitialLayerAfterGlobalModifications);
            logger.Debug("  ApplyBeamModifications                     : {0}", ApplyBeamModifications);

            if (MultiPartRecoMode == MultiPartRecoMode.AllPartImages)
            {
                logger.Debug("  MultiPartRecoMode : AllPartImages");
            }
            else
            {
                logger.Debug("  MultiPartRecoMode : RequestedPartImageOnly");
                logger.Debug("  PartImageIndex    : {0} ", Roi.PartImageIndex);
            }


            logger.Debug("Global parameters");
            logger.Debug("  Jaw Type        : {0}", Global.JawShape);
            logger.Debug("  ShiftX          : {0}", Global.ShiftX);
            logger.Debug("  ShiftY          : {0}", Global.ShiftY);
            logger.Debug("  ShiftZ          : {0}", Global.ShiftZ);
            logger.Debug("  TiltX           : {0}", Global.TiltX);
            logger.Debug("  TiltY           : {0}", Global.TiltY);
            logger.Debug("  TiltZ           : {0}", Global.TiltZ);
            logger.Debug("  ScaleX          : {0}", Global.ScaleX);
            logger.Debug("  ScaleY          : {0}", Global.ScaleY);
            logger.Debug("  ScaleZ          : {0}", Global.ScaleZ);

            logger.Debug("Local parameters");
            logger.Debug("  Roi active      : {0}", RoiActive);
            logger.Debug("  RelX            : {0}", Roi.RelativeX);
            logger.Debug("  RelY            : {0}", Roi.RelativeY);
            logger.Debug("  RelWidth        : {0}", Roi.RelativeWidth);
            logger.Debug("  RelHeight       : {0}", Roi.RelativeHeight);
            logger.Debug("  Shift           : {0}", Roi.Shift);
            logger.Debug("  Tilt            : {0}", Roi.Tilt);

            logger.Debug("DumpParameterSettings end");
        }


        /// <summary>
        /// Defaults are a thickness of 1000 and an angle of 0. The int literal converts implicitly
        /// to float, and neither property is range checked.
        /// </summary>
        public class BeamParameter
        {
            #region Constructors and Destructors

            public BeamParameter()
            {
                Thickness = 1000;
                Angle = 0f;
            }

            #endregion

            #region Properties

            /// <summary>
            ///     Beam angle relativ to plane normal in degrees.
            /// </summary>
            public float Angle { get; set; }

            /// <summary>
            ///     Irradiated beam thickness in layer direction in units of mm.
            /// </summary>
            public float Thickness { get; set; }

            #endregion
        }

        /// <summary>
        /// Per-axis tilt, shift and scale plus the jaw shape. The defaults are zero tilt and shift,
        /// a scale of 1 on each axis, and NormalJaw, and none of these values is range checked.
        /// </summary>
        public class GlobalParameter
        {
            #region Constructors and Destructors

            public GlobalParameter()
            {
                TiltX = 0f;
                TiltY = 0f;
                TiltZ = 0f;
                ShiftX = 0f;
                ShiftY = 0f;
                ShiftZ = 0f;
                ScaleX = 1f;
                ScaleY = 1f;
                ScaleZ = 1f;
                JawShape = JawType.NormalJaw;
            }

            #endregion

            #region Properties

            /// <summary>
            ///     Defines which collimator is currently in use; CONUS or NormalJaw or HJJaw
            /// </summary>
            public JawType JawShape { get; set; }

            public float ScaleX { get; set; }

            public float ScaleY { get; set; }

            public float ScaleZ { get; set; }

            public float ShiftX { get; set; }

            public float ShiftY { get; set; }

            public float ShiftZ { get; set; }

            public float TiltX { get; set; }

            public float TiltY { get; set; }

            public float TiltZ { get; set; }

            #endregion
        }

        /// <summary>
        /// Position and size of the region, each pair checked through PropertyCheck. The
        /// constructor assigns through the setters, so its defaults (position 0,0 and size 1 by 1)
        /// must satisfy those checks.
        /// </summary>
        public class RoiParameter
        {
            /// <summary>
            /// These backing fields are written only by the checked setters below.
            /// </summary>
            private float _relativeHeight;
            private float _relativeWidth;
            private float _relativeX;
            private float _relativeY;

            #region Constructors and Destructors

            public RoiParameter()
            {
                RelativeX = 0f;
                RelativeY = 0f;
                RelativeWidth = 1.0f;
                RelativeHeight = 1.0f;
                Tilt = 0f;
                Shift = 0f;
                PartImageIndex = 0;
            }

            #endregion

            #region Properties

            /// <summary>
            ///     Image index in a full scan.
            /// </summary>
            public int PartImageIndex { get; set; }

            /// <summary>
            ///     Creation of image will be performed with region of interest.
            /// </summary>
            public float RelativeHeight
            {
                get { return _relativeHeight; }
                set
                {
                    // Width and height exclude 0 but include 1. For example, 0.5 and 1.0 satisfy
                    // the condition, while a zero size does not.
                    _relativeHeight = MiscStaticTools.PropertyCheck(value, 0.0f < value && value <= 1.0f,
                        "Must be >0 and <=1");
                }
            }

            /// <summary>
            ///     Creation of image will be performed with region of interest.
            /// </summary>
            public float RelativeWidth
            {
                get { return _relativeWidth; }
                set
                {
                    _relativeWidth = MiscStaticTools.PropertyCheck(value, 0.0f < value && value <= 1.0f,
                        "Must be >0 and <=1");
                }
            }


            /// <summary>
            ///     Creation of image will be performed with region of interest.
            /// </summary>
            public float RelativeX
            {
                get { return _relativeX; }
                // X and Y accept 0, unlike width and height. Each of the four setters checks only
                // its own value against its range.
                set { _relativeX = MiscStaticTools.PropertyCheck(value, 0.0f <= value && value <= 1.0f, "Must be >=0 and <=1"); }
            }


            /// <summary>
            ///     Creation of image will be performed with region of interest.
            /// </summary>
            public float RelativeY
            {
                get { return _relativeY; }
                set { _relativeY = MiscStaticTools.PropertyCheck(value, 0.0f <= value && value <= 1.0f, "Must be >=0 and <=1"); }
            }


            /// <summary>
            /// Shift and Tilt have no range check and default to 0.
            /// </summary>
            public float Shift { get; set; }


            public float Tilt { get; set; }

            #endregion
        }
    }
}

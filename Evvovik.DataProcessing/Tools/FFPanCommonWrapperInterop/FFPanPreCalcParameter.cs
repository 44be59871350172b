/*
 * Decides, from a program type, a track type and a raw image width, whether layer images and angle
 * images are precalculated and over which value ranges. Initialize first filters out unsupported
 * inputs. The private initializer then resets both nested settings objects to their defaults and
 * only afterwards switches them on by program type, so every accepted call starts from the same
 * state. Each settings object holds an Active flag and a PreCalculationRange that is changed in
 * place, never replaced, and callers read AngleImages and LayerImages after Initialize.
 */
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Tools.Logging;
using Evvovik.DataProcessing.Tools.TrackDataStorage;

namespace Evvovik.DataProcessing.Tools.FFPanCommonWrapperInterop
{
    public class FFPanPreCalcParameter
    {
        #region Fields

        private readonly Logger _logger;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Both settings objects start inactive here. Until an accepted Initialize call, nothing is
        /// marked for precalculation.
        /// </summary>
        public FFPanPreCalcParameter()
        {
            _logger = new Logger("FFPanPreCalcParameter");
            AngleImages = new AnglePreCalculation();
            LayerImages = new LayerPreCalculation();
        }

        #endregion

        #region Properties

        public AnglePreCalculation AngleImages { get; set; }

        public LayerPreCalculation LayerImages { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// rawImageWidth only matters for sinus pan on an FD track, where it picks the angle table
        /// entry. Its default of 320 has no entry, so such a call leaves angle images inactive and
        /// logs a warning.
        /// </summary>
        public void Initialize(P2K_EO_FCTID_TYPE programType, CProgPars.TRACKTYPE trackType, int rawImageWidth = 320)
        {
            // This relies on the enum's numeric order: only values strictly between the illegal
            // and application markers pass, and both markers themselves are rejected.
            bool isValidProgramType = programType > P2K_EO_FCTID_TYPE.P2K_EO_ILLEGAL_OP &&
                                      programType < P2K_EO_FCTID_TYPE.P2K_EO_APPLICATION_OP;
            // Only these three track types are accepted, even for a program type that would
            // otherwise be supported.
            bool isValidTrackType = trackType == CProgPars.TRACKTYPE.VT_CASSETTE ||
                                    trackType == CProgPars.TRACKTYPE.VT_FD ||
                                    trackType == CProgPars.TRACKTYPE.VT_FD2;

            // A rejected call only logs a warning. AngleImages and LayerImages keep whatever flags
            // and ranges an earlier accepted call left in them.
            if (isValidProgramType && isValidTrackType)
            {
                InitializeFFPanPreCalcParameter(programType, trackType, rawImageWidth);
            }
            else
            {
                _logger.Warn ("Pre-calculations are not supported for this sensor type / program type: {0}/{1}", trackType, programType);
            }
        }
        #endregion
        #region Private methods
        private void InitializeFFPanPreCalcParameter(P2K_EO_FCTID_TYPE programType, CProgPars.TRACKTYPE trackType, int rawImageWidth)
        {
            _logger.Debug   ("InitializeFFPanPreCalcParameter - START");
            _logger.Debug   ("InitializeFFPanPreCalcParameter - program type     : {0}", programType);
            _logger.Debug   ("InitializeFFPanPreCalcParameter - sensor  type     : {0}", trackType);
            _logger.Debug   ("InitializeFFPanPreCalcParameter - raw image width   : {0}", rawImageWidth);
            // The reset has to come before the switch, because the branches below only set flags
            // (plus the angle table for sinus pan). Afterwards both objects are inactive, the
            // layer range is -15..15 in steps of 0.5, and the angle range is zero with collimator
            // width 1.5.
            LayerImages.InitializeDefaultLayerImageSettings();
            AngleImages.InitializeDefaultAngleImageSettings();

            switch (programType)
            {
                // These program types get layer images only, with the default layer range from the
                // reset.
                case P2K_EO_FCTID_TYPE.P2K_EO_FFS_PAN:
                case P2K_EO_FCTID_TYPE.P2K_EO_FFL_PAN:
                case P2K_EO_FCTID_TYPE.P2K_EO_FFSL_PAN:
                case P2K_EO_FCTID_TYPE.P2K_EO_FFM_PAN:
                case P2K_EO_FCTID_TYPE.P2K_EO_FFC_PAN:
                case P2K_EO_FCTID_TYPE.P2K_EO_FFCL_PAN:
                case P2K_EO_FCTID_TYPE.P2K_EO_FFSM_PAN:
                case P2K_EO_FCTID_TYPE.P2K_EO_FFSC_PAN:
                case P2K_EO_FCTID_TYPE.P2K_EO_FFMC_PAN:
                case P2K_EO_FCTID_TYPE.P2K_EO_SMART_PAN:
                case P2K_EO_FCTID_TYPE.P2K_EO_PPP:
                case P2K_EO_FCTID_TYPE.P2K_EO_CP:
                    LayerImages.Active = true;
                    AngleImages.Active = false;
                    break;

                // Sinus pan always enables layer images and adds angle images only on an FD track
                // whose width has a table entry. For example, FD with 340 px gives -110..110 in
                // steps of 5.5, while FD2 or cassette stays inactive from the reset without a
                // warning.
                case P2K_EO_FCTID_TYPE.P2K_EO_SINUS_PAN:
                    if (trackType == CProgPars.TRACKTYPE.VT_FD)
                    {
                        AngleImages.InitializeAngleImageSettings(rawImageWidth);
                        if (!AngleImages.Active)
                        {
                            _logger.Warn("InitializeAngleImageSettings failed, no settings found for rawImageWidth {0} px ", rawImageWidth);
                        }
                    }

                    LayerImages.Active = true;
                    break;

                default:
                    LayerImages.Active = false;
                    AngleImages.Active = false;
                    _logger.Debug("Pre-calculations are not supported for this program type: {0}", programType);
                    break;
            }

            if (AngleImages.Active)
            {
                _logger.Debug("Precalculation of angle images are activated (min/max/stepsize/simulatedCollimatorWidth): {0}/{1}/{2}/{3}",
                              AngleImages.Range.MinValue, AngleImages.Range.MaxValue,AngleImages.Range.StepSize, AngleImages.SimulatedCollimatorWidth);
            }
            else
            {
                _logger.Debug("Precalculation of angle images are disbaled");
            }

            if (LayerImages.Active)
            {
                _logger.Debug("Precalculation of layer images are activated (min/max/stepsize): {0}/{1}/{2}",
                              LayerImages.Range.MinValue, LayerImages.Range.MaxValue, LayerImages.Range.StepSize);
            }
            else
            {
                _logger.Debug("Precalculation of layer images are disbaled");
            }
            _logger.Debug("InitializeFFPanPreCalcParameter - END");
        }

        #endregion
        /// <summary>
        /// Its constructor leaves the range and the collimator width at 0.
        /// InitializeDefaultAngleImageSettings instead sets the width to 1.5, so the two starting
        /// states differ.
        /// </summary>
        public class AnglePreCalculation
        {
            #region Constructors and Destructors

            public AnglePreCalculation()
            {
                Active = false;
                Range = new PreCalculationRange();
                SimulatedCollimatorWidth = 0f;
            }

            #endregion
            #region Properties

            public bool Active { get; set; }

            public PreCalculationRange Range { get; set; }

            public float SimulatedCollimatorWidth { get; set; }

            #endregion

            #region Public methods

            /// <summary>
            /// Every table entry uses collimator width 10.7 and a step that splits the span into 40
            /// intervals. For example, 250 px gives -62..62, a span of 124, and a step of 124 / 40
            /// = 3.1.
            /// </summary>
            public void InitializeAngleImageSettings(int rawImageWidth)
            {
                switch (rawImageWidth)
                {
                    case 170:
                        Active   = true;
                        Range.MinValue = -22f;
                        Range.MaxValue = 22f;
                        Range.StepSize = 1.1f;
                        SimulatedCollimatorWidth = 10.7f;
                        break;
                    case 250:
                        Active = true;
                        Range.MinValue = -62f;
                        Range.MaxValue = 62f;
                        Range.StepSize = 3.1f;
                        SimulatedCollimatorWidth = 10.7f;
                        break;
                    case 333:
                        Active = true;
                        Range.MinValue = -105.0f;
                        Range.MaxValue = 105.0f;
                        Range.StepSize = 5.25f;
                        SimulatedCollimatorWidth = 10.7f;
                        break;
                    case 340:
                        Active = true;
                        Range.MinValue = -110f;
                        Range.MaxValue = 110f;
                        Range.StepSize = 5.5f;
                        SimulatedCollimatorWidth = 10.7f;
                        break;
                    case 500:
                        Active = true;
                        Range.MinValue = -185f;
                        Range.MaxValue = 185f;
                        Range.StepSize = 9.25f;
                        SimulatedCollimatorWidth = 10.7f;
                        break;
                    // An unlisted width only clears Active; Range and SimulatedCollimatorWidth
                    // keep the values they had before this call.
                    default:
                        Active = false;
                        break;
                }
            }

            public void InitializeDefaultAngleImageSettings()
            {
                Active = false;
                Range.MinValue = -0f;
                Range.MaxValue = 0f;
                Range.StepSize = 0f;
                SimulatedCollimatorWidth = 1.5f;
            }
            #endregion
        }

        /// <summary>
        /// The layer range is set only by the default initializer below, so every active layer
        /// precalculation uses the same range.
        /// </summary>
        public class LayerPreCalculation
        {
            #region Constructors and Destructors

            public LayerPreCalculation()
            {
                Active = false;
                Range = new PreCalculationRange();
            }

            #endregion

            #region Properties

            public bool Active { get; set; }

            public PreCalculationRange Range { get; set; }

            #endregion

            #region Public methods

            /// <summary>
            /// -15 to 15 in steps of 0.5 is a span of 30, which gives 60 intervals.
            /// </summary>
            public void InitializeDefaultLayerImageSettings()
            {
                Active = false;
                Range.MinValue = -15f;
                Range.MaxValue = 15f;
                Range.StepSize = 0.5f;
            }
            #endregion
        }

        /// <summary>
        /// The range checks nothing: a minimum above the maximum, or a zero step, is stored as
        /// given.
        /// </summary>
        public class PreCalculationRange
        {
            #region Constructors and Destructors

            public PreCalculationRange()
            {
                MinValue = 0f;
                MaxValue = 0f;
                StepSize = 0f;
            }

            #endregion
            #region Properties

            public float MaxValue { get; set; }

            public float MinValue { get; set; }

            public float StepSize { get; set; }

            #endregion
        }
       
    }
}

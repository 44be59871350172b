/*
 * Runs a 3D image quality check on a recorded test phantom as a data processing component. It
 * collects one projection image and the incoming volumes, and cuts sagittal, coronal and several
 * axial slices out of the second volume. It measures dose, length, MTF, contrast-to-noise and
 * homogeneity on those slices, then forwards an XML result plus labelled images. InitAction waits
 * for the recording-begin record and picks a default dose, ProcessDataObjectAction stores data as
 * it streams in, and FinishProcessing waits for the task queue before running
 * CalculateQualityCheck and forwarding everything. The steps share state through _params, which
 * holds both the configuration and the measured results, and through the slice fields that
 * CopySlicesFromVolume fills.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evvovik.DataProcessing.Base.ComponentTypes;
using System.Xml.Linq;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using Evvovik.DataProcessing.Base.DataTypes;
using QualityCheck3D_DIN6868.Interop;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.CommonUtils;
using Evvovik.DataProcessing.Tools.RCUCommon;
using Evvovik.DataProcessing.Base.Exceptions;
using Evvovik.Acquisition.Common.Defines.Order.OrderInfos;
using Evvovik.Acquisition.Common.Defines.Media;


namespace Evvovik.DataProcessing.Plugins.QualityCheck3D_DIN6868
{
    [DPComponent(ComponentType = typeof(QualityCheck3D_DIN6868), ReqVersion = 1, OverwritesInput = false)]
    public partial class QualityCheck3D_DIN6868 : BasicDPComponent<bool>, IExtractor
    {
        #region Generic DP functions
        /// <summary>
        /// The base class is initialized first. Then the parameters are deserialized from the XML
        /// configuration; they later also collect the measured results. Finally the wrapper is
        /// created, and every measurement and rendering call goes through it.
        /// </summary>
        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);
            _params = DeserializeParams<QualityCheck3D_DIN6868Parameter>(xmlConfig, true);
            _qualityCheck3D_DIN6868Wrapper = new QualityCheck3D_DIN6868Wrapper();
            OnInitialized();
        }

        /// <summary>
        /// Release frees the wrapper and then reports the component as released.
        /// </summary>
        public override void Release()
        {
            DisposeMembers();
            OnReleased();
        }

        /// <summary>
        /// Stop frees the wrapper the same way Release does, then reports the stop.
        /// </summary>
        public override void Stop()
        {
            DisposeMembers();
            OnStopped();
        }

        /// <summary>
        /// A projection is handled only if it is also a ushort or float image, and any float or
        /// ushort volume is handled; every other object is ignored.
        /// </summary>
        protected override FilterDataObjectResultType FilterDataObject(object dataObject)
        {
            if (dataObject is IProjection)
            {
                if (dataObject is IImage<ushort> || dataObject is IImage<float>)
                {
                    return FilterDataObjectResultType.Handle;
                }
            }

            if (dataObject is IVolume<float> || dataObject is IVolume<ushort>)
            {
                return FilterDataObjectResultType.Handle;
            }

            return FilterDataObjectResultType.Ignore;
        }

        /// <summary>
        /// Blocks on InitActionAsync, so this synchronous hook returns only after the
        /// recording-begin record has been read and _defaultDose has been chosen.
        /// </summary>
        protected override bool InitAction(object dataObject)
        {
            return InitActionAsync(dataObject).Result;
        }

        /// <summary>
        /// Keeps only what the final calculation needs: the projection whose Index equals
        /// CheckProjImageNo, the first volume as _volume, and the slices cut from the second
        /// volume.
        /// </summary>
        protected override bool ProcessDataObjectAction(object dataObject)
        {
            if (dataObject is IImage<ushort> || dataObject is IImage<float>)
            {
                if (dataObject is IProjection)
                {
                    // Projections with any other index are dropped; if several projections match,
                    // the last one stored is kept.
                    if (((IProjection)dataObject).Index == _params.CheckProjImageNo)
                    {
                        Logger.Debug("ProcessDataObject: storing projection image {0}", _params.CheckProjImageNo);
                        _projImg = (IGenericImage)dataObject;
                    }
                }
            }
            else if (dataObject is IVolume<float> && (_numOfReceivedVolumes == 0))
            {
                // _numOfReceivedVolumes is tested here before it is incremented below, so only the
                // first volume to arrive is stored in _volume.
                this.Logger.Info("ProcessDataObject: received unrotated volume");
                _volume = dataObject;
            }
            else if (dataObject is IVolume<ushort> && (_numOfReceivedVolumes == 0))
            {
                this.Logger.Info("ProcessDataObject: received unrotated volume");
                _volume = dataObject;
            }

            if ((dataObject is IVolume<float>) || (dataObject is IVolume<ushort>))
            {
                // The counter is incremented atomically. Only the volume that brings it to 2 is
                // cut into slices; any later volume just raises the count. For two float volumes,
                // _volume is the first one and the measurement slices come from the second.
                Interlocked.Increment(ref _numOfReceivedVolumes);
                if (_numOfReceivedVolumes == 2)
                {
                    if (dataObject is IVolume<float>)
                    {
                        Logger.Info("ProcessDataObject: copy volume slices from volume");
                        CopySlicesFromVolume((IVolume<float>)dataObject);
                    }
                    else if (dataObject is IVolume<ushort>)
                    {
                        Logger.Info("ProcessDataObject: copy volume slices from volume");
                        CopySlicesFromVolume((IVolume<ushort>)dataObject);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Waits for the recording-begin record and derives the default dose from its tube
        /// settings. MA is divided by 100 to form the table index; for example, MA 1000 in HD mode
        /// gives index 10 and a dose of 10.896. An index outside 0 to 13 leaves _defaultDose at its
        /// previous value. In SD mode a pulse width of 160 replaces the table value with 1.413.
        /// </summary>
        async Task<bool> InitActionAsync(object dataobject)
        {
            Logger.Info("CalculateQualityCheck: Waiting for RecordingBegin.");
            _recordingBegin = await this.GetRecordingBeginV2Async(GetCancellationToken(), 500);
            Logger.Info("CalculateQualityCheck: Waiting for RecordingBegin complete.");

            int kV, mA, pulseTime;
            bool isHD;
            kV = _recordingBegin.Image.KV;
            // Integer division drops the remainder, so MA 1000 and MA 1050 both give index 10.
            mA = _recordingBegin.Image.MA / 100;
            pulseTime = _recordingBegin.Image.Pulsewidth;
            // This decides which dose table applies.
            isHD = (_recordingBegin.Image.ResolutionMode == P2K_EO_FCTID_TYPE.P2K_IMG_RESOLUTION_M_3D_HD);
            
            Logger.Info("Settings: kV: {0}  mA: {1}  HDMode: {2}", kV, mA, isHD);

            // Both tables have 14 entries, one for each index from 0 to 13, which matches the
            // range checked below. An entry of 0 yields a default dose of 0.
            double[] tmpDoses = isHD ? _defaultHdDoses : _defaultSdDoses;

            if ((mA >= 0) && (mA <= 13))
            {
                _defaultDose = tmpDoses[mA];
            }

            if (!isHD && pulseTime == 160)
            {
                _defaultDose = 1.413;
            }

            Logger.Info("using dose of {0} mGy", _defaultDose);
            return true;
        }

        protected override void TaskComplete(bool argument)
        {
        }

        /// <summary>
        /// Runs after all inputs have been handled. It waits for the queued tasks, computes and
        /// forwards the XML result first, then forwards the labelled slices, the resized projection
        /// and the visual inspection slices. PrepareImagesForForwarding draws its labels only after
        /// CalculateQualityCheck has read the slices. The finally block reports full progress and
        /// completion even after the early return in the catch.
        /// </summary>
        protected override void FinishProcessing()
        {
            try
            {
                TaskQ.WaitForFinish();
                var result = CalculateQualityCheck();
                ForwardDataObject(result);

                IGenericImage image = PrepareImagesForForwarding();

                if (_volSliceAxial != null)
                {
                    ForwardDataObject(_volSliceAxial);
                }
                if (_volSliceAxialAveraged != null)
                {
                    ForwardDataObject(_volSliceAxialAveraged);
                }
                if (_volSliceAxialHomogeneity != null)
                {
                    ForwardDataObject(_volSliceAxialHomogeneity);
                }
                if (_volSliceSagittal != null)
                {
                    ForwardDataObject(_volSliceSagittal);
                }
                if (_volSliceCoronal != null)
                {
                    ForwardDataObject(_volSliceCoronal);
                }
                if (image != null)
                {
                    ForwardDataObject(image);
                }
                
                // _volume holds the first volume received, so the visual inspection slices come
                // from it, while the measurement slices come from the second volume.
                if ((_volume is IVolume<float>) || (_volume is IVolume<ushort>))
                {
                    // dynamic lets one foreach loop forward the result of either the float call or
                    // the ushort call.
                    dynamic slices;
                    if(_volume is IVolume<float>)
                    {
                        slices = PrepareVisualInspectionSlices(_volume as IVolume<float>);
                    }
                    else
                    {
                        slices = PrepareVisualInspectionSlices(_volume as IVolume<ushort>);
                    }

                    foreach (var s in slices)
                    {
                        ForwardDataObject(s);
                    }
                }
            }
            catch (AggregateException aggrError)
            {
                // Cancellation exceptions are filtered out. When nothing else remains the result
                // is null, so no error is reported and the method just returns.
                aggrError = aggrError.GetExceptionsWithoutCancellation();
                if (aggrError != null)
                {
                    this.Logger.Error("FinishProcessing: _taskQ.WaitForFinish failed");
                    OnError(aggrError, LogLevel.Error, GetTranslator().GENERAL_INTERNALERROR);
                }
                return;
            }
            finally
            {
                OnProgress(1.0);
                ForwardDataComplete();
            }
        }

        /// <summary>
        /// The wrapper is disposed only when disposing is true, and the base class then releases
        /// its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeMembers();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Private functions
        /// <summary>
        /// Places the ROIs and picks acceptance or constancy test from the QualityCheckInfo
        /// metadata. It then runs the measurements in a fixed order and serializes _params, which
        /// by then holds every measured value, as a UTF-8 XML blob. Missing metadata or a check
        /// type other than DIN6868 leads to an acceptance test with no previous result. A previous
        /// result that fails to deserialize also forces acceptance, but keeps the interval that was
        /// read before.
        /// </summary>
        private BasicResult<byte[]> CalculateQualityCheck()
        {
            bool isServiceMode3DQalityCheck = false;
            // SetRoiDefinitions reads _volSliceAxial and _volSliceAxialAveraged, which are
            // assigned only when a second volume has arrived. It sets isServiceMode3DQalityCheck
            // for the service-mode program numbers.
            QualityCheck3D_ROIDefinitions roiDefinitions = SetRoiDefinitions(_volSliceAxial, _volSliceAxialAveraged, _recordingBegin.Image.ProgramNr, _recordingBegin.Position.VolumeArea, ref isServiceMode3DQalityCheck);

            this.Logger.Info("query MetaData to decide if we want AcceptanceTest or ConstancyTest");
            bool isAcceptanceTest = true;
            bool yearlyConstancyCheck = true;
            QualityCheckDIN6868Result previousQualityCheckResult = null;
            QualityCheckInfo qualityCheckInfo = GetMetaData<QualityCheckInfo>("QualityCheckInfo", -1, null);

            if (qualityCheckInfo != null)
            {
                this.Logger.Info("received qualityCheckInfo");
                this.Logger.Info("QualityCheckType CheckType: {0}", qualityCheckInfo.QualityCheckType.CheckType);
                if (qualityCheckInfo.QualityCheckType.CheckType == QualityCheckType.CheckTypeEnum.DIN6868)
                {
                    this.Logger.Info("QualityCheck Interval: {0}", qualityCheckInfo.QualityCheckType.Interval);
                    yearlyConstancyCheck = qualityCheckInfo.QualityCheckType.Interval == Interval.Yearly;
                    this.Logger.Info("query DataResult ...");
                    try
                    {
                        // MainType is applied only after the previous result has deserialized. If
                        // deserialization throws, the catch keeps the acceptance test and drops
                        // the previous result.
                        previousQualityCheckResult = XmlHelper<QualityCheck3DResult>.DeserializeFromBlob(qualityCheckInfo.DataResult) as QualityCheckDIN6868Result;
                        isAcceptanceTest = qualityCheckInfo.QualityCheckType.MainType == QualityCheckType.MainTypeEnum.Acceptance;
                        this.Logger.Info("QualityCheckType MainType: {0}", qualityCheckInfo.QualityCheckType.MainType);
                    }
                    catch (Exception ex)
                    {
                        previousQualityCheckResult = null;
                        isAcceptanceTest = true;
                        this.Logger.Error("Error deserializing DataResult (QualityCheckDIN6868Result) \"{0}\"", ex);
                    }
                }
                else
                {
                    this.Logger.Error("not a DIN6868 quality measurement");
                    this.Logger.Error("assuming a quality check phantom was recorded in patient mode");
                    this.Logger.Error("use quality results at your own risk");
                }
            }
            else if (isServiceMode3DQalityCheck)
            {
                this.Logger.Warn("could not read QualityCheckInfo from metadata");
                this.Logger.Warn("performing quality check calculations");
                this.Logger.Warn("use quality results at your own risk");
            }
            else
            {
                this.Logger.Warn("assuming a quality check phantom was recorded in patient mode");
                this.Logger.Warn("could not read QualityCheckInfo from metadata");
                this.Logger.Warn("performing quality check calculations");
                this.Logger.Warn("use quality results at your own risk");
            }

            double doseInRotationCenter;
            // The dose check runs first because its returned mean and its out value both feed
            // CalculateAbnahmeIndikator.
            double measuredDoseMean = CheckDoseReproducibility(roiDefinitions, isAcceptanceTest, previousQualityCheckResult, yearlyConstancyCheck, out doseInRotationCenter);
            if (isAcceptanceTest)
            {
                // The length measurement belongs to the acceptance test only.
                DoLengthMeasurement(roiDefinitions, RENDER_ROIS_TO_IMAGES);
            }
            CalculateMtf(roiDefinitions, isAcceptanceTest, previousQualityCheckResult, RENDER_ROIS_TO_IMAGES);
            // CalculateAbnahmeIndikator reads _params.MTF50, so CalculateMtf has to run before it.
            // The optimal contrast it returns is handed to the homogeneity step.
            float optimalContrast = CalculateAbnahmeIndikator(roiDefinitions, isAcceptanceTest, doseInRotationCenter, measuredDoseMean, previousQualityCheckResult, RENDER_ROIS_TO_IMAGES);
            CalculateHomogeneity(roiDefinitions, optimalContrast, RENDER_ROIS_TO_IMAGES);

            this.Logger.Info("QualityCheck passed state: {0}", _params.AllPerformedTestsArePassed());
            // _params, filled by every step above, is serialized as the component's result.
            return new BasicResult<byte[]>(XmlHelper<QualityCheckDIN6868RecoResult>.SerializeToUtf8Blob((QualityCheckDIN6868RecoResult)_params, true));
        }

        /// <summary>
        /// Labels each available slice with its orientation and marks the axial measurement plane
        /// and the homogeneity plane on the sagittal slice as thin ROIs. It returns the stored
        /// projection resized to a square of the axial slice height, labelled "diaphragm". When no
        /// projection was stored it returns null.
        /// </summary>
        private IGenericImage PrepareImagesForForwarding()
        {
            IGenericImage retVal;

            if (_volSliceSagittal != null)
            {
                this._qualityCheck3D_DIN6868Wrapper.RenderTextToImage(_volSliceSagittal, "sagittal", 5, 5);
                float image_size_mm = _volSliceSagittal.Width * _volSliceSagittal.PixelSizeX;
                float image_height_mm = _volSliceSagittal.Height * _volSliceSagittal.PixelSizeY;
                // The ROI has its x set to -0.95 * width / 2, spans 95% of the image width and is
                // one pixel high. Its y is the plane's z in mm relative to the image centre. For
                // example, SlicePosZ 10, offset 0, origin -40 and an image height of 80 mm give 10
                // + 40 - 40 = 10.
                RoiBaseClass roi_structure_element = new RoiBaseClass(-0.95f * image_size_mm / 2f,
                    (float)(_params.SlicePosZ + _zPosMM_StructureElement - _volSliceSagittal.VolumeParameter.Origin[2] - image_height_mm / 2.0),
                    0.95f * image_size_mm, _volSliceSagittal.PixelSizeY);
                this.Logger.Debug("sagittal slice  z: {0} -> {1}", this._params.SlicePosZ + _zPosMM_StructureElement,
                    roi_structure_element.YPosMM);
                // The sign is inverted before rendering, because CopySlicesFromVolume wrote the
                // sagittal rows in reverse order.
                roi_structure_element.YPosMM *= -1;
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceSagittal, roi_structure_element);

                // The same ROI object is moved to the homogeneity plane and drawn a second time.
                roi_structure_element.YPosMM = (float)(_params.SlicePosZHomogeneity + _zPosMM_StructureElement - _volSliceSagittal.VolumeParameter.Origin[2]
                    - image_height_mm / 2.0);
                roi_structure_element.YPosMM *= -1;
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceSagittal, roi_structure_element);
            }

            if (_volSliceCoronal != null)
            {
                this._qualityCheck3D_DIN6868Wrapper.RenderTextToImage(_volSliceCoronal, "coronal", 5, 5);
            }

            if (_volSliceAxial != null)
            {
                this._qualityCheck3D_DIN6868Wrapper.RenderTextToImage(_volSliceAxial, "axial", 5, 5);
            }

            if (_volSliceAxialAveraged != null)
            {
                this._qualityCheck3D_DIN6868Wrapper.RenderTextToImage(_volSliceAxialAveraged, "averaged axial", 5, 5);
            }

            if (_volSliceAxialHomogeneity != null)
            {
                this._qualityCheck3D_DIN6868Wrapper.RenderTextToImage(_volSliceAxialHomogeneity, "homogeneity axial", 5, 5);
            }

            // 300 is used as the target size when no axial slice exists.
            int height = 300;
            if (_volSliceAxial != null)
            {
                height = _volSliceAxial.Height;
            }

            retVal = null;

            if (this._projImg != null)
            {
                if (_projImg is IImage<float>)
                {
                    retVal = this._qualityCheck3D_DIN6868Wrapper.ResizeImg(_projImg as IImage<float>, height, height);
                    this._qualityCheck3D_DIN6868Wrapper.RenderTextToImage(retVal as IImage<float>, "diaphragm", 5, 5);
                }
                else if (_projImg is IImage<ushort>)
                {
                    retVal = this._qualityCheck3D_DIN6868Wrapper.ResizeImg(_projImg as IImage<ushort>, height, height);
                    this._qualityCheck3D_DIN6868Wrapper.RenderTextToImage(retVal as IImage<ushort>, "diaphragm", 5, 5);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the dose used as the measured mean and sets doseInRotationCenter = dose *
        /// FocusDetectorDistanceMM / FocusRotationCenterDistance * RadiatedDetectorWidthMM /
        /// VolumeDiameterMM. It starts from _defaultDose. An acceptance test replaces it with the
        /// mean of the three stored acceptance measurements, a yearly constancy test with the
        /// stored constancy measurement, and a monthly constancy test keeps it. Without a previous
        /// result every stored value falls back to _defaultDose.
        /// </summary>
        private double CheckDoseReproducibility(QualityCheck3D_ROIDefinitions roiDefinitions, bool isAcceptanceTest, QualityCheckDIN6868Result previousQualityCheckResult, bool yearlyConstancyCheck, out double doseInRotationCenter)
        {
            double isoCenterDose = this._defaultDose;

            this.Logger.Info("performing dose check");
            // Computed up front so the out value is set on every path, including the monthly case
            // and the near-zero yearly case. Example: dose 4, distances 600 and 400, width 60 and
            // diameter 100 give 4 * 1.5 * 0.6 = 3.6.
            doseInRotationCenter = isoCenterDose * _params.FocusDetectorDistanceMM / _params.FocusRotationCenterDistance * _params.RadiatedDetectorWidthMM / roiDefinitions.VolumeDiameterMM;

            if (isAcceptanceTest)
            {
                double previousDoseMesurementAcceptance1 = this._defaultDose;
                double previousDoseMesurementAcceptance2 = this._defaultDose;
                double previousDoseMesurementAcceptance3 = this._defaultDose;
                if (previousQualityCheckResult != null)
                {
                    previousDoseMesurementAcceptance1 = previousQualityCheckResult.DoseMeasurementAcceptance1;
                    previousDoseMesurementAcceptance2 = previousQualityCheckResult.DoseMeasurementAcceptance2;
                    previousDoseMesurementAcceptance3 = previousQualityCheckResult.DoseMeasurementAcceptance3;
                }

                isoCenterDose = (previousDoseMesurementAcceptance1 + previousDoseMesurementAcceptance2 + previousDoseMesurementAcceptance3) / 3;

                // Picks the measurement farthest from the mean. A later value replaces the current
                // one only when it is strictly farther away, so ties keep the earlier value. For
                // 5, 6 and 8 the mean is 6.333 and the deviations are 1.333, 0.333 and 1.667, so 8
                // is checked against the mean.
                double doseMeasurement = previousDoseMesurementAcceptance1;
                if (Math.Abs(previousDoseMesurementAcceptance2 - isoCenterDose) > Math.Abs(doseMeasurement - isoCenterDose))
                {
                    doseMeasurement = previousDoseMesurementAcceptance2;
                }
                if (Math.Abs(previousDoseMesurementAcceptance3 - isoCenterDose) > Math.Abs(doseMeasurement - isoCenterDose))
                {
                    doseMeasurement = previousDoseMesurementAcceptance3;
                }

                _params.DoseReproducibilityQualityParam.Reference = (float)isoCenterDose;
                _params.DoseReproducibilityQualityParam.Value = (float)doseMeasurement;
                this.Logger.Info("Dose quality check: {0}", _params.DoseReproducibilityQualityParam.PrettyPrintAcceptance((float)doseMeasurement));
                doseInRotationCenter = isoCenterDose * _params.FocusDetectorDistanceMM / _params.FocusRotationCenterDistance * _params.RadiatedDetectorWidthMM / roiDefinitions.VolumeDiameterMM;
                _params.IsoCenterDoseQualityParam.Value = (float)doseInRotationCenter;
                this.Logger.Info("Dose in rotation center: {0}", _params.IsoCenterDoseQualityParam.PrettyPrintAcceptance((float)doseInRotationCenter));
            }
            else if (yearlyConstancyCheck)
            {
                double doseMeasurement = this._defaultDose;
                double refDoseMeasurement = this._defaultDose;
                if (previousQualityCheckResult != null)
                {
                    doseMeasurement = previousQualityCheckResult.DoseMeasurementConstancy;
                    refDoseMeasurement = previousQualityCheckResult.DoseReproducibilityQualityParam.Reference;
                }

                // The constancy measurement is returned even when it is near zero. In that case
                // the quality parameters stay untouched and doseInRotationCenter keeps the value
                // computed from _defaultDose.
                isoCenterDose = doseMeasurement;
                if (Math.Abs(doseMeasurement) < 0.00001)
                {
                    this.Logger.Error("wanting to perform dose check for yearly constancy test, but got dose measurement value: {0}", doseMeasurement);
                    this.Logger.Error("assuming wrong QualityCheckInfo, continuing as if monthly constancy check was requested");
                }
                else
                {
                    _params.DoseConstancyQualityParam.Reference = (float)refDoseMeasurement;
                    _params.DoseConstancyQualityParam.Value = (float)doseMeasurement;
                    this.Logger.Info("Dose constancy check: {0}", _params.DoseConstancyQualityParam.PrettyPrintAcceptance((float)doseMeasurement));
                    doseInRotationCenter = isoCenterDose * _params.FocusDetectorDistanceMM / _params.FocusRotationCenterDistance * _params.RadiatedDetectorWidthMM / roiDefinitions.VolumeDiameterMM;
                    _params.IsoCenterDoseQualityParam.Value = (float)doseInRotationCenter;
                    this.Logger.Info("Dose in rotation center: {0}", _params.IsoCenterDoseQualityParam.PrettyPrintAcceptance((float)doseInRotationCenter));
                }
            }

            return isoCenterDose;
        }

        /// <summary>
        /// Gets the edge distance between the two spatial ROIs on the axial slice from the wrapper
        /// and turns it into a resolution value; a negative distance means no edge was found. The
        /// configured Reference is read as the expected distance before it is overwritten with the
        /// pixel size. For example, pixel size 0.2, expected distance 40 and measured distance 200
        /// give 0.2 * 40 / 200 = 0.04.
        /// </summary>
        private void DoLengthMeasurement(QualityCheck3D_ROIDefinitions roiDefinitions, bool renderROI)
        {
            this.Logger.Info("performing length measurement");
            float distance = this._qualityCheck3D_DIN6868Wrapper.CalcEdgeDistance(_volSliceAxial, roiDefinitions.Spatial_ROI1, roiDefinitions.Spatial_ROI2, roiDefinitions.HorizontalEdge);
            if (distance < 0)
            {
                ErrorEdgeNotFound("No suitable ROI for edge distance calculation found");
            }
            float pixelSize = _volSliceAxial.PixelSizeX;
            // For a horizontal edge the y pixel size is used instead of the x pixel size.
            if (roiDefinitions.HorizontalEdge)
            {
                pixelSize = _volSliceAxial.PixelSizeY;
            }

            double expectedDistance = _params.SpatialResolutionQualityParam.Reference;
            double spatial_resolution_result = (double)pixelSize * expectedDistance / distance;
            _params.SpatialResolutionQualityParam.Reference = pixelSize;
            _params.SpatialResolutionQualityParam.Value = spatial_resolution_result;
            this.Logger.Info("Spatial resolution quality check: {0}", _params.SpatialResolutionQualityParam.PrettyPrintAcceptance(spatial_resolution_result));

            if (renderROI)
            {
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceAxialAveraged, roiDefinitions.Spatial_ROI1);
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceAxialAveraged, roiDefinitions.Spatial_ROI2);
            }
        }

        /// <summary>
        /// The wrapper fills MTFCurve and MTFFrequencies in _params and returns MTF10 and MTF50
        /// through ref; a false return is reported as edge not found. MTF50 is stored on _params
        /// for the quality indicator. In a constancy test MTF50 is checked against the previous
        /// result's MTF50, or against itself when there is no previous result.
        /// </summary>
        private void CalculateMtf(QualityCheck3D_ROIDefinitions roiDefinitions, bool isAcceptanceTest, QualityCheckDIN6868Result previousQualityCheckResult, bool renderROI)
        {
            float mtf10 = 0;
            float mtf50 = 0;

            this.Logger.Info("MTF calculation");
            bool success = this._qualityCheck3D_DIN6868Wrapper.CalcOptimalMTF(_volSliceAxial, roiDefinitions.MTF_ROI1, roiDefinitions.MTF_ROI2, _params.MTFCurve, _params.MTFFrequencies, ref mtf10, ref mtf50, renderROI);
            if (!success)
            {
                ErrorEdgeNotFound("No suitable ROI for mtf calculation found");
            }

            if (Math.Abs(mtf50) < 0.00001)
            {
                this.Logger.Info("MTF5 quality check: {0}", mtf50);
            }
            _params.MTF50 = mtf50;
            _params.MTF10QualityParam.Value = mtf10;
            this.Logger.Info("MTF10 quality check: {0}", _params.MTF10QualityParam.PrettyPrintAcceptance(mtf10));

            if (renderROI)
            {
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceAxial, roiDefinitions.MTF_ROI1);
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceAxial, roiDefinitions.MTF_ROI2);
            }

            if (!isAcceptanceTest)
            {
                double mtf50ConstancyCheck = mtf50;
                if (previousQualityCheckResult != null)
                {
                    mtf50ConstancyCheck = previousQualityCheckResult.MTF50;
                }

                _params.MTF50ConstancyQualityParam.Reference = mtf50ConstancyCheck;
                _params.MTF50ConstancyQualityParam.Value = mtf50;
                this.Logger.Info("MTF50 constancy check: {0}", _params.MTF50ConstancyQualityParam.PrettyPrintAcceptance(mtf50));
            }
        }

        /// <summary>
        /// Computes the contrast-to-noise ratio on the averaged axial slice and stores it in
        /// _params.CNR. Through ref the wrapper also returns the optimal contrast, which this
        /// method returns for CalculateHomogeneity.
        /// </summary>
        private float CalculateAbnahmeIndikator(QualityCheck3D_ROIDefinitions roiDefinitions, bool isAcceptanceTest, double doseInRotationCenter, double measuredDoseMean, QualityCheckDIN6868Result previousQualityCheckResult, bool renderROI)
        {
            float cnr = 0;
            float optimalContrast = 0;

            this.Logger.Info("cnr calculation");
            cnr = this._qualityCheck3D_DIN6868Wrapper.CalcOptimalCNR(this._volSliceAxialAveraged, roiDefinitions.CNR_ROI1, roiDefinitions.CNR_ROI2, ref optimalContrast, renderROI);
            if (Single.IsNaN(cnr))
            {
                this.Logger.Info("cnr calculation: {0}", cnr);
            }
            _params.CNR = cnr;

            if (renderROI)
            {
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceAxialAveraged, roiDefinitions.CNR_ROI1);
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceAxialAveraged, roiDefinitions.CNR_ROI2);
            }

            if (isAcceptanceTest)
            {
                this.Logger.Info("acceptance test");
                // In an acceptance test the indicator is cnr / (dose * k * k) * 100, with k = 1 /
                // (2 * MTF50). For MTF50 1.0, cnr 2 and dose 4, k is 0.5 and the result is 2 / (4
                // * 0.25) * 100 = 200.
                double mtfOrKerneldefinition = 1.0 / (2.0 * _params.MTF50);
                double qualityIndicator = cnr / (doseInRotationCenter * mtfOrKerneldefinition * mtfOrKerneldefinition);
                qualityIndicator = qualityIndicator * 100.0;
                this.Logger.Info("measured dose: {0}  dose at rotation center: {1}", measuredDoseMean, doseInRotationCenter);
                _params.QualityIndicatorQualityParam.Value = (float)qualityIndicator;
                this.Logger.Info("Quality indicator (Abnahmeindikator) check: {0}", _params.QualityIndicatorQualityParam.PrettyPrintAcceptance((float)qualityIndicator));
            }
            else
            {
                // In a constancy test the current CNR is checked against the previous result's
                // CNR, or against itself when there is no previous result.
                float cnrConstancyCheck = cnr;
                if (previousQualityCheckResult != null)
                {
                    cnrConstancyCheck = (float)previousQualityCheckResult.CNR;
                }

                _params.CNRConstancyQualityParam.Reference = cnrConstancyCheck;
                _params.CNRConstancyQualityParam.Value = cnr;
                this.Logger.Info("CNR constancy check: {0}", _params.CNRConstancyQualityParam.PrettyPrintAcceptance(cnr));
            }

            return optimalContrast;
        }

        /// <summary>
        /// Measures homogeneity on the homogeneity slice from the centre ROI and the four ROIs
        /// named up, down, left and right. The optimal contrast from the CNR step is passed along,
        /// and the value is stored on _params.
        /// </summary>
        private void CalculateHomogeneity(QualityCheck3D_ROIDefinitions roiDefinitions, float optimalContrast, bool renderROI)
        {
            float homogeneity;
            this.Logger.Info("homogeneity test");

            homogeneity = this._qualityCheck3D_DIN6868Wrapper.CalcHomogeneity(this._volSliceAxialHomogeneity,
                roiDefinitions.Homogeneity_ROICenter, roiDefinitions.Homogeneity_ROIUp,
                roiDefinitions.Homogeneity_ROIDown, roiDefinitions.Homogeneity_ROILeft,
                roiDefinitions.Homogeneity_ROIRight, optimalContrast);
            _params.HomogeneityQualityParam.Value = homogeneity;
            this.Logger.Info("Homogeneity quality check: {0}", _params.HomogeneityQualityParam.PrettyPrintAcceptance(homogeneity));
            if (renderROI)
            {
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceAxialHomogeneity, roiDefinitions.Homogeneity_ROICenter);
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceAxialHomogeneity, roiDefinitions.Homogeneity_ROIUp);
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceAxialHomogeneity, roiDefinitions.Homogeneity_ROIDown);
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceAxialHomogeneity, roiDefinitions.Homogeneity_ROILeft);
                this._qualityCheck3D_DIN6868Wrapper.RenderROIToImage(_volSliceAxialHomogeneity, roiDefinitions.Homogeneity_ROIRight);
            }
        }

        /// <summary>
        /// Cuts five float slices out of the volume: sagittal at SlicePosX, coronal at SlicePosY,
        /// axial at SlicePosZ, an axial average around that plane, and a second axial slice at
        /// SlicePosZHomogeneity. Both axial z positions are shifted by the structure-element offset
        /// from metadata, which defaults to 0. Each position in mm becomes an index as (position -
        /// origin) / voxel size, truncated toward zero. An index outside the volume logs an error
        /// and copies nothing into that slice.
        /// </summary>
        private void CopySlicesFromVolume<T>(IVolume<T> vol)
        {
            this._zPosMM_StructureElement = this.GetMetaData("QualityCheck3D_ZPosMM_StructureElement", -1, 0.0f);
            this.Logger.Info("z position structure element (from MetaData): {0}", this._zPosMM_StructureElement);
            this._volSliceSagittal = new BasicVolumeSlice<float>(vol.VolSizeY, vol.VolSizeZ, 0, VolumeSliceOrientation.ReferenceSagittal);
            this._volSliceSagittal.PixelSizeX = (float)vol.VolParameter.VoxelSizeY;
            this._volSliceSagittal.PixelSizeY = (float)vol.VolParameter.VoxelSizeZ;
            _volSliceSagittal.VolumeParameter = vol.VolParameter;
            // For example, SlicePosX 0, origin -40 and voxel size 0.2 give index 200. The sagittal
            // slice then spans the volume's Y by Z voxels.
            int slicePos = (int)((_params.SlicePosX - vol.VolParameter.Origin[0]) / vol.VoxelSizeX);
            this.Logger.Info("slicePosX: {0}  originX: {1}  -> slicePosX: {2}", _params.SlicePosX, vol.VolParameter.Origin[0], slicePos);
            if ((slicePos >= 0) && (slicePos < vol.VolSizeX))
            {
                for (int x = 0; x < _volSliceSagittal.Width; x++)
                {
                    for (int y = 0; y < _volSliceSagittal.Height; y++)
                    {
                        // Rows are written in reverse, so z = 0 lands in the last row;
                        // PrepareImagesForForwarding flips its ROI y sign to match.
                        _volSliceSagittal.Data[(_volSliceSagittal.Height - 1 - y) * _volSliceSagittal.Width + x] = Convert.ToSingle(vol.At(slicePos, x, y));
                    }
                }
            }
            else
            {
                this.Logger.Error("could not copy sagittal slice from volume (slicePosX={0})", slicePos);
            }

            _volSliceCoronal = new BasicVolumeSlice<float>(vol.VolSizeX, vol.VolSizeZ, 0, VolumeSliceOrientation.ReferenceCoronary);
            _volSliceCoronal.PixelSizeX = (float)vol.VolParameter.VoxelSizeX;
            _volSliceCoronal.PixelSizeY = (float)vol.VolParameter.VoxelSizeZ;
            _volSliceCoronal.VolumeParameter = vol.VolParameter;
            int slicePosY = (int)((_params.SlicePosY - vol.VolParameter.Origin[1]) / vol.VoxelSizeY);
            this.Logger.Info("slicePosY: {0}  originY: {1}  -> slicePosY: {2}", _params.SlicePosY, vol.VolParameter.Origin[1], slicePosY);
            if ((slicePosY >= 0) && (slicePosY < vol.VolSizeY))
            {
                for (int x = 0; x < _volSliceCoronal.Width; x++)
                {
                    for (int y = 0; y < _volSliceCoronal.Height; y++)
                    {
                        _volSliceCoronal.Data[(_volSliceCoronal.Height - 1 - y) * _volSliceCoronal.Width + x] = Convert.ToSingle(vol.At(x, slicePosY, y));
                    }
                }
            }
            else
            {
                this.Logger.Error("could not copy coronal slice from volume (slicePosY={0})", slicePosY);
            }

            _volSliceAxial = new BasicVolumeSlice<float>(vol.VolSizeX, vol.VolSizeY, 0, VolumeSliceOrientation.ReferenceAxial);
            _volSliceAxial.VolumeParameter = vol.VolParameter;
            _volSliceAxial.PixelSizeX = (float)vol.VolParameter.VoxelSizeX;
            _volSliceAxial.PixelSizeY = (float)vol.VolParameter.VoxelSizeY;
            _volSliceAxial.VolumeParameter = vol.VolParameter;
            int zPlane = (int)((_params.SlicePosZ + _zPosMM_StructureElement - vol.VolParameter.Origin[2]) / vol.VoxelSizeZ);
            this.Logger.Info("slicePosZ: {0}  originZ: {1}  -> slicePosZ: {2}", _params.SlicePosZ, vol.VolParameter.Origin[2], zPlane);
            if ((zPlane >= 0) && (zPlane < vol.VolSizeZ))
            {
                for (int x = 0; x < _volSliceAxial.Width; x++)
                {
                    for (int y = 0; y < _volSliceAxial.Height; y++)
                    {
                        // Axial rows keep the volume's order: slice row y holds volume y.
                        _volSliceAxial.Data[y * _volSliceAxial.Width + x] = Convert.ToSingle(vol.At(x, y, zPlane));
                    }
                }
            }
            else
            {
                this.Logger.Error("could not copy axial slice from volume (slicePosZ={0})", zPlane);
            }

            // Averages floor(1 / VoxelSizeZ) planes starting at zPlane minus half that count. With
            // voxel size 0.2 this is 5 planes, from zPlane - 2 to zPlane + 2, each added with
            // weight 1/5. Planes outside the volume are skipped but the divisor stays, so they
            // count as zero. A voxel size above 1 gives zero planes, and the slice stays zero.
            int numOfSlices = (int)Math.Floor(1.0 / vol.VolParameter.VoxelSizeZ);
            _volSliceAxialAveraged = new BasicVolumeSlice<float>(vol.VolSizeX, vol.VolSizeY, 0, VolumeSliceOrientation.ReferenceAxial);
            _volSliceAxialAveraged.VolumeParameter = vol.VolParameter;
            _volSliceAxialAveraged.PixelSizeX = (float)vol.VolParameter.VoxelSizeX;
            _volSliceAxialAveraged.PixelSizeY = (float)vol.VolParameter.VoxelSizeY;
            _volSliceAxialAveraged.VolumeParameter = vol.VolParameter;
            int firstSliceId = zPlane - numOfSlices / 2;
            this.Logger.Info("slicePosZ: {0}  originZ: {1}  -> slicePosZ: {2}", _params.SlicePosZ, vol.VolParameter.Origin[2], zPlane);
            this.Logger.Info("averaging over {0} slices -> thickness: {1}", numOfSlices, numOfSlices * vol.VolParameter.VoxelSizeZ);
            // The buffer is cleared first because the loop below adds onto it.
            for (int n = 0; n < this._volSliceAxialAveraged.Width * this._volSliceAxialAveraged.Height; n++)
            {
                this._volSliceAxialAveraged.Data[n] = 0;
            }
            for (int z = firstSliceId; z < (firstSliceId + numOfSlices); z++)
            {
                if ((z >= 0) && (z < vol.VolSizeZ))
                {
                    for (int x = 0; x < this._volSliceAxialAveraged.Width; x++)
                    {
                        for (int y = 0; y < this._volSliceAxialAveraged.Height; y++)
                        {
                            this._volSliceAxialAveraged.Data[y * this._volSliceAxialAveraged.Width + x] += Convert.ToSingle(vol.At(x, y, z)) / (float)numOfSlices;
                        }
                    }
                }
                else
                {
                    this.Logger.Error("could not generate averaged axial slice from volume (slicePosZ={0})", z);
                }
            }

            _volSliceAxialHomogeneity = new BasicVolumeSlice<float>(vol.VolSizeX, vol.VolSizeY, 0, VolumeSliceOrientation.ReferenceAxial);
            _volSliceAxialHomogeneity.VolumeParameter = vol.VolParameter;
            _volSliceAxialHomogeneity.PixelSizeX = (float)vol.VolParameter.VoxelSizeX;
            _volSliceAxialHomogeneity.PixelSizeY = (float)vol.VolParameter.VoxelSizeY;
            _volSliceAxialHomogeneity.VolumeParameter = vol.VolParameter;
            // Computed like zPlane, but from SlicePosZHomogeneity plus the same offset.
            int zPlaneHomogeneity = (int)((_params.SlicePosZHomogeneity + _zPosMM_StructureElement - vol.VolParameter.Origin[2]) / vol.VoxelSizeZ);
            this.Logger.Info("slicePosZ homogeneity: {0}  originZ: {1}  -> slicePosZ homogeneity: {2}", _params.SlicePosZHomogeneity, vol.VolParameter.Origin[2], zPlaneHomogeneity);
            if ((zPlaneHomogeneity >= 0) && (zPlaneHomogeneity < vol.VolSizeZ))
            {
                for (int x = 0; x < _volSliceAxialHomogeneity.Width; x++)
                {
                    for (int y = 0; y < _volSliceAxialHomogeneity.Height; y++)
                    {
                        _volSliceAxialHomogeneity.Data[y * _volSliceAxialHomogeneity.Width + x] = Convert.ToSingle(vol.At(x, y, zPlaneHomogeneity));
                    }
                }
            }
            else
            {
                this.Logger.Error("could not copy axial homogeneity slice from volume (slicePosZ={0})", zPlaneHomogeneity);
            }
        }

        /// <summary>
        /// Called from Release, Stop and Dispose(true); the wrapper is the only member released
        /// here.
        /// </summary>
        private void DisposeMembers()
        {
            MiscStaticTools.SafeDispose(ref this._qualityCheck3D_DIN6868Wrapper);
        }
        #endregion


        #region DP Members
        /// <summary>
        /// Passed as the renderROI flag to the four measurement methods; while it is false, no ROI
        /// outlines are drawn into the measured slices.
        /// </summary>
        private const bool RENDER_ROIS_TO_IMAGES = false;
        /// <summary>
        /// Default doses indexed by MA / 100 (0 to 13), one table for HD and one for SD resolution
        /// mode; InitActionAsync chooses the table.
        /// </summary>
        readonly double[] _defaultHdDoses = new double[] { 0, 0, 0, 0, 4.359, 5.485, 6.529, 7.639, 8.719, 0, 10.896, 0, 13.097, 0 };
        readonly double[] _defaultSdDoses = new double[] { 0, 0, 0, 0, 0, 0, 0, 2.358, 0, 0, 3.331, 0, 0, 4.307 };
        private const bool RENDER_SLICE_POSITIONS_TO_IMAGES = true;

        /// <summary>
        /// _params is both the deserialized configuration and the object that collects the results
        /// CalculateQualityCheck serializes.
        /// </summary>
        private QualityCheck3D_DIN6868Parameter _params;
        private IGenericImage _projImg;
        private QualityCheck3D_DIN6868Wrapper _qualityCheck3D_DIN6868Wrapper;
        private IVolumeSlice<float> _volSliceAxial;
        private IVolumeSlice<float> _volSliceAxialAveraged;
        private IVolumeSlice<float> _volSliceAxialHomogeneity;
        private IVolumeSlice<float> _volSliceCoronal;
        private IVolumeSlice<float> _volSliceSagittal;
        /// <summary>
        /// The first volume received, kept as object because it may be a float or a ushort volume.
        /// </summary>
        private object _volume;
        /// <summary>
        /// Incremented with Interlocked in ProcessDataObjectAction; reaching 2 triggers slice
        /// copying.
        /// </summary>
        private int _numOfReceivedVolumes;
        /// <summary>
        /// Offset in mm read from metadata when the slices are cut. It is added to both axial z
        /// positions and to the sagittal marker heights.
        /// </summary>
        private float _zPosMM_StructureElement;
        private RecordingBeginV2 _recordingBegin;
        /// <summary>
        /// Set by InitActionAsync; it stays 0 on a new instance if MA / 100 is outside 0 to 13 and
        /// the SD pulse-width case does not apply.
        /// </summary>
        double _defaultDose;
        #endregion


        /// <summary>
        /// Reports an edge or kernel detection failure through OnError, using the translated
        /// QUALITYCHECK_EDGENOTFOUND text.
        /// </summary>
        private void ErrorEdgeNotFound(string msg)
        {
            OnError(new DataProcessingException(msg), LogLevel.Error,
                GetTranslator().QUALITYCHECK_EDGENOTFOUND);

        }

        /// <summary>
        /// Chooses the ROI set for the volume size from the program number. For the two
        /// service-mode programs it chooses from the volume area instead and also sets
        /// isServiceMode3DQalityCheck. It then finds the DIN kernel in the axial and averaged axial
        /// slices and moves the MTF, spatial and CNR ROIs onto it. If either kernel is missing or
        /// the MTF ROI would move by more than 10 mm, it reports an error and returns the set
        /// unmoved. Pixel positions become mm relative to the slice centre as (px - size / 2) *
        /// pixelSize.
        /// </summary>
        private QualityCheck3D_ROIDefinitions SetRoiDefinitions(IImage<float> volumeSliceAxial, IImage<float> volumeSliceAvgAxial, P2K_EO_FCTID_TYPE programNr, P2K_EO_FCTID_TYPE volumeArea, ref bool isServiceMode3DQalityCheck)
        {
            QualityCheck3D_ROIDefinitions retValue = _params.ROIs_11x10;

            // A program number that matches no case keeps the 11x10 set assigned above.
            switch (programNr)
            {
                case P2K_EO_FCTID_TYPE.CA_VOLUME_8x8: //514
                case P2K_EO_FCTID_TYPE.CA_DENTURE_STUDY_HD_8X8: //16777441
                    retValue = _params.ROIs_8x8;
                    this.Logger.Info("using ROIs for volume size 8x8 (ProgramNo:{0})", programNr);
                    break;
                case P2K_EO_FCTID_TYPE.CA_VOLUME_11X10: //515
                case P2K_EO_FCTID_TYPE.CA_DENTURE_STUDY_HD_11X10: //16777442
                    retValue = _params.ROIs_11x10;
                    this.Logger.Info("using ROIs for volume size 11x10 (ProgramNo:{0})", programNr);
                    break;
                case P2K_EO_FCTID_TYPE.P3D_DIN_TestImage_APKP_DOSE_Large:
                case P2K_EO_FCTID_TYPE.P3D_APKP_ADJUST:
                    isServiceMode3DQalityCheck = true;
                    this.Logger.Info("3D quality check recording service mode (ProgramNo:{0})", programNr);
                    switch (volumeArea)
                    {
                        case P2K_EO_FCTID_TYPE.CA_DENTURE_STUDY_HD_8X8: //16777441
                            retValue = _params.ROIs_8x8;
                            this.Logger.Info("using ROIs for volume size 8x8 (VolumeArea:{0})", volumeArea);
                            break;
                        case P2K_EO_FCTID_TYPE.CA_DENTURE_STUDY_HD_11X10: //16777442
                            retValue = _params.ROIs_11x10;
                            this.Logger.Info("using ROIs for volume size 11x10 (VolumeArea:{0})", volumeArea);
                            break;
                        default:
                            this.Logger.Error("could not detect volume size (VolumeArea:{0})", volumeArea);
                            break;
                    }
                    break;
                default:
                    this.Logger.Error("could not detect volume size (ProgramNo:{0})", programNr);
                    this.Logger.Error("using default volume size 8x8");
                    break;
            }


            IRoi axialKernelRoi = volumeSliceAxial.DetectDinKernelRoi();
            IRoi avgAxialKernelRoi = volumeSliceAvgAxial.DetectDinKernelRoi();
            if (axialKernelRoi == null || avgAxialKernelRoi == null)
            {
                ErrorEdgeNotFound(string.Format("DIN Kernel out of valid region, not found: {0}", axialKernelRoi == null ? "axialKernelRoi" : "avgAxialKernelRoi"));
                return retValue;
            }
            this.Logger.Info("Axial Kernel Detected: {0}", axialKernelRoi);
            this.Logger.Info("Avg Axial Kernel Detected: {0}", avgAxialKernelRoi);
            // ROI sizes are converted from mm to pixels. The distance between the MTF ROIs is 10 mm
            // expressed in pixels. For example, a pixel size of 0.2 mm gives 50 px.
            double mtfRoiHeightPx = retValue.MTF_ROI1.HeightMM / volumeSliceAxial.PixelSizeY;
            double mtfRoiWidthPx = retValue.Spatial_ROI1.WidthMM / volumeSliceAvgAxial.PixelSizeX;
            float distanceBetweenMTFRoiPx = 10.0f / volumeSliceAxial.PixelSizeX;

            // The MTF ROI's y lies half an ROI height above the kernel's bottom edge. For kernel Y
            // 250, height 50, ROI height 25 px, slice height 500 and pixel size 0.2, this is (300
            // - 12.5 - 250) * 0.2 = 7.5 mm.
            double mtf_ROI1_YPosMM = (axialKernelRoi.Y + axialKernelRoi.Height - 0.5 * mtfRoiHeightPx - volumeSliceAxial.Height / 2.0f) * volumeSliceAxial.PixelSizeY;
            double hshift = Math.Abs(retValue.MTF_ROI1.YPosMM - mtf_ROI1_YPosMM);
            // The detected position must lie within 10 mm of the configured one; otherwise the
            // configured ROIs are kept.
            if (hshift > 10)
            {
                ErrorEdgeNotFound("DIN Kernel out of valid region, shift > 10mm in y direction");
                return retValue;
            }

            // ROI1 sits half the 10 mm spacing right of the kernel's left edge; ROI2, set below,
            // sits one full spacing left of the kernel's right edge.
            float mtf_ROI1_XPosMM = ((axialKernelRoi.X + 0.5f * distanceBetweenMTFRoiPx) - (volumeSliceAxial.Width / 2.0f)) * volumeSliceAxial.PixelSizeX;
            double vshift = Math.Abs(retValue.MTF_ROI1.XPosMM - mtf_ROI1_XPosMM);
            if (vshift > 10)
            {
                ErrorEdgeNotFound("DIN Kernel out of valid region, shift > 10mm in X Direction");
                return retValue;
            }

            retValue.MTF_ROI1.YPosMM = mtf_ROI1_YPosMM;
            retValue.MTF_ROI2.YPosMM = mtf_ROI1_YPosMM;
            retValue.MTF_ROI1.XPosMM = mtf_ROI1_XPosMM;
            retValue.MTF_ROI2.XPosMM = ((axialKernelRoi.X + axialKernelRoi.Width - distanceBetweenMTFRoiPx) - (volumeSliceAxial.Width / 2.0f)) * volumeSliceAxial.PixelSizeX;

            // The spatial ROIs use the kernel found in the averaged slice. ROI1's x is offset from
            // the kernel's left edge by half of the kernel width minus the ROI width.
            retValue.Spatial_ROI1.YPosMM = (avgAxialKernelRoi.Y + avgAxialKernelRoi.Height - 0.5 * mtfRoiHeightPx - volumeSliceAvgAxial.Height / 2.0f) * volumeSliceAvgAxial.PixelSizeY;
            retValue.Spatial_ROI1.XPosMM = ((avgAxialKernelRoi.X + (avgAxialKernelRoi.Width - mtfRoiWidthPx) * 0.5) - volumeSliceAvgAxial.Width / 2.0f) * volumeSliceAvgAxial.PixelSizeX;

            // Spatial_ROI2 copies ROI1's size and x, with YPosMM 40 mm lower.
            retValue.Spatial_ROI2 = new RoiBaseClass(retValue.Spatial_ROI1.XPosMM, retValue.Spatial_ROI1.YPosMM - 40, retValue.Spatial_ROI1.WidthMM, retValue.Spatial_ROI1.HeightMM);

            // The CNR ROIs sit 10 mm above the MTF row. ROI1 starts 12 mm right of the kernel's
            // left edge, and ROI2 starts 22 mm left of its right edge.
            float offsetXPx = 10.0f / volumeSliceAvgAxial.PixelSizeX;
            float offsetYPx = 10.0f / volumeSliceAvgAxial.PixelSizeY;

            retValue.CNR_ROI1.YPosMM = (avgAxialKernelRoi.Y + avgAxialKernelRoi.Height - offsetYPx - 0.5 * mtfRoiHeightPx - volumeSliceAvgAxial.Height / 2.0f) * volumeSliceAvgAxial.PixelSizeY;
            retValue.CNR_ROI2.YPosMM = retValue.CNR_ROI1.YPosMM;
            retValue.CNR_ROI1.XPosMM = (avgAxialKernelRoi.X + 1.2f * offsetXPx - volumeSliceAvgAxial.Width / 2.0f) * volumeSliceAvgAxial.PixelSizeX;
            retValue.CNR_ROI2.XPosMM = (avgAxialKernelRoi.X + avgAxialKernelRoi.Width - 2.2f * offsetXPx - volumeSliceAvgAxial.Width / 2.0f) * volumeSliceAvgAxial.PixelSizeX;

            return retValue;
        }
    }
}

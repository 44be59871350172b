/*
 * Reconstructs a float volume from projection images through a native wrapper. Initialize reads
 * the parameters and builds the wrapper and a first volume. The first projection triggers
 * InitAction, which loads recording data, projection matrices and the rotation center and
 * recomputes the origin. Each projection is then pushed into the wrapper with its row range.
 * FinishProcessing queues a final Finish call and waits for the task queue, may shrink the volume
 * in Z, copies the axial slices out of the wrapper, attaches metadata and forwards the volume.
 * InitWrapperAndVolume rewrites the shared _rcuParams, _volParameter and _volume fields and the GC
 * memory pressure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Base.Exceptions;
using Evvovik.DataProcessing.Tools.CommonUtils;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using Evvovik.DataProcessing.Tools.RCUCommon;


namespace Evvovik.DataProcessing.Plugins.FBPFastRCU
{
    [DPComponent(ComponentType = typeof(FBPFastRCU), ReqVersion = 1, OverwritesInput = false)]
    public class FBPFastRCU : BasicDPComponent<int>, IRCU
    {
        #region Fields
        /// <summary>
        /// Stays -1 until InitActionAsync reads "xrayimagecount". It is the sentinel base for the
        /// finish task (_xRayImages + 1) and for the progress total (_xRayImages + 2).
        /// </summary>
        private int _xRayImages = -1;
        private ConeBeamRCUCommon _common;
        private FBPFastRCUWrapper _fbpFastRCUWrapper;
        /// <summary>
        /// Bytes currently reported to the GC, kept so SetMemoryPressure can remove exactly that
        /// amount before adding a new one.
        /// </summary>
        private long _memoryPressure;
        /// <summary>
        /// Unmodified configuration, cloned back into _rcuParams when recording settings change,
        /// because _rcuParams gets overwritten with computed sizes and origin.
        /// </summary>
        private FBPFastRCUParameter _orgParams;
        private int _projectionHeight;
        private int _projectionWidth;
        private FBPFastRCUParameter _rcuParams;
        private RecordingBeginV2 _recordingBegin;
        private double[] _rotCenter;
        /// <summary>
        /// False means the origin still has to be recalculated from the rotation center in
        /// InitActionAsync.
        /// </summary>
        private bool _updateDone;
        private VolumeParameter _volParameter;
        private IVolume<float> _volume;
        #endregion
    
        #region Methods

     
        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);
            _rcuParams = DeserializeParams<FBPFastRCUParameter>(xmlConfig);
            // Deserialized a second time so _orgParams is a separate instance that later edits to
            // _rcuParams do not touch.
            _orgParams = DeserializeParams<FBPFastRCUParameter>(xmlConfig);
            // -1 marks the size as unknown, so the first projection's width and height are taken
            // in InitActionAsync.
            _projectionWidth = -1;
            _projectionHeight = -1;
            _rotCenter = null;

            _fbpFastRCUWrapper = new FBPFastRCUWrapper();
            // _recordingBegin is still null here, so InitWrapperAndVolume fetches it
            // synchronously. The later call in InitActionAsync can then compare settings against
            // it.
            InitWrapperAndVolume();
            OnInitialized();
        }


        public override void Release()
        {
            // The volume and its memory pressure are dropped before the wrapper is disposed. After
            // FinishProcessing, _volume is already null and only the wrapper is disposed.
            _volume?.Clean();
            _volume = null;
            SetMemoryPressure(0);

            MiscStaticTools.SafeDispose(ref _fbpFastRCUWrapper);

            base.Release();
            OnReleased();
        }

        protected override FilterDataObjectResultType FilterDataObject(object dataObject)
        {
            // Only IProjection objects reach ProcessDataObjectAction, which casts without
            // checking.
            return dataObject is IProjection ? FilterDataObjectResultType.OK : FilterDataObjectResultType.Drop;
        }

        protected override void FinishProcessing()
        {
            // Queued behind all projection tasks, so Finish runs after the last push. It returns
            // _xRayImages + 1, one past the highest projection index. With 100 images it returns
            // 101, and TaskComplete reports progress 101 of 102 without the debug log.
            TaskQ.Add(() =>
                      {
                          _fbpFastRCUWrapper.Finish();
                          return _xRayImages + 1;
                      });

            try
            {
                _volume.SetComplete(SegmentState.Unchanged);
                Logger.Info("FinishProcessing wait for TaskQ");
                TaskQ.WaitForFinish();
                Logger.Info("FinishProcessing wait for TaskQ complete");

                if (_rotCenter == null)
                {
                    Logger.Warn("FinishProcessing - no _rotCenter");
                }
            }
            catch (AggregateException exAgg)
            {
                // Returning here still runs the finally block, so after an AggregateException the
                // volume is still read back and forwarded.
                OnError(exAgg, LogLevel.Error, GetTranslator().GENERAL_INTERNALERROR);
                return;
            }
            finally
            {
                // If the allocated Z size exceeds the final height, for example 500 against 400,
                // the volume is rebuilt with VolSizeZ 400 under a new VolumeParameter metadata
                // entry. The slice loop below then only reads the slices of the smaller volume.
                int reducedVolHeightVoxel = _common.GetFinalVolumeHeightVoxel();
                if (_volume.VolSizeZ > reducedVolHeightVoxel)
                {
                    // make copy, because we assume volume parameter is only set once for the current observation
                    var newValues = new VolumeParameter(_volParameter);
                    newValues.VolSizeZ = reducedVolHeightVoxel;

                     // re-alloc _volume
                    _volume.Clean();
                    _volume = null;
                    // SetMetaData returns the data object index, which is then attached to the new
                    // volume.
                    int dataObjIdx = SetMetaData("VolumeParameter", newValues, false);
                    _volume = new BasicVolume<float>(newValues);

                    _volume.SetMetaDataIndex("VolumeParameter", dataObjIdx);
                    _volParameter = newValues;
                }

                foreach (IVolumeSlice<float> vs in _volume.GetSlices())
                {
                    // Slices are allocated lazily and then filled from the wrapper by slice
                    // number.
                    if (vs.Allocated == false)
                        vs.Allocate();
                    _fbpFastRCUWrapper.GetAxialSlice(vs.SliceNr, vs.Data);
                }

                string mdNameProjectionWidth = "ProjectionWidth";
                string mdNameProjectionHeight = "ProjectionHeight";
                _volume.SetComplete(SegmentState.Changed);
                _volume.SetMetaDataIndex(mdNameProjectionWidth, SetMetaData(mdNameProjectionWidth, _projectionWidth));
                _volume.SetMetaDataIndex(mdNameProjectionHeight, SetMetaData(mdNameProjectionHeight, _projectionHeight));
                _volume.SetMetaDataIndex("IncisalPoint", SetMetaData("IncisalPoint", _common.GetIncisalPoint()));
                var tmpRotCenter = _rotCenter;
                if (tmpRotCenter == null)
                {
                    OnError(new DataProcessingException("FinishProcessing: Rotation Center is null"), LogLevel.Warn, GetTranslator().GENERAL_INITIALIZATION);
                    Logger.Warn("FinishProcessing: Trying some default values for RotationCenter");
                    // Falls back to a rotation center of (0, 0, 0).
                    tmpRotCenter = new double[3];

                }
                _volume.SetMetaDataIndex("RotationCenter", SetMetaData("RotationCenter", tmpRotCenter, false));
                // After the slices are copied, the wrapper's data is no longer needed. The memory
                // pressure is cleared because the volume passes downstream, and _volume is nulled
                // so Release does not clean the forwarded volume.
                _fbpFastRCUWrapper.Release();
                SetMemoryPressure(0);
                ForwardDataObject(_volume);
                ForwardDataComplete();
                _volume = null;
                OnProgress(1.0);
            }
        }
        
        #endregion

        #region Implementation of abstract members
        /// <summary>
        /// generic init called when the first projections arrives, asynchronous Init method
        /// </summary>
        /// <param name="dataObject"></param>
        protected override bool InitAction(object dataObject)
        {
            // Blocks on the asynchronous init. InitActionAsync catches its own exceptions and
            // reports failure by returning false.
            return InitActionAsync(dataObject).Result;
        }

        protected override int ProcessDataObjectAction(object dataObject)
        {
            var projectionData = dataObject as IProjection;
            var image = projectionData as IGenericImage;
            int minRowIdx = projectionData.GetMetaDataIndex("MinRow");
            int maxRowIdx = projectionData.GetMetaDataIndex("MaxRow");
            // MinRow and MaxRow metadata limit the rows pushed. Without them the range falls back
            // to 0 through the full image height.
            int minRow = GetMetaData<int>("MinRow", minRowIdx, 0);
            int maxRow = GetMetaData<int>("MaxRow", maxRowIdx, image.Height);
            // A failed push is reported, but the projection index is still returned, so progress
            // keeps advancing.
            if (_fbpFastRCUWrapper.PushProjection(projectionData, minRow, maxRow) == false)
            {
                var exc = new DataProcessingException(Logger.Format("FastRCU/ProcessDataObjectTask: PushProjection failed at projection: {0:D3}", projectionData.Index));
                OnError(exc, LogLevel.Error, GetTranslator().GENERAL_INTERNALERROR);
            }

            return projectionData.Index;
        }

        protected override void TaskComplete(int argument)
        {
            // argument may be a too high projection number when FinishProcessing() was called
            if (argument <= _xRayImages)
            {
                Logger.Debug("Processed projection {0}", argument);
            }

            // The total is _xRayImages + 2, so projections and the finish task together never
            // reach 100 percent. OnProgress(1.0) in FinishProcessing reports completion.
            OnProgress(argument, _xRayImages + 2);
        }

        #endregion

        #region Helpers

        private async Task<bool> InitActionAsync(object dataObject)
        {
            
            try
            {
                // Check if rectification was done
                if (_orgParams.ProcessingMode != ProcessingMode.Baseline && !GetMetaData("RectificationDone", -1, false))
                {
                    OnError(new ArgumentException("Rectification not done"), LogLevel.Error, GetTranslator().FBPRCU_NORECTIFICATION);
                    return false;
                }

                var projImageIn = dataObject as IProjection;
                _recordingBegin = await this.GetRecordingBeginV2Async(GetCancellationToken(), 500);
                // Now that _recordingBegin has been fetched, CheckSettings can compare it with the
                // one used in Initialize. If nothing changed, the existing wrapper and volume are
                // kept.
                if (InitWrapperAndVolume() == false)
                {
                    return false;
                }
                // Set from first mbp
                if (_projectionWidth == -1 || _projectionHeight == -1)
                {
                    var image = projImageIn as IGenericImage;
                    _projectionWidth = image.Width;
                    _projectionHeight = image.Height;
                }

                string wkey = "OriginalRadiatedWidth";
                var firstImage = (IGenericImage) projImageIn;
                // The radiated width comes from metadata and falls back to the first image's ROI
                // width.
                int radWidth = GetMetaData(wkey, firstImage.GetMetaDataIndex(wkey), firstImage.Roi.Width);
                var projMatrix = await this.GetProjectionMatrixStorageAsync(GetCancellationToken());
                _rotCenter = this.GetRotationCenter(projMatrix, radWidth, firstImage.Height);
                _fbpFastRCUWrapper.SetProjectionMatrices(projMatrix);


                // The wrapper receives _rotCenter before the null check below. The zero fallback
                // therefore only affects logging and the origin calculation.
                _fbpFastRCUWrapper.SetRotCenter(_rotCenter);

                if (_rotCenter == null)
                {
                    OnError(new DataProcessingException("Rotation Center is null"), LogLevel.Warn, GetTranslator().GENERAL_INITIALIZATION);
                    Logger.Warn("Trying some default values");
                    _rotCenter = new double[3];
                }
                Logger.Info("RotationCenter {0}, {1}, {2}", _rotCenter[0], _rotCenter[1], _rotCenter[2]);

                // Only reached with _updateDone false, which happens when the configured origin
                // was all zero. The origin is then recomputed from the rotation center and pushed
                // into the params, the wrapper, the volume and a fresh VolumeParameter metadata
                // copy.
                if (!_updateDone)
                {
                    var voxSize = new[] {_rcuParams.VoxelSizeX, _rcuParams.VoxelSizeY, _rcuParams.VoxelSizeZ};
                    var volSize = new[] {_rcuParams.VolSizeX, _rcuParams.VolSizeY, _rcuParams.VolSizeZ};
                    double[] tmpOrigin;
                    _common.ReCalcOrigin(_rotCenter, out tmpOrigin, voxSize, volSize);
                    _volParameter.Origin = tmpOrigin;
                    _rcuParams.Origin = _volParameter.Origin;
                    _fbpFastRCUWrapper.SetOrigin(_volParameter.Origin);
                    _volume.Origin = _volParameter.Origin;
                    var newValues = new VolumeParameter(_volParameter);
                    SetMetaData("VolumeParameter", newValues, false);
                    Logger.Debug(string.Format("Volumesize {0},{1},{2}", _volParameter.VolSizeX, _volParameter.VolSizeY, _volParameter.VolSizeZ));
                    Logger.Debug(string.Format("Voxelsize {0},{1},{2}", _volParameter.VoxelSizeX, _volParameter.VoxelSizeY, _volParameter.VoxelSizeZ));
                    Logger.Info("Origin set to {0}, {1}, {2}", _volParameter.Origin[0], _volParameter.Origin[1], _volParameter.Origin[2]);
                    _updateDone = true;
                }
                // The image count is read last. Until then, progress and sentinel values use -1.
                _xRayImages = await this.GetMetaDataAsync<int>("xrayimagecount", GetCancellationToken(), 500);
            }
            catch (Exception ex)
            {
                // Cancellation exceptions are filtered out. If only cancellation occurred, no
                // error is reported, but init still fails.
                var exFiltered = ex.GetExceptionsWithoutCancellation();
                if (exFiltered != null)
                {
                    OnError(exFiltered, LogLevel.Error, GetTranslator().GENERAL_INITIALIZATION);
                }
                return false;
            }

            return true;
        }

        private bool InitWrapperAndVolume()
        {
            try
            {
                // _common is null on the first call, so full setup always runs then.
                if (_common != null)
                {
                    // check if important parameters changed, in this case restart everything
                    if (_common.CheckSettings(_recordingBegin))
                    {
                        Logger.Info("Settings did not change");
                        return true; // nothing to do
                    }

                    Logger.Info("Restarting Volume Initialization, some parameter changed");
                    _common = null; // this will allow recalculation of AutoRecordingParameters in GetVolumeParameter below
                    _volume = null;
                    SetMemoryPressure(0);

                    // restart parameter from scratch, vol parameter may have changed during AcquisitionBegin/xrays received)
                    _rcuParams = _orgParams.Clone(); 
                }

                var volSize = new[] {_rcuParams.VolSizeX, _rcuParams.VolSizeY, _rcuParams.VolSizeZ};
                var voxSize = new[] {_rcuParams.VoxelSizeX, _rcuParams.VoxelSizeY, _rcuParams.VoxelSizeZ};
                if (_recordingBegin == null)
                {
                    _recordingBegin = this.GetRecordingBeginV2();
                }

                _common = new ConeBeamRCUCommon(_recordingBegin, GetMetaData<string>("DeviceProgram"));
                float[] tmporigin;
                _common.GetVolumeParameter(ref volSize, ref voxSize, out tmporigin);
                _updateDone = true; //this will avoid segmentation fault error which occures with _recordingBegin = null using the wrapper (e.g. GetMaximumRadiatedHeight()), so we will do it once later

                // If any axis is zero in the configuration, the whole size triple is replaced by
                // the computed one. The voxel-size check below works the same way.
                if (_rcuParams.VolSizeX == 0 || _rcuParams.VolSizeY == 0 || _rcuParams.VolSizeZ == 0)
                {
                    _rcuParams.VolSizeX = volSize[0];
                    _rcuParams.VolSizeY = volSize[1];
                    _rcuParams.VolSizeZ = volSize[2];
                }

                if (_rcuParams.VoxelSizeX == 0f || _rcuParams.VoxelSizeY == 0f || _rcuParams.VoxelSizeZ == 0f)
                {
                    _rcuParams.VoxelSizeX = voxSize[0];
                    _rcuParams.VoxelSizeY = voxSize[1];
                    _rcuParams.VoxelSizeZ = voxSize[2];
                }

                // Only an all-zero configured origin is replaced. Clearing _updateDone makes
                // InitActionAsync refine it later from the rotation center.
                if (_rcuParams.Origin[0] == 0 && _rcuParams.Origin[1] == 0 && _rcuParams.Origin[2] == 0)
                {
                    _rcuParams.Origin[0] = tmporigin[0];
                    _rcuParams.Origin[1] = tmporigin[1];
                    _rcuParams.Origin[2] = tmporigin[2];
                    _updateDone = false;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // If the try block throws FileNotFoundException, the configured sizes and origin
                // are used as they are. _updateDone is set so the origin is not recalculated
                // later.
                Logger.Warn("Automatic Update not possible, hopefully you specified some meaningful parameter for VolSize, Origin and VoxSize");
                _updateDone = true; // to avoid retiral
                Logger.Info("\nVolSize {0}x{1}x{2}\nVoxSize {3},{4},{5}\norigin ({6},{7},{8})\n",
                    _rcuParams.VolSizeX, _rcuParams.VolSizeY, _rcuParams.VolSizeZ,
                    _rcuParams.VoxelSizeX, _rcuParams.VoxelSizeY, _rcuParams.VoxelSizeZ,
                    _rcuParams.Origin[0], _rcuParams.Origin[1], _rcuParams.Origin[2]);
            }

            _volParameter = new VolumeParameter
            {
                VolSizeX = _rcuParams.VolSizeX,
                    VolSizeY = _rcuParams.VolSizeY,
                    VolSizeZ = _rcuParams.VolSizeZ,
                    VoxelSizeX = _rcuParams.VoxelSizeX,
                    VoxelSizeY = _rcuParams.VoxelSizeY,
                    VoxelSizeZ = _rcuParams.VoxelSizeZ,
                    Origin = _rcuParams.Origin
            };
            
            // Published before the volume is built, so metadata matches the dimensions passed to
            // the wrapper.
            SetMetaData("VolumeParameter", _volParameter, false);

            _volume = new BasicVolume<float>(_volParameter);
            _volume.Clean();
            // The long cast keeps the product from overflowing int. For example, 1000 × 1000 ×
            // 1000 × 4 gives 4,000,000,000 bytes, which exceeds int.MaxValue.
            SetMemoryPressure(_volParameter.VolSizeX*(long) _volParameter.VolSizeY*_volParameter.VolSizeZ*sizeof (float));

            if (_fbpFastRCUWrapper.Initialize(_rcuParams))
            {
                Logger.Debug("Native FastRCU initialized");
            }
            else
            {
                OnError(new DataProcessingException("Error while initializing native FastRCU"), LogLevel.Error, GetTranslator().GENERAL_INITIALIZATION);
                // On failure the new volume and its memory pressure stay in place. Callers see
                // false, so InitAction fails.
                return false;
            }
            return true;
        }


        private void SetMemoryPressure(long memoryPressure)
        {
            // Equal values are a no-op. Otherwise the old amount is removed and the new one added,
            // so the GC's running total always matches _memoryPressure. Passing 0 clears it.
            if (_memoryPressure != memoryPressure)
            {
                // remove previous memory pressure if any
                if (_memoryPressure > 0)
                {
                    GC.RemoveMemoryPressure(_memoryPressure);
                }
                // initialize with new value since it will be used in calculation
                Interlocked.Exchange(ref _memoryPressure, memoryPressure);

                // add new memorypressure
                if (_memoryPressure > 0)
                {
                    GC.AddMemoryPressure(_memoryPressure);
                }
            }
        }
        #endregion
    }
}

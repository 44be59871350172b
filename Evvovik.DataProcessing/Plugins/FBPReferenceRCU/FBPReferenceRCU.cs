using System;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Threading;
using System.Threading.Tasks;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Base.Exceptions;
using Evvovik.DataProcessing.Tools.CommonUtils;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using Evvovik.DataProcessing.Tools.ProjectionMatrixStorage;
using Evvovik.DataProcessing.Tools.RCUCommon;

namespace Evvovik.DataProcessing.Plugins.FBPReferenceRCU {
    /// <summary>
    /// Class to perform a simple backprojection of acquired projections.
    /// </summary>
    [DPComponent(ComponentType = typeof(FBPReferenceRCU), ReqVersion = 1,OverwritesInput = false)]
    public class FBPReferenceRCU : BasicDPComponent<int>, IRCU
    {
        #region field

        private int _xRayImages = -1;

        private ConeBeamRCUCommon _common;
        private FBPReferenceRCUWrapper _fbpReferenceRCUWrapper;
        private int _finishedProjections;
        private long _memoryPressure;
        private FBPReferenceRCUParameter _orgParams;

        private int _projectionHeight;
        private int _projectionWidth;
        private FBPReferenceRCUParameter _rcuParams;
        private RecordingBeginV2 _recordingBegin;

        private double[] _rotCenter;
        private bool _updateDone;
        private VolumeParameter _volParameter;

        private IVolume<float> _volume;

        #endregion

        /// <summary>
        /// Initializes the backprojection algorithm with a xml configuration.
        /// </summary>
        /// <param name="name">Name of the component.</param>
        /// <param name="xmlConfig">Xml-configuration node for the component.</param>
        /// <param name="globalMetaData">Meta data storage.</param>
        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);
            
            _rcuParams = DeserializeParams<FBPReferenceRCUParameter>(xmlConfig);
            // Deserialized a second time so that _orgParams stays as configured.
            // InitWrapperAndVolume fills zero sizes and a zero origin into _rcuParams, and a
            // settings change restores it from a clone of _orgParams.
            _orgParams = DeserializeParams<FBPReferenceRCUParameter>(xmlConfig);

            _projectionWidth = -1;
            _projectionHeight = -1;

            // A null or empty TracePoints list gives a wrapper without trace points. Otherwise the
            // first point builds the wrapper and each later point is added to it. The casts to int
            // drop any fractional part of the coordinates.
            if (_rcuParams.TracePoints == null)
            {
                _fbpReferenceRCUWrapper = new FBPReferenceRCUWrapper();
            }
            else if (_rcuParams.TracePoints.Count > 0)
            {
                foreach (var point in _rcuParams.TracePoints)
                {
                    if (_fbpReferenceRCUWrapper == null)
                    {
                        _fbpReferenceRCUWrapper = new FBPReferenceRCUWrapper((int) point.X, (int) point.Y, (int) point.Z);
                    }
                    else
                    {
                        _fbpReferenceRCUWrapper.AddTracePoint((int) point.X, (int) point.Y, (int) point.Z);
                    }
                }
            }
            else
            {
                _fbpReferenceRCUWrapper = new FBPReferenceRCUWrapper();
            }

            // This runs before any recording has started, so InitWrapperAndVolume fetches the
            // recording begin itself when _recordingBegin is still null.
            InitWrapperAndVolume();

            OnInitialized();
        }

        /// <summary>
        /// Releases the back projector. This releases all resources of the back projector including its remaining threads.
        /// </summary>
        public override void Release()
        {
            if (_volume != null)
            {
                _volume.Clean();
                _volume = null;
            }
            SetMemoryPressure(0);

            // Released after the volume, because the wrapper still holds the native slices that
            // the volume was filled from.
            MiscStaticTools.SafeDispose(ref _fbpReferenceRCUWrapper);

            base.Release();

            OnReleased();
        }

        protected override FilterDataObjectResultType FilterDataObject(object dataObject)
        {
            // Only float projections are back-projected. Everything else passes this component
            // untouched.
            return dataObject is IProjection && dataObject is IImage<float> ? FilterDataObjectResultType.Process : FilterDataObjectResultType.Ignore;
        }

        /// <summary>
        /// Waits for all backprojections, extracts the slices and forwards the volume.
        /// </summary>
        protected override void FinishProcessing()
        {
            try
            {
                // Marks the volume as not yet complete while its slices are being filled.
                // SetComplete(SegmentState.Changed) follows only after every slice has been copied.
                _volume.SetComplete(SegmentState.Unchanged);

                // wait for all back projections to finish (e.g. all backprojection jobs are in the taskqueue, waiting for execution)
                TaskQ.WaitForFinish();

                // are we in slice mode?
                if (_rcuParams.SliceMode)
                {
                    // In slice mode the volume is one voxel thick along the chosen axis, so slice
                    // 0 is the only slice.
                    var slice = _volume.GetSlice(0);

                    // Allocate the slice.
                    if (!slice.Allocated)
                        slice.Allocate();

                    // depending on the selected slice orientation, extract the corresponding slice.
                    switch (_rcuParams.SliceOrientation)
                    {
                        case VolumeSliceOrientation.AXIAL:
                            _fbpReferenceRCUWrapper.GetAxialSlice(0, slice.Data);
                            break;
                        case VolumeSliceOrientation.CORONAL:
                            _fbpReferenceRCUWrapper.GetCoronalSlice(0, slice.Data);
                            break;
                        case VolumeSliceOrientation.SAGITTAL:
                            _fbpReferenceRCUWrapper.GetSagittalSlice(0, slice.Data);
                            break;
                    }
                }
                else
                {
                    // untersuche ob wir das 3d Volumen beschneiden können da das Objecrt nicht bis zum Rand des 3d Datensatz hoch geht.
          
                    var finalheightVoxel = _common.GetFinalVolumeHeightVoxel();
                    // The volume is cut down in Z when the object does not reach the top of the
                    // reconstructed region. For example, with VolSizeZ 512 and a final height of
                    // 400, the volume is rebuilt with 400 slices. The new volume needs a fresh
                    // VolumeParameter metadata index, and _volParameter must follow so that later
                    // readers see the reduced size.
                    if (_volume.VolSizeZ > finalheightVoxel)
                    {
                        var volmedia = new VolumeParameter(_volParameter);
                        volmedia.VolSizeZ = finalheightVoxel;
                        _volume.Clean();
                        _volume = null;
                        var dataIndex = SetMetaData("VolumeParameter", volmedia);
                        _volume = new BasicVolume<float>(volmedia);
                        _volume.SetMetaDataIndex("VolumeParameter", dataIndex);
                        _volParameter = volmedia;
                    }
               
                    // just do slices in axial orientation efficiently - other orientation can be extracted in post-/visualisation processing.
                    foreach (var slice in _volume.GetSlices())
                    {
                        // slice object could be reused and must be reallocated
                        var isl = slice;
                        // Allocate the slice.
                        if (!isl.Allocated)
                            isl.Allocate();
                        _fbpReferenceRCUWrapper.GetAxialSlice(isl.SliceNr, isl.Data);
                        // Each native slice is freed right after it is copied, so native memory
                        // drops slice by slice instead of being held twice until the end.
                        _fbpReferenceRCUWrapper.ReleaseSlice(isl.SliceNr);
                        // kill variable and gc will do its best!
                        isl = null;
                    }
                }

                // tell the next guy, the work is finished
                var wProjectionWidth = "ProjectionWidth";
                var wProjectionHeight = "ProjectionHeight";

                // Completion is set before the metadata indices are attached. All of it happens
                // before ForwardDataObject, so the next component receives a finished volume with
                // its metadata.
                _volume.SetComplete(SegmentState.Changed);
                _volume.SetMetaDataIndex(wProjectionWidth, SetMetaData(wProjectionWidth, _projectionWidth));
                _volume.SetMetaDataIndex(wProjectionHeight, SetMetaData(wProjectionHeight, _projectionHeight));
                _volume.SetMetaDataIndex("IncisalPoint", SetMetaData("IncisalPoint", _common.GetIncisalPoint()));
                _volume.SetMetaDataIndex("RotationCenter", SetMetaData("RotationCenter", _rotCenter));

                //reset back projector memory pressure
                SetMemoryPressure(0);

                // forward volume to next guy
                ForwardDataObject(_volume);

                // forward completion
                ForwardDataComplete();

                OnProgress(1);
            }

            // catch AggregateExceptions (which encapsulate task exceptions)
            catch (AggregateException exc)
            {
                OnError(exc, LogLevel.ERR, GetTranslator().GENERAL_INTERNALERROR);
            }
        }

        /// <summary>
        /// Initializes the back projector parameters and allocated target volume memory.
        /// </summary>
        /// <param name="dataObject">The type/dataOject that should be set to ref void paramters if needed, 
        /// to allocate versioned memory areas like projection or a volume 
        /// i.e. dataBeginEndProcessingEvent for Recording starts
        /// or Projection/Volumes that needs to be allocated before the component itself can be initialied (VersionedMemory)
        ///</param>
        /// <returns><code>True</code> if init was successful, otherwise <code>false</code>.</returns>
        protected override bool InitAction(object dataObject)
        {
            // Blocks until the asynchronous initialization finishes, because the base class
            // expects a synchronous result.
            return InitActionAsync(dataObject).Result;
        }

        private async Task<bool> InitActionAsync(object dataObject)
        {
            try
            {
                var projImageIn = dataObject as IProjection;

                _recordingBegin = await this.GetRecordingBeginV2Async(GetCancellationToken());

                if (!InitWrapperAndVolume())
                    return false;

                var image = projImageIn as IGenericImage;

                // The projection size is taken only from the first projection after Initialize set
                // both values to -1. Later projections are assumed to share that size.
                if (_projectionWidth == -1 || _projectionHeight == -1)
                {
                    _projectionWidth = image.Width;
                    _projectionHeight = image.Height;
                }

                var metaDataKey = "OriginalRadiatedWidth";
                //in case OriginalRadiatedWidth is not present, use 'normal' size of interest for further calculations
                var radWidth = GetMetaData<int>(metaDataKey, image.GetMetaDataIndex(metaDataKey), image.Roi.Width);

                var projectionMatrixStorage = await this.GetProjectionMatrixStorageAsync(GetCancellationToken());
                _rotCenter = this.GetRotationCenter(projectionMatrixStorage, radWidth, image.Height);
                if (_rotCenter == null)
                {
                    OnError(
                        new DataProcessingException("Rotation Center is null"), LogLevel.WARN,
                        GetTranslator().GENERAL_INITIALIZATION);
                    Logger.Warn("Trying some default values");
                    // Without a rotation center, a zero vector is used so that origin and logging
                    // can still proceed.
                    _rotCenter = new double[3];
                }

                Logger.Info("RotationCenter {0}, {1}, {2}", _rotCenter[0], _rotCenter[1], _rotCenter[2]);

                // _updateDone is false only when the configured origin was all zeros and a
                // computed one was filled in. In that case the origin is recalculated from the
                // actual rotation center once, and later projections skip this step.
                if (!_updateDone)
                {
                    var voxSize = new float[3]
                    {
                        _rcuParams.VoxelSizeX, _rcuParams.VoxelSizeY, _rcuParams.VoxelSizeZ
                    };

                    var volSize = new int[3]
                    {
                        _rcuParams.VolSizeX, _rcuParams.VolSizeY, _rcuParams.VolSizeZ
                    };
                    double[] origin;
                    // The recalculated origin depends on the current voxel and volume sizes, so it
                    // must come after InitWrapperAndVolume has filled in any zero values.
                    _common.ReCalcOrigin(_rotCenter, out origin, voxSize, volSize);

                    _volParameter.Origin = origin;
                    _rcuParams.Origin = _volParameter.Origin;

                    // The wrapper, the volume and the stored VolumeParameter metadata all get the
                    // same origin array, so they stay consistent.
                    _fbpReferenceRCUWrapper.SetOrigin(_volParameter.Origin);
                    _fbpReferenceRCUWrapper.SetRotationCenter(_rotCenter);

                    _volume.Origin = _volParameter.Origin;
                    var volmedia = new VolumeParameter(_volParameter);
                    SetMetaData("VolumeParameter", volmedia);
                    origin = _volParameter.Origin;
                    Logger.Info("Origin set to {0}, {1}, {2}", origin[0], origin[1], origin[2]);
                    _updateDone = true;
                }

                // This count is the denominator for progress in TaskComplete. It stays -1 until
                // this point is reached.
                _xRayImages = await this.GetMetaDataAsync<int>("xrayimagecount", GetCancellationToken());
            }
            catch (Exception exc)
            {
                // A cancellation yields null here. Cancellation then returns false without
                // reporting an error.
                exc = exc.GetExceptionsWithoutCancellation();
                if (exc != null)
                {
                    OnError(exc, LogLevel.ERR, GetTranslator().GENERAL_INITIALIZATION);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        ///     if initialized where and volzise has changed, reinit volume and wrapper, return true
        /// </summary>
        /// <returns></returns>
        private bool InitWrapperAndVolume()
        {
            try
            {
                // When the recording settings are unchanged, the existing volume and wrapper are
                // kept. Otherwise everything is rebuilt from a fresh copy of the original
                // configuration.
                if (_common != null)
                {
                    if (_common.CheckSettings(_recordingBegin))
                    {
                        return true;
                    }
                    Logger.Info("Restarting Volume Initialization, some parameter changed");
                    _common = null;
                    _volume = null;
                    SetMemoryPressure((long) _volParameter.VolSizeX * _volParameter.VolSizeY * _volParameter.VolSizeZ * 4);
                    _rcuParams = _orgParams.Clone();
                }

                var volSize = new[] {_rcuParams.VolSizeX, _rcuParams.VolSizeY, _rcuParams.VolSizeZ};
                var voxelSize = new[]
                {
                    _rcuParams.VoxelSizeX, _rcuParams.VoxelSizeY, _rcuParams.VoxelSizeZ
                };

                if (_recordingBegin == null)
                {
                    _recordingBegin = this.GetRecordingBeginV2();
                }
                
                // "DeviceProgram" is read with index -1.
                _common = new ConeBeamRCUCommon(_recordingBegin, GetMetaData<string>("DeviceProgram", -1));
                float[] origin;

                _common.GetVolumeParameter(ref volSize, ref voxelSize, out origin);
                // Starts as true. It is set to false below only when the origin has to be
                // computed, which requests the recalculation in InitActionAsync.
                _updateDone = true;
                // A zero in any axis counts as "not configured", and then all three sizes are
                // replaced by the computed ones, not just the zero axis.
                if (_rcuParams.VolSizeX == 0 || _rcuParams.VolSizeY == 0 || _rcuParams.VolSizeZ == 0)
                {
                    _rcuParams.VolSizeX = volSize[0];
                    _rcuParams.VolSizeY = volSize[1];
                    _rcuParams.VolSizeZ = volSize[2];
                }

                if (_rcuParams.VoxelSizeX == 0 || _rcuParams.VoxelSizeY == 0 || _rcuParams.VoxelSizeZ == 0)
                {
                    _rcuParams.VoxelSizeX = voxelSize[0];
                    _rcuParams.VoxelSizeY = voxelSize[1];
                    _rcuParams.VoxelSizeZ = voxelSize[2];
                }

                // An all-zero origin means "compute automatically". A configured origin containing
                // any non-zero component is kept unchanged.
                if (_rcuParams.Origin[0] == 0 && _rcuParams.Origin[1] == 0 && _rcuParams.Origin[2] == 0)
                {
                    _rcuParams.Origin[0] = origin[0];
                    _rcuParams.Origin[1] = origin[1];
                    _rcuParams.Origin[2] = origin[2];
                    _updateDone = false;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                Logger.Warn(
                    "Automatic Update not possible, hopefully you specified some meaningful parameter for VolSize, Origin and VoxSize");
                _updateDone = true;
                Logger.Info("\nVolSize {0}x{1}x{2}\nVoxSize {3},{4},{5}\norigin ({6},{7},{8})\n", _rcuParams.VolSizeX,
                    _rcuParams.VolSizeY, _rcuParams.VolSizeZ,
                    _rcuParams.VoxelSizeX, _rcuParams.VoxelSizeY, _rcuParams.VoxelSizeZ,
                    _rcuParams.Origin[0], _rcuParams.Origin[1], _rcuParams.Origin[2]);
            }
            // Origin is the same array as in _rcuParams, not a copy. Later writes through either
            // object are seen by both.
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

            if (_rcuParams.SliceMode)
            {
                switch (_rcuParams.SliceOrientation)
                {
                    case VolumeSliceOrientation.AXIAL:
                        // axiale Slices, Schnitt entlang XoY - Ebene. i.e. Z-Achse
                        if (_rcuParams.SliceNumber >= _volParameter.VolSizeZ)
                            _rcuParams.SliceNumber = _volParameter.VolSizeZ / 2;

                        _volParameter.VolSizeZ = 1;
                        break;

                    case VolumeSliceOrientation.CORONAL:
                        // coronale Slices, Schnitt entlang XoZ - Ebene, i.e. Y Achse
                        if (_rcuParams.SliceNumber >= _volParameter.VolSizeY)
                            _rcuParams.SliceNumber = _volParameter.VolSizeY / 2;

                        _volParameter.VolSizeY = 1;
                        break;

                    case VolumeSliceOrientation.SAGITTAL:
                        // sagittale Slices, Schnitt entlang des Y0Z - Ebene, i.e. X Achse
                        if (_rcuParams.SliceNumber >= _volParameter.VolSizeX)
                            _rcuParams.SliceNumber = _volParameter.VolSizeX / 2;

                        _volParameter.VolSizeX = 1;
                        break;
                }
                
                // The slice number is compared against the untouched configuration, so the warning
                // appears only when this method moved it.
                if (_orgParams.SliceNumber != _rcuParams.SliceNumber)
                {
                    Logger.Warn("Changed SliceNumber to {0} due to volume size settings", _rcuParams.SliceNumber);
                }
            }

            SetMetaData("VolumeParameter", _volParameter);

            // The orientation is passed along so that the volume's single slice matches the plane
            // extracted in FinishProcessing.
            _volume = new BasicVolume<float>(_volParameter,_rcuParams.SliceOrientation);
            _volume.Clean();

            // Four bytes per float voxel. The cast to long comes before the multiplication to
            // avoid int overflow: 512 × 512 × 512 × 4 is 536,870,912 bytes.
            SetMemoryPressure((long) _volParameter.VolSizeX * _volParameter.VolSizeY * _volParameter.VolSizeZ * 4);

            //init the back projector
            if (!_fbpReferenceRCUWrapper.Initialize(_rcuParams, GetMetaData))
            {
                OnError(
                    new DataProcessingException("Error while initializing native ReferenceRCU"), LogLevel.ERR,
                    GetTranslator().GENERAL_INITIALIZATION);
                return false;
            }

            OnInitialized();
            Logger.Debug("Native ReferenceRCU initialized");

            return true;
        }

        /// <summary>
        /// Processes a projection, i.e. starts back projecting it, to the volume.
        /// When projection is finished it is revoked for free use.
        /// </summary>
        /// <param name="dataObject">Projection that should be processed.</param>
        /// <returns>Index of the projection processed.</returns>
        protected override int ProcessDataObjectAction(object dataObject)
        {
            var projIn = dataObject as IProjection;
  
            _fbpReferenceRCUWrapper.PushProjection(projIn);
      
            return projIn.Index;
        }

        protected override void TaskComplete(int argument)
        {
            // Interlocked is used because back-projection tasks can complete on several threads at
            // the same time; each task reports the count its own increment gave.
            var finishedProjections = Interlocked.Increment(ref _finishedProjections);

            Logger.Debug("Processed projection {0}", argument);
            OnProgress(finishedProjections, _xRayImages);
        }

        /// <summary>
        /// Called if the memory pressure for the garbage collection changes.
        /// Let the GC do a task faster if its expensive or slower if its dirty cheap.
        /// </summary>
        /// <param name="memoryPressure"></param>
        private void SetMemoryPressure(long memoryPressure)
        {
            // The previous amount is removed before the new one is added, so the GC only ever
            // carries the one current value. Calling again with the same value changes nothing.
            if (_memoryPressure != memoryPressure)
            {
                if (_memoryPressure > 0)
                    GC.RemoveMemoryPressure(_memoryPressure);

                Interlocked.Exchange(ref _memoryPressure, memoryPressure);

                if (_memoryPressure > 0)
                    GC.AddMemoryPressure(_memoryPressure);
            }
        }
    }
}

/*
 * Crops float volumes as they pass through a processing pipeline and forwards every other data
 * object unchanged. InitAction waits for the projection matrix store in the metadata. For each
 * volume, the code reads the projection width, height and first-image ROI, and falls back to
 * defaults when these are missing. The wrapper then crops the volume using all stored matrices and
 * the configured percentage and gray value, and the same volume object is forwarded. Stop, Release
 * and Dispose all release the wrapper, and Initialize creates a new one.
 */
using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.CommonUtils;
using Evvovik.DataProcessing.Tools.Translation;
using System;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Evvovik.DataProcessing.Plugins.VolumeCropReferencePostFilter
{
    /// <summary>
    /// OverwritesInput matches the behaviour below: the incoming volume itself is cropped and
    /// forwarded, not a copy.
    /// </summary>
    [DPComponent(ComponentType = typeof(VolumeCropReferencePostFilter), ReqVersion = 1, OverwritesInput = true)]
    public class VolumeCropReferencePostFilter : BasicDPComponent<int>, IPostFilter
    {
        #region Fields

        private VolumeCropReferencePostFilterParameter _params;

        private VolumeCropReferencePostFilterWrapper _wrapper;

        private Tools.ProjectionMatrixStorage.ProjectionMatrixStorage _matrixStorage;

        /// <summary>
        /// Counts processed volumes; it is reset by Initialize and its incremented value is
        /// returned as each task's result.
        /// </summary>
        private int _volCnt;

        #endregion

        #region Methods

        public override void Initialize(string name, XElement xmlConfig, Tools.DPMetaDataStorage.DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);
            _params = base.DeserializeParams<VolumeCropReferencePostFilterParameter>(xmlConfig, true);
            _wrapper = new VolumeCropReferencePostFilterWrapper();
            _volCnt = 0;
            this.OnInitialized();
        }


        public override void Release()
        {
            base.Release();
            DisposeMembers();
            this.OnReleased();

        }

        public override void Stop()
        {
            base.Stop();
            DisposeMembers();
        }

        protected override FilterDataObjectResultType FilterDataObject(object dataObject)
        {
            // Only IVolume<float> objects are cropped; other volume types and all non-volume
            // objects pass straight through.
            if (dataObject is IVolume<float>)
                return FilterDataObjectResultType.AcceptForProcessing;
            return FilterDataObjectResultType.ForwardImmediately;
        }

        protected override bool InitAction(object dataObject)
        {
            // Blocks until the asynchronous setup finishes; false means the matrix store could not
            // be obtained.
            return InitActionAsync(dataObject).Result;
        }

        protected async Task<bool> InitActionAsync(object dataObject)
        {
            try
            {
                // The 500 is the wait limit passed to the lookup, and the filter's cancellation
                // token can abort the wait early.
                _matrixStorage = await GetMetaDataAsync<Tools.ProjectionMatrixStorage.ProjectionMatrixStorage>("ProjectionMatrixStore", GetCancellationToken(), 500);
            }
            catch (Exception ex)
            {

                // Cancellation is not logged as an error, but initialization still reports
                // failure.
                Exception exception = ex.GetExceptionsWithoutCancellation();
                if (exception != null)
                {
                    this.OnError(exception, LogLevel.Error, this.GetTranslator().GENERAL_INITIALIZATION);
                }
                return false;
            }
            return true;
        }

        protected override int ProcessDataObjectAction(object dataObject)
        {
            IVolume<float> volume = dataObject as IVolume<float>;

            string widthName = "ProjectionWidth";
            string heightName = "ProjectionHeight";

            // A value of -1 marks missing metadata, so a volume without a width is treated as 1024
            // pixels wide.
            int imageWidth = GetMetaData<int>(widthName, volume.GetMetaDataIndex(widthName), -1);
            if (imageWidth == -1)
            {
                imageWidth = 1024;
                Logger.Warn("No projection width found as meta data in volume, setting it to {0}", imageWidth);
            }
            int imageHeight = GetMetaData<int>(heightName, volume.GetMetaDataIndex(heightName), -1);
            if (imageHeight == -1)
            {
                imageHeight = 1024;
                Logger.Warn("No projection height found as meta data in volume, setting it to {0}", imageHeight);
            }

            IRoi imageROI = GetMetaData<IRoi>("FirstImageROI", -1, null);

            if (imageROI == null)
            {
                Logger.Warn("FirstImageROI is null, using whole image, may lead to unexpected results for collimated volumes");
                Logger.Debug("Projection Width/Height: {0}/{1}", imageWidth, imageHeight);
                // With both sizes defaulted, the ROI becomes (0, 0, 1024, 1024), which covers the
                // whole projection.
                imageROI = new BasicRoi(0, 0, imageWidth, imageHeight);
            }
            Logger.Info("Start volume #{0}", _volCnt);
            // The matrix array is rebuilt from the store for each volume.
            _wrapper.CropVolume(volume, GetMatrixArray(_matrixStorage), imageROI, _params.CropPercentage, (float)_params.CropGrayValue);
            Logger.Info("Finished volume #{0}", _volCnt);
            ForwardDataObject(volume);
            // Because the counter is incremented after logging, the first volume logs "#0" but
            // returns 1.
            System.Threading.Interlocked.Increment(ref _volCnt);
            return _volCnt;
        }

        protected override void TaskComplete(int volumeNr)
        {
            // Progress is reported as complete after each finished task, whatever volume number it
            // carries.
            this.OnProgress(1.0);
        }

        
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeMembers();
            }

            base.Dispose(disposing);
        }

        private void DisposeMembers()
        {
            MiscStaticTools.SafeDispose(ref _wrapper);
        }
        #endregion

        private ProjectionMatrix[] GetMatrixArray(Tools.ProjectionMatrixStorage.ProjectionMatrixStorage matrixStorage)
        {
            // There is one slot per stored matrix, kept in index order; an empty store yields an
            // empty array.
            var matrixes = new ProjectionMatrix[matrixStorage.NumMatrices];
            for (int i = 0; i < matrixStorage.NumMatrices; i++)
            {
                matrixes[i] = matrixStorage.GetMatrix(i);
            }
            return matrixes;
        }

    }
}

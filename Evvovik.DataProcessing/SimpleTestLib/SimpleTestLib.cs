/*
 * Test components for a data-processing pipeline; each class marked DPComponent receives objects
 * through ProcessDataObject. Incoming objects are handled in one of three ways: they are forwarded
 * at once, queued on TaskQ with each result handed to TaskComplete, or held back until
 * DataComplete. Readers turn raw byte arrays into images, and ProjectionRawReader also attaches
 * projection matrices read from a semicolon-separated text file. Correctors mark or convert
 * images, OPGDummy and DummyRCU build a fixed image or volume in Initialize and emit it only from
 * DataComplete, and SimpleChunkDataSink packs frames into large byte chunks. Every Initialize
 * calls base.Initialize first and OnInitialized last, and every Release ends with OnReleased; the
 * Params classes are XML settings whose root element is Params.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using Evvovik.DataProcessing.Tools.IMGHandler;
using Evvovik.DataProcessing.Tools.Translation;

namespace SimpleTestLib
{
    // ReSharper disable once InconsistentNaming
    [DPComponent(ComponentType = typeof(BlockUntilDataComplete), ReqVersion = 1, OverwritesInput = false)]
    public class BlockUntilDataComplete : BasicDPComponent, ICorrector
    {
        /// <summary>
        /// Holds every object received, in arrival order, until DataComplete releases them; nothing
        /// is forwarded before that, so all of them stay in memory for the whole run.
        /// </summary>
        private List<object> _dataObjects;

        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);
            // A new list on each Initialize, so a reinitialized blocker does not replay objects
            // from an earlier run.
            _dataObjects = new List<object>();
            OnInitialized();
        }

        public override void DataComplete(IDPComponent caller)
        {
            // Calls for which this returns false do nothing more; only the call that returns true
            // releases the held objects.
            if (IncrementDataCompleteAndCheckAllCompleted())
            {
                Logger.Info("Blocker: pass objects for further processing");

                // Objects leave in the order they came, duplicates included, and the completion
                // signal is forwarded only after all of them, so downstream sees every object
                // before the end.
                foreach (var dataObject in _dataObjects)
                    ForwardDataObject(dataObject);

                ForwardDataComplete();
                OnDataCompleted();
            }
        }

        public override void Release()
        {
            OnReleased();
        }

        public override void Stop()
        {
            OnStopped();
        }

        public override void ProcessDataObject(IDPComponent caller, object dataObject)
        {
            // No type check and no forwarding here: every object is only stored.
            _dataObjects.Add(dataObject);
        }
    }

    [Serializable, XmlRoot(ElementName = "Params")]
    public class DummyRCUParams
    {
        /// <summary>
        /// The defaults give a 512 x 512 x 512 volume, 134,217,728 voxels, which at two bytes per
        /// ushort voxel is 256 MiB.
        /// </summary>
        public DummyRCUParams()
        {
            VolsizeX = 512;
            VolsizeY = 512;
            VolsizeZ = 512;
            ReadFromFiles = false;
            Prefix = string.Empty;
        }

        public int VolsizeX { get; set; }
        public int VolsizeY { get; set; }
        public int VolsizeZ { get; set; }

        /// <summary>
        /// When true, DummyRCU loads each Z slice from a file named from Prefix; otherwise it fills
        /// the volume with a counting pattern.
        /// </summary>
        public bool ReadFromFiles { get; set; }

        /// <summary>
        /// Start of each slice file name: with Prefix "slice", slice 7 is read from "slice007.dat".
        /// </summary>
        public string Prefix { get; set; }
    }

    [DPComponent(ComponentType = typeof(ForwarderCorrector), ReqVersion = 1, OverwritesInput = false)]
    public class ForwarderCorrector : BasicDPComponent, ICorrector
    {

        //To keep a reference
        private List<object> _dataObjects;

        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);

            _dataObjects = new List<object>();

            OnInitialized();
        }

        public override void DataComplete(IDPComponent caller)
        {
            if (IncrementDataCompleteAndCheckAllCompleted())
            {
                // Signals only this component's own completion; unlike BlockUntilDataComplete it
                // does not call ForwardDataComplete, and its objects were already passed on one by
                // one.
                OnDataCompleted();
            }
        }

        public override void Release()
        {
            OnReleased();
        }

        public override void Stop()
        {
            OnStopped();
        }


        public override void ProcessDataObject(IDPComponent caller, object dataObject)
        {
            // Each object is kept in the list and also passed on at once, so downstream gets it
            // without waiting for DataComplete.
            _dataObjects.Add(dataObject);
            ForwardDataObject(dataObject);
        }
    }

    [DPComponent(ComponentType = typeof(LoadableStubComponentA), ReqVersion = 1, OverwritesInput = false)]
    public class LoadableStubComponentA : BasicDPComponent<bool>, ICorrector
    {
        private LoadableStubComponentAParameter _params;

        /// <summary>
        /// The settings read in Initialize; null until Initialize has run.
        /// </summary>
        public LoadableStubComponentAParameter Params
        {
            get { return _params; }
        }

        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);

            try
            {
                // The serializer reads the whole config element, so that element must be a Params
                // root that matches LoadableStubComponentAParameter.
                var ser = new XmlSerializer(typeof (LoadableStubComponentAParameter));
                _params = (LoadableStubComponentAParameter) ser.Deserialize(xmlConfig.CreateReader());
            }
            catch (InvalidOperationException exc)
            {
                // XmlSerializer reports malformed or mismatched XML as InvalidOperationException;
                // in that case the component runs on with the default parameters.
                Logger.Warn("Error during parameter deserialization for LoadableStubComponentA: {0}", exc);
                _params = new LoadableStubComponentAParameter();
            }

            OnInitialized();
        }

        public override void Release()
        {
            base.Release();
            OnReleased();
        }

        /// <summary>
        /// Receives the result of each queued task and passes it on unchanged.
        /// </summary>
        protected override void TaskComplete(bool argument)
        {
            ForwardDataObject(argument);
        }

        public override void ProcessDataObject(IDPComponent caller, object dataObject)
        {
            // The data object is never looked at; each input queues a task that yields true, so
            // downstream gets one true per input.
            TaskQ.Add(() => true);
        }
    }

    [Serializable, XmlRoot(ElementName = "Params")]
    public class LoadableStubComponentAParameter
    {
        public LoadableStubComponentAParameter()
        {
            // These defaults are also what the component uses when its config cannot be
            // deserialized.
            ParameterA = 1;
            ParameterB = "ParameterB default value";
        }

        public byte ParameterA { get; set; }
        public string ParameterB { get; set; }
    }

    [DPComponent(ComponentType = typeof(MarkerCorrector), ReqVersion = 1, OverwritesInput = true)]
    public class MarkerCorrector : BasicDPComponent<IOPGImage<ushort>>, ICorrector
    {
        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);
            OnInitialized();
        }

        public override void Release()
        {
            base.Release();
            OnReleased();
        }

        protected override FilterDataObjectResultType FilterDataObject(object dataObject)
        {
            // Only ushort OPG images are accepted; every other type gets the Reject result.
            return dataObject is IOPGImage<ushort> ? FilterDataObjectResultType.Accept : FilterDataObjectResultType.Reject;
        }

        protected override IOPGImage<ushort> ProcessDataObjectAction(object dataObject)
        {
            // The marked image returned here is what TaskComplete later forwards.
            return ProcessImage(dataObject as IOPGImage<ushort>);
        }

        protected override void TaskComplete(IOPGImage<ushort> image)
        {
            ForwardDataObject(image);
            // Progress is reported as the value 1 after each image, not as a running count.
            OnProgress(1d);
        }

        private void SetPixel(ushort[] data, int x, int y, int width)
        {
            // Row-major index: in a 2500-wide image, x 3 and y 2 is element 2 * 2500 + 3 = 5003;
            // the pixel is set to the highest ushort value.
            data[y * width + x] = ushort.MaxValue;
        }
        private IOPGImage<ushort> ProcessImage(IOPGImage<ushort> imageIn)
        {
            // The marks are drawn on the image built here from imageIn, and that image is the one
            // returned.
            var image = new BasicOPGImage<ushort>(imageIn);

            // Each marker is a tenth of the image in each direction, so a 2500 x 1000 image gets
            // 250 x 100 pixel blocks in all four corners; with integer division, an image under 10
            // pixels wide or high gets no marks.
            var sizex = image.Width/10;
            var sizey = image.Height/10;

            for (int x = 0; x < sizex; x++)
            {
                for (int y = 0; y < sizey; y++)
                {
                    //Point in top left corner
                    SetPixel(image.Data, x, y, image.Width);

                    //Point in top right corner
                    SetPixel(image.Data, image.Width - 1 - x, y, image.Width);

                    //Point in bottom left corner
                    SetPixel(image.Data, x, image.Height - y - 1, image.Width);

                    //Point in bottom right corner
                    SetPixel(image.Data, image.Width - 1 - x, image.Height - y - 1, image.Width);
                }
            }

            const string key = "postfilter";

            // Stores true under "postfilter" in the component metadata and returns the index that
            // the next line ties to the image.
            int mdIndex = SetMetaData(key, true, false);

            //Ensure to set the following line to enable the specific metadata entry for being stored!
            image.SetMetaDataIndex(key, mdIndex);

            return image;
        }

    }

    [DPComponent(ComponentType = typeof(IMGReader), ReqVersion = 1, OverwritesInput = false)]
    public class IMGReader : BasicDPComponent<IMGImage>, ICorrector
    {
        /// <summary>
        /// Count of finished reads; reset in Initialize and otherwise only raised through
        /// Interlocked.Increment in TaskComplete.
        /// </summary>
        private int _finishedProjections;
        /// <summary>
        /// Expected number of projections and the total used for progress; taken from the first
        /// image that reaches ReadImage, or set to 2048 there.
        /// </summary>
        private int _totalProjections;
        /// <summary>
        /// Guards the check-then-set of the totalcount and BitDepth metadata in ReadImage.
        /// </summary>
        private readonly object _totalLock = new object();

        public override void Initialize(string name, XElement xmlConfig,
            DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);

            GetMetaData<int>("DefaultTaskNo", -1, 1);

            _finishedProjections = 0;
            _totalProjections = 0;

            OnInitialized();
        }

        public override void Release()
        {
            base.Release();
            OnReleased();
        }

        public override void ProcessDataObject(IDPComponent caller, object dataObject)
        {
            // Only byte arrays are queued; anything else is logged and dropped, and then the
            // "Received" message is not written.
            if (dataObject is byte[])
            {
                TaskQ.Add(() => {
                    // The byte array is captured by the lambda and decoded only when the queued
                    // task runs.
                    return ReadImage(dataObject as byte[]);
                });
            }
            else
            {
                Logger.Warn("data object is not of the type byte[], ignoring object");
                return;
            }

            Logger.Info("Received new data object");
        }

        protected override void TaskComplete(IMGImage argument)
        {
            // Incremented atomically because tasks can finish concurrently; the log and progress
            // calls below use the count this increment gave.
            var finishedProjections = Interlocked.Increment(ref _finishedProjections);

            ForwardDataObject(argument);
            Logger.Debug("Taskcomplete {0}/{1}" , finishedProjections, _totalProjections);
            OnProgress(finishedProjections, _totalProjections);
        }

        private IMGImage ReadImage(byte[] data)
        {

            // Parses the byte array into an image; the Total, Index and BitDepth used below come
            // from it.
            IMGImage image = new IMGImage(data);
            image.LoadImage();

            // A stored value of -1 means "not yet set". Only the first image to reach this point
            // records totalcount and fixes _totalProjections, and likewise BitDepth; the lock keeps
            // images read at once from doing so twice.
            lock (_totalLock)
            {
                if (GetMetaData<int>("totalcount", 0, -1) == -1)
                {
                    // Both totalcount and xrayimagecount receive the Total read from this image.
                    SetMetaData("totalcount", image.Total, false);
                    SetMetaData("xrayimagecount", image.Total, false);

                    // Example: Total 360 with Index -5 gives 360 - (-5) = 365 expected
                    // projections.
                    if (image.Index < 0)
                    {
                        // Issue for files that starts with negative id, in this case while loading an offset is added
                        // But in order to handle the overall fdk we only need the public total value.
                        _totalProjections = image.Total - image.Index;
                    }
                    else
                    {
                        _totalProjections = image.Total;
                    }
                    // Changing the projectioncount or removing it while projections are arriving will result in an error
                }
                if (GetMetaData<int>("BitDepth", 0, -1) == -1)
                {
                    SetMetaData("BitDepth", image.BitDepth, false);
                }
            }

            // When no usable total was found, the total falls back to 2048 and the image is
            // numbered by arrival: with 10 reads finished it gets Index 10 and Total 11. Once the
            // total is 2048, later images skip this branch.
            if (_totalProjections == 0)
            {
                _totalProjections = 2048;
                Logger.Debug(string.Format("Setting total projections to {0}", _totalProjections));
                image.Total = _finishedProjections + 1;
                image.Index = _finishedProjections;
            }

            return image;
        }
    }

    [DPComponent(ComponentType = typeof(IntFloatConverter), ReqVersion = 1, OverwritesInput = false)]
    public class IntFloatConverter : BasicDPComponent, ICorrector
    {
        /// <summary>
        /// Number of converted images, used for progress; reset to 0 in Initialize.
        /// </summary>
        private int cnt;

        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);
            cnt = 0;
            OnInitialized();
        }

        public override void DataComplete(IDPComponent caller)
        {
            // Completion is signalled directly, without counting callers or forwarding it
            // downstream.
            OnDataCompleted();
        }

        public override void Release()
        {
            OnReleased();
        }

        public override void Stop()
        {
            OnStopped();
        }

        public override void ProcessDataObject(IDPComponent caller, object dataObject)
        {
            Logger.Info("Got new data object");
            // The is test also accepts subclasses of BasicProjectionImage<ushort>; every other
            // type, including other pixel types, is logged and skipped.
            if (!(dataObject is BasicProjectionImage<ushort>))
            {
                Logger.Info("Data object is not IProjection");
                return;
            }

            var proj = dataObject as BasicProjectionImage<ushort>;

            //creat output image
            var imageOut = new BasicProjectionImage<float>(proj.Width, proj.Height);

            // Index and Total are carried over so that later components can place the float image
            // in the sequence.
            imageOut.Index = proj.Index;
            imageOut.Total = proj.Total;

            //do the conversion
            for (int i = 0; i < proj.Width*proj.Height; i++) imageOut.Data[i] = 1.0f*proj.Data[i];

            // The forwarded image holds the same values as floats, for example 4095 becomes
            // 4095.0, with no scaling.
            ForwardDataObject(imageOut);

            //update counter
            cnt++;

            // Progress is cnt out of the image's Total, for example 90 of 360 after the 90th
            // image.
            OnProgress(cnt, proj.Total);
        }
    }


    [Serializable, XmlRoot(ElementName = "Params")]
    public class MarkerCorrectorParameter
    {
    }

    [DPComponent(ComponentType = typeof(OPGDummy), ReqVersion = 1, OverwritesInput = false)]
    public class OPGDummy : BasicDPComponent, ICorrector
    {
        /// <summary>
        /// Synthetic 2500 x 1000 test image, built once in Initialize and sent from DataComplete.
        /// </summary>
        private IOPGImage<ushort> _image;

        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);

            _image = new BasicOPGImage<ushort>(2500, 1000);
            // Rows 200 to 299 become a full-width band at the maximum value 65535.
            for (int y = 200; y < 300; y++)
                for (int x = 0; x < 2500; x++)
                {
                    _image.Data[y*_image.Width + x] = ushort.MaxValue;
                }

            // Ramp step per column: 65535 / 2500 is about 26.214, so column x gets about 26.2 * x.
            const double steps = ushort.MaxValue/2500.0;

            for (int y = 450; y < 500; y++)
                for (int x = 0; x < 2500; x++)
                {
                    // Rows 450 to 499 rise from 0 at x 0 to 65508 at x 2499, since 26.214 * 2499
                    // is about 65508.8 and the cast truncates it.
                    _image.Data[y*_image.Width + x] = (ushort) (steps*x);
                }

            for (int y = 500; y < 550; y++)
                for (int x = 0; x < 2500; x++)
                {
                    // Rows 500 to 549 run the ramp the other way, highest at the left edge and 26
                    // at x 2499; x 1250 gives 32767.5, which is truncated to 32767.
                    _image.Data[y*_image.Width + x] = (ushort) (steps*(2500 - x));
                }


            // Rows 700 to 799 form a second full-width band at 65535.
            for (int y = 700; y < 800; y++)
                for (int x = 0; x < 2500; x++)
                {
                    _image.Data[y*_image.Width + x] = ushort.MaxValue;
                }

            OnInitialized();
        }

        public override void Release()
        {
            _image = null;
            OnReleased();
        }

        public override void Stop()
        {
        }

        /// <summary>
        /// Input objects are ignored; the output never depends on them.
        /// </summary>
        public override void ProcessDataObject(IDPComponent caller, object dataObject)
        {
        }

        public override void DataComplete(IDPComponent caller)
        {
            // Only when this returns true is the image sent, followed by the completion signal.
            if (IncrementDataCompleteAndCheckAllCompleted())
            {
                ForwardDataObject(_image);
                ForwardDataComplete();
                OnDataCompleted();
            }
        }
    }


    [DPComponent(ComponentType = typeof(ProjectionRawReader), ReqVersion = 1, OverwritesInput = false)]
    public class ProjectionRawReader : BasicDPComponent<BasicPANFrame<ushort>>, ICorrector
    {
        /// <summary>
        ///     Path to the matrix carrier file.
        /// </summary>
        public string MatrixFilePath { get; set; }

        private ProjectionRawReaderParams _params;
        /// <summary>
        /// Next frame index; reset to 0 in Initialize, then read and advanced atomically in
        /// ProcessByteArray.
        /// </summary>
        private int _index;

        /// <summary>
        ///     List of projection matrices
        /// </summary>
        private List<ProjectionMatrix> _projMatrices;

        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);
            _index = 0;
            try
            {
                var ser = new XmlSerializer(typeof (ProjectionRawReaderParams));
                _params = (ProjectionRawReaderParams) ser.Deserialize(xmlConfig.CreateReader());
            }
            catch (InvalidOperationException exc)
            {
                Logger.Warn("Error during parameter deserialization for ProjectionRawReader: {0}", exc);
                _params = new ProjectionRawReaderParams();
            }

            // The matrix file is read inside Initialize, so if File.ReadAllLines throws,
            // Initialize stops before OnInitialized.
            _projMatrices = GetProjMatrices();

            OnInitialized();
        }

        public override void ProcessDataObject(IDPComponent caller, object dataObject)
        {
            // Only byte arrays are queued; other objects are logged and dropped.
            if (!(dataObject is byte[]))
            {
                Logger.Warn("data object is not of the type byte[], ignoring object");
                return;
            }
            TaskQ.Add(() => {
                return ProcessByteArray(dataObject as byte[]);
            });
        }

        protected override void TaskComplete(BasicPANFrame<ushort> image)
        {
            ForwardDataObject(image);
        }

        private BasicPANFrame<ushort> ProcessByteArray(byte[] byteData)
        {
            int width = _params.Width;
            int height = _params.Height;
            var data16 = new ushort[width*height];
            // Copies width * height ushorts' worth of bytes, in the platform's byte order: with
            // the defaults that is 64 * 1510 * 2 = 193,280 bytes. Buffer.BlockCopy throws if
            // byteData is shorter, and any bytes past that length are ignored.
            Buffer.BlockCopy(byteData, 0, data16, 0, width*height*sizeof (ushort));

            //create projection image
            var image = new BasicPANFrame<ushort>(width, height, data16);
            // The index is taken and incremented in one atomic step, so tasks running at once get
            // distinct indices. Frames are numbered in the order tasks run, not in the order they
            // arrived.
            image.Index = Interlocked.Increment(ref _index) - 1;

            //assign the projection matrix
            if (image.Index < _projMatrices.Count)
            {
                // Frame k gets the matrix parsed from line StartFrame + k of the file.
                image.ProjMat = _projMatrices[image.Index];
            }
            else
            {
                Logger.Warn("Projection index too large: {0}. Cannot assign projection matrix. Only {1} matrices available. Using last one.", image.Index, _projMatrices.Count);
                // Any index at or past the count reuses the last matrix; for example, with 360
                // matrices frame 400 gets matrix 359.
                image.ProjMat = _projMatrices[_projMatrices.Count - 1];
            }

            return image;
        }

        private List<ProjectionMatrix> GetProjMatrices()
        {
            Logger.Info("Reading matrixfile {0}", _params.MatrixFilePath);
            string[] lines = File.ReadAllLines(_params.MatrixFilePath);
                // the lines in the matrix carrier file usually contains following info:
                // 0: frame number, counted from the beginning of the scan. usually same as the frame number
                // 1-3 values for camera projection along x,y,z axis,
                // 4-6 values for pan rotation axis direction along x,y,z  
                // 8-11 values for position of the sensor.  //if sensor is moving up, 11 is positive

            var matrices = new List<ProjectionMatrix>();

            for (int i = _params.StartFrame; i < _params.LastFrame; i++)
            {
                // Field 0 is skipped and fields 1 to 12 become the twelve matrix entries, so each
                // line needs at least 13 semicolon-separated fields.
                string[] values = lines[i].Split(';');
                var matrix = new double[12];
                for (int j = 0; j < 12; j++)
                {
                    // The invariant culture makes '.' the decimal separator on any machine locale;
                    // values are parsed as float and then widened to double, so they keep only
                    // float precision.
                    matrix[j] = float.Parse(values[j + 1], CultureInfo.InvariantCulture);
                }
                matrices.Add(new ProjectionMatrix(matrix));
            }
            return matrices;
        }
    }

    [Serializable, XmlRoot(ElementName = "Params")]
    public class ProjectionRawReaderParams
    {
        public ProjectionRawReaderParams()
        {
            // Only Width and Height get defaults here; MatrixFilePath stays null and StartFrame
            // and LastFrame stay 0 unless the config sets them.
            Width = 64;
            Height = 1510;
        }

        public int Width { get; set; }
        public int Height { get; set; }

        public string MatrixFilePath { get; set; }

        public int StartFrame { get; set; }
        public int LastFrame { get; set; }
    }

    [DPComponent(ComponentType = typeof(DummyRCU), ReqVersion = 1, OverwritesInput = false)]
    public class DummyRCU : BasicDPComponent, IRCU
    {
        /// <summary>
        /// Built and filled in Initialize, then forwarded as a single object from DataComplete.
        /// </summary>
        private IVolume<ushort> _volume;

        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);

            var parameters = base.DeserializeParams<DummyRCUParams>(xmlConfig, true);

            _volume = new BasicVolume<ushort>(parameters.VolsizeX, parameters.VolsizeY, parameters.VolsizeZ, VolumeSliceOrientation.XY);

            if (parameters.ReadFromFiles)
            {
                for (int i = 0; i < _volume.VolSizeZ; i++)
                {
                    // Slice i is read from Prefix, then i padded to three digits, then ".dat"; for
                    // example, prefix "vol_" and i 42 give "vol_042.dat".
                    byte[] data = File.ReadAllBytes(string.Format("{0}{1:D3}.dat", parameters.Prefix, i));
                    var slice = _volume.GetSlice(i);

                    // Copies as many bytes as the file holds. A 512 x 512 slice takes 524,288
                    // bytes; a longer file makes BlockCopy throw, and a shorter one leaves the
                    // rest of the slice as it was.
                    Buffer.BlockCopy(data, 0, slice.Data, 0, data.Length);
                    // Each slice is marked as 12-bit data, in both branches.
                    slice.BitDepth = 12;
                }
            }
            else
            {
                //worst case random access
                ushort val = 0;
                // val is declared outside the slice loop, so the count runs on across slices
                // instead of restarting. As a ushort in an unchecked context it goes back to 0
                // after 65535, which happens four times per 512 x 512 slice.
                for (int z = 0; z < _volume.VolSizeZ; z++)
                {
                    var slice = _volume.GetSlice(z);

                    //data sink is X first than Y
                    int index = 0;
                    for (int y = 0; y < _volume.VolSizeY; y++)
                        for (int x = 0; x < _volume.VolSizeX; x++)
                        {
                            slice.Data[index] = val;
                            index++;
                            val++;
                        }
                    slice.BitDepth = 12;
                }
            }
            OnInitialized();
        }

        public override void Release()
        {
            OnReleased();
        }

        public override void Stop()
        {
            OnStopped();
        }

        public override void ProcessDataObject(IDPComponent caller, object dataObject)
        {
            // Inputs are ignored; the volume is only sent from DataComplete.
            return;
        }

        public override void DataComplete(IDPComponent caller)
        {
            if (IncrementDataCompleteAndCheckAllCompleted())
            {
                ForwardDataObject(_volume);
                ForwardDataComplete();
                OnDataCompleted();
            }
        }
    }


    [DPComponent(ComponentType = typeof(SimpleChunkDataSink), ReqVersion = 1, OverwritesInput = false)]
    public class SimpleChunkDataSink : BasicDPComponent<int>, IDataSink
    {
        /// <summary>
        /// Number of finished tasks, raised atomically in TaskComplete.
        /// </summary>
        private int _cnt;
        /// <summary>
        /// Capacity of each chunk in bytes.
        /// </summary>
        private int chunkSize = 15000000;
        private byte[] _chunk;
        /// <summary>
        /// Write position in _chunk, which is also the number of bytes filled so far.
        /// </summary>
        private int _chunkIndex;

        public override void Initialize(string name, XElement xmlConfig, DPMetaDataStorage globalMetaData)
        {
            base.Initialize(name, xmlConfig, globalMetaData);
            // Must run before any frame arrives, because ProcessImage reads _chunk.Length.
            ResetChunk();
            OnInitialized();
        }

        protected override void TaskComplete(int argument)
        {
            var cnt = Interlocked.Increment(ref _cnt);

            // Progress is measured against a fixed total of 5000, so 2500 finished frames shows as
            // halfway.
            OnProgress(cnt, 5000);
        }

        protected override void FinishProcessing()
        {
            try
            {
                // Waits for all queued frames, so the last chunk is sent only after every frame
                // has been copied in.
                TaskQ.WaitForFinish();
            }
            catch (AggregateException exc)
            {
                // After reporting the error the method returns, but the finally block below still
                // runs.
                OnError(exc, LogLevel.Error, GetTranslator().GENERAL_INTERNALERROR);
                return;
            }
            finally
            {
                // Runs on both the normal and the error path, so the partly filled last chunk is
                // passed on and completion is signalled either way.
                PassChunk();

                OnDataCompleted();
            }
        }

        public override void Release()
        {
            base.Release();
            OnReleased();
        }

        public override void ProcessDataObject(IDPComponent caller, object dataObject)
        {
            if (dataObject is IAjatFrame<ushort>)
            {
                TaskQ.Add(() => ProcessImage(dataObject as IAjatFrame<ushort>));
            }
            else
            {
                Logger.Debug("Data object is not of type IAjatFrame");
                return;
            }
        }

        /// <summary>
        /// Synchronized takes a lock on the instance for the whole call, so two ProcessImage calls
        /// never write into the chunk or move its position at the same time.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private int ProcessImage(IAjatFrame<ushort> ajatFrame)
        {
            // Frame size in bytes: a 64 x 1510 frame is 96,640 ushorts, which is 193,280 bytes.
            var imageLength = ajatFrame.Data.Length*sizeof (ushort);

            //Data does not fit in current chunk?
            if (imageLength + _chunkIndex > _chunk.Length)
            {
                // With 193,280-byte frames, 77 fit in a chunk (14,882,560 bytes); the 78th would
                // reach 15,075,840, so the full chunk is passed on and a new one started first.
                PassChunk();
                ResetChunk();
            }

            //Switch back to byte[] for using Buffer.BlockCopy
            Buffer.BlockCopy(ajatFrame.Data, 0, _chunk, _chunkIndex, imageLength);
            _chunkIndex += imageLength;

            // The frame index becomes the task result, and TaskComplete only counts it.
            return ajatFrame.Index;
        }

        private void PassChunk()
        {
            // Only the filled part of the chunk is passed on.
            Array.Resize(ref _chunk, _chunkIndex);
            // After the resize, _chunk refers to the array that was just passed on, so ResetChunk
            // has to run before more frames are written, as ProcessImage does.
            OnDataAvailable(_chunk, DataObjectResultType.IAjatFrame);
        }

        private void ResetChunk()
        {
            _chunkIndex = 0;
            // Each chunk is a new array, so a chunk that was passed on is never overwritten by
            // later frames.
            _chunk = new byte[chunkSize];
        }
    }
}

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Base.ComponentTypes;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Server.DPManager;
using Evvovik.DataProcessing.Tools.CommonUtils;
using Evvovik.DataProcessing.Tools.DATHandler;
using Evvovik.DataProcessing.Tools.DPMetaDataStorage;
using Evvovik.DataProcessing.Tools.SIMHandler;

namespace Evvovik.DataProcessing.Programs.QualityAssurance
{
    /// <summary>
    /// Quality Assurance Program Class
    /// </summary>
    public class QualityAssuranceProgram : QualityAssuranceDataContext
    {
        /// <summary>
        /// List with chain files
        /// </summary>
        private List<Tuple<string, string>> _chains;

        /// <summary>
        /// Progress of calculation
        /// </summary>
        private double _progress;

        /// <summary>
        /// Cancel token
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Cancel token
        /// </summary>
        private CancellationToken _token;

        /// <summary>
        /// List with all mtf values
        /// </summary>
        private List<float> _mtf;

        /// <summary>
        /// List with the freuqencies for those MTFs
        /// </summary>
        private List<float> _freqSamp;

        /// <summary>
        /// mtf10 value
        /// </summary>
        private double _mtf10;

        /// <summary>
        /// The mtf10 lower limit
        /// </summary>
        private double _mtf10LowerLimit;

        /// <summary>
        /// mtf50 value
        /// </summary>
        private double _mtf50;

        /// <summary>
        /// The noise value
        /// </summary>
        private double _noise;

        /// <summary>
        /// The noise upper limit
        /// </summary>
        private double _noiseUpperLimit;

        /// <summary>
        /// Calculated contrast scale
        /// </summary>
        private double _contrastScale;

        /// <summary>
        /// Mean CT Value
        /// </summary>
        private double _meanCT;

        /// <summary>
        /// Specifies the device which should be used for qa
        /// </summary>
        private Device _selectedDevice;

        /// <summary>
        /// Instance of volume
        /// </summary>
        private IDPDataObject _volume;

        /// <summary>
        /// Instance of data-container
        /// </summary>
        private DataContainerEntry _dce;

        /// <summary>
        /// Projection image instance
        /// </summary>
        private BasicProjectionImage<ushort> _projectionImage;

        /// <summary>
        /// DataProcessingManager instance
        /// </summary>
        private DPManager _dpManager;

        /// <summary>
        /// If true an error occured while processing
        /// </summary>
        private bool _errorOccurred;

        /// <summary>
        /// If true, a new recon will be started to regenerate raw data if the volume has been given as a sim file
        /// </summary>
        private bool _reconstructOPSLData;

        /// <summary>
        /// Reset event
        /// </summary>
        private AutoResetEvent _waitHandleReleased;

        /// <summary>
        /// Reset event
        /// </summary>
        private AutoResetEvent _waitHandle;

        /// <summary>
        /// input path
        /// </summary>
        private string _inPath = string.Empty;

        /// <summary>
        /// output path
        /// </summary>
        private string _outPath = string.Empty;

        /// <summary>
        /// User name who is starting the program
        /// </summary>
        private string _user = string.Empty;

        /// <summary>
        /// Lab of the user
        /// </summary>
        private string _lab = string.Empty;

        /// <summary>
        /// Device serial number
        /// </summary>
        private string _sn = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="QualityAssuranceProgram" /> class.
        /// </summary>
        public QualityAssuranceProgram()
        {
            // config
            var pluginsDir = ConfigurationManager.AppSettings["plugindir"];
            var configFilesDir = ConfigurationManager.AppSettings["configfilesdir"];
            OutputPath = ConfigurationManager.AppSettings["outputdir"];
            InputPath = ConfigurationManager.AppSettings["inputdir"];
            var acqsrvPath = ConfigurationManager.AppSettings["acqsrvdir"];
            var deviceString = ConfigurationManager.AppSettings["device"];
            User = ConfigurationManager.AppSettings["user"];
            Lab = ConfigurationManager.AppSettings["lab"];
            SerialNumber = ConfigurationManager.AppSettings["sn"];
            // The comparison is ordinal and case-sensitive, so only the exact text "true" turns
            // reconstruction on.
            ReconstructOPSLData = string.Equals(ConfigurationManager.AppSettings["reconstructOPSLData"], "true");
            MTF10LowerLimit = Convert.ToDouble(ConfigurationManager.AppSettings["MTF10LowerLimit"]);
            NoiseUpperLimit = Convert.ToDouble(ConfigurationManager.AppSettings["NoiseUpperLimit"]);

            // use release node in chainfiles
            Environment.SetEnvironmentVariable("QualityAssuranceConfiguration", "release");

            // expand environment variables in paths
            pluginsDir = Environment.ExpandEnvironmentVariables(pluginsDir);
            configFilesDir = Environment.ExpandEnvironmentVariables(configFilesDir);

            if (!string.IsNullOrEmpty(pluginsDir))
            {
                if (Directory.Exists(pluginsDir))
                {
                    PluginsDir = pluginsDir;
                }
                else
                {
                    throw new DirectoryNotFoundException(pluginsDir);
                }
            }

            if (!string.IsNullOrEmpty(configFilesDir))
            {
                if (Directory.Exists(configFilesDir))
                {
                    ConfigFilesDir = configFilesDir;
                }
                else
                {
                    throw new DirectoryNotFoundException(configFilesDir);
                }
            }

            // check outpath write permission. Otherwise use temporary directory
            if (!HasFolderWritePermission(OutputPath))
            {
                var msg = string.Format("The folder {0} has insufficient user rights. The temp folder {1} is used to store the quality assurance reports.", OutputPath, Path.GetTempPath());
                MessageBox.Show(msg, "Quality Assurance Tool", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                OutputPath = Path.GetTempPath();
                // GetTempPath ends with a separator, so appending the name gives a subfolder of
                // the temp folder.
                OutputPath += "QualityAssurance";
            }

            // From here on, number formatting and parsing on every thread use the invariant
            // culture, so report values get a "." as the decimal separator.
            var invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = invariantCulture;
            Thread.CurrentThread.CurrentCulture = invariantCulture;

            // Ensure passive wait policy for processing
            MiscStaticTools.SetOmpWaitPolicyPassive();

            // deviceString is read from config without a null check, so a missing "device" key
            // throws here rather than falling back to OPSL.
            if (deviceString.Equals("OPSL"))
            {
                SelectedDevice = Device.OPSL;
            }
            else if (deviceString.Equals("GAX9"))
            {
                SelectedDevice = Device.GAX9;
            }
            else if (deviceString.Equals("XG3D"))
            {
                SelectedDevice = Device.XG3D;
            }
            else
            {
                RaiseMessage("Config file contains an unsupported device string. Choose default: OPSL", LogLevel.Warning);
                SelectedDevice = Device.OPSL;
            }

            // set input path to last data container of acquisition server
            if (acqsrvPath != string.Empty)
            {
                XDocument svrConfig = null;
                if (SelectedDevice == Device.OPSL)
                {
                    if (File.Exists(Path.Combine(acqsrvPath, "Config\\Config.xml")))
                    {
                        svrConfig = XDocument.Load(Path.Combine(acqsrvPath, "Config\\Config.xml"));
                    }
                }
                else
                {
                    if (File.Exists(Path.Combine(acqsrvPath, "Configuration\\NGImagingServer.config.xml")))
                    {
                        svrConfig = XDocument.Load(Path.Combine(acqsrvPath, "Configuration\\NGImagingServer.config.xml"));
                    }
                }

                if (svrConfig != null)
                {
                    var dirStr = string.Empty;
                    try
                    {
                        if (SelectedDevice == Device.OPSL)
                        {
                            dirStr = svrConfig.Element("CONFIG").Element("DATACONTAINER").Attribute("path").Value;
                        }
                        else
                        {
                            var appSettings = svrConfig.Element("appSettings").Descendants("add")
                                             .Select(x => new Tuple<string, string>(x.Attribute("key").Value, x.Attribute("value").Value))
                                             .ToList();
                            foreach (Tuple<string, string> d in appSettings)
                            {
                                if (d.Item1.Equals("DataContainersRootPath"))
                                {
                                    dirStr = d.Item2;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        RaiseMessage(string.Format("Could not find datacontainer path in acquisition server configuration xml. Take default path. Error: {0}", exc.Message), LogLevel.Warning);
                        // InputPath keeps its config value when the XML has no container path. The
                        // same happens when the path found does not exist or has no subfolders.
                        InputPath = ConfigurationManager.AppSettings["inputdir"];
                    }

                    if (!string.IsNullOrEmpty(dirStr) && Directory.Exists(dirStr))
                    {
                        DirectoryInfo di = new DirectoryInfo(dirStr);
                        DirectoryInfo[] directories = di.GetDirectories();
                        if (directories.Length > 0)
                        {
                            // The newest container is picked by name order, which assumes that
                            // subfolder names sort by time.
                            DirectoryInfo[] sortedDir = directories.OrderBy(f => f.Name).ToArray();
                            InputPath = sortedDir.Last().FullName;
                        }
                    }
                }
            }
            else
            {
                RaiseMessage(string.Format("There is no path defined for the acquisition server. Take default input path."), LogLevel.Warning);
                InputPath = ConfigurationManager.AppSettings["inputdir"];
            }

            DataContainer = null;
            Volume = null;
            ProjectionImage = null;
            _cts = new CancellationTokenSource();
            _token = _cts.Token;
            _waitHandleReleased = new AutoResetEvent(false);
            _waitHandle = new AutoResetEvent(false);
            RaiseMessage(string.Format("QA-Tool Version: {0}", Assembly.GetExecutingAssembly().GetName().Version), LogLevel.Info);
        }

        /// <summary>
        /// Gets or sets Reset Event
        /// </summary>
        public AutoResetEvent WaitHandle
        {
            get { return _waitHandleReleased; }
            set { _waitHandleReleased = value; }
        }

        /// <summary>
        /// Gets or sets NoiseUpperLimit
        /// </summary>
        public double NoiseUpperLimit
        {
            get { return _noiseUpperLimit; }
            set { _noiseUpperLimit = value; }
        }

        /// <summary>
        /// Gets or sets MTF10LowerLimit
        /// </summary>
        public double MTF10LowerLimit
        {
            get { return _mtf10LowerLimit; }
            set { _mtf10LowerLimit = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether OPSL volumes are reconstructed from raw data
        /// </summary>
        public bool ReconstructOPSLData
        {
            get { return _reconstructOPSLData; }
            set { _reconstructOPSLData = value; }
        }

        /// <summary>
        /// Gets or sets the device whose volumes should be processed
        /// </summary>
        public Device SelectedDevice
        {
            get { return _selectedDevice; }
            set { _selectedDevice = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether an error occured while processing
        /// </summary>
        public bool ErrorOccured
        {
            get { return _errorOccurred; }
            set { _errorOccurred = value; }
        }

        /// <summary>
        /// Gets or sets instance of projection image
        /// </summary>
        public BasicProjectionImage<ushort> ProjectionImage
        {
            get { return _projectionImage; }
            set { _projectionImage = value; }
        }

        /// <summary>
        /// Gets or sets the volume
        /// </summary>
        public IDPDataObject Volume
        {
            get { return _volume; }
            set { _volume = value; }
        }

        /// <summary>
        /// Gets or sets instance of data-container
        /// </summary>
        public DataContainerEntry DataContainer
        {
            get { return _dce; }
            set { _dce = value; }
        }

        /// <summary>
        /// Gets or sets list of chain files
        /// </summary>
        public List<Tuple<string, string>> Chains
        {
            get { return _chains; }
            set { _chains = value; }
        }

        /// <summary>
        /// Gets or sets list of mtf values
        /// </summary>
        public List<float> Mtf
        {
            get { return _mtf; }
            set { _mtf = value; }
        }

        /// <summary>
        /// Gets or sets list of frequency samples
        /// </summary>
        public List<float> FreqSamp
        {
            get { return _freqSamp; }
            set { _freqSamp = value; }
        }

        /// <summary>
        /// Gets or sets mtf10 value
        /// </summary>
        public double Mtf10
        {
            get { return _mtf10; }
            set { _mtf10 = value; }
        }

        /// <summary>
        /// Gets or sets mtf50 value
        /// </summary>
        public double Mtf50
        {
            get { return _mtf50; }
            set { _mtf50 = value; }
        }

        /// <summary>
        /// Gets or sets noise value
        /// </summary>
        public double Noise
        {
            get { return _noise; }
            set { _noise = value; }
        }

        /// <summary>
        /// Gets or sets contrast scale
        /// </summary>
        public double ContrastScale
        {
            get { return _contrastScale; }
            set { _contrastScale = value; }
        }

        /// <summary>
        /// Gets or sets mean ct
        /// </summary>
        public double MeanCT
        {
            get { return _meanCT; }
            set { _meanCT = value; }
        }

        /// <summary>
        /// Gets or sets progress of calculation
        /// </summary>
        public double Progress
        {
            get { return _progress; }
            set
            {
                _progress = value;
                RaisePropertyChanged("Progress");
            }
        }

        /// <summary>
        /// Gets or sets input path
        /// </summary>
        public string InputPath
        {
            get { return _inPath; }
            set
            {
                _inPath = value;
                RaisePropertyChanged("InputPath");
            }
        }

        /// <summary>
        /// Gets or sets output path
        /// </summary>
        public string OutputPath
        {
            get { return _outPath; }
            set
            {
                _outPath = value;
                RaisePropertyChanged("OutputPath");
            }
        }

        /// <summary>
        /// Gets or sets user name string. Which is shown in the pdf-file
        /// </summary>
        public string User
        {
            get { return _user; }
            set { _user = value; }
        }

        /// <summary>
        /// Gets or sets lab string. Which is shown in the pdf-file
        /// </summary>
        public string Lab
        {
            get { return _lab; }
            set { _lab = value; }
        }

        /// <summary>
        /// Gets or sets serial number string. Which is shown in the pdf-file
        /// </summary>
        public string SerialNumber
        {
            get { return _sn; }
            set { _sn = value; }
        }

        /// <summary>
        /// Gets or sets path to recon chains
        /// </summary>
        public string PluginsDir { get; set; }

        /// <summary>
        /// Gets or sets path to config files
        /// </summary>
        public string ConfigFilesDir { get; set; }

        /// <summary>
        /// Release all resources
        /// </summary>
        public void Close()
        {
            Stop();
            CloseLogger();
        }

        /// <summary>
        /// Stop calculation and release component
        /// </summary>
        public void Stop()
        {
            if (_dpManager != null)
            {
                // Cancelling the token only affects tasks not yet started. The chain that is
                // running is stopped by Stop() below.
                _cts.Cancel();
                try
                {
                    _dpManager.Stop().Wait();
                }
                catch (Exception e)
                {
                    RaiseMessage("Error during Stop: " + e.Message, LogLevel.Error);
                }
                finally
                {
                    // The manager is released and cleared even when Stop fails, so calling this
                    // method again does nothing.
                    _dpManager.ReleaseBlocking();
                    _dpManager = null;
                }
            }
        }

        /// <summary>
        /// Stop calculation and clear instances
        /// </summary>
        public void Clear()
        {
            _progress = 0;
            if (_mtf != null)
            {
                _mtf.Clear();
            }

            if (_freqSamp != null)
            {
                _freqSamp.Clear();
            }

            _mtf10 = 0;
            _mtf50 = 0;
            _noise = 0;
            _contrastScale = 0;
            _meanCT = 0;
            _volume = null;
            _dce = null;
            // The manager reference is dropped without being stopped or released, so Stop should
            // be called first when a chain may still be running.
            _dpManager = null;
            _errorOccurred = false;
        }

        /// <summary>
        /// Sets output path. If the path that is given by a user is not existing, a new directory is created
        /// </summary>
        /// <param name="path">Input path</param>
        /// <returns>Path</returns>
        public string SetOutputPath(string path)
        {
            string directory = path;

            if (!Directory.Exists(directory))
            {
                try
                {
                    DirectoryInfo di = Directory.CreateDirectory(directory);
                    RaiseMessage(string.Format("Successfully created output directory {0}", di.FullName), LogLevel.Info);
                    // The free-space check runs only when the folder has just been created. Below
                    // 3.8 GB (free bytes divided by 1024^3) an empty string is returned, and
                    // OutputPath stays unchanged.
                    double freeGigabytes = DiskSpace.GetDiskFreeSpaceFreeBytesAvailableToCaller(di.FullName);
                    freeGigabytes /= 1024.0 * 1024 * 1024;
                    const double minDiskSpaceLimit = 3.8; // in GB
                    if (freeGigabytes < minDiskSpaceLimit)
                    {
                        RaiseMessage(string.Format("Only {0} GB space avail, not proceeding", freeGigabytes), LogLevel.Error);
                        return string.Empty;
                    }
                }
                catch (Exception exc)
                {
                    RaiseMessage(exc.Message, LogLevel.Error);
                    return string.Empty;
                }
            }

            OutputPath = directory;
            return directory;
        }

        /// <summary>
        /// Runs one quality assurance processing step.
        /// An instance of DPManager is set and the volume is transfered to this instance
        /// </summary>
        /// <returns>Asynchronous task</returns>
        public async Task Run()
        {
            // A token cancelled by Stop is replaced, so that this run starts.
            _cts = new CancellationTokenSource();
            _token = _cts.Token;

            // chain for the reconstruction from raw data
            var rcu2dChain = ReadChainFile("chainfileRCU");
            Chains = new List<Tuple<string, string>>();
            Chains.Add(new Tuple<string, string>("RCU", rcu2dChain));

            // Set Input Data
            if (!SetData(InputPath))
            {
                RaiseMessage(string.Format("An error occurred during reading {0}. Probably, the directory does not contain any data-container.", InputPath), LogLevel.Error);
                ErrorOccured = true;
                string msg = string.Format("Data could not be loaded. Please make sure that the folder {0} contains a valid data container.", InputPath);
                MessageBox.Show(msg, "Quality Assurance Tool", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // set QualityAssessment3D chain file
            string chain = string.Empty;
            if (SelectedDevice == Device.GAX9)
            {
                chain = ReadChainFile("chainfileNoRCUFDAGAX9");
            }
            else if (SelectedDevice == Device.XG3D)
            {
                chain = ReadChainFile("chainfileNoRCUFDAXG3D");
            }
            else
            {
                chain = ReadChainFile("chainfileNoRCUFDA");
            }

            Chains.Add(new Tuple<string, string>("Quality", chain));

            // Create a directory which is used for output if it is not existing
            if (SetOutputPath(OutputPath) == string.Empty)
            {
                ErrorOccured = true;
                return;
            }

            // start quality assessment if a proper datacontainer is given
            if (DataContainer != null)
            {
                await Task.Run(() => ProcessDataContainer(DataContainer), _token);
            }
            else if (Volume != null)
            {
                await Task.Run(() => ProcessVolume(), _token);
            }

            // notify that the data container may have changed
            RaisePropertyChanged("DataContainer");
        }

        /// <summary>
        /// Sets data container
        /// </summary>
        /// <param name="path">Path where data container can be found</param>
        /// <returns>Returns true if it is possible to set the data</returns>
        private bool SetData(string path)
        {
            // The previous cursor is saved so that it is restored even when loading throws.
            Cursor cursor = Mouse.OverrideCursor;
            bool success = true;

            try
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                if (SelectedDevice == Device.OPSL)
                {
                    success = GetOPSLData(ref path);
                }
                else if (SelectedDevice == Device.XG3D)
                {
                    success = GetXG3DData(ref path);
                }
                else if (SelectedDevice == Device.GAX9)
                {
                    success = GetGax9Data(ref path);
                }
                else
                {
                    RaiseMessage("Unsupported x-ray device.", LogLevel.Error);
                    success = false;
                }
            }
            catch (Exception exc)
            {
                RaiseMessage(exc.Message, LogLevel.Error);
                success = false;
            }
            finally
            {
                Mouse.OverrideCursor = cursor;
            }

            if (success)
            {
                RaiseMessage(string.Format("Using {0} as input data", path), LogLevel.Info);
                RaisePropertyChanged("DataContainer");
            }

            return success;
        }

        /// <summary>
        /// Tries to get the gax9 volume at the given path
        /// </summary>
        /// <param name="path">Input path</param>
        /// <returns>True if matching volume has been found</returns>
        private bool GetGax9Data(ref string path)
        {
            bool success = true;

            try
            {
                DATReader reader = new DATReader(ref path);
                this.Volume = reader.Volume;
                if (Volume == null)
                {
                    success = false;
                }
            }
            catch (Exception)
            {
                success = false;
            }
            
            return success;
        }

        /// <summary>
        /// Tries to get the xg3d volume at the given path
        /// </summary>
        /// <param name="path">Input path</param>
        /// <returns>True if matching volume has been found</returns>
        private bool GetXG3DData(ref string path)
        {
            bool success = true;

            try
            {
                DATReader reader = new DATReader(ref path);
                this.Volume = reader.Volume;
                if (Volume == null)
                {
                    success = false;
                }
            }
            catch (Exception)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Tries to get the opslVolume at the given path
        /// </summary>
        /// <param name="path">Input path</param>
        /// <returns>True if matching volume has been found</returns>
        private bool GetOPSLData(ref string path)
        {
            // Load the volume from a sim file
            if (!this.ReconstructOPSLData)
            {
                FileAttributes attr = File.GetAttributes(path);

                if (attr.HasFlag(FileAttributes.Directory))
                {
                    // in case of a directory which is given as path we search for the right subdirectory named _corr
                    // if there is no _corr directory available, search for file called Volume<*>.sim
                    string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
                    int count = 0;
                    foreach (string file in files)
                    {
                        // Every file that matches overwrites path, so when several match the last
                        // one in enumeration order is used. count only records whether any match
                        // was found.
                        if (file.Contains("Volume") && file.Contains("sim") && file.Contains("corr"))
                        {
                            path = file;
                            count++;
                        }
                    }

                    // When no match is found in either pass, path still names the directory, and
                    // File.ReadAllBytes below throws. SetData catches that and reports the
                    // failure.
                    if (count == 0)
                    {
                        RaiseMessage(string.Format("Did not find any volume which is stored in a _corr-subdirectory. Try to find a volume somewhere else."), LogLevel.Info);
                        foreach (string file in files)
                        {
                            if (file.Contains("Volume") && file.Contains("sim"))
                            {
                                path = file;
                                count++;
                            }
                        }
                    }
                }

                byte[] contents = File.ReadAllBytes(path);
                SIMReader reader = new SIMReader(contents);

                 // Get the first image in a sim-file. This one is stored inside MetaInformation as well
                 // This one has the same type as the volume. So we have to check its type.
                var simimage = reader.GetPart(0);
                int bitdepth = simimage.BitDepth;

                // The bit depth of the first part decides the pixel type: 12 loads ushort and 16
                // loads float. Any other value leaves Volume unset, and the null check below then
                // fails the load.
                if (bitdepth == 12)
                {
                    Volume = SIMReader.GetVolume<ushort>(path, null);
                }
                else if (bitdepth == 16)
                {
                    Volume = SIMReader.GetVolume<float>(path, null);
                }
                else
                {
                    RaiseMessage(string.Format("Unsupported volume type."), LogLevel.Error);
                }

                if (Volume == null)
                {
                    RaiseMessage(string.Format("Could not load volume {0}. Please check if the volume is a proper sim-file.", path), LogLevel.Error);
                    return false;
                }
            }
            else
            {
                // Reconstruct volumes from raw data as it is required by FDA
                List<DataContainerEntry> list = DataContainerEntry.GetEntriesRecursive(path, this.Chains[0]);
                int count = list.Count;
                // Exactly one container is accepted. More than one fails the call here, and zero
                // fails it after the loop.
                if (count > 1)
                {
                    RaiseMessage(string.Format("{0} contains more than one data container. Please choose a directory conatining only one data container.", path), LogLevel.Error);
                    return false;
                }

                foreach (DataContainerEntry dce in list)
                {
                    this.DataContainer = dce;
                }

                if (count == 0)
                {
                    RaiseMessage(string.Format("No DSs found in {0}", path), LogLevel.Error);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets up the data processing
        /// </summary>
        /// <param name="waitHandle">Reset event</param>
        /// <param name="waitHandleReleased">Reset event</param>
        /// <param name="prereqs">List with metadata</param>
        private void DpManagerSetup(AutoResetEvent waitHandle, AutoResetEvent waitHandleReleased, List<PrereqEntry> prereqs)
        {
            double lastProgress = 0;
            string outpath = this.OutputPath;

            // An empty output path skips creating the manager, and the caller's next use of
            // _dpManager then fails on null.
            if (outpath == string.Empty)
            {
                RaiseMessage("Outpath should not be empty", LogLevel.Error);
                return;
            }

            this._dpManager = new DPManager(false, true);
            _dpManager.ImageReorderActive = false;
            _dpManager.ChainBuilder.CatalogPath = this.PluginsDir;

            if (prereqs != null)
            {
                foreach (PrereqEntry prereq in prereqs)
                {
                    RaiseMessage(string.Format("Set Prerequisite {0} to MetaData", prereq.Name), LogLevel.Debug);
                    _dpManager.GlobalMetaData.SetMetaData(prereq.Name, prereq.Data, true);
                }
            }

            else
            {
                // Without calibration prerequisites, a minimal end-of-recording blob with
                // TerminationState 0 is set so that components reading the dose status still find
                // it.
                byte[] initialDoseStatusData = Encoding.UTF8.GetBytes(
                                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                " <IMAGEDESCRIPTION>" +
                                " <VERSION>1.0</VERSION>" +
                                " <GENERAL>" +
                                " </GENERAL>" +
                                " <IMAGE/>" +
                                " <DOSE>" +
                                " <TerminationState>0</TerminationState>" +
                                " </DOSE>" +
                                " </IMAGEDESCRIPTION>");

                // Init Global MetaData (e.g. needed for Histogram Dose in DoseCalculationComponent)
                _dpManager.GlobalMetaData.SetMetaData("RecordingDataEndBlob", initialDoseStatusData, true);
            }

            _dpManager.GlobalMetaData.SetMetaData("baseDirectory", OutputPath, true);

            // Create Projection image if it is null
            if (this.ProjectionImage == null)
            {
                // This is a zero-filled placeholder of fixed size, used when no projection image
                // came from a reconstruction.
                this.ProjectionImage = new BasicProjectionImage<ushort>(662, 672);
                Parallel.For(0, this.ProjectionImage.Data.Length, i => this.ProjectionImage.Data[i] = 0);
            }

            _errorOccurred = false;
            IDPStatusHandler statusHandler = _dpManager.GetStatusHandler();

            statusHandler.AllInitialized += delegate (object s, EventArgs e)
            {
                this.RaiseMessage("All Initialized", LogLevel.Info);
                waitHandle.Set();
            };

            // Update the progress and log it in steps of one percent
            statusHandler.TotalProgress += delegate (object s, Evvovik.DataProcessing.Server.DPManager.StatusHandlerTypes.OnTotalProgressEventArgs p)
            {
                // The manager reports progress as a fraction, and the UI shows it as a percentage.
                // For example, 0.25 becomes 25.
                Progress = p.Progress * 100;
                RaisePropertyChanged("Progress");

                // The difference is measured on the 0..1 scale, so a log entry is written each
                // time progress has grown by more than 0.01. For example, 0.105 is logged after
                // 0.09, but 0.099 is not.
                if (p.Progress - lastProgress > 0.01)
                {
                    this.RaiseMessage(string.Format("Progress: {0}", p.Progress), LogLevel.Info);
                    lastProgress = p.Progress;
                }
            };

            // Info when we received an DataComplete Flag
            statusHandler.AllDataComplete += delegate (object s, EventArgs e)
            {
                this.RaiseMessage("All Data Complete", LogLevel.Info);
                waitHandle.Set();
            };

            // Info when we received an Release Flag
            statusHandler.AllReleased += delegate (object s, EventArgs e)
            {
                this.RaiseMessage("All Released", LogLevel.Info);
                waitHandleReleased.Set();
            };

            // If we receive an error, stop the process and show error to console
            statusHandler.Error += delegate (object s, Evvovik.DataProcessing.Server.DPManager.StatusHandlerTypes.OnErrorHandlerEventArgs e)
            {
                this._errorOccurred = true;
                this.RaiseMessage(e.Exception + "\n" + e.AdditionalInformation, LogLevel.Error);
                waitHandle.Set();
            };

            statusHandler.Warning += delegate (object s, Evvovik.DataProcessing.Server.DPManager.StatusHandlerTypes.OnErrorHandlerEventArgs e)
            {
                this.RaiseMessage(e.Exception + "\n" + e.AdditionalInformation, LogLevel.Warning);
            };

            // If we receive new data, save it to disk
            statusHandler.NewData += delegate (object s, DataAvailableEventArguments d)
            {
                this.RaiseMessage(string.Format("New data received: {0}", d.UID), LogLevel.Info);

                // outpath was checked against an empty string at the start of the setup, and it is
                // captured in this handler, so later changes to OutputPath do not move these
                // files.
                if (outpath != null)
                {
                    try
                    {
                        string file = Path.Combine(outpath, d.UID);
                        File.WriteAllBytes(file, d.DataBytes);
                    }
                    catch (Exception exc)
                    {
                        this.RaiseMessage(string.Format("Data {0} is not serializable. Warning: {1}", d.DataObject.ToString(), exc), LogLevel.Warning);
                    }
                }
                
                // store the projection image in case the volume is reconstructed from sim file and not from raw data. Then we need the norm images
                if (d.DataObject.ToString().Contains("BasicProjectionImage"))
                {
                    try
                    {
                        // The type is detected from the ToString text, and the cast is wrapped so
                        // that a projection image of a different pixel type is logged as a warning
                        // and does not break the event.
                        this.ProjectionImage = (BasicProjectionImage<ushort>)d.DataObject;
                    }
                    catch (Exception ex)
                    {
                        this.RaiseMessage(string.Format("Could not receive projection image. Error: {0}", ex), LogLevel.Warning);
                    }
                }

                // Any data object whose ToString text contains "Volume" replaces the current
                // volume, so the volume from the reconstruction chain is what the quality chain
                // later receives.
                if (d.DataObject.ToString().Contains("Volume"))
                {
                    try
                    {
                        this.Volume = (IDPDataObject)d.DataObject;
                    }
                    catch (Exception ex)
                    {
                        this.RaiseMessage(string.Format("Could not receive volume. Error: {0}", ex), LogLevel.Warning);
                    }
                }

                if (d.UID.Contains("XMLDocument"))
                { // This is the result xml document
                    try
                    {
                        // The result blob is recognised only by its UID containing "XMLDocument";
                        // any exception while reading it is logged at Info level, so the MTF,
                        // noise and CT properties keep their previous values.
                        QualityCheckEvvovik3DRecoResultFDA qualityResult = XmlHelper<QualityCheckEvvovik3DRecoResultFDA>.DeserializeFromBlob(d.DataBytes);
                        this.Mtf = qualityResult.MTF;
                        this.FreqSamp = qualityResult.FreqSamp;
                        this.Mtf10 = qualityResult.MTF10QualityParam.Value.Value;
                        this.Mtf50 = qualityResult.MTF50QualityParam.Value.Value;
                        this.Noise = qualityResult.NoiseQualityParam.Value.Value;

                        // NaN or infinite noise is stored as -1 so that the report shows a fixed
                        // marker instead of a non-number; the contrast scale below follows the
                        // same rule.
                        if (double.IsNaN(this.Noise) || double.IsInfinity(this.Noise))
                        {
                            this.Noise = -1;
                        }

                        this.ContrastScale = qualityResult.ContrastScaleQualityParam.Value.Value;
                        if (double.IsNaN(this.ContrastScale) || double.IsInfinity(this.ContrastScale))
                        {
                            this.ContrastScale = -1;
                        }

                        this.MeanCT = qualityResult.MeanRefMaterial1Param.Value.Value;
                    }
                    catch (Exception exc)
                    {
                        this.RaiseMessage(string.Format("An exception occurred: {0}", exc), LogLevel.Info);
                    }
                }
                // The data object is deleted only after it has been written to disk and copied
                // into the properties above, so every use of d must stay before this call.
                statusHandler.DeleteDataObject(d.UID);
            };

            // Disk space is checked only in SetOutputPath, and only when the output folder is
            // created there.
            _dpManager.RessourceChecker.CheckDiskSpaceActive = false;

            // An Error event can only arrive here if it fired during setup. In that case the
            // manager is released and dropped, and the caller's following Initialize call would
            // meet a null _dpManager.
            if (_errorOccurred)
            {
                this.RaiseMessage("An Error occurred after sending Initialize, releasing", LogLevel.Fatal);
                _dpManager.Release();
                waitHandleReleased.WaitOne();
                _dpManager = null;
                this.RaiseMessage("All released", LogLevel.Info);
            }
        }

        /// <summary>
        /// Processes the quality assessment
        /// </summary>
        private void ProcessVolume()
        {
            ProcessQualityCheck(this._waitHandle, this._waitHandleReleased);
        }

        /// <summary>
        /// Processes the quality assessment
        /// </summary>
        /// <param name="dce">Instance of data container</param>
        private void ProcessDataContainer(DataContainerEntry dce)
        {
            // The reconstruction must finish before the quality chain runs, because the quality
            // chain uses the Volume and ProjectionImage that the NewData handler stored during
            // reconstruction.
            GenerateVolume(dce, this._waitHandle, this._waitHandleReleased);
            if (this._errorOccurred)
            {
                return;
            }

            ProcessQualityCheck(this._waitHandle, this._waitHandleReleased);
            // The first result file found in the output folder is passed on, or null when there is
            // none. Enumeration order is not sorted, so with several result files the choice is
            // not fixed.
            var files = Directory.EnumerateFiles(this.OutputPath, "21CFR102033_RESULTS_*.xml");

            dce.UpdateQualityResult(files.DefaultIfEmpty(null).First());
        }

        /// <summary>
        /// Quality assessment on volume
        /// </summary>
        /// <param name="waitHandle">Reset event</param>
        /// <param name="waitHandleReleased">Reset event</param>
        private void ProcessQualityCheck(AutoResetEvent waitHandle, AutoResetEvent waitHandleReleased)
        {
            // find the quality chain
            bool hasQualityCheckFDAField = false;
            string uid = string.Empty;
            string chainfile = string.Empty;
            // The "Quality" entry is added by Run after SetData, so this method works only after
            // Run has built the chain list.
            foreach (Tuple<string, string> chainEntry in this._chains)
            {
                if (chainEntry.Item1.Equals("Quality"))
                {
                    uid = chainEntry.Item1;
                    chainfile = chainEntry.Item2;
                    hasQualityCheckFDAField = true;
                    break;
                }
            }

            if (!hasQualityCheckFDAField)
            {
                this.RaiseMessage("Chain not found", LogLevel.Error);
                return;
            }

            this.DpManagerSetup(waitHandle, waitHandleReleased, null);
            DPFileOrder order = new DPFileOrder(uid, chainfile, false);

            this._dpManager.Initialize(order);
            // The same handle is set by AllInitialized, AllDataComplete and Error, so after this
            // wait _errorOccurred has to be checked to tell which of them happened.
            waitHandle.WaitOne();

            this.RaiseMessage("All initialized", LogLevel.Info);

            if (this._errorOccurred)
            {
                this.RaiseMessage("An Error occurred after sending Initialize, releasing", LogLevel.Fatal);
                _dpManager.Release();
                waitHandleReleased.WaitOne();
                _dpManager = null;
                this.RaiseMessage("All released", LogLevel.Info);
                return;
            }

            // The volume must be sent before the projection image and both before DataComplete.
            // The projection image is the one received from the reconstruction chain, or otherwise
            // the zero-filled image made in DpManagerSetup.
            _dpManager.ProcessDataObject(this.Volume);
            _dpManager.ProcessDataObject(this.ProjectionImage);
            _dpManager.DataComplete();
            // This wait ends on AllDataComplete or on Error. The Error handler sets _errorOccurred
            // before it sets the handle, so the check below sees the flag.
            waitHandle.WaitOne();

            if (_errorOccurred)
            {
                this.RaiseMessage("An error occurred after sending DataComplete, Stopping", LogLevel.Fatal);
                // After a processing error the chain is stopped first and released after that, and
                // the wait for AllReleased keeps _dpManager from being cleared while the release
                // is still running.
                _dpManager.Stop().Wait();
                this.RaiseMessage("All Stopped", LogLevel.Info);
                _dpManager.Release();
                waitHandleReleased.WaitOne();
                _dpManager = null;
                this.RaiseMessage("All Released", LogLevel.Info);
                return;
            }

            this.RaiseMessage("Sending Release", LogLevel.Info);
            _dpManager.Release();
            waitHandleReleased.WaitOne();
            // Clearing these makes the next run either create a fresh zero projection image or
            // take one from the reconstruction chain, so an image from an earlier run is never
            // reused.
            ProjectionImage = null;
            Volume = null;
            _dpManager = null;
        }

        /// <summary>
        /// Generates volume out of data container
        /// </summary>
        /// <param name="dce">Data container</param>
        /// <param name="waitHandle">Reset event</param>
        /// <param name="waitHandleReleased">Reset event</param>
        private void GenerateVolume(DataContainerEntry dce, AutoResetEvent waitHandle, AutoResetEvent waitHandleReleased)
        {
            // prepare metadata
            List<PrereqEntry> prereqs;
            this.SetupPreReqs(dce, out prereqs);
            this.DpManagerSetup(waitHandle, waitHandleReleased, prereqs);

            // Process the data
            string uid = string.Empty;
            // This value is replaced whenever an "RCU" entry exists. When there is none, the
            // method returns before using it.
            string chain = Path.Combine(dce.GetCorrPath(), uid);
            bool hasValue = false;
            foreach (Tuple<string, string> chainEntry in this._chains)
            {
                if (chainEntry.Item1.Equals("RCU"))
                {
                    uid = chainEntry.Item1;
                    chain = chainEntry.Item2;
                    hasValue = true;
                    break;
                }
            }

            if (!hasValue)
            {
                this.RaiseMessage("Chain not found", LogLevel.Error);
                return;
            }

            DPFileOrder order = new DPFileOrder(uid, chain, false);
            this._dpManager.Initialize(order);
            waitHandle.WaitOne();

            this.RaiseMessage("All initialized", LogLevel.Info);

            if (this._errorOccurred)
            {
                this.RaiseMessage("An Error occurred after sending Initialize, releasing", LogLevel.Fatal);
                this._dpManager.Release();
                waitHandleReleased.WaitOne();
                _dpManager = null;
                this.RaiseMessage("All released", LogLevel.Info);
                return;
            }

            // Data files that are missing are skipped with a warning rather than stopping the run,
            // so reconstruction goes on with the packages that are present.
            foreach (var file in dce.GetDataFiles())
            {
                if (File.Exists(file))
                {
                    var data = File.ReadAllBytes(file);
                    this.RaiseMessage(string.Format("Added file {0}", file), LogLevel.Info);
                    this._dpManager.ProcessDataPackage(data, PackageType.InputV1, null);
                }
                else
                {
                    this.RaiseMessage(string.Format("File {0} doesn't exist", file), LogLevel.Warning);
                }
            }

            this._dpManager.DataComplete();
            waitHandle.WaitOne();

            if (_errorOccurred)
            {
                this.RaiseMessage("An error occurred after sending DataComplete, Stopping", LogLevel.Fatal);
                this._dpManager.Stop().Wait();
                this.RaiseMessage("All Stopped", LogLevel.Info);
                this._dpManager.Release();
                waitHandleReleased.WaitOne();
                _dpManager = null;
                this.RaiseMessage("All Released", LogLevel.Info);
                return;
            }

            // This will stop heap algorithms like intensification and recon
            this.RaiseMessage("Sending Release", LogLevel.Info);
            this._dpManager.Release();
            waitHandleReleased.WaitOne();
            _dpManager = null;
        }

        /// <summary>
        /// Adds all available prereqs to the data processing
        /// </summary>
        /// <param name="dce">Data container</param>
        /// <param name="prereqs">Output: metadata</param>
        private void SetupPreReqs(DataContainerEntry dce, out List<PrereqEntry> prereqs)
        {
            // list of prerequisities
            prereqs = new List<PrereqEntry>();

            // add all calib files
            IEnumerable<string> list = new List<string>();
            List<string> files = new List<string>();
            foreach (var calibFile in dce.GetCalibFiles())
            {
                if (File.Exists(calibFile))
                {
                    files.Add(calibFile);
                }
                else
                {
                    this.RaiseMessage(string.Format("{0} not found", calibFile), LogLevel.Warning);
                }
            }

            list = list.Concat(files);

            // Several calibration files can give the same metadata key. Only the first file read
            // for a key is kept, and later ones are logged and skipped.
            List<string> keys = new List<string>(); //check for duplicates manually, escpecially for the corr folder

            foreach (var item in list)
            {
                DeviceCalibrationFile calibrationFile;

                try
                {
                    // A calibration file that cannot be read is skipped with a warning, so the
                    // prerequisites list may contain fewer entries than GetCalibFiles returned.
                    calibrationFile = DeviceCalibrationFile.ConvertFromByteArray(File.ReadAllBytes(item), true);
                }
                catch (Exception ex)
                {
                    this.RaiseMessage(string.Format("Error {0} while reading {1}", ex.Message, item), LogLevel.Warning);
                    continue;
                }

                if (keys.Contains(calibrationFile.GetMetadataKey()))
                {
                    this.RaiseMessage(string.Format("{0} already added not adding {1}", calibrationFile.GetMetadataKey(), item), LogLevel.Warning);
                    continue;
                }

                keys.Add(calibrationFile.GetMetadataKey());
                prereqs.Add(new PrereqEntry(calibrationFile.GetMetadataKey(), calibrationFile));
                this.RaiseMessage(string.Format("calibration data\t{0}", item), LogLevel.Info);
            }

            // images (convenience)
            prereqs.Add(new PrereqEntry("RecordingDataBeginV2Blob", dce.ImageBeginPath, true));
            prereqs.Add(new PrereqEntry("RecordingDataEndBlob", dce.ImageEndPath, true));

            // this is a bit of a hack, because there is no trackdata file for TXD
            prereqs.Add(new PrereqEntry("TrackDataBlob", dce.TrackDataPath, true));

            // This entry is given false where the entries above are given true, and it is set by
            // the container's base path, not by the output path.
            prereqs.Add(new PrereqEntry("baseDirectory", dce.BasePath, false));
        }

        /// <summary>
        /// Reads the chainfile from config file
        /// </summary>
        /// <param name="configName">Name of the corresponding chain file</param>
        /// <returns>Path of chainfile as string</returns>
        private string ReadChainFile(string configName)
        {
            string chainfile = null;
            string configuredChainFile = ConfigurationManager.AppSettings[configName];

            if (!string.IsNullOrEmpty(configuredChainFile))
            {
                if (File.Exists(configuredChainFile))
                {
                    chainfile = configuredChainFile;
                }
                else
                {
                    // A chain file that is configured but missing throws. An unset key gives null,
                    // which is passed on as the chain path.
                    throw new FileNotFoundException(configuredChainFile);
                }
            }

            return chainfile;
        }

        /// <summary>
        /// Checks for write permissions
        /// </summary>
        /// <param name="destDir">Input path</param>
        /// <returns>True if given path has write permissions</returns>
        private bool HasFolderWritePermission(string destDir)
        {
            if (string.IsNullOrEmpty(destDir) || !Directory.Exists(destDir))
            {
                return false;
            }

            try
            {
                DirectorySecurity security = Directory.GetAccessControl(destDir);
                AuthorizationRuleCollection acl = security.GetAccessRules(true, true, typeof(SecurityIdentifier));

                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                foreach (FileSystemAccessRule rule in acl)
                {
                    // Only group memberships are checked, so a rule granted to the user's own SID
                    // does not count, and Deny rules are never considered.
                    if (currentUser.Groups.Contains(rule.IdentityReference) &&
                         ((int)FileSystemRights.WriteData & (int)rule.FileSystemRights) == (int)FileSystemRights.WriteData &&
                        rule.AccessControlType == AccessControlType.Allow)
                    {
                        return true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                RaiseMessage(string.Format("Cannot access directory {0}", ex.Message), LogLevel.Warning);
            }

            return false;
        }

        /// <summary>
        /// Device enum
        /// </summary>
        public enum Device
        {
            OPSL,
            XG3D,
            GAX9,
        }
    }
}

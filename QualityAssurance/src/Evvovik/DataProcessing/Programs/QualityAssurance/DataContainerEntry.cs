/*
 * Finds recorded data containers below a folder and turns each one into an entry holding its
 * acquisition settings, display texts and a quality result. A container is found through its
 * FileList_NetApi.xml, which sits either in the container root or in a *_raw subfolder. The
 * constructor reads both file lists, then the first image-begin and image-end records, and picks
 * the last track file. It derives kV, mA, program and sensor from the begin record, and builds the
 * texts from them. The quality result comes from a different source for each program group: an
 * adjust XML, a geometry calibration binary, or an APKP result XML, all looked up in the single
 * *_corr subfolder. ImgBegin must be loaded before UpdateQualityResult, SetProgram or the
 * description helpers run, because all of them read it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.CommonUtils;
using Evvovik.DataProcessing.Tools.ProjectionMatrixStorage;

namespace Evvovik.DataProcessing.Programs.QualityAssurance
{
    /// <summary>
    /// One data container, fully read in the constructor. Most properties are set only there; Chain
    /// and the three file paths stay writable for callers.
    /// </summary>
    public class DataContainerEntry
    {
        #region private fields

        /// <summary>
        /// Image-end record, read only to derive NormalTermination.
        /// </summary>
        private RecordingEnd _imgEnd;
        /// <summary>
        /// Entries of FileList_NetApi.xml, always looked up together with NetAPIPath as the folder
        /// argument.
        /// </summary>
        private List<FileEntry> _netAPIFiles;
        /// <summary>
        /// Entries of FileList_Dev.xml from the container root, always looked up together with
        /// BasePath.
        /// </summary>
        private List<FileEntry> _devFiles;

        #endregion

        #region public properties

        /// <summary>
        /// Container root; when the NetApi list sits in a *_raw subfolder, this is the parent of
        /// that subfolder.
        /// </summary>
        public string BasePath { get; private set; }
        public string DCName { get; private set; }
        /// <summary>
        /// Either BasePath itself or the first *_raw subfolder that holds FileList_NetApi.xml.
        /// </summary>
        public string NetAPIPath { get; private set; }
        public P2K_SENSOR_TYPE SensorTechnology { get; private set; }
        public string SensorTechnologyText { get; private set; }
        /// <summary>
        /// The recorded value divided by 100 with integer division, so fractions are dropped: a
        /// recorded 8550 gives 85.
        /// </summary>
        public long kV { get; private set; }
        public long mA { get; private set; }
        public string DoseJaw { get; private set; }
        public P2K_EO_FCTID_TYPE ProgramNr { get; private set; }
        public string ProgramText { get; private set; }
        /// <summary>
        /// Empty when the program has no quality source or its file is missing; otherwise the text
        /// read or computed by UpdateQualityResult.
        /// </summary>
        public string QualityResult { get; private set; }
        /// <summary>
        /// True only when the image-end termination state is P2K_TAKE_STATE_OK.
        /// </summary>
        public bool NormalTermination { get; private set; }
        /// <summary>
        /// Taken from the first item of the chain tuple; the second item is not read anywhere here.
        /// </summary>
        public string Chain { get; set; }
        public string DeviceSerial { get; private set; }
        public string TubeSerial { get; private set; }
        public string SensorSerial { get; private set; }
        public string ImageBeginPath { get; set; }
        public string ImageEndPath { get; set; }
        public string TrackDataPath { get; set; }
        public RecordingBeginV2 ImgBegin { get; private set; }

        #endregion

        #region public static methods

        /// <summary>
        /// Searches every subfolder for FileList_NetApi.xml and builds one entry per hit.
        /// Containers whose construction throws for any reason are dropped, so one damaged
        /// container does not stop the scan. The result is empty when no list is found.
        /// </summary>
        public static List<DataContainerEntry> GetEntriesRecursive(string basepath, Tuple<string, string> chain)
        {
            List<DataContainerEntry> dcList = new List<DataContainerEntry>();

            // Recursive search; each hit is the list file's full path, not its folder.
            string[] netApiFileLists = Directory.GetFiles(basepath, "FileList_NetApi.xml", SearchOption.AllDirectories);
            foreach (string netApiFileList in netApiFileLists)
            {
                string dcrootpath = Path.GetDirectoryName(netApiFileList);
                if (dcrootpath.Substring(dcrootpath.Length - 4).ToLower() == "_raw")
                {
                    dcrootpath = Path.GetDirectoryName(dcrootpath);
                }

                // The constructor throws on a missing list, a missing image-begin or image-end
                // file, no track file, or unreadable XML; any of these skips only this container.
                try
                {
                    DataContainerEntry dce = new DataContainerEntry(dcrootpath, chain);
                    dcList.Add(dce);
                }
                catch (Exception)
                {
                    // ignore!!
                }
            }
            return dcList;
        }

        #endregion

        #region public methods

        /// <summary>
        /// The steps are ordered by dependency: paths first, then the file lists, then the records.
        /// ImgBegin must be loaded before kV, mA, the quality result and the texts are derived from
        /// it. Any failure along the way throws out of the constructor.
        /// </summary>
        public DataContainerEntry(string basepath, Tuple<string, string> chain)
        {
            BasePath = basepath;

            // GetNetApiPath signals "not found" with string.Empty rather than null, hence the
            // comparison.
            NetAPIPath = GetNetApiPath(basepath);
            if (NetAPIPath == string.Empty)
                throw new FileNotFoundException("Missing FileList_NetApi.xml");

            // Both lists are required. A missing FileList_Dev.xml makes the StreamReader throw
            // FileNotFoundException, which aborts construction.
            _netAPIFiles = ReadFileList(Path.Combine(NetAPIPath, "FileList_NetApi.xml"));
            _devFiles = ReadFileList(Path.Combine(basepath, "FileList_Dev.xml"));

            // Only the first match of each type is used below. An empty match array throws
            // IndexOutOfRangeException at the index.
            string[] imageBegins = FileEntry.GetFilesByType(_netAPIFiles, (int)P2K_EO_FILE_TYPE.P2K_EO_FT_EO_X_RAY, NetAPIPath);
            string[] imageEnds = FileEntry.GetFilesByType(_netAPIFiles, (int)P2K_EO_FILE_TYPE.P2K_EO_FT_IMAGE_END, NetAPIPath);
            ImageBeginPath = imageBegins[0];
            ImgBegin = XmlHelper<RecordingBeginV2>.DeserializeFromBlob(File.ReadAllBytes(imageBegins[0]));
            ImageEndPath = imageEnds[0];
            _imgEnd = XmlHelper<RecordingEnd>.DeserializeFromBlob(File.ReadAllBytes(imageEnds[0]));
            string[] trackFiles = FileEntry.GetFilesByType(_netAPIFiles, (int)P2K_EO_FILE_TYPE.P2K_EO_FT_TRACK_DATA, NetAPIPath);
            // Strings are sorted with the default comparer, so the last name in text order wins.
            // Zero-padded names like track_0009 and track_0010 pick the higher number; an empty
            // array makes Last() throw.
            Array.Sort(trackFiles);
            TrackDataPath = trackFiles.Last();

            // Both divisions truncate, e.g. MA 1050 becomes 10.
            kV = ImgBegin.Image.KV / 100;
            mA = ImgBegin.Image.MA / 100;
            ProgramNr = ImgBegin.Image.ProgramNr;
            SensorTechnology = ImgBegin.Device.SensorType;
            // Any termination state other than OK, including an unset one, gives false.
            NormalTermination = _imgEnd.Dose.TerminationState == P2K_TAKE_TERMINATION_STATE.P2K_TAKE_STATE_OK;
            // Only Item1 is stored; chain must not be null or this line throws.
            Chain = chain.Item1;

            // Called without a file, so the default result file in the *_corr folder is used; this
            // needs BasePath and ImgBegin already set.
            UpdateQualityResult();

            SensorTechnologyText = GetSensorTechnologyText(SensorTechnology);
            SetProgram(ImgBegin);
            DoseJaw = GetDoseJawDescription(ImgBegin, kV, mA);
            // The last path segment of the root, e.g. DC1 for ...\DC1.
            DCName = Path.GetFileName(BasePath);
        }

        /// <summary>
        /// Returns the image data files, sorted by name, using the first source that yields any.
        /// The dev list is tried first, then the NetApi list, then a direct name-pattern listing of
        /// NetAPIPath. The result can be an empty array.
        /// </summary>
        public string[] GetDataFiles()
        {
            string[] imageFiles = FileEntry.GetFilesByType(_devFiles, (int)P2K_EO_FILE_TYPE.P2K_EO_FT_X_RAY_DATA, BasePath);

            if (!imageFiles.Any())
                imageFiles = FileEntry.GetFilesByType(_netAPIFiles, (int)P2K_EO_FILE_TYPE.P2K_EO_FT_X_RAY_DATA, NetAPIPath);

            if (!imageFiles.Any())
                imageFiles = Directory.GetFiles(NetAPIPath, "image*.");

            // Sorted in place so callers get frames in name order, whichever source produced them.
            Array.Sort(imageFiles);
            return imageFiles;
        }

        /// <summary>
        /// Calibration files come only from the dev list; the result is empty when it lists none.
        /// </summary>
        public string[] GetCalibFiles()
        {
            return FileEntry.GetFilesByType(_devFiles, (int)P2K_EO_FILE_TYPE.P2K_EO_FT_CALIB_FILE, BasePath);
        }

        /// <summary>
        /// Gives a folder only when exactly one *_corr subfolder exists directly under BasePath;
        /// none or several give string.Empty. Callers then combine the empty string with a file
        /// name, which leaves a bare file name that File.Exists resolves against the working
        /// directory.
        /// </summary>
        public string GetCorrPath()
        {
            IEnumerable<string> subfolders = Directory.EnumerateDirectories(BasePath, "*_corr", SearchOption.TopDirectoryOnly);
            if (subfolders.Count() == 1)
                return subfolders.First();
            else
                return string.Empty;
        }


        /// <summary>
        /// Recomputes QualityResult from ImgBegin's program number. A caller may pass apkpfile to
        /// use that file instead of the default in the *_corr folder. The argument is read only by
        /// the adjust and APKP groups; the geometry group ignores it. Programs not listed in the
        /// switch leave the result empty.
        /// </summary>
        public void UpdateQualityResult(string apkpfile = null)
        {
            // Reset first, so a program outside every case ends with an empty result rather than a
            // stale one.
            QualityResult = string.Empty;
            switch (ImgBegin.Image.ProgramNr)
            {
                case P2K_EO_FCTID_TYPE.P2D_PAN_SENSOR_COARSE:
                case P2K_EO_FCTID_TYPE.P2D_PAN_SENSOR_FINE:
                case P2K_EO_FCTID_TYPE.P2D_PAN_SYMMETRY:
                case P2K_EO_FCTID_TYPE.P2D_PAN_DIA_COARSE:
                case P2K_EO_FCTID_TYPE.P2D_PAN_DIA_FINE:
                case P2K_EO_FCTID_TYPE.P2D_PAN_DIA_WIDTH_COARSE:
                case P2K_EO_FCTID_TYPE.P2D_PAN_DIA_WIDTH_FINE:
                case P2K_EO_FCTID_TYPE.P2D_PAN_FILTER:
                case P2K_EO_FCTID_TYPE.P2D_CEPH_PRIMARY_DIA:
                case P2K_EO_FCTID_TYPE.P2D_CEPH_ROT_FIXPOINT_COARSE:
                case P2K_EO_FCTID_TYPE.P2D_CEPH_ROT_FIXPOINT_FINE:
                case P2K_EO_FCTID_TYPE.P2D_CEPH_MAINBEAM:
                case P2K_EO_FCTID_TYPE.P2D_CEPH_EARPLUG:
                case P2K_EO_FCTID_TYPE.P3D_CT_ADJUST_LOCAL:
                case P2K_EO_FCTID_TYPE.P3D_DSA_ADJUST_LOCAL:
                    // The default adjust result file name is fixed to the 0000 index.
                    if (apkpfile == null)
                    {
                        string corrpath = GetCorrPath();
                        apkpfile = Path.Combine(corrpath, "Adjust_0000.xml");
                    }
                    // A missing file yields an empty result instead of an exception.
                    if (!File.Exists(apkpfile))
                    {
                        QualityResult = string.Empty;
                        break;
                    }
                    // ParseAdjustXML returns empty on unreadable XML but can still throw when the
                    // AdjustResult element is absent.
                    QualityResult = ParseAdjustXML(apkpfile);
                    break;
                case P2K_EO_FCTID_TYPE.P3D_Calib_Geom5x5:
                case P2K_EO_FCTID_TYPE.P3D_Calib_Geom8x8:
                case P2K_EO_FCTID_TYPE.P3D_Calib_Geom11x10:
                    // The quality value is read from the geometry calibration binary chosen by
                    // program and rotation center; apkpfile plays no part here.
                    QualityResult = ParseGeoFile(ImgBegin.Image.ProgramNr, ImgBegin.Position.RotationCenter);
                    break;
                case P2K_EO_FCTID_TYPE.P3D_DIN_TestImage_APKP_DOSE_Large:
                case P2K_EO_FCTID_TYPE.P3D_APKP_ADJUST:
                    if (apkpfile == null)
                    {
                        string corrpath = GetCorrPath();
                        apkpfile = Path.Combine(corrpath, "APKP_RESULT_0000.xml");
                    }
                    if (!File.Exists(apkpfile))
                    {
                        QualityResult = string.Empty;
                        break;
                    }
                    // Unlike ParseAdjustXML, nothing here is caught. Malformed XML throws, and so
                    // does a missing MTF10QualityParam or Value, through First(). Such an
                    // exception leaves the constructor, and the container is then skipped by
                    // GetEntriesRecursive.
                    XDocument doc = XDocument.Parse(File.ReadAllText(apkpfile));
                    // The text of the first Value child under any MTF10QualityParam is stored as
                    // is, with no number parsing.
                    QualityResult = doc.Descendants("MTF10QualityParam").Elements("Value").First().Value;
                    break;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// The file must have a root element named FileList with serialized FileEntry items. The
        /// reader is disposed even when deserialization throws, and that exception reaches the
        /// caller.
        /// </summary>
        private List<FileEntry> ReadFileList(string path)
        {
            XmlSerializer s = new XmlSerializer(typeof(List<FileEntry>), new XmlRootAttribute("FileList"));
            using (var reader = new StreamReader(path))
                return (List<FileEntry>)s.Deserialize(reader);
        }

        /// <summary>
        /// Prefers the root folder itself. Otherwise it takes the first *_raw subfolder that holds
        /// the list, in the order GetDirectories returns. Returns string.Empty when neither holds
        /// it.
        /// </summary>
        private string GetNetApiPath(string dcRootPath)
        {
            if (File.Exists(Path.Combine(dcRootPath, "FileList_NetApi.xml")))
                return dcRootPath;

            foreach (string d in Directory.GetDirectories(dcRootPath, "*_raw"))
            {
                string netapiPath = Path.Combine(d, "FileList_NetApi.xml");
                if (File.Exists(netapiPath))
                {
                    return d;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Only the three listed sensor types get a short label; every other value gives "Unknown".
        /// </summary>
        private string GetSensorTechnologyText(P2K_SENSOR_TYPE sensorTechnology)
        {
            if (sensorTechnology == P2K_SENSOR_TYPE.P2K_SENSOR_TYPE_CEPH)
            {
                return "Ceph";
            }
            else if (sensorTechnology == P2K_SENSOR_TYPE.P2K_SENSOR_TYPE_SLOT_FP)
            {
                return "FP";
            }
            else if (sensorTechnology == P2K_SENSOR_TYPE.P2K_SENSOR_TYPE_SLOT_DCS)
            {
                return "DCS";
            }

            return "Unknown";
        }

        /// <summary>
        /// Sorts the program number into a family by numeric range, and each range appears in a
        /// short and a long form: 0x200–0x2FE or 0x03000300–0x030003FE goes to 3D, 0x00–0xFE or
        /// 0x03000001–0x030000FE goes to PAN, and 0x100–0x1FE or 0x03000100–0x030001FE goes to
        /// CEPH. For example, 0x03000105 misses the 3D and PAN ranges and lands in CEPH. The upper
        /// bound of each range is excluded, and numbers in no range leave ProgramText empty.
        /// </summary>
        private void SetProgram(RecordingBeginV2 imgBegin)
        {
            ProgramText = string.Empty;

            // The tests read the ImgBegin property, not the imgBegin parameter; when called from
            // the constructor both are the same object.
            if (((uint)ImgBegin.Image.ProgramNr >= 0x200 &&
                (uint)ImgBegin.Image.ProgramNr < 0x2FF) ||
                ((uint)ImgBegin.Image.ProgramNr >= 0x03000300 &&
                (uint)ImgBegin.Image.ProgramNr < 0x030003FF))
            {
                ProgramText = Get3DDescription(imgBegin);
            }
            else if (((uint)ImgBegin.Image.ProgramNr < 0xFF) ||
                    ((uint)ImgBegin.Image.ProgramNr >= 0x03000001 &&
                     (uint)ImgBegin.Image.ProgramNr < 0x030000FF))
            {
                ProgramText = GetPANDescription(imgBegin);
            }
            else if (((uint)ImgBegin.Image.ProgramNr >= 0x100 &&
                (uint)ImgBegin.Image.ProgramNr < 0x1FF) ||
                ((uint)ImgBegin.Image.ProgramNr >= 0x03000100 &&
                (uint)ImgBegin.Image.ProgramNr < 0x030001FF))
            {
                ProgramText = GetCEPHDescription(imgBegin);
            }
        }

        /// <summary>
        /// Builds a base label from the program, then appends qualifiers in a fixed order: volume
        /// area, rotation center, resolution, binning. Each program decides which qualifiers apply.
        /// Example: an 8x8 portrait program with rotation center MR and a resolution mode other
        /// than 3D full gives "8x8 MR HD". Unlisted programs return an empty string with no
        /// qualifiers, since every flag stays false.
        /// </summary>
        private string Get3DDescription(RecordingBeginV2 imgBegin)
        {
            string programDescription = string.Empty;

            bool addResolution = false;
            bool addRotCenter = false;
            bool addBinning = false;
            bool addVolumeArea = false;
            // The switch reads the ImgBegin property, while the qualifier switches below read the
            // parameter.
            switch (ImgBegin.Image.ProgramNr)
            {
                case P2K_EO_FCTID_TYPE.P3D_CT_PROG_5x5_PORTRAIT_FACE:
                    programDescription += "5x5";
                    addResolution = true;
                    addRotCenter = true;
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_PROG_8x8_PORTRAIT_FACE:
                    programDescription += "8x8";
                    addResolution = true;
                    addRotCenter = true;
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_PROG_11x10_TSSS_HD:
                    programDescription += "11x10";
                    addResolution = true;
                    addRotCenter = true;
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_ADJUST_LOCAL:
                    programDescription += "3D Adjust Sensor";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_DSA_ADJUST_LOCAL:
                    programDescription += "3D Adjust Diaphragm";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_Sensor_ADJUST_LOCAL_Small:
                    programDescription += "3D Calib Shading";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_GEO:
                    programDescription += "3D GEO";
                    addRotCenter = true;
                    break;
                case P2K_EO_FCTID_TYPE.P3D_DIN_TestImage_APKP_DOSE_Large:
                    programDescription += "3D DIN APKP";
                    addVolumeArea = true;
                    break;
                case P2K_EO_FCTID_TYPE.P3D_DIN_TestImage_APKP_DOSE_Small:
                    programDescription += "3D DIN APKP Dose";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_WU:
                    programDescription += "3D Test Dark";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_TI:
                    programDescription += "3D Test Image";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_SPEC_DIA:
                    programDescription += "3D Control Dia";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_DSA_ADJUST_2_Large:
                    programDescription += "3D Dia Open";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_Calib_Blemishmap:
                    programDescription += "Blemishmap";
                    addBinning = true;
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_SPEC_SHADING:
                    programDescription += "3D Calib Shading";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_Calib_Dia_Large:
                    programDescription += "3D Calib Dia";
                    addVolumeArea = true;
                    break;
                case P2K_EO_FCTID_TYPE.P3D_APKP_ADJUST:
                    programDescription += "3D APKP Evvovik";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_Sensor_ADJUST_2_Large:
                    programDescription += "3D APKP Evvovik Dose";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_DIN_TestImage_APKP_Dia_5x5:
                    programDescription += "3D DIN APKP Dia 5x5";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_Calib_Geom5x5:
                    programDescription += "3D Calib Geo 5x5";
                    addRotCenter = true;
                    break;
                case P2K_EO_FCTID_TYPE.P3D_Calib_Geom8x8:
                    programDescription += "3D Calib Geo 8x8";
                    addRotCenter = true;
                    break;
                case P2K_EO_FCTID_TYPE.P3D_Calib_Geom11x10:
                    programDescription += "3D Calib Geo 11x10";
                    addRotCenter = true;
                    break;
            }

            // Volume area values other than the three listed add nothing.
            if (addVolumeArea)
            {
                switch (imgBegin.Position.VolumeArea)
                {
                    case P2K_EO_FCTID_TYPE.P3D_CT_AREA_DIA_5x5:
                        programDescription += " 5x5";
                        break;
                    case P2K_EO_FCTID_TYPE.P3D_CT_AREA_DIA_8x8:
                        programDescription += " 8x8";
                        break;
                    case P2K_EO_FCTID_TYPE.P3D_CT_AREA_DIA_11x10:
                        programDescription += " 11x10";
                        break;
                }
            }

            // Any rotation center outside the six named ones falls to the default and appends "
            // Experimental".
            if (addRotCenter)
            {
                switch (imgBegin.Position.RotationCenter)
                {
                    case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_MLR:
                        programDescription += " ML";
                        break;

                    case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_PMLR:
                        programDescription += " PML";
                        break;

                    case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_ANTERIOR:
                        programDescription += " FRONT";
                        break;

                    case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_PMR:
                        programDescription += " PMR";
                        break;

                    case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_MR:
                        programDescription += " MR";
                        break;

                    case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_CENTER:
                        programDescription += " CTR";
                        break;

                    case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_EXPERIMENTAL:
                    default:
                        programDescription += " Experimental";
                        break;
                }
            }

            // Only the full 3D resolution mode gives SD; every other value, including unset ones,
            // gives HD.
            if (addResolution)
            {
                if (imgBegin.Image.ResolutionMode == P2K_EO_FCTID_TYPE.P2K_IMG_RESOLUTION_M_3D_FULL)
                {
                    programDescription += " SD";
                }
                else
                {
                    programDescription += " HD";
                }
            }

            // Binning values other than the four listed add nothing.
            if (addBinning)
            {
                switch (imgBegin.Image.PixelBinning)
                {
                    case P2K_EO_FCTID_TYPE.P3D_CT_BINNING_1x1:
                        programDescription += " 1x1";
                        break;
                    case P2K_EO_FCTID_TYPE.P3D_CT_BINNING_2x2:
                        programDescription += " 2x2";
                        break;
                    case P2K_EO_FCTID_TYPE.P3D_CT_BINNING_3x3:
                        programDescription += " 3x3";
                        break;
                    case P2K_EO_FCTID_TYPE.P3D_CT_BINNING_4x4:
                        programDescription += " 4x4";
                        break;
                }
            }

            return programDescription;
        }

        /// <summary>
        /// Plain lookup from PAN program number to label; unlisted numbers return an empty string.
        /// The WU and TI programs share the label "PAN Unknown".
        /// </summary>
        private string GetPANDescription(RecordingBeginV2 imgBegin)
        {
            string programDescription = string.Empty;

            switch (ImgBegin.Image.ProgramNr)
            {
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_01:
                    programDescription += "P1";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_01A:
                    programDescription += "P1A";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_01C:
                    programDescription += "P1C";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_02:
                    programDescription += "P2";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_02A:
                    programDescription += "P2A";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_02C:
                    programDescription += "P2C";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_10:
                    programDescription += "P10";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_10A:
                    programDescription += "P10A";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_10C:
                    programDescription += "P10C";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_12:
                    programDescription += "P12";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_TMJ_TYPE1_11:
                    programDescription += "TMJ11";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_TMJ_TYPE1_12:
                    programDescription += "TMJ12";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_TMJ_TYPE1_1A1:
                    programDescription += "TMJ1A1";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_TMJ_TYPE1_1A2:
                    programDescription += "TMJ1A2";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_TMJ_TYPE2_21:
                    programDescription += "TMJ21";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_TMJ_TYPE2_22:
                    programDescription += "TMJ22";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_TMJ_TYPE2_2A1:
                    programDescription += "TMJ2A1";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_TMJ_TYPE2_2A2:
                    programDescription += "TMJ2A2";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_TMJ_TYPE3:
                    programDescription += "TMJ3";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_TMJ_TYPE4:
                    programDescription += "TMJ4";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_TMJ_TYPE5:
                    programDescription += "TMJ5";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_TMJ_TYPE6:
                    programDescription += "TMJ6";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_BW1:
                    programDescription += "BW1";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_BW2:
                    programDescription += "BW2";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_S1:
                    programDescription += "S1";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_S2:
                    programDescription += "S2";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_S3:
                    programDescription += "S3";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_PROG_S4:
                    programDescription += "S4";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_SENSOR_COARSE:
                    programDescription += "PAN Sensor Coarse";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_SENSOR_FINE:
                    programDescription += "PAN Sensor Fine";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_SYMMETRY:
                    programDescription += "PAN Symetrie";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_DIA_COARSE:
                    programDescription += "PAN Dia Coarse";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_DIA_FINE:
                    programDescription += "PAN Dia Fine";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_DIA_WIDTH_COARSE:
                    programDescription += "PAN Dia Width Coarse";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_DIA_WIDTH_FINE:
                    programDescription += "PAN Dia Width Fine";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_FILTER:
                    programDescription += "PAN Filter";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_WU:
                case P2K_EO_FCTID_TYPE.P2D_PAN_TI:
                    programDescription += "PAN Unknown";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_APKP_S1:
                    programDescription += "PAN APKP";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_TESTIMAGE:
                    programDescription += "PAN TestImage";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_SPECIAL_XRAY:
                    programDescription += "PAN Special XRay";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_SPECIAL_TESTIMAGE:
                    programDescription += "PAN Special Test";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_SPECIAL_DIA:
                    programDescription += "PAN Special Dia";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_COLLIMATED_SHADING_S1:
                    programDescription += "PAN Shading Collimated";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_DCS_FILTER_CALIB_XRAY:
                    programDescription += "PAN DCS Filter Kalib";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_DCS_SERIES_CALIB_XRAY:
                    programDescription += "DCS Series Kalib";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_DARK_IMAGE_S1:
                    programDescription += "PAN Dark Image";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_NATIVE_BLEMISHMAP_S1x1:
                    programDescription += "PAN Blemish 1x1";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_NATIVE_SHADING_UNCOLLIMATED:
                    programDescription += "PAN Shading uncollimated";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_PAN_MULTIPART_SHADING:
                    programDescription += "PAN Multipart Shading";
                    break;
            }

            return programDescription;
        }

        /// <summary>
        /// Plain lookup from CEPH program number to label; unlisted numbers return an empty string,
        /// and no qualifier is ever appended.
        /// </summary>
        private string GetCEPHDescription(RecordingBeginV2 imgBegin)
        {
            string programDescription = string.Empty;

            bool addRotCenter = false;
            switch (ImgBegin.Image.ProgramNr)
            {
                case P2K_EO_FCTID_TYPE.P2D_CEPH_PROG_C1:
                    programDescription += "C1";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_PROG_C2:
                    programDescription += "C2";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_PROG_C3:
                    programDescription += "C3";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_PROG_C3_30x23CM:
                    programDescription += "C3_30x23";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_PROG_C4:
                    programDescription += "C4";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_PRIMARY_DIA:
                    programDescription += "CEPH Primary Dia";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_ROT_FIXPOINT_COARSE:
                    programDescription += "CEPH Rot Fixpoint Coarse";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_ROT_FIXPOINT_FINE:
                    programDescription += "CEPH Rot Fixpoint Fine";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_MAINBEAM:
                    programDescription += "CEPH Mainbeam";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_TESTIMAGE_S2:
                    programDescription += "CEPH APKP";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_TESTIMAGE:
                    programDescription += "CEPH TestImage";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_SPECIAL_XRAY:
                    programDescription += "CEPH Special XRay";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_SPECIAL_TESTIMAGE:
                    programDescription += "CEPH SpecialTest";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_SPECIAL_DIA:
                    programDescription += "CEPH Special Dia";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_TESTIMAGE_WITH_CIRC:
                    programDescription += "CEPH TestImage With Circ";
                    break;
                case P2K_EO_FCTID_TYPE.P2D_CEPH_EARPLUG:
                    programDescription += "CEPH Earplug";
                    break;
            }

            return programDescription;
        }

        /// <summary>
        /// Formats as region label, then kV and mA. Example: region UP with kV 85 and mA 10 gives
        /// "UP ; 85kV / 10mA".
        /// </summary>
        private string GetDoseJawDescription(RecordingBeginV2 imgBegin, long kV, long mA)
        {
            string doseJaw = string.Empty;

            switch (imgBegin.Position.JawRegion)
            {
                // Unknown regions share the ALL label. Appending to the empty string here gives
                // the same result as assigning.
                case P2K_EO_FCTID_TYPE.P2K_REGION_ALL:
                default:
                    doseJaw += "ALL";
                    break;

                case P2K_EO_FCTID_TYPE.P2K_REGION_LOW:
                    doseJaw = "LOW";
                    break;

                case P2K_EO_FCTID_TYPE.P2K_REGION_UP:
                    doseJaw = "UP";
                    break;

                case P2K_EO_FCTID_TYPE.P2K_REGION_A_L:
                    doseJaw = "A-L";
                    break;

                case P2K_EO_FCTID_TYPE.P2K_REGION_A_R:
                    doseJaw = "A-R";
                    break;

                case P2K_EO_FCTID_TYPE.P2K_REGION_U_R:
                    doseJaw = "U-R";
                    break;

                case P2K_EO_FCTID_TYPE.P2K_REGION_U_L:
                    doseJaw = "U-L";
                    break;

                case P2K_EO_FCTID_TYPE.P2K_REGION_L_R:
                    doseJaw = "L-R";
                    break;

                case P2K_EO_FCTID_TYPE.P2K_REGION_L_L:
                    doseJaw = "L-L";
                    break;
            }

            doseJaw = string.Format("{0} ; {1}kV / {2}mA", doseJaw, kV, mA);

            return doseJaw;
        }

        /// <summary>
        /// Gives a quality text in tiers. An unreadable or malformed file gives empty. If a Quality
        /// element exists, its text is returned unchanged. Otherwise a non-OK AdjustResult gives
        /// "0", any AdjustParams block whose first Value is not "0" gives "0.5", and everything
        /// else gives "1". A file with neither Quality nor AdjustResult makes First() throw, and
        /// this is not caught.
        /// </summary>
        private string ParseAdjustXML(string adjustXMLFileName)
        {
            bool normalTermin = false;

            XDocument doc = null;
            try
            {
                doc = XDocument.Parse(File.ReadAllText(adjustXMLFileName));
            }
            catch (Exception)
            {
                return string.Empty;
            }

            try
            {
                // XElement.Value joins all text inside the element. The empty catch turns only a
                // missing Quality element into a fallthrough to the tiers below.
                return doc.Descendants("Quality").First().Value;
            }
            catch (Exception)
            { }

            // The text must equal the enum name exactly; case or whitespace differences count as
            // not OK.
            normalTermin = doc.Descendants("AdjustResult").First().Value.Equals("P2K_EO_ADJ_RESULT_OK");
            if (!normalTermin)
                return "0";

            // Blocks are checked in document order, and the first nonzero one returns "0.5". A
            // block without any Value descendant throws. With no AdjustParams blocks at all, the
            // result is "1".
            foreach (XElement descendant in doc.Descendants("AdjustParams"))
            {
                normalTermin = descendant.Descendants("Value").First().Value.Equals("0");
                if (!normalTermin)
                    return "0.5";
            }

            return "1";
        }

        /// <summary>
        /// Finds the geometry calibration file for this program and rotation center in the *_corr
        /// folder and returns its quality factor with two decimals. For example, an 8x8 program
        /// with rotation center PMR looks for CALIB_3D_GEOMETRY_8x8_PREMOLAR_RIGHT_0000.bin. A
        /// missing file gives an empty string.
        /// </summary>
        private string ParseGeoFile(P2K_EO_FCTID_TYPE program, P2K_EO_FCTID_TYPE rotCenter)
        {
            string geoName = "CALIB_3D_GEOMETRY_{0}_{1}_0000.bin";
            string area = string.Empty;
            string rotPos = string.Empty;

            // An unlisted program leaves this segment empty, which still yields a name, just one
            // with an empty field.
            switch (program)
            {
                case P2K_EO_FCTID_TYPE.P3D_Calib_Geom5x5:
                    area = "5x5";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_Calib_Geom8x8:
                    area = "8x8";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_Calib_Geom11x10:
                    area = "11x10";
                    break;
            }

            // These long names are used only in the file name; they differ from the short labels
            // in Get3DDescription. An unlisted center leaves the segment empty, e.g.
            // CALIB_3D_GEOMETRY_8x8__0000.bin.
            switch (rotCenter)
            {
                case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_MLR:
                    rotPos = "MOLAR_LEFT";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_PMLR:
                    rotPos = "PREMOLAR_LEFT";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_ANTERIOR:
                    rotPos = "FRONT";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_PMR:
                    rotPos = "PREMOLAR_RIGHT";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_MR:
                    rotPos = "MOLAR_RIGHT";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_CENTER:
                    rotPos = "CENTER";
                    break;
                case P2K_EO_FCTID_TYPE.P3D_CT_ROT_POS_EXPERIMENTAL:
                    rotPos = "EXPERIMENTAL";
                    break;
            }

            string corrpath = GetCorrPath();
            // With no single *_corr folder, corrpath is empty and the name is checked relative to
            // the working directory.
            string geoFileName = Path.Combine(corrpath, string.Format(geoName, area, rotPos));
            if (!File.Exists(geoFileName))
                return string.Empty;

            // Reading or conversion failures are not caught here and pass out through
            // UpdateQualityResult.
            DeviceCalibrationFile dcf = DeviceCalibrationFile.ConvertFromByteArray(File.ReadAllBytes(geoFileName), true);
            ProjectionMatrixStorage pms = new ProjectionMatrixStorage(dcf);
            // "F2" uses the current culture, so the decimal separator follows the machine
            // settings, e.g. 0.97 or 0,97.
            return pms.QualityFactor.ToString("F2");
        }
        #endregion
    }
}

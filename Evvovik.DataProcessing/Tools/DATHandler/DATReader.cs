/*
 * Loads a 16-bit volume from a directory holding an XML header and raw slice files. The
 * constructor searches every subdirectory below the given path for one whose last name segment
 * contains "vol" but not "rep", keeps the last match and writes it back through the ref parameter.
 * The Volume getter builds the volume on first access. The first XML file in name order gives the
 * dimensions and voxel spacing, then each .dat file is read as one slice. Clear drops the volume,
 * path and logger, while Init sets a new path and logger but leaves an already loaded volume in
 * place.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.Logging;
using SimpleTestLib;

namespace Evvovik.DataProcessing.Tools.DATHandler
{
    public class DATReader
    {
        private string _inPath = string.Empty;
        private Logger _logger;
        private int _volSizeX;
        private int _volSizeY;
        private int _volSizeZ;
        private BasicVolume<ushort> _volume;
        private float _voxelSizeX;
        private float _voxelSizeY;
        private float _voxelSizeZ;

        public DATReader(ref string path)
        {
            // Only the empty string is rejected here.
            if (path == string.Empty)
            {
                throw new ArgumentNullException("There is no directory defined to load the data.");
            }

            _inPath = path;
            _volume = null;
            _logger = new Logger("DATHandler");

            var dir = Directory.GetDirectories(_inPath, "*", SearchOption.AllDirectories);
            var nrOfPath = 0;
            // Matches come in the order GetDirectories returns them, and each match replaces the
            // previous one; for example "vol1" matches while "vol_rep" is skipped for containing
            // "rep".
            foreach (var subDir in dir)
            {
                if (subDir.Split('\\', '/').Last().Contains("vol") && !subDir.Split('\\', '/').Last().Contains("rep"))
                {
                    _inPath = subDir;
                    nrOfPath++;
                    // The caller's variable receives the chosen directory; with no match both it
                    // and _inPath keep the given path.
                    path = _inPath;
                }
            }

            if (nrOfPath > 1)
            {
                _logger.Warn("There are multiple subdirectories that may contain data container. The last one is chosen.");
            }
        }

        public BasicVolume<ushort> Volume
        {
            get
            {
                // If loading ends with a null volume, as when there are no .dat files, every later
                // access tries to load again.
                if (_volume == null) GetVolume();
                return _volume;
            }
        }

        public void Clear()
        {
            _volume = null;
            _inPath = null;
            _logger = null;
        }

        public void Init(string path)
        {
            if (path == string.Empty)
            {
                throw new ArgumentNullException("There is no directory defined to load the data.");
            }

            _logger = new Logger("DATHandler");
            _inPath = path;
        }

        private void GetVolume()
        {
            if (_inPath == string.Empty)
            {
                _volume = null;
                throw new Exception("There is no directory defined to load the data.");
            }

            var di = new DirectoryInfo(_inPath);
            // Sorting by name fixes which XML file is used and the order in which slices are read.
            var arrFi = (from f in di.GetFileSystemInfos() orderby f.Name select f).ToArray();

            foreach (var fi in arrFi)
            {
                // The test looks at the whole path, and the break below means only the first
                // matching entry is used.
                if (fi.FullName.Contains(".xml"))
                {
                    var document = XDocument.Load(Path.Combine(_inPath, fi.FullName));
                    var fbpParams = document.Descendants("FBPParams");

                    var libParams = from simpleItem in fbpParams.Descendants("LibParams") select simpleItem;
                    // With several LibParams elements the last one wins; with none, the sizes keep
                    // their earlier values, which are zero on a new instance.
                    foreach (var lP in libParams)
                    {
                        _volSizeX = int.Parse(lP.Element("VolSizeX").Value);
                        _volSizeY = int.Parse(lP.Element("VolSizeY").Value);
                        _volSizeZ = int.Parse(lP.Element("VolSizeZ").Value);

                        _voxelSizeX = float.Parse(lP.Element("VoxelSizeX").Value, CultureInfo.InvariantCulture);
                        _voxelSizeY = float.Parse(lP.Element("VoxelSizeY").Value, CultureInfo.InvariantCulture);
                        _voxelSizeZ = float.Parse(lP.Element("VoxelSizeZ").Value, CultureInfo.InvariantCulture);
                    }

                    // The slice reads below take their width and height from this volume, so they
                    // depend on an XML file having been found.
                    _volume = new BasicVolume<ushort>(_volSizeX, _volSizeY, _volSizeZ,
                        Acquisition.Common.Defines.Media.VolumeSliceOrientation.Axial)
                    {
                        VoxelSizeX = _voxelSizeX,
                        VoxelSizeY = _voxelSizeY,
                        VoxelSizeZ = _voxelSizeZ,
                    };
                    break;
                }
            }

            var sliceCount = 0;

            foreach (var fi in arrFi)
            {
                if (fi.FullName.Contains(".dat"))
                {
                    var sliceIdx = -1;
                    var partIdx = -1;

                    try
                    {
                        // For "/data/vol/img_012.dat" the parts are "/data/vol/img_012" and "dat";
                        // splitting the first at '_' yields "012", so sliceIdx is 12.
                        foreach (var strPart in fi.FullName.Split('.'))
                        {
                            // The first underscore-separated part of exactly three characters that
                            // parses as an integer gives the slice index; if none matches,
                            // sliceIdx stays -1 and the file fails to load below.
                            if (strPart.Split('_').Any(subPart => subPart.Length == 3 && int.TryParse(subPart, out partIdx)))
                            {
                                sliceIdx = partIdx;
                                break;
                            }
                        }

                        // Each file is read as raw ushort data of the volume's width and height.
                        var image = (BasicImage<ushort>) SimpleRawReader.ReadData<ushort>(fi.FullName, _volume.VolSizeX, _volume.VolSizeY);
                        var volSlice = new BasicVolumeSlice<ushort>(_volSizeX, _volSizeY, image.Data);
                        _volume.SetSlice(sliceIdx, volSlice);

                        sliceCount++;
                    }
                    catch (Exception ex)
                    {
                        // Discarding the partial volume makes the next access of Volume start the
                        // load over, and the thrown message carries the inner exception's text.
                        _volume = null;
                        throw new Exception(string.Format(
                            "Could not load .dat-file {0} (assumed width {1}, height {2}). Error: {3}"
                            , fi.FullName
                            , _volSizeX
                            , _volSizeY
                            , ex));
                    }
                }
            }

            if (sliceCount == 0)
            {
                _logger.Warn("There are no dat-files in the directory {0}. No volume added.", _inPath);
                _volume = null;
                return;
            }

            _logger.Info("Added {0} slices to volume.", sliceCount);

            // A slice count that differs from the declared depth is only logged, and the volume is
            // kept.
            if (sliceCount != _volSizeZ)
            {
                _logger.Warn("Volume size is {0} {1} {2} but only {3} slices were added.", _volSizeX, _volSizeY, _volSizeZ, sliceCount);
            }
        }
    }
}

/*
 * Reads one device calibration file when constructed and keeps its path with the calibration main
 * type, sub type and creation date taken from the parsed file's info.
 */
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Base.DataTypes;


namespace Evvovik.DataProcessing.Programs.QualityAssurance
{
    public class CalibFileEntry
    {
        public string Path { get; private set; }
        public CALIB_MAIN_TYPE CalibMainType { get; private set; }
        public CALIB_SUB_TYPE CalibSubType { get; private set; }
        public string CalibDate { get; private set; }
        public CalibFileEntry(string path)
        {
            this.Path = path;
            // The whole file is read and parsed here, so I/O or parse exceptions surface from the
            // constructor.
            DeviceCalibrationFile calibrationFile = DeviceCalibrationFile.ConvertFromByteArray(System.IO.File.ReadAllBytes(path), true);
            this.CalibMainType = calibrationFile.Info.CalibType.MainType;
            this.CalibSubType = calibrationFile.Info.CalibType.SubType;
            this.CalibDate = calibrationFile.Info.CreationDate;
        }
    }
}

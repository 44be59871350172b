using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Tools.CommonUtils;

namespace Evvovik.DataProcessing.Base.DataTypes
{
    /// <summary>
    /// A device calibration file (UTF-8 XML): what it calibrates, when it was made, its quality,
    /// and its data as numbers (invariant culture, separated by white space). A geometry file
    /// (CALIB_MAIN_TYPE_3D, CALIB_SUB_TYPE_GEOMETRY) holds one projection matrix per view, 12
    /// numbers row by row.
    /// <code>
    /// &lt;DeviceCalibrationFile&gt;
    ///   &lt;Info&gt;
    ///     &lt;CalibType&gt;&lt;MainType&gt;CALIB_MAIN_TYPE_3D&lt;/MainType&gt;&lt;SubType&gt;CALIB_SUB_TYPE_GEOMETRY&lt;/SubType&gt;&lt;/CalibType&gt;
    ///     &lt;CreationDate&gt;2024-05-31&lt;/CreationDate&gt;
    ///     &lt;QualityFactor&gt;0.97&lt;/QualityFactor&gt;
    ///   &lt;/Info&gt;
    ///   &lt;Data&gt;p00 p01 p02 p03 p10 ... p23 (next matrix) ...&lt;/Data&gt;
    /// &lt;/DeviceCalibrationFile&gt;
    /// </code>
    /// </summary>
    [XmlRoot("DeviceCalibrationFile")]
    public class DeviceCalibrationFile
    {
        /// <summary>Metadata key under which the geometry calibration is read.</summary>
        public const string GeometryKey = "ProjectionMatrixStore";

        public DeviceCalibrationFile()
        {
            Info = new DeviceCalibrationInfo();
        }

        public DeviceCalibrationInfo Info { get; set; }

        /// <summary>The calibration data: numbers separated by white space.</summary>
        public string Data { get; set; }

        /// <summary>
        /// Reads a calibration file. With validate, data that are not numbers, or a geometry file
        /// that does not hold whole matrices, throw InvalidDataException.
        /// </summary>
        public static DeviceCalibrationFile ConvertFromByteArray(byte[] bytes, bool validate)
        {
            var file = XmlHelper<DeviceCalibrationFile>.DeserializeFromBlob(bytes);
            if (validate)
            {
                double[] values;
                try
                {
                    values = file.GetValues();
                }
                catch (FormatException exc)
                {
                    throw new InvalidDataException("Calibration data are not numbers", exc);
                }
                if (file.GetMetadataKey() == GeometryKey && (values.Length == 0 || values.Length % 12 != 0))
                    throw new InvalidDataException(string.Format("A geometry calibration needs 12 numbers per matrix, it holds {0}", values.Length));
            }
            return file;
        }

        /// <summary>
        /// The metadata key the file is given under: ProjectionMatrixStore for a 3D geometry
        /// calibration, else Calib_MAINTYPE_SUBTYPE.
        /// </summary>
        public string GetMetadataKey()
        {
            var type = Info.CalibType;
            if (type.MainType == CALIB_MAIN_TYPE.CALIB_MAIN_TYPE_3D && type.SubType == CALIB_SUB_TYPE.CALIB_SUB_TYPE_GEOMETRY)
                return GeometryKey;
            return string.Format("Calib_{0}_{1}", type.MainType, type.SubType);
        }

        /// <summary>The numbers of the data.</summary>
        public double[] GetValues()
        {
            return (Data ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }
    }

    /// <summary>The header of a device calibration file.</summary>
    public class DeviceCalibrationInfo
    {
        public DeviceCalibrationInfo()
        {
            CalibType = new DeviceCalibrationType();
        }

        public DeviceCalibrationType CalibType { get; set; }

        /// <summary>When the calibration was made, as written by the device.</summary>
        public string CreationDate { get; set; }

        /// <summary>Quality of the calibration as the calibration procedure rated it (0 to 1).</summary>
        public double QualityFactor { get; set; }
    }

    /// <summary>Modality and kind of a calibration.</summary>
    public class DeviceCalibrationType
    {
        public CALIB_MAIN_TYPE MainType { get; set; }

        public CALIB_SUB_TYPE SubType { get; set; }
    }
}

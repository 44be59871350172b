using System.Xml.Serialization;

namespace Evvovik.Acquisition.Common.Defines
{
    /// <summary>
    /// Recording begin: the settings of one recording, written by the device at the start of a take
    /// and read with XmlSerializer (recording begin file, RecordingDataBeginV2Blob metadata).
    /// Enum values are written by member name.
    /// <code>
    /// &lt;RecordingBeginV2&gt;
    ///   &lt;Device&gt;&lt;SensorType&gt;P2K_SENSOR_TYPE_SLOT_FP&lt;/SensorType&gt;&lt;/Device&gt;
    ///   &lt;Image&gt;
    ///     &lt;ProgramNr&gt;P3D_CT_PROG_8x8_PORTRAIT_FACE&lt;/ProgramNr&gt;
    ///     &lt;KV&gt;8500&lt;/KV&gt;&lt;MA&gt;700&lt;/MA&gt;&lt;Pulsewidth&gt;160&lt;/Pulsewidth&gt;
    ///     &lt;ResolutionMode&gt;P2K_IMG_RESOLUTION_M_3D_FULL&lt;/ResolutionMode&gt;
    ///     &lt;PixelBinning&gt;P3D_CT_BINNING_1x1&lt;/PixelBinning&gt;
    ///   &lt;/Image&gt;
    ///   &lt;Position&gt;
    ///     &lt;VolumeArea&gt;P3D_CT_AREA_DIA_8x8&lt;/VolumeArea&gt;
    ///     &lt;RotationCenter&gt;P3D_CT_ROT_POS_CENTER&lt;/RotationCenter&gt;
    ///     &lt;JawRegion&gt;P2K_REGION_ALL&lt;/JawRegion&gt;
    ///   &lt;/Position&gt;
    /// &lt;/RecordingBeginV2&gt;
    /// </code>
    /// </summary>
    [XmlRoot("RecordingBeginV2")]
    public partial class RecordingBeginV2
    {
        public RecordingBeginV2()
        {
            Device = new RecordingBeginDevice();
            Image = new RecordingBeginImage();
            Position = new RecordingBeginPosition();
        }

        /// <summary>
        /// The device that made the recording.
        /// </summary>
        public RecordingBeginDevice Device { get; set; }

        /// <summary>
        /// Program and exposure settings.
        /// </summary>
        public RecordingBeginImage Image { get; set; }

        /// <summary>
        /// Patient positioning: volume area, rotation centre and jaw region.
        /// </summary>
        public RecordingBeginPosition Position { get; set; }
    }

    /// <summary>
    /// The device part of a recording begin.
    /// </summary>
    public partial class RecordingBeginDevice
    {
        /// <summary>
        /// Sensor technology.
        /// </summary>
        public P2K_SENSOR_TYPE SensorType { get; set; }
    }

    /// <summary>
    /// The program and exposure part of a recording begin.
    /// </summary>
    public partial class RecordingBeginImage
    {
        /// <summary>
        /// Program number of the recording.
        /// </summary>
        public P2K_EO_FCTID_TYPE ProgramNr { get; set; }

        /// <summary>
        /// Tube voltage in hundredths of a kV (8500 is 85 kV).
        /// </summary>
        public int KV { get; set; }

        /// <summary>
        /// Tube current in hundredths of a mA (700 is 7 mA).
        /// </summary>
        public int MA { get; set; }

        /// <summary>
        /// Pulse width (exposure time per pulse) in ms.
        /// </summary>
        public int Pulsewidth { get; set; }

        /// <summary>
        /// Image resolution mode (P2K_IMG_RESOLUTION_M_*).
        /// </summary>
        public P2K_EO_FCTID_TYPE ResolutionMode { get; set; }

        /// <summary>
        /// Pixel binning of the sensor (P3D_CT_BINNING_*).
        /// </summary>
        public P2K_EO_FCTID_TYPE PixelBinning { get; set; }
    }

    /// <summary>
    /// The positioning part of a recording begin.
    /// </summary>
    public partial class RecordingBeginPosition
    {
        /// <summary>
        /// Volume area of a 3D recording (P3D_CT_AREA_*).
        /// </summary>
        public P2K_EO_FCTID_TYPE VolumeArea { get; set; }

        /// <summary>
        /// Rotation centre position of a 3D recording (P3D_CT_ROT_POS_*).
        /// </summary>
        public P2K_EO_FCTID_TYPE RotationCenter { get; set; }

        /// <summary>
        /// Jaw region (P2K_REGION_*).
        /// </summary>
        public P2K_EO_FCTID_TYPE JawRegion { get; set; }
    }
}

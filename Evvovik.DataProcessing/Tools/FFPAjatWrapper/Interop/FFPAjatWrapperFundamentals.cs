namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop {
	using System;
	using System.Xml.Serialization;

	/// <summary>
	/// Contains all required parameter for the setting of global adjustments
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperGlobalParams")]
	public class FFPAjatWrapperGlobalParams {
		/// <summary>
		/// Directory where log-file should be stored (with file name)
		/// </summary>
		public string Filename {
			// Both getter and setter are public so XmlSerializer can round-trip the property.
			get;set;
		}

		/// <summary>
		/// log-event should be stored (this does not effect operation of the library
		/// </summary>
		public Base.Definitions.FFPAjatWrapperDefinitions.TCCS_LogEventTypeWrapper LogEventType {
			get;
			set;
		}

		/// <summary>
		/// Number of threads that the library will create and handle
		/// </summary>
		public int NumberOfThreads {
			get;
			set;
		}

		/// <summary>
		/// Optional parameter that can become relevant when Ethernet cable gets pulled during operation
		/// </summary>
		public Base.Definitions.FFPAjatWrapperDefinitions.AjatLostPacketActionWrapper PacketAction {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains all required parameter for the monitoring of asynchronous running action by the library
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperMonitoringAsyncStatusParams")]
	public class FFPAjatWrapperMonitoringAsyncStatusParams {
		/// <summary>
		/// Completion percentage as fraction from 0 to 1
		/// </summary>
		public float CompletionPercentage {
			// Stored as a fraction, so 0.5 means half done, not 50.
			get;
			set;
		}

		/// <summary>
		/// Time out in milli seconds
		/// </summary>
		public int TimeOutInMillisec {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains all required parameter that get reset when sensor power gets cycled
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperSensorParams")]
	public class FFPAjatWrapperSensorParams {
		/// <summary>
		/// Number of blocks per line
		/// </summary>
		public int BlocksPerLine {
			get;
			set;
		}

		/// <summary>
		/// Number of blocks per packet
		/// </summary>
		public int BlocksPerPacket {
			get;
			set;
		}

		/// <summary>
		/// Frame height in pixel
		/// </summary>
		public int FrameHeight {
			get;
			set;
		}

		/// <summary>
		/// Frame rate in Hz
		/// </summary>
		public float FrameRate {
			get;
			set;
		}

		/// <summary>
		/// Frame width in pixel
		/// </summary>
		public int FrameWidth {
			get;
			set;
		}

		/// <summary>
		/// Gap height in pixels - missing pixels between hybrids due to wire bonding
		/// </summary>
		public int GapHeight {
			get;
			set;
		}

		/// <summary>
		/// Height of hybrids in pixel
		/// </summary>
		public int HybridHeight {
			get;
			set;
		}

		/// <summary>
		/// Number of packets that can b buffered before overwriting gets applied
		/// </summary>
		public int PacketBufferSize {
			get;
			set;
		}

		/// <summary>
		/// Number of network packets that construct one frame
		/// </summary>
		public int PacketsPerFrame {
			get;
			set;
		}

		/// <summary>
		/// The Ajat library requests a buffer with a specified length. This may change based on the Ajat hardware alignment. 
		/// Buffer length can be smaller or bigger than the reserved memory (frame height * size of frame buffer). 
		/// The value of this member is to be interpreted as byte value
		/// </summary>
		public int PitchInBytes {
			// PitchInBytes is the row stride requested by the library and may differ from
			// FrameWidth times bytes per pixel, so row addressing must use this value, e.g. row y
			// starts at y * PitchInBytes.
			get;
			set;
		}
		
		/// <summary>
		/// Number of bits bits in a pixel value.-
		/// </summary>
		public int PixelDepth {
			get;
			set;
		}

		/// <summary>
		/// Number of pixel in a block
		/// </summary>
		public int PixelsPerBlock {
			get;
			set;
		}

		/// <summary>
		/// Type of sensor
		/// </summary>
		public Base.Definitions.FFPAjatWrapperDefinitions.AjatSensorTypeWrapper Sensortype {
			get;
			set;
		}

		/// <summary>
		/// Serial number of sensor
		/// </summary>
		public string SerialNumber {
			get;
			set;
		}

		/// <summary>
		/// Programming date in ISO-Format
		/// </summary>
		public string TestDate {
			get;
			set;
		}

		/// <summary>
		/// Major version number
		/// </summary>
		public int VersionMajor {
			get;
			set;
		}

		/// <summary>
		/// Minor version number
		/// </summary>
		public int VersionMinor {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains NVRAM specific sensor parameters
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperNVRAMParams")]
	public class FFPAjatWrapperNVRAMParams {
		/// <summary>
		/// Number of data-bytes in the NVRAM (without serial number and test-data)
		/// </summary>
		public int NVRAMDatabytesNumber {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains all required parameters that need to be stored per hybrid
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperHybridParams")]
	public class FFPAjatWrapperHybridParams {
		/// <summary>
		/// Status of hybrid
		/// </summary>
		public Base.Definitions.FFPAjatWrapperDefinitions.AjatHybridStatusWrapper HybridStatus {
			get;
			set;
		}

		/// <summary>
		/// Mean value
		/// </summary>
		public float MeanValue {
			get;
			set;
		}

		/// <summary>
		/// Standard deviation
		/// </summary>
		public float StandardDeviation {
			get;
			set;
		}

		/// <summary>
		/// Upper left horizontal pixel position
		/// </summary>
		public int X0 {
			get;
			set;
		}

		/// <summary>
		/// Lower right horizontal pixel position
		/// </summary>
		public int X1 {
			get;
			set;
		}
		
		/// <summary>
		/// Upper left vertical pixel position
		/// </summary>
		public int Y0 {
			get;
			set;
		}

		/// <summary>
		/// Lower right vertical pixel position
		/// </summary>
		public int Y1 {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains prameters that are needed to store sensor results
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperSensorResultsParams")]
	public class FFPAjatWrapperSensorResultsParams {
		/// <summary>
		/// Constructor
		/// </summary>
		public FFPAjatWrapperSensorResultsParams() {
			// XmlSerializer calls this constructor before filling the object, so a deserialized
			// HybridInfo holds the 9 preallocated entries plus any read from XML, or the array is
			// replaced, depending on how the serializer handles the settable array; callers should
			// not rely on the count being exactly 9.
			HybridInfo = new FFPAjatWrapperHybridParams[9];
			// Initialie hybrids and structres that come from C++ island
			for( int i = 0; i < 9; i++ )
				HybridInfo[i] = new FFPAjatWrapperHybridParams();

		}
		/// <summary>
		/// Set of hybrids that are mounted in the sensor
		/// </summary>
		public FFPAjatWrapperHybridParams[] HybridInfo {
			get;
			set;
		}

		/// <summary>
		/// Number of hybrids
		/// </summary>
		public int NumHybrids {
			get;
			set;
		}

		/// <summary>
		/// Sensor status which is brokedown by the hybrids
		/// </summary>
		public Base.Definitions.FFPAjatWrapperDefinitions.AjatHybridStatusWrapper SensorStatus {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains all parameter needed for buffering of frames
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperBufferParams")]
	public class FFPAjatWrapperBufferParams {
		/// <summary>
		/// Buffer length
		/// </summary>
		public int BufferLength {
			get;
			set;
		}

		/// <summary>
		/// Buffer status
		/// </summary>
		public Base.Definitions.FFPAjatWrapperDefinitions.AjatReorderBufferStateWrapper BufferState {
			get;
			set;
		}

		/// <summary>
		/// Buffer used in network pages
		/// </summary>
		public int BufferUseInBytes {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains all parameter connected to the DataSet
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperDataSetParams")]
	public class FFPAjatWrapperDataSetParams {
		public FFPAjatWrapperDataSetParams() {
			// StatisticParams is created here so a fresh DataSet never returns null statistics;
			// deserialization may still replace it with whatever the XML holds.
			StatisticParams = new FFPAjatWrapperStatisticsParams();
		}

		/// <summary>
		/// Index of last frame, in case of overwrite across ringbuffer end, lastindex is smaller than firstindex
		/// </summary>
		public int HighestValidIndex {
			// With a wrapped ring buffer this index can be below the first valid index, so frame
			// ranges must be walked modulo MaxNumFrames, e.g. with 100 slots, first 95 and highest
			// 4 cover 95..99 and 0..4.
			get;
			set;
		}

		/// <summary>
		/// Max. number of frames in Dataset
		/// </summary>
		public int MaxNumFrames {
			get;
			set;
		}

		/// <summary>
		/// Number of frames in DataSet
		/// </summary>
		public int NumFrames {
			get;
			set;
		}

		/// <summary>
		/// Reference to statistics which should be stored as part of DataSet
		/// </summary>
		public FFPAjatWrapperStatisticsParams StatisticParams {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains all statistics information which apply to status that got reported back from the hardware
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperStatisticsParams")]
	public class FFPAjatWrapperStatisticsParams {

		/// <summary>
		/// Number of fragments with an alternating block number
		/// <remarks>
		/// The first packet of the next fragmend must be incremented by the value BlocksPerPacket
		/// </remarks>
		/// </summary>
		public int NumBlockIncrementErrors {
			// Each count here is a plain int reported from hardware statistics; the class does no
			// arithmetic on them, so any overflow handling belongs to the code filling them in.
			get;
			set;
		}

		/// <summary>
		/// Number of full-frames, the corresponding packets of which have been completely reset.
		/// </summary>
		public int NumFramesLost {
			get;
			set;
		}

		/// <summary>
		/// Number of fragments with an alternating packet number
		/// <remarks>
		/// The first packet of a new frame must have the packet number = 0.
		/// The first packet of the next fragmend must be incremented by 1
		/// </remarks>
		/// </summary>
		public int NumPacketNumberIncrementErrors {
			get;
			set;
		}

		/// <summary>
		/// Count of the duplicated packets
		/// </summary>
		public int NumPacketsDroppedDuplicate {
			get;
			set;
		}

		/// <summary>
		/// Count of the packets within a fully (no timeout occurring) received frame
		/// </summary>
		public int NumPacketsDroppedFullFrame {
			get;
			set;
		}

		/// <summary>
		/// Count of the lost packets
		/// </summary>
		public int NumPacketsLost {
			get;
			set;
		}

		/// <summary>
		/// Count of the total received packets
		/// </summary>
		public int NumPacketsReceived {
			get;
			set;
		}

		/// <summary>
		/// Count of the resent packets
		/// </summary>
		public int NumPacketsResent {
			get;
			set;
		}
	}
}

namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop {
	using System;
	using System.Xml;
	using System.Xml.Serialization;

	/// <summary>
	/// Contains a pixel coordinate, no limitations in the internals are given, these values are clipped
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperPixelCoordinates")]
	public class FFPAjatWrapperPixelCoordinates {
		/// <summary>
		/// Horizontal
		/// </summary>
		public int IX {
			get;
			set;
		}

		/// <summary>
		/// Vertical
		/// </summary>
		public int IY {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains an image rectangle, no limitations in the internals are given, these values are clipped
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperRectangleParams")]
	public class FFPAjatWrapperRectangleParams {
		/// <summary>
		/// Left border
		/// </summary>
		public int IX0 {
			get;
			set;
		}

		/// <summary>
		/// Right border
		/// </summary>
		public int IX1 {
			get;
			set;
		}
		
		/// <summary>
		/// Top border
		/// </summary>
		public int IY0 {
			get;
			set;
		}

		/// <summary>
		/// Bottom border
		/// </summary>
		public int IY1 {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains an interval
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperIntervalParams")]
	public class FFPAjatWrapperIntervalParams {
		/// <summary>
		/// Right
		/// </summary>
		public int IEnd {
			get;
			set;
		}

		/// <summary>
		/// Left
		/// </summary>
		public int IStart {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains pre-calibration parameters
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperCalibrationParams")]
	public class FFPAjatWrapperCalibrationParams {
		/// <summary>
		/// Default constructor
		/// </summary>
		public FFPAjatWrapperCalibrationParams() : this( 50u, 24u, 10u )
		{

		}

		/// <summary>
		/// Constructor 
		/// </summary>
		/// <param name="iNumExposures"> Number of expsusres</param>
		/// <param name="iNumSubExposures">Constant number of subexposures</param>
		/// <param name="iNumLambdas">Constant number of lambdas</param>
		public FFPAjatWrapperCalibrationParams( uint iNumExposures, uint iNumSubExposures, uint iNumLambdas )
		{
			// Initialize instance variable to the given values
			MarginsToBeExcluded = new FFPAjatWrapperMargins();
			// The array lengths set here are the only source of NumExposures and NumLambdas, since
			// both properties read Length; replacing Exposure or Lambdas through the setter
			// changes the counts too.
			Exposure = new FFPAjatWrapperExposure[iNumExposures];
			// With iNumExposures of 0 the array is empty and the loop does not run; NumExposures
			// then returns 0.
			for( int i = 0; i < iNumExposures; i++ )
				Exposure[i] = new FFPAjatWrapperExposure( iNumSubExposures );

			// New float arrays already start at 0.0f, so the loop below only restates the default.
			Lambdas = new float[iNumLambdas];
			for( int i = 0; i < iNumLambdas; i++ )
				Lambdas[i] = 0.0f;
		}

		/// <summary>
		/// Calibration method
		/// </summary>
		public Base.Definitions.FFPAjatWrapperDefinitions.AjatCalibrationMethodWrapper AjatCaliMethod {
			get;
			set;
		}

		/// <summary>
		/// Exposure parameters
		/// </summary>
		public FFPAjatWrapperExposure[] Exposure {
			get;set;
		}

		/// <summary>
		/// Lamdas as defined in configuration of C++ island
		/// </summary>
		public float[] Lambdas {
			get;
			set;
		}

		/// <summary>
		/// Set of four margins that are excluded
		/// </summary>
		public FFPAjatWrapperMargins MarginsToBeExcluded {
			get;
			set;
		}

		/// <summary>
		/// Number of exposures
		/// </summary>
		public uint NumExposures {
			get {
				// The cast to uint is lossless because array lengths are never negative.
				return ( uint )Exposure.Length;
			}
		}

		/// <summary>
		/// Numer of lambdas
		/// </summary>
		public uint NumLambdas {
			get {
				return ( uint )Lambdas.Length;
			}
		}

		/// <summary>
		/// Defines the exposure that has the longest integration time and is used as reference dark frames
		/// </summary>
		public int RefDarkExposureIndex {
			// This index is not checked against Exposure.Length; with the default 50 exposures
			// valid values are 0 to 49.
			get;
			set;
		}

		/// <summary>
		/// Saturation level, not used at the moment
		/// </summary>
		public float SaturationSignalLevel {
			get;
			set;
		}

		/// <summary>
		/// Time0:Start time of temporal ROI in milli seconds
		/// </summary>
		public int Time0InMsec {
			get;
			set;
		}

		/// <summary>
		/// Time1:End time of temporal ROI in milli seconds
		/// </summary>
		public int Time1InMsec {
			get;
			set;
		}
	}

	/// <summary>
	/// Class to store margins that are hosted by CalibrationParam
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperMargins")]
	public class FFPAjatWrapperMargins
	{
		/// <summary>
		/// Default inmtialization values
		/// </summary>
		public FFPAjatWrapperMargins() {
			// The default margins leave the top 50 rows out and only 2 on the other sides, e.g. a
			// 100-row frame keeps rows 50 to 97 when Top and Bottom are counted in rows.
			Left   = 2;
			Right  = 2;
			Top    = 50;
			Bottom = 2;
		}

		/// <summary>
		/// Bottom
		/// </summary>
		public int Bottom {
			get;set;
		}

		/// <summary>
		/// Left
		/// </summary>
		public int Left {
			get;set;
		}

		/// <summary>
		/// Right
		/// </summary>
		public int Right {
			get;set;
		}

		/// <summary>
		/// Top
		/// </summary>
		public int Top {
			get;set;
		}

	}

	/// <summary>
	/// Contains specific calibration options
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperCalibrationOptions")]
	public class FFPAjatWrapperCalibrationOptions {
		/// <summary>
		/// Percentage limit up to which signal will be calibrated
		/// </summary>
		public float SignalLimit {
			get;
			set;
		}

		/// <summary>
		/// Defines how calibration results will be limited
		/// </summary>
		public Base.Definitions.FFPAjatWrapperDefinitions.AjatSignalLimiterWrapper SignalLimiter {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains specifc calibration preparation parameters
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperCalibrationPrepareParameters")]
	public class FFPAjatWrapperCalibrationPrepareParameters {
		public FFPAjatWrapperCalibrationPrepareParameters() {
			MaskingCriteria = new FFPAjatWrapperCalibrationMaskingCriteria();
		}
		public FFPAjatWrapperCalibrationMaskingCriteria MaskingCriteria {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains criteria that are used to validate pixel
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperCalibrationMaskingCriteria")]
	public class FFPAjatWrapperCalibrationMaskingCriteria {
		/// <summary>
		/// All six ranges are created up front so criteria read after construction are never null;
		/// deserialization may still set them to null or replace them.
		/// </summary>
		public FFPAjatWrapperCalibrationMaskingCriteria() {
			MaxGain = new FFPAjatWrapperParameterRange();
			MinGain = new FFPAjatWrapperParameterRange();
			MedianGainEdge = new FFPAjatWrapperParameterRange();
			MaxGainEdge = new FFPAjatWrapperParameterRange();
			MinGainEdge = new FFPAjatWrapperParameterRange();
			MedianGain = new FFPAjatWrapperParameterRange();
		}
		public int EdgeRegionHeight {
			get;
			set;
		}
		public int EdgeRegionWidth {
			get;
			set;
		}
		public FFPAjatWrapperParameterRange MaxGain {
			get;
			set;
		}
		public FFPAjatWrapperParameterRange MaxGainEdge {
			get;
			set;
		}
		public FFPAjatWrapperParameterRange MedianGain {
			get;
			set;
		}
		public FFPAjatWrapperParameterRange MedianGainEdge {
			get;
			set;
		}
		public FFPAjatWrapperParameterRange MinGain {
			get;
			set;
		}
		public FFPAjatWrapperParameterRange MinGainEdge {
			get;
			set;
		}
		public int NeighHeight {
			get;
			set;
		}
		public int NeighWidth {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains parameter range specs
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperParameterRange")]
	public class FFPAjatWrapperParameterRange {
		/// <summary>
		/// Limit for the global gain range
		/// </summary>
		public float GlobalHigh {
			get;
			set;
		}
		/// <summary>
		/// Limit for the global gain range
		/// </summary>
		public float GlobalLow {
			get;
			set;
		}

		/// <summary>
		/// Limit for the local gain range
		/// </summary>
		public float LocalHigh {
			get;
			set;
		}

		/// <summary>
		/// Limit for the local gain range
		/// </summary>
		public float LocalLow {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains a masked grid line
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperMaskedLine")]
	public class FFPAjatWrapperMaskedLine {
		/// <summary>
		/// Both members are created here so a new masked line carries an empty rectangle and limit
		/// function instead of null.
		/// </summary>
		public FFPAjatWrapperMaskedLine() {
			MaskedLinePixelCoordinates = new FFPAjatWrapperRectangleParams();
			LimitFunction = new FFPAjatWrapperLimitFunction();
		}

		/// <summary>
		/// Percentage of total number of pixel that must match consistency criterion (25,50,75) not used at the moment
		/// </summary>
		public float EdgePerc {
			get;		
			set;
		}

		/// <summary>
		/// Limit function
		/// </summary>
		public FFPAjatWrapperLimitFunction LimitFunction {
			get;
			set;
		}

		/// <summary>
		/// Coordinates of maked line, since only a vertical or horizotal grid is masked, one member will be identical
		/// </summary>
		public FFPAjatWrapperRectangleParams MaskedLinePixelCoordinates {
			get;
			set;
		}

		/// <summary>
		/// Information wether the affected line is vertically or horizontally oriented
		/// </summary>
		public Base.Definitions.FFPAjatWrapperDefinitions.AjatMaskedLineTypeWrapper MaskedLineType {
			get;
			set;
		}
	}

	/// <summary>
	/// Not used at the momemt, this field is re-vitalized in later releases
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperConsistencyCheck")]
	public class FFPAjatWrapperConsistencyCheck {
		/// <summary>
		/// Limit
		/// </summary>
		public float AbsCutOffPerc {
			get;
			set;
		}

		/// <summary>
		/// Parameter to switch on oder off criterion
		/// </summary>
		public Base.Definitions.FFPAjatWrapperDefinitions.AjatCheckConsistencyWrapper CheckConsistency {
			get;
			set;
		}

		/// <summary>
		/// Limit
		/// </summary>
		public float StdMult {
			get;
			set;
		}
	}

	/// <summary>
	/// Limit function valid for the length of one grid row or column
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperLimitFunction")]
	public class FFPAjatWrapperLimitFunction {
		/// <summary>
		/// Length of limit function
		/// </summary>
		public int Length {
			// Length is set on its own and is not tied to Max_lim or Min_lim lengths; code reading
			// the limits should check both arrays hold at least Length entries.
			get;
			set;}

		/// <summary>
		/// Maximum
		/// </summary>
		public float[] Max_lim
		{
			get;
			set;
		}

		/// <summary>
		/// Minimum
		/// </summary>
		public float[] Min_lim {
			get;
			set;
		}
	}

	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperMaskedLinesResultItem")]
	public class FFPAjatWrapperMaskedLinesResultItem {
		/// <summary>
		/// Maximum number of masked consecutive lines
		/// </summary>
		public int MaxConsecutiveLenght {
			get;
			set;
		}

		/// <summary>
		/// Number of masked grid lines
		/// </summary>
		public int NumMaskedLines {
			get;
			set;
		}
	}

	/// <summary>
	/// Reports the results of masked lines and is contained in CalibrationResults
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperMaskedLinesResults")]
	public class FFPAjatWrapperMaskedLinesResults {
		public FFPAjatWrapperMaskedLinesResults() {
			GlobalItem = new FFPAjatWrapperMaskedLinesResultItem();
			// The 9 tiles match the 9 hybrid entries preallocated in the sensor results, one
			// result item per tile.
			Tiles = new FFPAjatWrapperMaskedLinesResultItem[9];
			for( int i = 0; i < 9; i++ )
				Tiles[i] = new FFPAjatWrapperMaskedLinesResultItem();
		}

		/// <summary>
		/// Global masked line results
		/// </summary>
		public FFPAjatWrapperMaskedLinesResultItem GlobalItem {
			get;set;
		}

		/// <summary>
		/// Set of masked line results
		/// </summary>
		public FFPAjatWrapperMaskedLinesResultItem[] Tiles {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains pixel coordinate and reason for being masked
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperMaskedPixel")]
	public class FFPAjatWrapperMaskedPixel {
		public FFPAjatWrapperMaskedPixel() {
			PixelCoordinates = new FFPAjatWrapperPixelCoordinates();
		}
		/// <summary>
		/// Bitmask to describe the general cause for pixel-masking. 
		/// </summary>
		public int MaskingReasons { 
			get;
			set;
		}

		/// <summary>
		/// Position of masked pixel
		/// </summary>
		public FFPAjatWrapperPixelCoordinates PixelCoordinates {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains results of masked pixels, contained by CalibrationResults
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperMaskedPixelResultItem")]
	public class FFPAjatWrapperMaskedPixelResultItem {
		/// <summary>
		/// Number of masked pixel
		/// </summary>
		public int NumMaskedPixels {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains results of masked pixels, contained by CalibrationResults
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperMaskedPixelResults")]
	public class FFPAjatWrapperMaskedPixelResults {
		public FFPAjatWrapperMaskedPixelResults()
		{
			GlobalItem = new FFPAjatWrapperMaskedPixelResultItem();
			// As with masked lines, 9 items are created, one per hybrid tile, plus one global
			// item.
			Tiles = new FFPAjatWrapperMaskedPixelResultItem[9];
			for( int i = 0; i < 9; i++ )
				Tiles[i] = new FFPAjatWrapperMaskedPixelResultItem();
		}

		/// <summary>
		/// Global results
		/// </summary>
		public FFPAjatWrapperMaskedPixelResultItem GlobalItem {
			get;
			set;
		}

		/// <summary>
		/// HybridResults
		/// </summary>
		public FFPAjatWrapperMaskedPixelResultItem[] Tiles {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains X-Ray parameters of one subexposure
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperXRayParams")]
	public class FFPAjatWrapperXRayParams {
		/// <summary>
		/// mA value, not used at the moment
		/// </summary>
		public float Current_mAValue {
			get;
			set;
		}

		/// <summary>
		/// Filter (mm Cu ), not used at the moment
		/// </summary>
		public float Filter_mmCu {
			get;
			set;
		}

		/// <summary>
		/// kV value, not used at the moment
		/// </summary>
		public float Voltage_kVValue {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains parameter of one sub-exposure
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperSubExposure")]
	public class FFPAjatWrapperSubExposure {
		public FFPAjatWrapperSubExposure() {
			AjatXRayParameters = new FFPAjatWrapperXRayParams();
		}

		/// <summary>
		/// Parameters of X-Ray source, not used at the moment
		/// </summary>
		public FFPAjatWrapperXRayParams AjatXRayParameters {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains parameter of one exposure
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperExposure")]
	public class FFPAjatWrapperExposure {
		/// <summary>
		/// This field is written once but NumSubExposures reads Subexposure.Length, so the array,
		/// not this field, sets the reported count.
		/// </summary>
		uint _numSubExposures;
		/// <summary>
		/// Default constructor
		/// </summary>
		public FFPAjatWrapperExposure() : this( 24u )
		{

		}
		/// <summary>
		/// Constructor 
		/// </summary>
		/// <param name="iNumSubexposures">Number of sub-exposures</param>
		public FFPAjatWrapperExposure( uint iNumSubexposures ) { 
			// With the default constructor this builds 24 sub-exposures, the same count used by
			// the calibration parameters default.
			Subexposure = new FFPAjatWrapperSubExposure[iNumSubexposures];
			for( int i = 0; i < iNumSubexposures; i++ )
				Subexposure[i] = new FFPAjatWrapperSubExposure();
			_numSubExposures = iNumSubexposures;
		}

		/// <summary>
		/// Number of subexposures
		/// </summary>
		public uint NumSubExposures {
			get {
				return ( uint )Subexposure.Length;
			}
		}

		/// <summary>
		/// Number bins
		/// </summary>
		public int NumTimeBins {
			get;set;
		}

		/// <summary>
		/// Signal level that should be target, will be used by newer algorithms, not in use by current algorithms
		/// </summary>
		public float SignalLevelTarget {
			get;
			set;
		}

		/// <summary>
		/// Subexposures that are part of one standard exposure
		/// </summary>
		[XmlElement( ElementName = "AjatSubExposures" )]
		public FFPAjatWrapperSubExposure[] Subexposure {
			get;
			set;
		}
	}
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperSubExposureInfo")]
	public class FFPAjatWrapperSubExposureInfo {
		/// <summary>
		/// Length
		/// </summary>
		public float Length {
			get;
			set;
		}

		/// <summary>
		/// Time0
		/// </summary>
		public float Time0 {
			get;
			set;
		}

		/// <summary>
		/// Time1
		/// </summary>
		public float Time1 {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains details about the calibration results for a specific exposure
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperCalibrationExposureResults")]
	public class FFPAjatWrapperCalibrationExposureResults {

		/// <summary>
		/// Number of dark frames involved in calibration
		/// </summary>
		public int NumDarkFramesUsed {
			get;set;
		}

		/// <summary>
		/// Number of ignored frames due to temporal time range criterion
		/// </summary>
		public int NumFramesOutsideTemporalRange {
			get;set;
		}

		/// <summary>
		/// Number of processed dark frames
		/// </summary>
		public int NumFramesProcessed {
			get;set;
		}

		/// <summary>
		/// Number X-Ray frames involved in calibration
		/// </summary>
		public int NumXrayFramesUsed {
			get;set;
		}

		/// <summary>
		/// Equivalent strength of signal correlates to signal * number of frames
		/// </summary>
		public float SignalStrength {
			get;
			set;
		}
	}

	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperCalibrationPacket")]
	public class FFPAjatWrapperCalibrationPacket
	{
		/// <summary>
		/// Length of diagnostic packet filled with valid data 
		/// </summary>
		public uint DignosticPacketDataLength {
			get;
			set;
		}

		/// <summary>
		/// Lenght of calibration packet filled with valid data 
		/// </summary>
		public uint PacketDataLength {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains all results of the calibration per exposure, masked pixel and masked lines
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperCalibrationResults")]
	public class FFPAjatWrapperCalibrationResults {
		/// <summary>
		/// Constructor
		/// </summary>
		public FFPAjatWrapperCalibrationResults() 
		{
			MaskedPixels = new FFPAjatWrapperMaskedPixelResults();
			MaskedLines = new FFPAjatWrapperMaskedLinesResults();
			// The 50 result slots match the default of 50 exposures in the calibration parameters;
			// a calibration built with more exposures has no result slot beyond index 49.
			ExposureResults = new FFPAjatWrapperCalibrationExposureResults[50];
			for( int i = 0; i < 50; i++ )
				ExposureResults[i] = new FFPAjatWrapperCalibrationExposureResults();
		}

		/// <summary>
		/// Results per exposure
		/// </summary>
		public FFPAjatWrapperCalibrationExposureResults[] ExposureResults {
			get;set;
		}

		/// <summary>
		/// Masked lines
		/// </summary>
		public FFPAjatWrapperMaskedLinesResults MaskedLines {
			get;set;
		}

		/// <summary>
		/// Masked pixels
		/// </summary>
		public FFPAjatWrapperMaskedPixelResults MaskedPixels {
			get;set;
		}
	}
}

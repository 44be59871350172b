namespace Evvovik.DataProcessing.Tools.FFPAjatWrapper.Interop {
	using System;
	using System.Xml.Serialization;

	/// <summary>
	/// Contains parameter needed to define an image frame mapping range
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperImageToFrame")]
	public class FFPAjatWrapperImageToFrame {

		/// <summary>
		/// Number of last frame that gets mapped to position
		/// </summary>
		public uint FrameMax {
			get;
			set;
		}

		/// <summary>
		/// Number of first frame that gets mapped to position
		/// </summary>
		public uint FrameMin {
			get;
			set;
		}
	}
	/// <summary>
	/// Contains parameter that describe reconstruction setting
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperReconstructionParams")]
	public class FFPAjatWrapperReconstructionParams {
		public FFPAjatWrapperReconstructionParams() {
			// ImageRoi, FrameRoi and Origin are created here, while Mapping is left null, so code
			// reading Mapping must handle null.
			ImageRoi = new FFPAjatWrapperRectangleParams();
			FrameRoi = new FFPAjatWrapperRectangleParams();
			Origin = new FFPAjatWrapperPixelCoordinates();
		}

		/// <summary>
		/// Parameter to allow for linear scaling of images that are reconstructed
		/// </summary>
		public float DownScalingKernel {
			get;
			set;
		}

		/// <summary>
		/// Downscaling method, not implemented at moment, linear method is default
		/// </summary>
		public Base.Definitions.FFPAjatWrapperDefinitions.AjatDownscalingMethodWrapper DownScalingMethod {
			get;
			set;
		}

		/// <summary>
		/// Defines frame region of interest
		/// </summary>
		public FFPAjatWrapperRectangleParams FrameRoi {
			get;
			set;
		}

		/// <summary>
		/// Defines image region that gets processed
		/// </summary>
		public FFPAjatWrapperRectangleParams ImageRoi {
			get;
			set;
		}

		/// <summary>
		/// Defines mapping of image and frame frame positions
		/// </summary>
		public FFPAjatWrapperImageToFrame[] Mapping {
			get;
			set;
		}

		/// <summary>
		/// Defines offset from origin, the largest allowed area of a reconstructed Image, when offset gets applied
		/// </summary>
		public FFPAjatWrapperPixelCoordinates Origin {
			get;
			set;
		}

		/// <summary>
		/// Sets upscalling factor used from DataSet Recon --> Image Recon
		/// </summary>
		public int UpscalingFactor {
			get;
			set;
		}
	}

	/// <summary>
	/// Contains parameter to allow for shifting of sensor rows
	/// </summary>
	[Serializable]
	[XmlRootAttribute(ElementName = "FFPAjatWrapperFramePosition")]
	public class FFPAjatWrapperFramePosition {
		public FFPAjatWrapperFramePosition() {
			// Origin is created so a new frame position is never without it; RowHorzOffsets stays
			// null until set.
			Origin = new FFPAjatWrapperPixelCoordinates();
		}
		/// <summary>
		/// Defines horizontal movement of complete frame, not implemented at the moment
		/// </summary>
		public float GlobalHorizontalOffset {
			get;
			set;
		}
		
		/// <summary>
		/// Defines vertical movement of complete frame, not implemented at the moment
		/// </summary>
		public int GlobalVertOffset {
			get;
			set;
		}

		/// <summary>
		/// Offset from orign, the largest allowed area of a reconstructed Image, when offset gets applied
		/// </summary>
		public FFPAjatWrapperPixelCoordinates Origin {
			get;
			set;
		}

		/// <summary>
		/// Define the position type, not used at the moment
		/// </summary>
		public Base.Definitions.FFPAjatWrapperDefinitions.AjatFramePositionTypeWrapper PositionType {
			get;
			set;
		}
		/// <summary>
		/// Defines horizontal movement of a row, only used at the moment, no vertical shifting added so far
		/// </summary>
		public float[] RowHorzOffsets {
			// Only horizontal row shifts exist; one entry per sensor row is expected, but its
			// length is not checked against the frame height.
			get;
			set;
		}
	}
}

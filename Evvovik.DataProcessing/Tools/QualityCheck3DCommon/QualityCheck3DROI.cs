/*
 * Describes a rectangular region by position and size in millimetres. The parameterless
 * constructor leaves all four values at zero for serializers.
 */
using System;

namespace Evvovik.DataProcessing.Tools.QualityCheck3DCommon
{
	[Serializable]
	public class QualityCheck3DROI
	{
		public QualityCheck3DROI()
		{ }

		public QualityCheck3DROI(float xposMM, float yposMM, float widthMM, float heightMM)
		{
			XPosMM = xposMM;
			YPosMM = yposMM;
			WidthMM = widthMM;
			HeightMM = heightMM;
		}

		public float HeightMM { get; set; }
		public float WidthMM { get; set; }
		public float XPosMM { get; set; }
		public float YPosMM { get; set; }
	}
}

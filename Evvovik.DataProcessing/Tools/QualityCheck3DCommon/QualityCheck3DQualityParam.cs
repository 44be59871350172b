/*
 * Holds a reference value with lower and upper tolerances given as percentages of it, and judges
 * measured values against that range. Assigning Value reruns ValueAccepted and stores the result
 * in Passed, and assigning null clears Passed. The ShouldSerialize methods let XmlSerializer skip
 * Value and Passed until a value is set.
 */
using System;

namespace Evvovik.DataProcessing.Tools.QualityCheck3DCommon
{
	[Serializable]
	public class QualityCheck3DQualityParam
	{
		private float? _value;

		/// <summary>
		/// With all three at positive infinity, the lower bound works out to negative infinity and
		/// the upper bound to positive infinity, so any finite value is accepted.
		/// </summary>
		public QualityCheck3DQualityParam()
			: this(Single.PositiveInfinity, Single.PositiveInfinity, Single.PositiveInfinity)
		{ }

		public QualityCheck3DQualityParam(float reference, float lowerTolerance, float upperTolerance)
		{
			Reference = reference;
			LowerTolerance = lowerTolerance;
			UpperTolerance = upperTolerance;
			_value = null;
			Passed = null;
		}

		public QualityCheck3DQualityParam(float reference, float lowerTolerance, float upperTolerance, float value, bool dummy)
		{
			Reference = reference;
			LowerTolerance = lowerTolerance;
			UpperTolerance = upperTolerance;
			_value = value;
			Passed = ValueAccepted(value);
		}

		public float LowerTolerance { get; set; }
		public bool? Passed { get; set; }
		public float Reference { get; set; }
		public float UpperTolerance { get; set; }
		public float? Value
		{
			get
			{ return _value; }
			set
			{
				_value = value;
				if (_value != null)
					Passed = ValueAccepted(_value.Value);
				else
					Passed = null;
			}
		}

		public string PrettyPrintAcceptance(float value)
		{
			return (ValueAccepted(value)) ?
				String.Format("value {0} accepted (reference: {1}, allowed range: [{2} .. {3}]",
					value, Reference, Reference * (1d - LowerTolerance / 100d), Reference * (1d + UpperTolerance / 100d))
				:
				String.Format("value {0} rejected (reference: {1}, allowed range: [{2} .. {3}]",
					value, Reference, Reference * (1d - LowerTolerance / 100d), Reference * (1d + UpperTolerance / 100d));
		}

		public bool ShouldSerializePassed()
		{
			return Passed.HasValue;
		}

		public bool ShouldSerializeValue()
		{
			return _value.HasValue;
		}

		/// <summary>
		/// Tolerances are percentages of Reference. For example, Reference 10, LowerTolerance 5 and
		/// UpperTolerance 10 accept values from 9.5 to 11, with both bounds included.
		/// </summary>
		public bool ValueAccepted(float value)
		{
			return ((Reference * (100f - LowerTolerance) / 100d <= value) && (value <= Reference * (100f + UpperTolerance) / 100d));
		}
	}

}

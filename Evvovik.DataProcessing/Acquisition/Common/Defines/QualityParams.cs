using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;

namespace Evvovik.Acquisition.Common.Defines
{
    /// <summary>
    /// One measured quality parameter with its acceptance range. The range is given in percent of
    /// the reference: [Reference * (100 - LowerTolerance) / 100 .. Reference * (100 + UpperTolerance) / 100],
    /// bounds included; an infinite tolerance leaves that side open. Setting Value sets Passed
    /// (null while no value is set). Value is written to XML rounded to Precision decimals.
    /// </summary>
    [Serializable]
    public class ParamBaseClass
    {
        private double? _value;
        private int _precision;

        public ParamBaseClass()
            : this(0, 0, 0)
        {
        }

        /// <summary>
        /// A parameter with reference, tolerances in percent, an optional value and the number of
        /// decimals its value is written with.
        /// </summary>
        public ParamBaseClass(double reference, double lowerTolerance, double upperTolerance, double? value = null, int precision = 2)
        {
            Precision = precision;
            Reference = reference;
            LowerTolerance = lowerTolerance;
            UpperTolerance = upperTolerance;
            Value = value;
        }

        /// <summary>
        /// Number of decimals Value is written with (0 to 15).
        /// </summary>
        public int Precision
        {
            get { return _precision; }
            set { _precision = Math.Max(0, Math.Min(15, value)); }
        }

        /// <summary>
        /// Reference value the tolerances apply to.
        /// </summary>
        public double Reference { get; set; }

        /// <summary>
        /// Allowed deviation below the reference, in percent of the reference.
        /// </summary>
        public double LowerTolerance { get; set; }

        /// <summary>
        /// Allowed deviation above the reference, in percent of the reference.
        /// </summary>
        public double UpperTolerance { get; set; }

        /// <summary>
        /// Measured value, null while not measured. Setting it sets Passed.
        /// </summary>
        [XmlIgnore]
        public double? Value
        {
            get { return _value; }
            set
            {
                _value = value;
                Passed = value.HasValue ? ValueAccepted(value.Value) : (bool?)null;
            }
        }

        /// <summary>
        /// Value as written to XML (element "Value"), rounded to Precision decimals.
        /// </summary>
        [XmlElement("Value")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public double? XmlValue
        {
            get { return _value.HasValue ? Math.Round(_value.Value, Precision) : (double?)null; }
            set { Value = value; }
        }

        /// <summary>
        /// Whether Value lies in the acceptance range; null while no value is set.
        /// </summary>
        public bool? Passed { get; set; }

        /// <summary>
        /// Lower bound of the acceptance range.
        /// </summary>
        [XmlIgnore]
        public double LowerLimit
        {
            get { return double.IsPositiveInfinity(LowerTolerance) ? double.NegativeInfinity : Reference * (100d - LowerTolerance) / 100d; }
        }

        /// <summary>
        /// Upper bound of the acceptance range.
        /// </summary>
        [XmlIgnore]
        public double UpperLimit
        {
            get { return double.IsPositiveInfinity(UpperTolerance) ? double.PositiveInfinity : Reference * (100d + UpperTolerance) / 100d; }
        }

        /// <summary>
        /// Whether value lies in the acceptance range (bounds included; NaN is rejected).
        /// </summary>
        public bool ValueAccepted(double value)
        {
            return LowerLimit <= value && value <= UpperLimit;
        }

        /// <summary>
        /// One line telling whether value is accepted, with reference and allowed range.
        /// </summary>
        public string PrettyPrintAcceptance(double value)
        {
            string format = "F" + Precision.ToString(CultureInfo.InvariantCulture);
            return string.Format(CultureInfo.InvariantCulture, "value {0} {1} (reference: {2}, allowed range: [{3} .. {4}])",
                value.ToString(format, CultureInfo.InvariantCulture),
                ValueAccepted(value) ? "accepted" : "rejected",
                Reference.ToString(CultureInfo.InvariantCulture),
                LowerLimit.ToString(format, CultureInfo.InvariantCulture),
                UpperLimit.ToString(format, CultureInfo.InvariantCulture));
        }

        public bool ShouldSerializeXmlValue()
        {
            return _value.HasValue;
        }

        public bool ShouldSerializePassed()
        {
            return Passed.HasValue;
        }

        public override string ToString()
        {
            return _value.HasValue ? PrettyPrintAcceptance(_value.Value) : string.Format(CultureInfo.InvariantCulture, "no value (reference: {0})", Reference);
        }
    }

    /// <summary>
    /// A rectangular region of interest in mm, relative to the image centre: XPosMM/YPosMM is the
    /// corner with the smaller coordinates, WidthMM/HeightMM the extent.
    /// </summary>
    [Serializable]
    public class RoiBaseClass
    {
        public RoiBaseClass()
        {
        }

        public RoiBaseClass(double xPosMM, double yPosMM, double widthMM, double heightMM)
        {
            XPosMM = xPosMM;
            YPosMM = yPosMM;
            WidthMM = widthMM;
            HeightMM = heightMM;
        }

        public double XPosMM { get; set; }

        public double YPosMM { get; set; }

        public double WidthMM { get; set; }

        public double HeightMM { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2} x {3} mm)", XPosMM, YPosMM, WidthMM, HeightMM);
        }
    }

    /// <summary>
    /// The ROI set of a DIN 6868 quality check for one volume size. A value type; its ROIs are
    /// references, so changing a ROI of a copy changes the ROI of the original.
    /// </summary>
    [Serializable]
    public struct QualityCheck3D_ROIDefinitions
    {
        /// <summary>First ROI of the edge distance (spatial resolution) measurement.</summary>
        public RoiBaseClass Spatial_ROI1;

        /// <summary>Second ROI of the edge distance measurement.</summary>
        public RoiBaseClass Spatial_ROI2;

        /// <summary>True when the edges of the distance measurement are horizontal (distance along y).</summary>
        public bool HorizontalEdge;

        /// <summary>First ROI of the MTF measurement.</summary>
        public RoiBaseClass MTF_ROI1;

        /// <summary>Second ROI of the MTF measurement.</summary>
        public RoiBaseClass MTF_ROI2;

        /// <summary>First ROI of the CNR measurement.</summary>
        public RoiBaseClass CNR_ROI1;

        /// <summary>Second ROI of the CNR measurement.</summary>
        public RoiBaseClass CNR_ROI2;

        /// <summary>Diameter of the volume in mm.</summary>
        public float VolumeDiameterMM;

        /// <summary>Centre ROI of the homogeneity measurement.</summary>
        public RoiBaseClass Homogeneity_ROICenter;

        /// <summary>Upper ROI of the homogeneity measurement.</summary>
        public RoiBaseClass Homogeneity_ROIUp;

        /// <summary>Lower ROI of the homogeneity measurement.</summary>
        public RoiBaseClass Homogeneity_ROIDown;

        /// <summary>Left ROI of the homogeneity measurement.</summary>
        public RoiBaseClass Homogeneity_ROILeft;

        /// <summary>Right ROI of the homogeneity measurement.</summary>
        public RoiBaseClass Homogeneity_ROIRight;
    }
}

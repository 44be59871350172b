using System;
using System.Xml.Serialization;

namespace Evvovik.Acquisition.Common.Defines
{
    /// <summary>
    /// A stored 3D quality check result (the DataResult of a QualityCheckInfo). Read as this type;
    /// the xsi:type of the XML gives the subtype:
    /// <code>
    /// &lt;QualityCheck3DResult xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xsi:type="QualityCheckDIN6868Result"&gt;
    ///   &lt;DoseMeasurementAcceptance1&gt;4.1&lt;/DoseMeasurementAcceptance1&gt; ...
    /// &lt;/QualityCheck3DResult&gt;
    /// </code>
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(QualityCheckDIN6868Result))]
    public class QualityCheck3DResult
    {
    }

    /// <summary>
    /// A stored DIN 6868 quality check result: the doses measured with a dosimeter at the
    /// acceptance and constancy tests and the reference values of the acceptance test.
    /// </summary>
    [Serializable]
    public class QualityCheckDIN6868Result : QualityCheck3DResult
    {
        public QualityCheckDIN6868Result()
        {
            DoseReproducibilityQualityParam = new ParamBaseClass();
        }

        /// <summary>First dose measured at the acceptance test, in mGy.</summary>
        public double DoseMeasurementAcceptance1 { get; set; }

        /// <summary>Second dose measured at the acceptance test, in mGy.</summary>
        public double DoseMeasurementAcceptance2 { get; set; }

        /// <summary>Third dose measured at the acceptance test, in mGy.</summary>
        public double DoseMeasurementAcceptance3 { get; set; }

        /// <summary>Dose measured at the yearly constancy test, in mGy.</summary>
        public double DoseMeasurementConstancy { get; set; }

        /// <summary>Dose reproducibility of the acceptance test; its Reference is the reference dose.</summary>
        public ParamBaseClass DoseReproducibilityQualityParam { get; set; }

        /// <summary>MTF50 of the acceptance test in lp/mm.</summary>
        public double MTF50 { get; set; }

        /// <summary>CNR of the acceptance test.</summary>
        public double CNR { get; set; }
    }
}

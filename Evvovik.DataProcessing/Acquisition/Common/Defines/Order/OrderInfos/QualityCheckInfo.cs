using System;

namespace Evvovik.Acquisition.Common.Defines.Order.OrderInfos
{
    /// <summary>
    /// The quality check an order asks for (metadata "QualityCheckInfo"), with the stored result of
    /// the previous check.
    /// <code>
    /// &lt;QualityCheckInfo&gt;
    ///   &lt;QualityCheckType&gt;&lt;CheckType&gt;DIN6868&lt;/CheckType&gt;&lt;Interval&gt;Yearly&lt;/Interval&gt;&lt;MainType&gt;Constancy&lt;/MainType&gt;&lt;/QualityCheckType&gt;
    ///   &lt;DataResult&gt;(base64 of a QualityCheck3DResult XML)&lt;/DataResult&gt;
    /// &lt;/QualityCheckInfo&gt;
    /// </code>
    /// </summary>
    [Serializable]
    public class QualityCheckInfo
    {
        public QualityCheckInfo()
        {
            QualityCheckType = new QualityCheckType();
        }

        /// <summary>Kind, interval and main type of the check.</summary>
        public QualityCheckType QualityCheckType { get; set; }

        /// <summary>The previous result as an XML blob (a QualityCheck3DResult); base64 in XML.</summary>
        public byte[] DataResult { get; set; }
    }

    /// <summary>
    /// Kind, interval and main type of a quality check.
    /// </summary>
    [Serializable]
    public class QualityCheckType
    {
        /// <summary>
        /// The standard a check follows.
        /// </summary>
        public enum CheckTypeEnum
        {
            None = 0,
            DIN6868 = 1,
            FDA = 2
        }

        /// <summary>
        /// Acceptance test or constancy test.
        /// </summary>
        public enum MainTypeEnum
        {
            None = 0,
            Acceptance = 1,
            Constancy = 2
        }

        /// <summary>The standard the check follows.</summary>
        public CheckTypeEnum CheckType { get; set; }

        /// <summary>How often the check is repeated.</summary>
        public Interval Interval { get; set; }

        /// <summary>Acceptance or constancy test.</summary>
        public MainTypeEnum MainType { get; set; }
    }

    /// <summary>
    /// Repetition interval of a quality check.
    /// </summary>
    public enum Interval
    {
        None = 0,
        Daily = 1,
        Weekly = 2,
        Monthly = 3,
        Yearly = 4
    }
}

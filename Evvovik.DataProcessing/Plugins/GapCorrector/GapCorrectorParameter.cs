/*
 * Holds the gap corrector's filter kernel settings as an XML-serializable object whose root
 * element is Params.
 */
using System;
using System.Xml.Serialization;

namespace Evvovik.DataProcessing.Plugins.GapCorrector
{
    [XmlRoot(ElementName = "Params")]
    [Serializable]
    public class GapCorrectorParameter
    {
        /// <summary>
        /// XmlSerializer requires this public parameterless constructor, so elements absent from
        /// the XML keep these defaults.
        /// </summary>
        public GapCorrectorParameter()
        {
            this.FilterKernelHalfWidth = 3;
            this.FilterKernelHalfHeight = 3;
            this.FilterKernelPolynomOrder = 2;
        }

        public int FilterKernelHalfWidth
        {
            get;
            set;
        }

        public int FilterKernelHalfHeight
        {
            get;
            set;
        }

        public int FilterKernelPolynomOrder
        {
            get;
            set;
        }
    }
}

/*
 * Holds the crop fraction and crop gray value for a volume crop post filter, serialized to XML
 * under a Params root element.
 */
using System;
using System.Xml.Serialization;

namespace Evvovik.DataProcessing.Plugins.VolumeCropReferencePostFilter {
    [Serializable]
    [XmlRoot(ElementName = "Params")]
    public class VolumeCropReferencePostFilterParameter {
        #region Member

        double _cropPercentage;

        #endregion

        public VolumeCropReferencePostFilterParameter() {

            // Assigning through the property runs the range check, and 1.0 passes it.
            CropPercentage = 1.0;
            CropGrayValue = 0.0;
        }


        // Range 0-1
        public double CropPercentage {
            get { return _cropPercentage; }
            set {
                // Both bounds are inclusive, so 0.0 and 1.0 are accepted while 1.01 or -0.1 throw;
                // XmlSerializer also sets values through this setter.
                if (value < 0.0 || value > 1.0) {
                    throw new ArgumentException("Value must be >= 0 and <= 1");
                }
                _cropPercentage = value;
            }
        }

        public double CropGrayValue {
            get;
            set;
        }

    }
}

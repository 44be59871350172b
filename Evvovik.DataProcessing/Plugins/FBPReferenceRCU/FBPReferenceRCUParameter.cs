/*
 * Holds the XML-serializable settings for the FBPReferenceRCU plugin, extending
 * FBPRCUParameterBase under the root element "Params". The constructor sets the defaults: no
 * interpolation, slice mode off, axial orientation, slice 256 and no trace points. Two setters
 * check their input before storing it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evvovik.DataProcessing.Base.Definitions;
using Evvovik.DataProcessing.Base.DataTypes;
using Evvovik.DataProcessing.Tools.RCUCommon;
using Evvovik.Acquisition.Common.Defines.Media;
using Evvovik.DataProcessing.Tools.CommonUtils;


namespace Evvovik.DataProcessing.Plugins.FBPReferenceRCU
{
    [Serializable]
    [XmlRoot("Params")]
    public class FBPReferenceRCUParameter : FBPRCUParameterBase
    {
        public FBPReferenceRCUParameter()
        {
            InterpolationMode = InterpolationMode.None;
            SliceMode = false;
            SliceOrientation = VolumeSliceOrientation.Axial;
            // This assignment goes through the validating setter, so the default must pass the
            // same check as later values.
            SliceNumber = 256;
            TracePoints = null;
        }

        private int _sliceNumber;

        public InterpolationMode InterpolationMode { get; set; }

        [Obsolete]
        public int[] LogCoordinate { get; set; }

        public bool SliceMode { get; set; }

        public int SliceNumber
        {
            get { return _sliceNumber; }
            // The stored value is what PropertyCheck returns for the condition value > 0; for
            // example, 256 passes and 0 does not.
            set { _sliceNumber = MiscStaticTools.PropertyCheck(value, value > 0, "Only values >= 0 allowed for SliceNumber"); }
        }

        private VolumeSliceOrientation _sliceOrientation;
        public VolumeSliceOrientation SliceOrientation
        {
            get { return _sliceOrientation; }
            set
            {
                // Custom is rejected with an exception, so the previously stored orientation stays
                // unchanged.
                if (value == VolumeSliceOrientation.Custom)
                {
                    throw new ArgumentException("Custom Slice Orientation not allowed");
                }
                else
                {
                    _sliceOrientation = value;
                }
            }
        }
        public List<Point3D> TracePoints { get; set; }

        public new FBPReferenceRCUParameter Clone()
        {
            // The cast throws InvalidCastException unless base.Clone returns an instance of this
            // type.
            return (FBPReferenceRCUParameter) base.Clone();
        }
    }
}

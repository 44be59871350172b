/*
 * A one-way WPF binding converter that turns a boolean into its negation; converting back from the
 * target is not supported.
 */
using Evvovik.Acquisition.Common.Defines;
using Evvovik.DataProcessing.Base.DataTypes;
using System;
using System.Globalization;
using System.Windows.Data;

namespace Evvovik.DataProcessing.Programs.QualityAssurance
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a boolean");

            // Unboxing throws InvalidCastException for a non-bool value and NullReferenceException
            // for null.
            return !((bool)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

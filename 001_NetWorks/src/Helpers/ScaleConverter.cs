/*
 * One-way WPF converter that scales a double by a multiplier and an offset taken from the
 * converter parameter, and never returns less than zero.
 */
using System;
using System.Windows.Data;

namespace NetWorks.Helpers;

public class ScaleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value is double doubleValue)
        {
            double multiplier = 1.0;
            double offset = 0.0;

            if (parameter != null)
            {
                // The parameter reads "multiplier,offset". For 100 with "0.5,-10" the result is
                // 40. A missing or unparsable part keeps its default of 1 or 0.
                string[]? split = parameter.ToString()?.Split(',');
                if (split != null)
                {
                    if (split.Length > 0 && double.TryParse(split[0], System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out double m))
                        multiplier = m;
                    if (split.Length > 1 && double.TryParse(split[1], System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out double o))
                        offset = o;
                }
            }
            // Negative results become 0: 100 with "0.5,-80" gives -30, which is returned as 0.
            return Math.Max(0, doubleValue * multiplier + offset);
        }
        // Any value that is not a double passes through unchanged.
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

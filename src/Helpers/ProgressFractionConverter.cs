/*
 * Divides a double by 100 for bindings, so 45.0 becomes 0.45; any non-double input, including null
 * or an int, gives 0.0, and converting back throws.
 */
using System.Globalization;
using System.Windows.Data;

namespace GaldaRen.WPF.Helpers;

/// <summary>
/// Converts a double progress value (0–100) to a double fraction (0.0–1.0).
/// </summary>
[ValueConversion(typeof(double), typeof(double))]
public sealed class ProgressFractionConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value is double d ? d / 100.0 : 0.0;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GaldaRen.WPF.Views
{
    [ValueConversion(typeof(string), typeof(BitmapImage))]
    public sealed class UrlToBitmapConverter : IValueConverter
    {
        public static readonly UrlToBitmapConverter Instance = new();

        private UrlToBitmapConverter() { }

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not string url || string.IsNullOrWhiteSpace(url))
                return null;
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(url, UriKind.RelativeOrAbsolute);
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                return bmp;
            }
            catch { return null; }
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    [ValueConversion(typeof(BitmapImage), typeof(Brush))]
    public sealed class BitmapToImageBrushConverter : IValueConverter
    {
        public static readonly BitmapToImageBrushConverter Instance = new();

        private BitmapToImageBrushConverter() { }

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is BitmapImage bmp)
            {
                return new ImageBrush(bmp)
                {
                    Stretch  = Stretch.UniformToFill,
                    TileMode = TileMode.None,
                };
            }
            return Brushes.Transparent;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}

using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.Views;

/// <summary>
/// Shows one article whole: title, category, date, author, image and content.
/// </summary>
public partial class NewsDetailWindow : Window
{
    public NewsDetailWindow(NewsArticle article)
    {
        InitializeComponent();
        Helpers.WindowHelper.EnableRoundedCorners(this);
        DataContext = article;
        // A missing or broken image URL leaves the image out.
        try { ArticleImage.Source = new BitmapImage(new Uri(article.ImageUrl)); }
        catch { ArticleImage.Visibility = Visibility.Collapsed; }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

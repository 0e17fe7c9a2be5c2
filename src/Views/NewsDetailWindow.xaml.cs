using System.Windows;
using System.Windows.Input;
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
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

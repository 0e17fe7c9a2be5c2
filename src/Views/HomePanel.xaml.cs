using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GaldaRen.WPF.ViewModels;

namespace GaldaRen.WPF.Views;

/// <summary>
/// Start page over HomePanelViewModel: recent servers, online friends and the latest news.
/// </summary>
public partial class HomePanel : UserControl
{
    private readonly HomePanelViewModel _vm = new();

    public HomePanel()
    {
        InitializeComponent();
        DataContext = _vm;
        // Hiding marks the data stale, so each showing loads afresh: after a session, a sign-in or
        // a sign-out.
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) _ = _vm.LoadAsync(); else _vm.Invalidate(); };
    }

    private void RecentServer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RecentServerItem item } &&
            Window.GetWindow(this)?.DataContext is MainViewModel main)
            main.StartConnect(item.Host, (ushort)item.Port, item.Nickname, item.ServerKey);
    }

    private void NewsItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: HomeNewsItem item })
            new NewsDetailWindow(item.Source) { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}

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
    private MainViewModel? _main;

    public HomePanel()
    {
        InitializeComponent();
        DataContext = _vm;
        Loaded += (_, _) => HookAccountChanges();
        // Loads when first shown (LoadAsync loads once per instance); later shows reload only after Refresh.
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) _ = _vm.LoadAsync(); };
    }

    /// <summary>Reloads everything, e.g. after a sign-in or sign-out.</summary>
    public void Refresh() => _ = _vm.LoadAsync(forceRefresh: true);

    /// <summary>
    /// MainViewModel has no account event: NotifyAccountChanged (called by ProfilePanel after
    /// sign-in and sign-out) is the only place that raises MyInitials, so that change is the cue.
    /// </summary>
    private void HookAccountChanges()
    {
        if (_main != null ||
            Window.GetWindow(this) is not GaldaRen.WPF.MainWindow mw ||
            mw.DataContext is not MainViewModel vm) return;
        _main = vm;
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.MyInitials)) Refresh();
        };
    }

    private void RecentServer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RecentServerItem item } && _main != null)
            _main.StartConnect(item.Host, (ushort)item.Port, item.Nickname, item.ServerKey);
    }

    private void NewsItem_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: HomeNewsItem item })
            new NewsDetailWindow(item.Source) { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}

using System.Windows;
using GaldaRen.WPF.ViewModels;

namespace GaldaRen.WPF.Views;

/// <summary>
/// Runs SplashViewModel.RunAsync; when it completes, MainWindow is shown and the splash closes.
/// </summary>
public partial class SplashWindow : Window
{
    private readonly SplashViewModel _vm = new();

    public SplashWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        Loaded += async (_, _) => await _vm.RunAsync(() => Dispatcher.Invoke(() =>
        {
            var main = new MainWindow();
            Application.Current.MainWindow = main;
            main.Show();
            Close();
        }));
    }
}

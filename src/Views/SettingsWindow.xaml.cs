using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GaldaRen.WPF.Helpers;
using GaldaRen.WPF.ViewModels;

namespace GaldaRen.WPF.Views;

/// <summary>
/// Program settings over SettingsViewModel; Save and Cancel close it through RequestClose, and the
/// caller reads WasSaved afterwards.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;

    public SettingsWindow(SettingsViewModel vm)
    {
        InitializeComponent();
        WindowHelper.EnableRoundedCorners(this, false);
        _vm = vm;
        DataContext = _vm;
        _vm.RequestClose += Close;
        // The diagnostics timer runs from the first time its page is shown until the window closes.
        Closed += (_, _) => _vm.Diagnostics.Stop();
    }

    private void Pages_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from the combo boxes inside the pages as well.
        if (e.OriginalSource == Pages && Pages.SelectedItem == DiagnosticsPage)
            _vm.Diagnostics.Start();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
}

using System.Windows;
using System.Windows.Input;
using GaldaRen.WPF.Helpers;
using GaldaRen.WPF.ViewModels;

namespace GaldaRen.WPF.Views;

/// <summary>
/// Server settings, badges, bot tokens and plugins over ServerSettingsViewModel. Saved and
/// Cancelled close the window; the caller handles Saved itself.
/// </summary>
public partial class ServerSettingsWindow : Window
{
    public ServerSettingsWindow(ServerSettingsViewModel vm)
    {
        InitializeComponent();
        WindowHelper.EnableRoundedCorners(this, false);
        DataContext = vm;
        vm.Saved     += _ => Close();
        vm.Cancelled += Close;
        // Cleanup lets go of the network client's events the view model subscribed to.
        Closed += (_, _) => vm.Cleanup();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
}

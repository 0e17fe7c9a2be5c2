using System.Windows;
using GaldaRen.WPF.Services;
using GaldaRen.WPF.Views;

namespace GaldaRen.WPF;

/// <summary>
/// Start: settings, the EULA gate, the splash, then MainWindow. The program ends explicitly, so
/// closing the EULA or the splash does not end it early.
/// </summary>
public partial class App : Application
{
    private void App_Startup(object sender, StartupEventArgs e)
    {
        SettingsService.Instance.Load();
        var s = SettingsService.Instance.Current;

        if (!s.LicenseAccepted || s.LicenseAcceptedVersion < EulaWindow.CurrentEulaVersion)
        {
            var eula = new EulaWindow();
            if (eula.ShowDialog() != true || !eula.Accepted) { Shutdown(); return; }
            SettingsService.Instance.Update(x =>
            {
                x.LicenseAccepted = true;
                x.LicenseAcceptedVersion = EulaWindow.CurrentEulaVersion;
            });
        }

        new SplashWindow().Show();
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;

namespace GaldaRen.WPF.Views
{
    public partial class UpdateAvailableDialog : Window
    {
        private readonly string _downloadUrl;

        private static readonly HttpClient s_http = new() { Timeout = TimeSpan.FromMinutes(5) };

        public UpdateAvailableDialog(string remoteVersion, string changelog, string downloadUrl)
        {
            InitializeComponent();
            _downloadUrl = downloadUrl;

            VersionText.Text    = $"Version {remoteVersion} ist verfügbar";
            ChangelogText.Text  = string.IsNullOrWhiteSpace(changelog)
                                    ? "Verbesserungen und Fehlerbehebungen."
                                    : changelog;

            MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };
        }

        private async void DownloadBtn_Click(object sender, RoutedEventArgs e)
        {
            DownloadBtn.IsEnabled = false;
            DownloadBtn.Content   = "⏳ Wird heruntergeladen…";

            try
            {
                var fileName  = Path.GetFileName(new Uri(_downloadUrl).LocalPath);
                if (string.IsNullOrWhiteSpace(fileName) || !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    fileName = "GaldaRen-Setup.exe";

                var tempPath  = Path.Combine(Path.GetTempPath(), fileName);

                var bytes = await s_http.GetByteArrayAsync(_downloadUrl);
                await File.WriteAllBytesAsync(tempPath, bytes);

                Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                DownloadBtn.IsEnabled = true;
                DownloadBtn.Content   = "⬇ Herunterladen";
                System.Windows.MessageBox.Show(
                    $"Download fehlgeschlagen:\n{ex.Message}\n\nBitte öffne {_downloadUrl} manuell.",
                    "Update-Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void LaterBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}

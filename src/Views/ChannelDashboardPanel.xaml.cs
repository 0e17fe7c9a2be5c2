using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GaldaRen.WPF.Services;
using GaldaRen.WPF.ViewModels;
using Microsoft.Win32;

namespace GaldaRen.WPF.Views;

/// <summary>
/// Dashboard of a News channel over one ChannelDashboardViewModel. Attach joins it to the main view
/// model: the current channel, the content and reaction packets and the message count.
/// </summary>
public partial class ChannelDashboardPanel : UserControl
{
    private MainViewModel? _main;
    private ChannelDashboardViewModel? _dash;
    /// <summary>The news channel whose content was requested; null while no news channel is current.</summary>
    private ushort? _shownId;

    public ChannelDashboardPanel() => InitializeComponent();

    /// <summary>Creates the dashboard over vm.Net and joins its events; called once by MainWindow.</summary>
    public void Attach(MainViewModel vm)
    {
        _main = vm;
        var dash = _dash = new ChannelDashboardViewModel(vm.Net);
        DataContext = dash;
        UsersList.ItemsSource = vm.Users;
        ChatList.ItemsSource  = vm.ChatMessages;

        // Network events come off the UI thread; only the shown channel's are applied.
        vm.Net.OnChannelContent += (channelId, content) => Dispatcher.Invoke(() =>
        {
            if (_shownId == channelId)
                dash.LoadContent(channelId, vm.CurrentChannelName, content, vm.Net.MyClientId, vm.IsAdmin);
        });
        vm.Net.OnChannelReactionUpdate += (channelId, postId, emoji, total, userIds) => Dispatcher.Invoke(() =>
        {
            if (_shownId == channelId) dash.ApplyReactionUpdate(postId, emoji, total, userIds);
        });
        // Raised on the UI thread already.
        vm.OnChannelStatsChanged += (channelId, count) =>
        {
            if (_shownId == channelId) dash.UpdateMessageCount(count);
        };
        // The channel id is set before its name and news flag, so the check waits until all are set.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.CurrentChannelId) or nameof(MainViewModel.CurrentChannelIsNews)
                                or nameof(MainViewModel.IsConnected))
                Dispatcher.BeginInvoke(ShowCurrentChannel);
        };

        dash.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ChannelDashboardViewModel.HeaderImageUrl)) ShowBanner();
            else if (e.PropertyName == nameof(ChannelDashboardViewModel.BannerOffsetY)) PlaceBanner();
        };
        vm.Net.OnFileReceived += (filename, data) => Dispatcher.Invoke(() =>
        {
            if (filename == dash.HeaderImageUrl) BannerImage.Source = Helpers.MarkdownHelper.LoadBitmap(data);
        });

        ShowCurrentChannel();
    }

    /// <summary>
    /// Requests the content when a news channel becomes current. CurrentChannelIsNews is not reset on
    /// disconnect, so a channel is only loaded while connected.
    /// </summary>
    private void ShowCurrentChannel()
    {
        if (_main == null || _dash == null) return;
        if (!_main.CurrentChannelIsNews || !_main.IsConnected) { _shownId = null; return; }
        var id = _main.CurrentChannelId;
        if (_shownId == id) return;
        _shownId = id;
        _dash.RequestLoad(id, _main.CurrentChannelName, _main.Net.MyClientId, _main.IsAdmin);
        _dash.UpdateMessageCount(_main.ChannelInfos.FirstOrDefault(c => c.ChannelId == id)?.MessageCount ?? 0);
    }

    /// <summary>
    /// HeaderImageUrl is either a web address or a file stored on the server (what an upload
    /// returns); a stored file comes from FileCache or is requested and arrives via OnFileReceived.
    /// </summary>
    private void ShowBanner()
    {
        var name = _dash!.HeaderImageUrl;
        var data = FileCache.TryGet(name);
        if (data != null) { BannerImage.Source = Helpers.MarkdownHelper.LoadBitmap(data); return; }
        if (name.Length > 0 && !name.Contains("://")) _main!.Net.RequestFile(name);
        BannerImage.Source = UrlToBitmapConverter.Instance.Convert(name, typeof(ImageSource), null,
            CultureInfo.InvariantCulture) as ImageSource;
    }

    /// <summary>BannerOffsetY 0 shows the top of a tall banner, 1 its bottom.</summary>
    private void PlaceBanner()
    {
        if (_dash == null) return;
        Canvas.SetTop(BannerImage, -System.Math.Max(0, BannerImage.ActualHeight - BannerBox.ActualHeight) * _dash.BannerOffsetY);
    }

    private void Banner_SizeChanged(object sender, SizeChangedEventArgs e) => PlaceBanner();

    private async void UploadBanner_Click(object sender, RoutedEventArgs e)
    {
        if (_dash == null) return;
        var ofd = new OpenFileDialog
        {
            Title  = "Banner-Bild wählen",
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.gif;*.webp|Alle Dateien|*.*",
        };
        if (ofd.ShowDialog() != true) return;

        byte[] data;
        try { data = File.ReadAllBytes(ofd.FileName); }
        catch (System.Exception ex)
        {
            MessageBox.Show($"Datei konnte nicht gelesen werden:\n{ex.Message}", "Fehler",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Same extension form as CreateChannelDialog: lower case without the dot, "jpg" as "jpeg".
        var ext = Path.GetExtension(ofd.FileName).TrimStart('.').ToLower();
        if (ext == "jpg") ext = "jpeg";

        UploadBannerBtn.IsEnabled = false;
        try
        {
            var name = await _dash.UploadBannerAsync(data, ext);
            if (name != null) _dash.EditHeaderUrl = name;
            else MessageBox.Show("Das Banner konnte nicht hochgeladen werden.", "Fehler",
                                 MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { UploadBannerBtn.IsEnabled = true; }
    }
}

/*
 * Shows and edits the signed-in account in a WPF dialog. The fields are filled from the settings
 * singleton. Avatar and banner files the user picks are only previewed locally until Save uploads
 * them, then pushes bio and custom status to the API and writes the settings to disk. Password
 * change, license lookup and license activation call the API singleton directly, and every outcome
 * is reported on one shared status line. The license card loads asynchronously from the
 * constructor and reloads after a successful activation. Logout wipes the token and the stored
 * account fields and closes with a true result, while Close returns false.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GaldaRen.WPF.Helpers;
using GaldaRen.WPF.Services;
using Microsoft.Win32;

namespace GaldaRen.WPF.Views;

public partial class ProfileDialog : Window
{
    /// <summary>
    /// Set by the picker and cleared only after a successful upload in Save_Click; while it is
    /// non-null, Save uploads this file before anything else.
    /// </summary>
    string? _pendingAvatarPath;
    string? _pendingBannerPath;

    public ProfileDialog()
    {
        InitializeComponent();
        WindowHelper.EnableRoundedCorners(this, false);
        LoadProfile();
        // Not awaited, so the dialog opens at once and the license controls change only when the
        // request completes.
        _ = LoadLicenseAsync();
    }

    // ---- Laden ---------------------------------------------------
    void LoadProfile()
    {
        var s = Services.SettingsService.Instance.Current;
        UsernameDisplay.Text = s.AccountUsername;
        EmailDisplay.Text    = s.AccountEmail;
        BioBox.Text          = s.AccountBio;
        CustomStatusBox.Text = s.AccountCustomStatus;
        var pid = s.AccountProfileId;
        // Example: a profile id of "1234" is shown as "#1234", while a null or empty id shows
        // nothing.
        ProfileIdDisplay.Text = !string.IsNullOrEmpty(pid) ? $"#{pid}" : "";

        // Avatar
        if (!string.IsNullOrEmpty(s.AccountAvatarUrl))
        {
            try
            {
                // A malformed URL makes the Uri constructor throw, and the catch then falls back
                // to the initial-letter avatar.
                AvatarImageBrush.ImageSource = new BitmapImage(new Uri(s.AccountAvatarUrl));
                AvatarImage.Visibility = Visibility.Visible;
                AvatarInitial.Visibility = Visibility.Collapsed;
            }
            catch { SetInitial(s.AccountUsername); }
        }
        else SetInitial(s.AccountUsername);

        // Banner
        if (!string.IsNullOrEmpty(s.AccountBannerUrl))
        {
            try
            {
                // If this throws, the empty catch leaves the banner controls as they were.
                BannerImage.Source = new BitmapImage(new Uri(s.AccountBannerUrl));
                BannerImage.Visibility = Visibility.Visible;
                BannerHint.Visibility  = Visibility.Collapsed;
            }
            catch { }
        }
    }

    void SetInitial(string name)
    {
        // Example: "anna" gives "A", and an empty name gives "?".
        AvatarInitial.Text       = name.Length > 0 ? name[0].ToString().ToUpper() : "?";
        AvatarImage.Visibility   = Visibility.Collapsed;
        AvatarInitial.Visibility = Visibility.Visible;
    }

    // ---- Bild auswählen ------------------------------------------
    private void PickAvatar_Click(object sender, MouseButtonEventArgs e)
    {
        var d = new OpenFileDialog { Title = "Avatar auswählen",
            Filter = "Bilder (*.jpg;*.jpeg;*.png;*.gif)|*.jpg;*.jpeg;*.png;*.gif" };
        if (d.ShowDialog() != true) return;
        // The path is stored before the preview is tried, so a file that fails to preview stays
        // queued and Save will still try to upload it.
        _pendingAvatarPath = d.FileName;
        try
        {
            AvatarImageBrush.ImageSource = new BitmapImage(new Uri(d.FileName));
            AvatarImage.Visibility   = Visibility.Visible;
            AvatarInitial.Visibility = Visibility.Collapsed;
        }
        catch { ShowStatus("Ungültige Bilddatei.", true); }
    }

    private void PickBanner_Click(object sender, MouseButtonEventArgs e)
    {
        var d = new OpenFileDialog { Title = "Banner auswählen",
            Filter = "Bilder (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png" };
        if (d.ShowDialog() != true) return;
        _pendingBannerPath = d.FileName;
        try
        {
            BannerImage.Source   = new BitmapImage(new Uri(d.FileName));
            BannerImage.Visibility = Visibility.Visible;
            BannerHint.Visibility  = Visibility.Collapsed;
        }
        catch { ShowStatus("Ungültige Bannerbilddatei.", true); }
    }

    // ---- Speichern -----------------------------------------------
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the whole window blocks a second Save and any other action while the awaits
        // run; the finally re-enables it on every path, including the early error returns.
        IsEnabled = false;
        try
        {
            var s = Services.SettingsService.Instance.Current;

            if (_pendingAvatarPath != null)
            {
                ShowStatus("Avatar wird hochgeladen…");
                var r = await ApiService.Instance.UploadAvatarAsync(_pendingAvatarPath);
                // An early return skips the banner upload, the profile update and the disk save,
                // but any avatar URL already written to Current stays in memory.
                if (!r.IsOk) { ShowStatus($"Avatar-Upload fehlgeschlagen: {r.Error}", true); return; }
                s.AccountAvatarUrl = r.Data!;
                // Clearing after success means a retry after a later failure will not upload the
                // same avatar again.
                _pendingAvatarPath = null;
            }

            if (_pendingBannerPath != null)
            {
                ShowStatus("Banner wird hochgeladen…");
                var r = await ApiService.Instance.UploadBannerAsync(_pendingBannerPath);
                if (!r.IsOk) { ShowStatus($"Banner-Upload fehlgeschlagen: {r.Error}", true); return; }
                s.AccountBannerUrl = r.Data!;
                _pendingBannerPath = null;
            }

            var bio          = BioBox.Text.Trim();
            var customStatus = CustomStatusBox.Text.Trim();
            // The trimmed values are sent first and copied into the settings only after the server
            // accepts them.
            var profileResult = await ApiService.Instance.UpdateProfileAsync(bio, customStatus);
            if (!profileResult.IsOk) { ShowStatus($"Profil-Update fehlgeschlagen: {profileResult.Error}", true); return; }
            s.AccountBio          = bio;
            s.AccountCustomStatus = customStatus;

            // Written to disk only once all uploads and the profile update have succeeded.
            SettingsService.Instance.Save();

            // The main view is told about the change only when the owner is a MainWindow whose
            // DataContext is a MainViewModel.
            if (Owner is MainWindow mw && mw.DataContext is ViewModels.MainViewModel vm)
                vm.NotifyAccountChanged();

            ShowStatus("Gespeichert!");
        }
        finally { IsEnabled = true; }
    }

    private async void ChangePw_Click(object sender, RoutedEventArgs e)
    {
        var cur = CurPwBox.Password;
        var n   = NewPwBox.Password;
        if (string.IsNullOrEmpty(cur) || string.IsNullOrEmpty(n))
        { ShowStatus("Beide Passwortfelder ausfüllen.", true); return; }
        // Only the new password's length is checked here; the server still validates the current
        // password.
        if (n.Length < 6)
        { ShowStatus("Neues Passwort muss mind. 6 Zeichen haben.", true); return; }

        ChangePwBtn.IsEnabled = false;
        try
        {
            var r = await ApiService.Instance.ChangePasswordAsync(cur, n);
            if (r.IsOk) { ShowStatus("Passwort geändert!"); CurPwBox.Clear(); NewPwBox.Clear(); }
            else ShowStatus(r.Error ?? "Fehler beim Ändern.", true);
        }
        finally { ChangePwBtn.IsEnabled = true; }
    }

    // ---- Lizenz laden ---------------------------------------------
    async System.Threading.Tasks.Task LoadLicenseAsync()
    {
        // When logged out, it returns without touching the license controls.
        if (!ApiService.Instance.IsLoggedIn) return;
        var r = await ApiService.Instance.GetLicensesAsync();
        // A failed request, a null list and an empty list all produce the same "no license" view.
        if (!r.IsOk || r.Data == null || r.Data.Count == 0)
        {
            NoLicenseText.Visibility = Visibility.Visible;
            LicenseCard.Visibility   = Visibility.Collapsed;
            return;
        }
        // Only the first license in the list is shown.
        var lic = r.Data[0];
        // Plan
        LicensePlanText.Text = $"{lic.PlanName}  ·  {lic.MaxSlots} Slots";
        // Key
        LicenseKeyText.Text = lic.LicenseKey;
        // Status badge
        bool active = lic.Status == "active";
        // The status must equal "active" exactly; any other value is shown uppercased, so
        // "expired" becomes "EXPIRED".
        LicenseStatusText.Text       = active ? "AKTIV" : lic.Status.ToUpper();
        LicenseStatusText.Foreground = active ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.OrangeRed;
        // Green or red with alpha 40 for the fill and alpha 80 for the border, so the border reads
        // stronger than the fill.
        LicenseStatusBadge.Background = active
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 34, 197, 94))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 239, 68, 68));
        LicenseStatusBadge.BorderBrush = active
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(80, 34, 197, 94))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(80, 239, 68, 68));
        LicenseStatusBadge.BorderThickness = new Thickness(1);
        // Expiry
        if (!string.IsNullOrEmpty(lic.ExpiresAt) &&
            DateTime.TryParse(lic.ExpiresAt, out var exp))
            LicenseExpiryText.Text = $"Gültig bis: {exp:dd.MM.yyyy}";
        // The expiry text is set only when ExpiresAt parses; otherwise it keeps its earlier text,
        // for example from a load before activation.
        LicenseCard.Visibility   = Visibility.Visible;
        NoLicenseText.Visibility = Visibility.Collapsed;
    }

    // ---- Lizenz aktivieren ----------------------------------------
    private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        var key = LicenseKeyBox.Text.Trim();
        if (string.IsNullOrEmpty(key)) { ShowStatus("Bitte Lizenzschlüssel eingeben.", true); return; }
        ActivateLicenseBtn.IsEnabled = false;
        try
        {
            var r = await ApiService.Instance.ActivateLicenseAsync(key);
            if (r.IsOk)
            {
                ShowStatus("Lizenz erfolgreich aktiviert!");
                LicenseKeyBox.Clear();
                // The reload runs inside the try, so the button stays disabled until the new
                // license is shown.
                await LoadLicenseAsync();
            }
            else ShowStatus(r.Error ?? "Aktivierung fehlgeschlagen.", true);
        }
        finally { ActivateLicenseBtn.IsEnabled = true; }
    }

    private void Friends_Click(object sender, RoutedEventArgs e)
    {
        new FriendsWindow { Owner = this }.Show();
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        // The token is cleared first, and the socket disconnect is started without being awaited.
        ApiService.Instance.Token = null;
        _ = Services.WebSocketService.Instance.DisconnectAsync();
        var s = Services.SettingsService.Instance.Current;
        // All seven account fields are blanked and then saved, so the next start has no stored
        // account.
        s.AccountUsername = ""; s.AccountEmail = ""; s.AccountAvatarUrl = "";
        s.AccountBannerUrl = ""; s.AccountBio = ""; s.AccountProfileId = ""; s.AccountCustomStatus = "";
        SettingsService.Instance.Save();
        // A true result tells the caller a logout happened; as WPF requires for DialogResult, this
        // assumes the dialog was opened with ShowDialog.
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// DragMove is called only while the left button is down, which is the case it supports.
    /// </summary>
    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }

    /// <summary>
    /// Each call overwrites the previous message, shown in green for success and orange-red for
    /// errors.
    /// </summary>
    private void ShowStatus(string msg, bool isError = false)
    {
        StatusText.Text       = msg;
        StatusText.Foreground = isError ? System.Windows.Media.Brushes.OrangeRed : System.Windows.Media.Brushes.LightGreen;
        StatusText.Visibility = Visibility.Visible;
    }
}

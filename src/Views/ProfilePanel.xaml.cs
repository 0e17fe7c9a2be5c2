/*
 * Shows either a sign-in form or a signed-in account page, chosen by whether the API service
 * reports a login. Email/password and Google sign-in both go through PersistSession, which stores
 * the token and account fields in settings, saves them and starts a WebSocket connection.
 * OnLoginSuccess then notifies the main view model and switches to the profile page. That page is
 * filled from the saved settings rather than from the server, and loads the license in the
 * background. From it the user can save bio and status, change the password, activate a license
 * key or log out, which blanks the stored account again.
 */
using GaldaRen.WPF.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GaldaRen.WPF.Views;

public partial class ProfilePanel : UserControl
{
    /// <summary>
    /// Set once by LoadIfNeeded and never reset, so any later update of the panel has to go through
    /// Refresh.
    /// </summary>
    private bool _loaded;

    public ProfilePanel() => InitializeComponent();

    /// <summary>
    /// Only the first call picks and fills a view. Every later call returns at once, even if the
    /// login state has changed since.
    /// </summary>
    public void LoadIfNeeded()
    {
        if (_loaded) return;
        _loaded = true;
        Refresh();
    }

    // ── Öffentliche Refresh-Methode ────────────────────────
    public void Refresh()
    {
        // Also called after the profile dialog closes with a true result, so it must work whether
        // or not a view is already showing.
        if (ApiService.Instance.IsLoggedIn)
            ShowProfileView();
        else
            ShowLoginView();
    }

    private void ShowLoginView()
    {
        LoginScrollViewer.Visibility = Visibility.Visible;
        ProfileScrollViewer.Visibility = Visibility.Collapsed;
        // Blanks the fields so that, after a logout, the previous credentials are not left in the
        // form.
        LoginEmailBox.Text = "";
        LoginPwBox.Password = "";
        HideLoginError();
    }

    private void ShowProfileView()
    {
        LoginScrollViewer.Visibility = Visibility.Collapsed;
        ProfileScrollViewer.Visibility = Visibility.Visible;
        LoadProfile();
        // Not awaited, so the profile page appears at once and the license card fills in when the
        // request returns.
        _ = LoadLicenseAsync();
    }

    // ── Login ──────────────────────────────────────────────
    private async void LoginBtn_Click(object sender, RoutedEventArgs e)
        => await DoLoginAsync();

    private void Login_KeyDown(object sender, KeyEventArgs e)
    {
        // A disabled login button means a login is running; Enter then starts no second one.
        if (e.Key == Key.Enter && LoginBtn.IsEnabled) _ = DoLoginAsync();
    }

    private async System.Threading.Tasks.Task DoLoginAsync()
    {
        var email = LoginEmailBox.Text.Trim();
        var pw = LoginPwBox.Password;
        if (string.IsNullOrEmpty(email))
        {
            ShowLoginError("Bitte E-Mail-Adresse eingeben.");
            return;
        }
        if (string.IsNullOrEmpty(pw))
        {
            ShowLoginError("Bitte Passwort eingeben.");
            return;
        }

        // Both login buttons stay disabled for the whole request and the success pause. The
        // finally block re-enables them on the early return after a failed login too.
        SetLoginLoading(true);
        try
        {
            var res = await ApiService.Instance.LoginAsync(email, pw);
            if (!res.IsOk)
            {
                ShowLoginError(res.Error ?? "Anmeldung fehlgeschlagen.");
                return;
            }
            PersistSession(res.Data);
            ShowLoginError($"Angemeldet als {res.Data.User.Username}!", success: true);
            // Keeps the green success message visible for 600 ms before OnLoginSuccess replaces
            // the form with the profile page.
            await System.Threading.Tasks.Task.Delay(600);
            OnLoginSuccess();
        }
        finally { SetLoginLoading(false); }
    }

    /// <summary>
    /// Uses the same loading state and success path as the password login. A TimeoutException from
    /// the Google step gets its own message, and any other exception shows its message text.
    /// </summary>
    private async void LoginGoogleBtn_Click(object sender, RoutedEventArgs e)
    {
        SetLoginLoading(true);
        LoginGoogleBtn.IsEnabled = false;
        HideLoginError();
        try
        {
            var google = await GoogleOAuthService.LoginAsync(default, 120);
            var res = await ApiService.Instance.LoginWithGoogleAsync(google.IdToken);
            if (!res.IsOk)
            {
                ShowLoginError(res.Error ?? "Google-Anmeldung fehlgeschlagen.");
                return;
            }
            PersistSession(res.Data);
            ShowLoginError($"Angemeldet als {res.Data.User.Username}!", success: true);
            await System.Threading.Tasks.Task.Delay(600);
            OnLoginSuccess();
        }
        catch (TimeoutException)
        {
            ShowLoginError("Google-Anmeldung abgebrochen – Zeitüberschreitung.");
        }
        catch (Exception ex)
        {
            ShowLoginError("Fehler: " + ex.Message);
        }
        finally
        {
            LoginGoogleBtn.IsEnabled = true;
            SetLoginLoading(false);
        }
    }

    private void RegisterLink_Click(object sender, RoutedEventArgs e)
    {
        // Only a true dialog result leads to OnLoginSuccess. This handler stores no session
        // itself.
        var dlg = new RegisterDialog(false) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
            OnLoginSuccess();
    }

    private void OnLoginSuccess()
    {
        // The view model is notified only when the panel sits in a MainWindow whose DataContext is
        // a MainViewModel. Otherwise only the view is switched.
        if (Window.GetWindow(this) is GaldaRen.WPF.MainWindow mw &&
            mw.DataContext is GaldaRen.WPF.ViewModels.MainViewModel vm)
            vm.NotifyAccountChanged();

        ShowProfileView();
    }

    private void LogoutBtn_Click(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes, including closing the box, leaves the session untouched.
        if (System.Windows.MessageBox.Show(
                "Möchtest du dich wirklich abmelden?",
                "Abmelden",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;

        // Clearing the token is what makes IsLoggedIn false for the next Refresh. The socket is
        // closed, so the next account's sign-in opens its own. The stored account fields are
        // blanked and saved so a restart does not show the old profile.
        ApiService.Instance.Token = null;
        _ = WebSocketService.Instance.DisconnectAsync();
        var s = SettingsService.Instance.Current;
        s.AccountUsername = "";
        s.AccountEmail = "";
        s.AccountAvatarUrl = "";
        s.AccountBannerUrl = "";
        s.AccountBio = "";
        s.AccountCustomStatus = "";
        s.AccountProfileId = "";
        SettingsService.Instance.Save();

        if (Window.GetWindow(this) is GaldaRen.WPF.MainWindow mw &&
               mw.DataContext is GaldaRen.WPF.ViewModels.MainViewModel vm)
            vm.NotifyAccountChanged();

        ShowLoginView();
    }

    // ── Hilfsmethoden Login ────────────────────────────────
    private void ShowLoginError(string msg, bool success = false)
    {
        // Serves both errors and the success note. Both variants use one colour family, green or
        // red, with alpha 25 for the fill and 60 for the border.
        LoginErrorText.Text = msg;
        LoginErrorText.Foreground = success ? Brushes.LightGreen : Brushes.OrangeRed;
        LoginErrorBorder.Background = new SolidColorBrush(success
            ? Color.FromArgb(25, 34, 197, 94) : Color.FromArgb(25, 239, 68, 68));
        LoginErrorBorder.BorderBrush = new SolidColorBrush(success
            ? Color.FromArgb(60, 34, 197, 94) : Color.FromArgb(60, 239, 68, 68));
        LoginErrorBorder.BorderThickness = new Thickness(1);
        LoginErrorBorder.Visibility = Visibility.Visible;
    }

    private void HideLoginError() => LoginErrorBorder.Visibility = Visibility.Collapsed;

    private void SetLoginLoading(bool loading)
    {
        // Ties both sign-in buttons to the same flag, so neither path can start while the other is
        // running.
        LoginBtn.IsEnabled = !loading;
        LoginGoogleBtn.IsEnabled = !loading;
        LoginLoadingBorder.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Static, so it works from the response alone without a panel instance. Missing optional user
    /// fields are stored as empty strings, while username and email are copied as given.
    /// </summary>
    internal static void PersistSession(AuthResponse data)
    {
        ApiService.Instance.Token = data.Token;
        var s = SettingsService.Instance.Current;
        s.AccountUsername = data.User.Username;
        s.AccountEmail = data.User.Email;
        s.AccountAvatarUrl = data.User.AvatarUrl ?? "";
        s.AccountBannerUrl = data.User.BannerUrl ?? "";
        s.AccountBio = data.User.Bio ?? "";
        s.AccountProfileId = data.User.ProfileId ?? "";
        s.AccountCustomStatus = data.User.CustomStatus ?? "";
        SettingsService.Instance.Save();
        // Runs after the token is set and the settings are saved, and is not awaited.
        _ = WebSocketService.Instance.ConnectAsync();
    }

    // ── Profil laden (angemeldet) ──────────────────────────
    private void LoadProfile()
    {
        // Reads only the locally saved account fields. Nothing here asks the server, so the page
        // shows what the last login or save stored.
        var s = SettingsService.Instance.Current;
        UsernameDisplay.Text = s.AccountUsername;
        // An empty status shows the placeholder text, and any other status is wrapped in German
        // quotation marks.
        StatusDisplay.Text = string.IsNullOrEmpty(s.AccountCustomStatus)
            ? "Kein Status gesetzt" : $"„{s.AccountCustomStatus}“";
        CustomStatusBox.Text = s.AccountCustomStatus;
        BioBox.Text = s.AccountBio;

        // Avatar aus SettingsService
        if (!string.IsNullOrEmpty(s.AccountAvatarUrl))
        {
            try
            {
                // A malformed URL makes the Uri constructor throw, and the catch then falls back
                // to the initial letter.
                AvatarBrush.ImageSource = new BitmapImage(new Uri(s.AccountAvatarUrl));
                AvatarEllipse.Visibility = Visibility.Visible;
                AvatarInitial.Visibility = Visibility.Collapsed;
            }
            catch { SetInitial(s.AccountUsername); }
        }
        else
        {
            SetInitial(s.AccountUsername);
        }

        // Reset first, so the dashes remain when the panel is not hosted in the main window.
        StatConnectedSince.Text = "–";
        StatCurrentChannel.Text = "–";
        StatRole.Text = "–";

        // Rolle aus MainViewModel (verbunden) – sonst Badge ausblenden
        if (Window.GetWindow(this) is GaldaRen.WPF.MainWindow mw &&
            mw.DataContext is GaldaRen.WPF.ViewModels.MainViewModel vm)
        {
            // When not connected the role is treated as Guest, which hides the badge.
            ApplyRoleBadge(vm.IsConnected ? vm.Net.MyRole : Models.UserRole.Guest);
            StatConnectedSince.Text = vm.IsConnected ? "Diese Sitzung" : "Nicht verbunden";
            StatCurrentChannel.Text = vm.IsConnected ? vm.CurrentChannelName : "–";
            StatRole.Text = vm.IsConnected ? vm.Net.MyRole.ToString() : "–";
        }
    }

    private void SetInitial(string name)
    {
        // For "anna" this shows "A". An empty name shows "?".
        AvatarInitial.Text = name.Length > 0 ? name[0].ToString().ToUpper() : "?";
        AvatarEllipse.Visibility = Visibility.Collapsed;
        AvatarInitial.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Guest hides the badge. Member and any unlisted role get the blue colours, and an unlisted
    /// role also gets empty text. The border reuses the text colour at alpha 80, so Admin gives
    /// text (239,68,68), fill alpha 45 and border (80,239,68,68).
    /// </summary>
    private void ApplyRoleBadge(Models.UserRole role)
    {
        if (role == Models.UserRole.Guest)
        {
            RoleBadgeBorder.Visibility = Visibility.Collapsed;
            return;
        }

        RoleBadgeBorder.Visibility = Visibility.Visible;
        RoleBadgeText.Text = role switch
        {
            Models.UserRole.Owner => "OWNER",
            Models.UserRole.Admin => "ADMIN",
            Models.UserRole.Mod => "MOD",
            Models.UserRole.Member => "MEMBER",
            _ => ""
        };

        (Color fg, Color bg) = role switch
        {
            Models.UserRole.Owner => (Color.FromRgb(245, 158, 11), Color.FromArgb(45, 245, 158, 11)),
            Models.UserRole.Admin => (Color.FromRgb(239, 68, 68), Color.FromArgb(45, 239, 68, 68)),
            Models.UserRole.Mod => (Color.FromRgb(56, 189, 248), Color.FromArgb(45, 56, 189, 248)),
            _ => (Color.FromRgb(96, 165, 250), Color.FromArgb(45, 96, 165, 250)),
        };
        RoleBadgeText.Foreground = new SolidColorBrush(fg);
        RoleBadgeBorder.Background = new SolidColorBrush(bg);
        RoleBadgeBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(80, fg.R, fg.G, fg.B));
        RoleBadgeBorder.BorderThickness = new Thickness(1);
    }

    // ── Profil speichern ───────────────────────────────────
    private async void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled until the request finishes, and the finally block re-enables it
        // on failure as well.
        SaveProfileBtn.IsEnabled = false;
        try
        {
            var bio = BioBox.Text.Trim();
            var status = CustomStatusBox.Text.Trim();
            var res = await ApiService.Instance.UpdateProfileAsync(bio, status);
            if (!res.IsOk)
            {
                MessageBox.Show("Profil-Update fehlgeschlagen:\n" + res.Error,
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Settings are changed only after the server accepted the update. They take the
            // trimmed values the server received, not the raw box text.
            var s = SettingsService.Instance.Current;
            s.AccountBio = bio;
            s.AccountCustomStatus = status;
            SettingsService.Instance.Save();
            StatusDisplay.Text = string.IsNullOrEmpty(status)
                ? "Kein Status gesetzt" : $"„{status}“";

            if (Window.GetWindow(this) is GaldaRen.WPF.MainWindow mw &&
                mw.DataContext is GaldaRen.WPF.ViewModels.MainViewModel vm)
                vm.NotifyAccountChanged();

        }
        finally { SaveProfileBtn.IsEnabled = true; }
    }

    // ── Passwort ändern ────────────────────────────────────
    private async void ChangePw_Click(object sender, RoutedEventArgs e)
    {
        var cur = CurPwBox.Password;
        var np = NewPwBox.Password;
        // Needs a non-empty current password and a new one of at least 6 characters, so "abc12" (5
        // characters) is refused before any request. On success both boxes are cleared and no
        // message is shown.
        if (string.IsNullOrEmpty(cur) || np.Length < 6)
        {
            MessageBox.Show("Bitte beide Felder ausfüllen. Neues Passwort mind. 6 Zeichen.",
                "Passwort", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        ChangePwBtn.IsEnabled = false;
        try
        {
            var res = await ApiService.Instance.ChangePasswordAsync(cur, np);
            if (res.IsOk)
            {
                CurPwBox.Clear();
                NewPwBox.Clear();
            }
            else
            {
                MessageBox.Show(res.Error ?? "Fehler beim Ändern.", "Fehler",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally { ChangePwBtn.IsEnabled = true; }
    }

    // ── Lizenz laden ───────────────────────────────────────
    private async System.Threading.Tasks.Task LoadLicenseAsync()
    {
        // Does nothing when logged out. A failed call, a null list or an empty list all show the
        // no-license text instead of the card.
        if (!ApiService.Instance.IsLoggedIn) return;
        var res = await ApiService.Instance.GetLicensesAsync();
        if (!res.IsOk || res.Data == null || res.Data.Count == 0)
        {
            // Runs the UI changes on the control's dispatcher thread, whatever thread the code
            // after the await runs on.
            Dispatcher.Invoke(() =>
            {
                NoLicenseText.Visibility = Visibility.Visible;
                LicenseCard.Visibility = Visibility.Collapsed;
            });
            return;
        }

        // Only the first license of the list is shown.
        var lic = res.Data[0]; // primäre Lizenz anzeigen
        Dispatcher.Invoke(() =>
        {
            LicensePlanText.Text = $"{lic.PlanName}  ·  {lic.MaxSlots} Slots";
            LicenseKeyText.Text = lic.LicenseKey;

            // Only the exact, case-sensitive value "active" counts as active. Any other status is
            // shown uppercased, so "expired" becomes "EXPIRED" in red.
            var active = lic.Status == "active";
            LicenseStatusText.Text = active ? "AKTIV" : lic.Status.ToUpper();
            LicenseStatusText.Foreground = active ? Brushes.LightGreen : Brushes.OrangeRed;
            var bc = active ? Color.FromArgb(40, 34, 197, 94) : Color.FromArgb(40, 239, 68, 68);
            LicenseStatusBadge.Background = new SolidColorBrush(bc);
            LicenseStatusBadge.BorderBrush = new SolidColorBrush(Color.FromArgb(80, bc.R, bc.G, bc.B));
            LicenseStatusBadge.BorderThickness = new Thickness(1);

            // Parsed with the current culture. An empty or unparsable date leaves the expiry text
            // as it was before.
            if (!string.IsNullOrEmpty(lic.ExpiresAt) && DateTime.TryParse(lic.ExpiresAt, out var exp))
                LicenseExpiryText.Text = $"Gültig bis: {exp:dd.MM.yyyy}";

            LicenseCard.Visibility = Visibility.Visible;
            NoLicenseText.Visibility = Visibility.Collapsed;
        });
    }

    private async void ActivateLicense_Click(object sender, RoutedEventArgs e)
    {
        var key = LicenseKeyBox.Text.Trim();
        // An empty or blank key does nothing and shows no message.
        if (string.IsNullOrEmpty(key)) return;

        ActivateLicenseBtn.IsEnabled = false;
        try
        {
            var res = await ApiService.Instance.ActivateLicenseAsync(key);
            if (res.IsOk)
            {
                LicenseKeyBox.Clear();
                // Awaited, so the activate button stays disabled until the license card has been
                // reloaded.
                await LoadLicenseAsync();
            }
            else
            {
                MessageBox.Show(res.Error ?? "Aktivierung fehlgeschlagen.",
                    "Fehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally { ActivateLicenseBtn.IsEnabled = true; }
    }

    private void EditProfileBtn_Click(object sender, RoutedEventArgs e)
    {
        // On a true result, Refresh rebuilds the page from the login state and the saved settings.
        var dlg = new ProfileDialog { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true)
            Refresh(); // Anzeige nach Änderung aktualisieren
    }
}

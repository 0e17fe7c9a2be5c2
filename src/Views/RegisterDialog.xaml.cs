using System.Windows;
using System.Windows.Input;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.Views;

/// <summary>
/// Creates a web account; DialogResult true means registered and signed in.
/// </summary>
public partial class RegisterDialog : Window
{
    /// <summary>
    /// The flag is ignored.
    /// </summary>
    public RegisterDialog(bool _)
    {
        InitializeComponent();
        Helpers.WindowHelper.EnableRoundedCorners(this, false);
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        // The password is not trimmed, unlike the name and email, so a password of only spaces
        // passes this check.
        if (username.Length == 0 || email.Length == 0 || password.Length == 0)
        {
            ShowError("Bitte alle Felder ausfüllen.");
            return;
        }

        // Disabled during the request so a second click cannot register twice; the finally block
        // enables it again on every path, even on an exception.
        BtnRegister.IsEnabled = false;
        try
        {
            var res = await ApiService.Instance.RegisterAsync(username, email, password);
            if (!res.IsOk || res.Data is null)
            {
                ShowError(res.Error ?? "Registrierung fehlgeschlagen.");
                return;
            }
            // The session is stored before setting DialogResult, which closes the dialog.
            ProfilePanel.PersistSession(res.Data);
            DialogResult = true;
        }
        finally { BtnRegister.IsEnabled = true; }
    }

    private void ShowError(string msg)
    {
        TxtError.Text = msg;
        TxtError.Visibility = Visibility.Visible;
    }
}

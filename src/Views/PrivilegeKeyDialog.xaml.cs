/*
 * Modal dialog that collects a privilege key. Redeem normalizes the input and, if it passes the
 * length check, stores it in Token and closes with DialogResult true. Cancel closes with false.
 */
using System.Windows;

namespace GaldaRen.WPF.Views;

public partial class PrivilegeKeyDialog : Window
{
    /// <summary>
    /// Stays empty unless Redeem succeeds, so callers should read it only after a true
    /// DialogResult.
    /// </summary>
    public string Token { get; private set; } = "";

    public PrivilegeKeyDialog()
    {
        InitializeComponent();
        Helpers.WindowHelper.EnableRoundedCorners(this, false);
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Redeem_Click(object sender, RoutedEventArgs e)
    {
        var raw = TxtKey.Text.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            ShowError("Please enter a privilege key.");
            return;
        }

        // Normalize: remove spaces and uppercase
        var clean = raw.Replace(" ", "").ToUpperInvariant();
        // Only length is checked after removing spaces and upper-casing. For example, " ab cde "
        // becomes "ABCDE" and is accepted, and dashes are kept.
        if (clean.Length < 5)
        {
            ShowError("Invalid key format. Expected: XXXXX-XXXXX-XXXXX-XXXXX-XXXXX");
            return;
        }

        Token = clean;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Leaves the dialog open so the user can correct the key.
    /// </summary>
    private void ShowError(string msg)
    {
        TxtError.Text = msg;
        TxtError.Visibility = Visibility.Visible;
    }
}

/*
 * Connect dialog that fills Host, Port, Nickname and ServerKey. The host field takes either an
 * address or a directory nickname matching s_nicknamePattern. A nickname is resolved through
 * ApiService into an IP and port, and the port box is disabled. Any other input is used as the
 * host and needs a parseable port. The nickname is prefilled from saved settings, or from a
 * SavedServer by the second constructor. DialogResult becomes true only after every check passes.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using GaldaRen.WPF.Helpers;
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.Views
{
    public partial class ConnectDialog : Window
    {
        // Nickname-Muster: 2–32 Zeichen aus Buchstaben, Ziffern, _, -
        private static readonly Regex s_nicknamePattern = new(@"^[A-Za-z0-9_\-]{2,32}$");

        /// <summary>
        /// These defaults remain until Connect_Click succeeds, so they are meaningful only when
        /// DialogResult is true.
        /// </summary>
        public string Host { get; private set; } = "127.0.0.1";
        public ushort Port { get; private set; } = Protocol.TcpPort;
        public string Nickname { get; private set; } = "";
        public string ServerKey { get; private set; } = "";

        public ConnectDialog()
        {
            InitializeComponent();
            WindowHelper.EnableRoundedCorners(this);

            // Einstellung laden
            var savedNick = SettingsService.Instance.Current.AccountUsername;
            if (!string.IsNullOrWhiteSpace(savedNick))
                TxtNick.Text = savedNick;

            // The handler is attached before the preload constructor body runs, so its TxtHost
            // assignment already refreshes the hint and the port box.
            TxtHost.TextChanged += (_, _) => UpdateHint();
        }

        /// <summary>
        /// Chains to the default constructor first, so preload values override the nickname loaded
        /// from settings.
        /// </summary>
        public ConnectDialog(SavedServer preload) : this()
        {
            TxtHost.Text = preload.Host;
            TxtPort.Text = preload.Port.ToString();
            TxtNick.Text = preload.Nickname;
            TxtKey.Text  = preload.ServerKey;
        }

        private void UpdateHint()
        {
            bool isNickname = s_nicknamePattern.IsMatch(TxtHost.Text.Trim());
            TxtResolveHint.Visibility = isNickname ? Visibility.Visible : Visibility.Collapsed;
            TxtPort.IsEnabled         = !isNickname; // Port wird von Directory geliefert
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            // Only a blank nickname is rejected here. The pattern is applied to the host field,
            // not to this one.
            if (string.IsNullOrWhiteSpace(TxtNick.Text))
            {
                System.Windows.MessageBox.Show("Bitte Nickname eingeben.", "GaldaRen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string input = TxtHost.Text.Trim();

            // ── Directory-Auflosung ───────────────────────────────
            if (s_nicknamePattern.IsMatch(input))
            {
                // The button stays disabled during the await so a second click cannot start
                // another resolution. It is restored before the result is checked, so it also
                // recovers when resolution fails.
                BtnConnect.IsEnabled = false;
                BtnConnect.Content   = "Auflösen…";

                var result = await ApiService.Instance.ResolveNicknameAsync(input);

                BtnConnect.IsEnabled = true;
                BtnConnect.Content   = "Connect";

                if (!result.IsOk)
                {
                    System.Windows.MessageBox.Show(
                        $"Nickname \"{input}\" konnte nicht aufgelöst werden:\n{result.Error}",
                        "GaldaRen – Nickname nicht gefunden",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // On this path the resolved values replace the typed input, and the port box is
                // ignored.
                Host = result.Data!.Ip;
                Port = (ushort)result.Data.Port;
            }
            else
            {
                // ── Direkte IP / Hostname ──
                if (!ushort.TryParse(TxtPort.Text, out ushort port))
                {
                    System.Windows.MessageBox.Show("Ungültige Portnummer.", "GaldaRen", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                Host = input;
                Port = port;
            }

            // These are stored only after the host and port succeed, so a failed attempt leaves
            // every public property unchanged.
            Nickname     = TxtNick.Text.Trim();
            ServerKey    = TxtKey.Text.Trim();
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

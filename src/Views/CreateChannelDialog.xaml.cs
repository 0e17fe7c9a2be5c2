/*
 * Collects the settings for a new or an existing channel and packs them into a ChannelDialogResult
 * that the caller reads after the window closes. The parameterless constructor builds the colour
 * palette and selects Voice. The edit constructor runs it first, then overwrites the fields with
 * the existing channel's values and keeps its ids. The type cards, the colour box and the banner
 * picker update private state and previews as the user works. TryAccept checks that state, sets
 * Result and closes with DialogResult true; Cancel and Escape close without setting Result.
 */
using Microsoft.Win32;
using GaldaRen.WPF.Helpers;
using GaldaRen.WPF.Models;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GaldaRen.WPF.Views;

public partial class CreateChannelDialog : Window
{
    /// <summary>
    /// Set only by the edit constructor and passed on as IsEdit, so the caller can tell an update
    /// from a create.
    /// </summary>
    private readonly bool _isEdit;
    /// <summary>
    /// Stays 0 when creating; on edit it carries the existing ids through to the result unchanged.
    /// </summary>
    private readonly ushort _editChannelId;
    private readonly ushort _editParentId;
    /// <summary>
    /// The card currently chosen. TryAccept reads it to decide whether the spacer rules apply.
    /// </summary>
    private ChannelType    _baseType = ChannelType.Voice;
    /// <summary>
    /// Raw bytes of a newly picked banner file; null means no new upload, and the clear button
    /// returns it to null.
    /// </summary>
    private byte[]?        _bannerData = null;
    /// <summary>
    /// Extension passed with BannerData, lower-cased and without the dot, for example "webp".
    /// </summary>
    private string         _bannerExt = "png";
    /// <summary>
    /// Filled only from an existing channel on edit and passed back as it was.
    /// </summary>
    private string         _bannerUrl = "";

    // Typnamen-Farben
    private static readonly string[] s_swatches = new[]
    {
        "", "#FFFFFF", "#A8C0E0", "#3E5270", "#3B82F6", "#22C55E",
        "#F59E0B", "#EF4444", "#A855F7", "#06B6D4", "#EC4899", "#FFD700"
    };

    /// <summary>
    /// Stays null unless TryAccept passes validation, so null after closing means the user
    /// cancelled.
    /// </summary>
    public ChannelDialogResult? Result { get; private set; }

    // ── Create ────────────────────────────────────────────────────────────────
    public CreateChannelDialog()
    {
        InitializeComponent();
        WindowHelper.EnableRoundedCorners(this);
        _isEdit = false;
        BuildColorSwatches();
        SelectBaseType(ChannelType.Voice);
        UpdateTextColorPreview();
        NameBox.Focus();
    }

    // ── Edit ──────────────────────────────────────────────────────────────────
    public CreateChannelDialog(ChannelInfo existing) : this()
    {
        // These assignments run after this() has finished, so the defaults it set, such as the
        // Voice card, are replaced here.
        _isEdit        = true;
        _editChannelId = existing.ChannelId;
        _editParentId  = existing.ParentId;

        TitleLabel.Text  = "Edit Channel";
        OkButton.Content = "Save";

        NameBox.Text           = existing.Name;
        DescBox.Text           = existing.Description;
        IconBox.Text           = existing.IconUrl;
        TextColorHexBox.Text   = existing.TextColor;
        _bannerUrl             = existing.BannerUrl;
        MaxUsersBox.Text       = existing.MaxUsers.ToString();
        PermanentBox.IsChecked = existing.IsPermanent;
        LogChannelBox.IsChecked = existing.IsLogChannel;
        // The role boxes' item order must match the UserRole values, because the enum is cast to
        // and from SelectedIndex.
        RequiredRoleBox.SelectedIndex = (int)existing.RequiredRole;
        WriteRoleBox.SelectedIndex    = (int)existing.WriteRole;
        ViewRoleBox.SelectedIndex     = (int)existing.ViewRole;

        // Calls SelectBaseType again after the fields are filled, so a spacer hides its normal
        // fields.
        SelectBaseType(existing.Type);
        UpdateTextColorPreview();
    }

    // ── Typnamen-Farb-Palette ────────────────────────────────────────────────

    private void BuildColorSwatches()
    {
        // One 22×22 border per palette entry; the entry's hex is kept in Tag for the click
        // handler.
        foreach (var hex in s_swatches)
        {
            var btn = new Border
            {
                Width           = 22,
                Height          = 22,
                Margin          = new Thickness(0, 0, 4, 4),
                CornerRadius    = new CornerRadius(4),
                BorderThickness = new Thickness(1),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(26, 40, 64)),
                Cursor          = Cursors.Hand,
                Tag             = hex,
                ToolTip         = string.IsNullOrEmpty(hex) ? "Default (Theme-Farbe)" : hex,
            };

            // The empty entry draws a dash on a translucent grey instead of a colour, and a click
            // on it clears the text box.
            if (string.IsNullOrEmpty(hex))
            {
                btn.Background = new SolidColorBrush(Color.FromArgb(64, 106, 136, 168));
                btn.Child = new TextBlock
                {
                    Text = "—", FontSize = 11, FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(192, 208, 228)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment   = VerticalAlignment.Center,
                };
            }
            else
            {
                btn.Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(hex));
            }

            // Writing to the text box fires TextColorHex_Changed, which refreshes the preview, so
            // clicks need no separate preview update.
            btn.MouseLeftButtonUp += (_, _) =>
            {
                TextColorHexBox.Text = (string)btn.Tag;
            };
            ColorSwatchList.Items.Add(btn);
        }
    }

    private void TextColorHex_Changed(object sender, TextChangedEventArgs e)
        => UpdateTextColorPreview();

    private void UpdateTextColorPreview()
    {
        // Guards against calls before the named elements exist, since TextChanged can fire while
        // the XAML is still loading.
        if (TextColorPreview == null) return;
        var hex = TextColorHexBox?.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(hex))
        {
            TextColorPreview.Background = new SolidColorBrush(Color.FromArgb(64, 106, 136, 168));
            return;
        }
        // ColorConverter throws on text it cannot parse, such as "#12", and the preview then turns
        // dark red instead of failing.
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            TextColorPreview.Background = new SolidColorBrush(c);
        }
        catch
        {
            // Ungültiges Hex → roter Hinweis
            TextColorPreview.Background = new SolidColorBrush(Color.FromRgb(64, 16, 16));
        }
    }

    // ── Type Cards ────────────────────────────────────────────────────────────

    private void TypeVoice_Click(object sender, MouseButtonEventArgs e) => SelectBaseType(ChannelType.Voice);
    private void TypeText_Click (object sender, MouseButtonEventArgs e) => SelectBaseType(ChannelType.Text);
    private void TypeNews_Click (object sender, MouseButtonEventArgs e) => SelectBaseType(ChannelType.News);
    private void TypeSpacer_Click(object sender, MouseButtonEventArgs e)=> SelectBaseType(ChannelType.Spacer);

    /// <summary>
    /// Sets the state and restyles all four cards, so only the chosen card looks active.
    /// </summary>
    private void SelectBaseType(ChannelType type)
    {
        _baseType = type;
        bool isSpacer = type == ChannelType.Spacer;

        ApplyTypeStyle(TypeVoiceBorder,  type == ChannelType.Voice,  "#3B82F6");
        ApplyTypeStyle(TypeTextBorder,   type == ChannelType.Text,   "#22C55E");
        ApplyTypeStyle(TypeNewsBorder,   type == ChannelType.News,   "#F59E0B");
        ApplyTypeStyle(TypeSpacerBorder, isSpacer,                    "#9333EA");

        // Spacers hide the normal-only fields. TryAccept also blanks those values, so hidden
        // leftovers are not sent.
        NormalFieldsPanel.Visibility = isSpacer ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The active card uses the accent at alpha 204 for its border and 30 for its fill. For
    /// "#3B82F6" the border is ARGB(204,59,130,246).
    /// </summary>
    private static void ApplyTypeStyle(Border border, bool active, string hexColor)
    {
        var color = (Color)ColorConverter.ConvertFromString(hexColor);
        border.BorderBrush = active
            ? new SolidColorBrush(Color.FromArgb(204, color.R, color.G, color.B))
            : new SolidColorBrush(Color.FromRgb(26, 40, 64));
        border.Background = active
            ? new SolidColorBrush(Color.FromArgb(30, color.R, color.G, color.B))
            : new SolidColorBrush(Color.FromArgb(128, 15, 30, 53));
        // Only recolours the label if the card's child is a StackPanel whose second child is a
        // TextBlock; other layouts keep their foreground.
        if (border.Child is StackPanel sp && sp.Children.Count >= 2 && sp.Children[1] is TextBlock tb)
            tb.Foreground = active
                ? new SolidColorBrush(color)
                : new SolidColorBrush(Color.FromRgb(90, 112, 144));
    }

    // ── Banner ────────────────────────────────────────────────────────────────

    private void BannerBrowse_Click(object sender, RoutedEventArgs e)
    {
        var ofd = new OpenFileDialog
        {
            Title  = "Banner-Bild wählen",
            Filter = "Bilder|*.png;*.jpg;*.jpeg;*.gif;*.webp|Alle Dateien|*.*",
        };
        if (ofd.ShowDialog() != true) return;

        try
        {
            // The banner data and extension are replaced only once the file has decoded, so a file
            // that fails keeps any earlier banner.
            var data = File.ReadAllBytes(ofd.FileName);
            // "Banner.JPG" gives "jpg", which is changed to "jpeg" below.
            var ext = Path.GetExtension(ofd.FileName).TrimStart('.').ToLower();

            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = new MemoryStream(data);
            // OnLoad decodes the whole stream during EndInit, so a broken image throws inside this
            // try before any state changes.
            bmp.CacheOption  = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Freezing makes the bitmap read-only and usable across threads.
            bmp.Freeze();

            _bannerData = data;
            _bannerExt = ext == "jpg" ? "jpeg" : ext;

            BannerPreviewImage.Source        = bmp;
            BannerPreviewBorder.Visibility   = Visibility.Visible;
            BannerClearBtn.Visibility        = Visibility.Visible;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Bild konnte nicht geladen werden:\n{ex.Message}", "Fehler",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Drops the picked bytes and hides the preview. _bannerUrl is left as it is.
    /// </summary>
    private void BannerClear_Click(object sender, RoutedEventArgs e)
    {
        _bannerData = null;
        BannerPreviewImage.Source      = null;
        BannerPreviewBorder.Visibility = Visibility.Collapsed;
        BannerClearBtn.Visibility      = Visibility.Collapsed;
    }

    // ── Generic ───────────────────────────────────────────────────────────────

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => TryAccept();

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Enter submits from anywhere in the form and Escape cancels.
    /// </summary>
    private void Form_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)  TryAccept();
        if (e.Key == Key.Escape) Close();
    }

    private void TryAccept()
    {
        // Trims and replaces spaces with hyphens, so " my room " becomes "my-room". Input of only
        // spaces is caught as empty.
        var name = NameBox.Text.Trim().Replace(' ', '-');
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Channel name cannot be empty.", "Validation",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            NameBox.Focus();
            return;
        }

        bool isSpacer = _baseType == ChannelType.Spacer;

        // The return value is ignored, so text that is empty, not a number or above 65535 gives
        // maxUsers 0.
        ushort.TryParse(MaxUsersBox.Text, out ushort maxUsers);

        // An empty selection has index -1, which Math.Max turns into role 0.
        var requiredRole = (UserRole)Math.Max(0, RequiredRoleBox.SelectedIndex);
        var writeRole    = (UserRole)Math.Max(0, WriteRoleBox.SelectedIndex);
        var viewRole     = (UserRole)Math.Max(0, ViewRoleBox.SelectedIndex);

        var textColorHex = TextColorHexBox.Text.Trim();
        // Farbform validieren (leer = default)
        if (!string.IsNullOrEmpty(textColorHex))
        {
            // Only checks that the colour parses; the trimmed text itself is what goes into the
            // result.
            try { _ = (Color)ColorConverter.ConvertFromString(textColorHex); }
            catch
            {
                MessageBox.Show("Schriftfarbe ist ungültig. Bitte einen Hex-Wert wie #FFA500 eingeben oder leer lassen.",
                                "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                TextColorHexBox.Focus();
                return;
            }
        }

        // isLogChannel ist für Spacer immer false
        bool isLog = !isSpacer && (LogChannelBox.IsChecked ?? false);

        // For spacers, description, password, max users, permanent and log are forced to empty, 0
        // or false whatever the hidden fields hold.
        Result = new ChannelDialogResult(
            ChannelId:     _editChannelId,
            ParentId:      _editParentId,
            Name:          name,
            Description:   isSpacer ? "" : DescBox.Text.Trim(),
            Password:      isSpacer ? "" : PwBox.Text,
            MaxUsers:      isSpacer ? (ushort)0 : maxUsers,
            IsPermanent:   !isSpacer && (PermanentBox.IsChecked ?? false),
            Type:          _baseType,
            IsLogChannel:  isLog,
            IsEdit:        _isEdit,
            RequiredRole:  requiredRole,
            WriteRole:     writeRole,
            ViewRole:      viewRole,
            IconUrl:       IconBox.Text.Trim(),
            BannerUrl:     _bannerUrl,
            BannerData:    _bannerData,
            BannerExt:     _bannerExt,
            TextColor:     textColorHex);

        // Setting DialogResult makes ShowDialog return true for the caller.
        DialogResult = true;
        Close();
    }
}

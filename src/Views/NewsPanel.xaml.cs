/*
 * Shows a news feed as a grid of clickable cards, with a category filter and a detail view that
 * takes the list's place. LoadIfNeeded starts a single fetch through ApiService and keeps the
 * result in _all. ApplyFilter rebuilds CardGrid from _all whenever the filter changes, so
 * filtering never goes back to the network. Each card's click calls ShowDetail, which fills
 * DetailPanel and swaps visibility with ListScrollViewer; ReturnToList swaps back and empties the
 * detail. Refresh_Click reloads, and static helpers map a category, in any letter case, to colors,
 * a label and an icon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.Views;

public partial class NewsPanel : UserControl
{
    /// <summary>
    /// Unfiltered article list from the last successful load; a failed load returns before
    /// assigning it, so the earlier list stays and a later filter click shows it again.
    /// </summary>
    private List<NewsArticle> _all = [];
    /// <summary>
    /// Tag of the last clicked filter button, or "ALL" for no filtering; matched case-insensitively
    /// against each article's Category.
    /// </summary>
    private string             _activeFilter = "ALL";
    /// <summary>
    /// Set before the load starts, so a second LoadIfNeeded call while a fetch is still pending
    /// does not start another one.
    /// </summary>
    private bool               _loaded;

    public NewsPanel() => InitializeComponent();

    public void LoadIfNeeded()
    {
        if (_loaded) return;
        _loaded = true;
        // The task is discarded, so callers do not wait; when called on the UI thread, the awaits
        // inside LoadAsync resume there, which lets it update controls.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Text = "Lade News…";
        // Clearing first removes the old cards while the request runs, so stale articles are not
        // shown next to the loading text.
        CardGrid.Children.Clear();

        var result = await ApiService.Instance.GetNewsAsync();
        if (!result.IsOk)
        {
            StatusText.Text = $"Fehler: {result.Error}";
            // On failure the grid holds only the offline notice.
            RenderOfflineInfo();
            return;
        }

        // A null payload becomes an empty list, so ApplyFilter and the Count below still work.
        _all = result.Data ?? [];
        ApplyFilter();
        // The count is left blank when there are no articles because ApplyFilter has already put
        // the empty-category message in the grid.
        StatusText.Text = _all.Count == 0 ? "" : $"{_all.Count} Artikel";
    }

    private void ApplyFilter()
    {
        CardGrid.Children.Clear();

        // Pinned articles come first (true sorts after false, so descending puts them on top),
        // then by CreatedAt descending. CreatedAt is a string here, so this is newest-first only
        // when all dates share a sortable text format such as ISO 8601.
        var filtered = (_activeFilter == "ALL" ? _all : _all.Where(a =>
            a.Category.Equals(_activeFilter, StringComparison.OrdinalIgnoreCase)).ToList())
            .OrderByDescending(a => a.Pinned)
            .ThenByDescending(a => a.CreatedAt)
            .ToList();

        // Also reached when the load returned no articles at all, so "ALL" shows the same message.
        if (filtered.Count == 0)
        {
            CardGrid.Children.Add(new TextBlock
            {
                Text = "Keine Artikel in dieser Kategorie.",
                Foreground = new SolidColorBrush(Color.FromRgb(58, 76, 102)),
                FontSize = 12,
                Margin = new Thickness(4, 20, 0, 0)
            });
            return;
        }

        foreach (var article in filtered)
            CardGrid.Children.Add(BuildCard(article));
    }

    // ── Einzelne Card ──────────────────────────────────────────────────────────

    private UIElement BuildCard(NewsArticle article)
    {
        // Pinned articles get a different, semi-transparent border brush; all others get an opaque
        // one.
        var card = new Border
        {
            Width         = 265,
            ClipToBounds  = true,
            CornerRadius  = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush   = article.Pinned
                ? new SolidColorBrush(Color.FromArgb(80, 59, 130, 246))
                : new SolidColorBrush(Color.FromRgb(14, 26, 44)),
            Background    = new SolidColorBrush(Color.FromRgb(11, 21, 34)),
            Margin        = new Thickness(5, 0, 5, 10),
            Cursor        = Cursors.Hand
        };

        // MouseLeave must restore the same color set as Background above; change both together or
        // a hovered card keeps the wrong shade.
        card.MouseEnter += (_, _) => card.Background = new SolidColorBrush(Color.FromRgb(15, 28, 46));
        card.MouseLeave += (_, _) => card.Background = new SolidColorBrush(Color.FromRgb(11, 21, 34));

        var grid = new Grid();
        // The fixed 148-unit first row gives every card an image area of the same height; the
        // second row sizes to its text.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(148) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // ── Bild / Platzhalter ─────────────────────────────────────────────────
        var imageArea = new Grid { ClipToBounds = true };

        // A card shows either the image with a fade overlay or a category gradient with an icon,
        // never both.
        if (!string.IsNullOrEmpty(article.ImageUrl))
        {
            imageArea.Background = new SolidColorBrush(Color.FromRgb(7, 16, 26));
            var img = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            // A malformed URL makes the Uri constructor throw; the catch leaves img without a
            // source, so only the dark background shows. Download errors happen later and are not
            // caught here.
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(article.ImageUrl);
                bmp.CacheOption = BitmapCacheOption.Default;
                // IgnoreImageCache makes WPF load the bitmap again instead of reusing an already
                // cached image for the same URI.
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                img.Source = bmp;
            }
            catch { /* fallback: leeres Grid */ }
            imageArea.Children.Add(img);

            // Overlay-Verlauf am unteren Rand
            var overlay = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = 40,
                IsHitTestVisible = false,
                Background = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new(Color.FromArgb(0, 11, 21, 34), 0.0),
                        new(Color.FromArgb(200, 11, 21, 34), 1.0),
                    },
                    new Point(0, 0), new Point(0, 1))
            };
            // Added after the image so it draws on top; IsHitTestVisible false lets clicks pass
            // through to the card.
            imageArea.Children.Add(overlay);
        }
        else
        {
            // Farbverlauf-Platzhalter je Kategorie
            imageArea.Background = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new(CategoryColorDark(article.Category), 0.0),
                    new(CategoryColorMid(article.Category),  1.0),
                },
                new Point(0, 0), new Point(1, 1));

            // The icon is centered over the gradient and faded to 35% opacity so it reads as
            // background.
            imageArea.Children.Add(new TextBlock
            {
                Text                = CategoryIcon(article.Category),
                FontSize            = 40,
                Opacity             = 0.35,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center
            });
        }

        // Pinned-Badge
        if (article.Pinned)
        {
            // Added last to imageArea so the badge sits above both the image and the placeholder.
            imageArea.Children.Add(new Border
            {
                CornerRadius        = new CornerRadius(5),
                Padding             = new Thickness(7, 3, 7, 3),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment   = VerticalAlignment.Top,
                Margin              = new Thickness(0, 8, 9, 0),
                Background          = new SolidColorBrush(Color.FromArgb(210, 29, 78, 216)),
                Child = new TextBlock
                {
                    Text       = "📌 Gepinnt",
                    FontSize   = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Colors.White)
                }
            });
        }

        // Row 0 is the fixed-height image row defined above.
        Grid.SetRow(imageArea, 0);
        grid.Children.Add(imageArea);

        // ── Inhalt ─────────────────────────────────────────────────────────────
        var infoPanel = new StackPanel { Margin = new Thickness(14, 12, 14, 14) };

        // Kategorie + Datum
        var metaRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(0, 0, 0, 8)
        };

        // The badge uses the same mid color as the end of the placeholder gradient, so a card
        // without an image matches its badge.
        var catBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding      = new Thickness(7, 2, 7, 3),
            Margin       = new Thickness(0, 0, 8, 0),
            Background   = new SolidColorBrush(CategoryColorMid(article.Category)),
            Child = new TextBlock
            {
                Text       = CategoryLabel(article.Category),
                FontSize   = 9,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.White)
            }
        };
        metaRow.Children.Add(catBadge);

        var dateText = new TextBlock
        {
            Text              = FormatDate(article.CreatedAt),
            FontSize          = 10,
            Foreground        = new SolidColorBrush(Color.FromRgb(52, 70, 96)),
            VerticalAlignment = VerticalAlignment.Center
        };
        metaRow.Children.Add(dateText);
        infoPanel.Children.Add(metaRow);

        // Titel
        var title = new TextBlock
        {
            Text         = article.Title,
            FontSize     = 13,
            FontWeight   = FontWeights.Bold,
            Foreground   = new SolidColorBrush(Color.FromRgb(204, 217, 240)),
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 6),
            LineHeight   = 19
        };
        infoPanel.Children.Add(title);

        // Vorschau
        var preview = article.Summary.Length > 80
            ? article.Summary[..80] + "…"
            : article.Summary;
        // preview keeps at most 80 characters of Summary plus an ellipsis: a 120-character summary
        // shows its first 80 followed by "…", and a 60-character one is shown unchanged.
        var desc = new TextBlock
        {
            Text         = preview,
            FontSize     = 11,
            Foreground   = new SolidColorBrush(Color.FromRgb(62, 82, 108)),
            TextWrapping = TextWrapping.Wrap,
            LineHeight   = 16,
            Margin       = new Thickness(0, 0, 0, 10)
        };
        infoPanel.Children.Add(desc);

        // Autor + "Lesen →"
        var bottomRow = new Grid();
        // The star column takes the remaining width for the author line, and the auto column fits
        // "Lesen →", which keeps the link at the right edge.
        bottomRow.ColumnDefinitions.Add(new ColumnDefinition());
        bottomRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        bottomRow.Children.Add(new TextBlock
        {
            Text              = $"von {article.Author}",
            FontSize          = 10,
            Foreground        = new SolidColorBrush(Color.FromRgb(38, 54, 78)),
            VerticalAlignment = VerticalAlignment.Center
        });

        var readLink = new TextBlock
        {
            Text              = "Lesen →",
            FontSize          = 10,
            FontWeight        = FontWeights.SemiBold,
            Foreground        = new SolidColorBrush(Color.FromRgb(59, 130, 246)),
            VerticalAlignment = VerticalAlignment.Center
        };
        // readLink has no handler of its own; a click on it reaches the card's MouseLeftButtonUp
        // like a click anywhere else on the card.
        Grid.SetColumn(readLink, 1);
        bottomRow.Children.Add(readLink);

        infoPanel.Children.Add(bottomRow);

        Grid.SetRow(infoPanel, 1);
        grid.Children.Add(infoPanel);

        card.Child = grid;
        // The lambda captures this card's article. The handler runs on button release, so a press
        // started elsewhere and released over the card also opens the detail.
        card.MouseLeftButtonUp += (_, _) => ShowDetail(article);
        return card;
    }

    // ── Detail ─────────────────────────────────────────────────────────────────

    private void ShowDetail(NewsArticle article)
    {
        // Removes the previous article's elements so the panel holds only one article.
        DetailPanel.Children.Clear();

        // Großes Bild (falls vorhanden)
        if (!string.IsNullOrEmpty(article.ImageUrl))
        {
            var imgBorder = new Border
            {
                Height              = 220,
                ClipToBounds        = true,
                CornerRadius        = new CornerRadius(10),
                Margin              = new Thickness(0, 0, 0, 18),
                Background          = new SolidColorBrush(Color.FromRgb(7, 16, 26))
            };
            var img        = new Image { Stretch = Stretch.UniformToFill };
            // Uses the BitmapImage(Uri) constructor with default options. A malformed URL throws
            // in the Uri constructor and leaves the dark border background visible.
            try   { img.Source = new BitmapImage(new Uri(article.ImageUrl)); }
            catch { /* Fallback-Hintergrund bleibt */ }
            imgBorder.Child = img;
            DetailPanel.Children.Add(imgBorder);
        }

        // Kategorie + Datum + Pinned
        var metaRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };

        var badge = new Border
        {
            CornerRadius = new CornerRadius(5),
            Padding      = new Thickness(8, 3, 8, 3),
            Margin       = new Thickness(0, 0, 8, 0),
            Background   = new SolidColorBrush(CategoryColorMid(article.Category)),
            Child        = new TextBlock
            {
                Text       = CategoryLabel(article.Category),
                FontSize   = 9,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Colors.White)
            }
        };
        metaRow.Children.Add(badge);
        metaRow.Children.Add(new TextBlock
        {
            Text              = FormatDate(article.CreatedAt),
            FontSize          = 10.5,
            Foreground        = new SolidColorBrush(Color.FromRgb(52, 70, 96)),
            VerticalAlignment = VerticalAlignment.Center
        });
        // In the detail view the pinned marker is inline text rather than the overlay badge used
        // on cards; the leading spaces separate it from the date.
        if (article.Pinned)
        {
            metaRow.Children.Add(new TextBlock
            {
                Text              = "   📌 Gepinnt",
                FontSize          = 10.5,
                Foreground        = new SolidColorBrush(Color.FromRgb(59, 130, 246)),
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        DetailPanel.Children.Add(metaRow);

        // Titel
        DetailPanel.Children.Add(new TextBlock
        {
            Text         = article.Title,
            FontSize     = 19,
            FontWeight   = FontWeights.Bold,
            Foreground   = new SolidColorBrush(Color.FromRgb(226, 238, 255)),
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(0, 0, 0, 16),
            LineHeight   = 27
        });

        // Trennlinie
        DetailPanel.Children.Add(new Border
        {
            Height     = 1,
            Margin     = new Thickness(0, 0, 0, 16),
            Background = new SolidColorBrush(Color.FromRgb(13, 26, 44))
        });

        // Volltext
        DetailPanel.Children.Add(new TextBlock
        {
            Text         = article.Content,
            FontSize     = 12.5,
            Foreground   = new SolidColorBrush(Color.FromRgb(122, 144, 172)),
            TextWrapping = TextWrapping.Wrap,
            LineHeight   = 22,
            Margin       = new Thickness(0, 0, 0, 22)
        });

        // Autor
        var authorRow = new Border
        {
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(14, 10, 14, 10),
            BorderThickness = new Thickness(1),
            BorderBrush     = new SolidColorBrush(Color.FromRgb(13, 26, 44)),
            Background      = new SolidColorBrush(Color.FromRgb(7, 17, 28)),
            Child = new TextBlock
            {
                Text       = $"✍  Verfasst von {article.Author}",
                FontSize   = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(52, 70, 96))
            }
        };
        DetailPanel.Children.Add(authorRow);

        // Swapping visibility instead of rebuilding keeps the cards in CardGrid, so returning to
        // the list needs no new render.
        ListScrollViewer.Visibility = Visibility.Collapsed;
        DetailView.Visibility       = Visibility.Visible;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => ReturnToList();

    private void ReturnToList()
    {
        DetailView.Visibility       = Visibility.Collapsed;
        ListScrollViewer.Visibility = Visibility.Visible;
        // Releases the detail elements; ShowDetail clears the panel too, so either path leaves it
        // ready for the next article.
        DetailPanel.Children.Clear();
    }

    private void RenderOfflineInfo()
    {
        // LoadAsync has just cleared CardGrid, so this notice is its only child.
        CardGrid.Children.Add(new TextBlock
        {
            Text         = "Konnte News nicht laden. Bitte Internetverbindung prüfen.",
            Foreground   = new SolidColorBrush(Color.FromRgb(74, 94, 124)),
            FontSize     = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin       = new Thickness(4, 20, 0, 0)
        });
    }

    // ── Filter ─────────────────────────────────────────────────────────────────

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        // Senders that are not buttons, or buttons whose Tag is not a string, are ignored, and the
        // filter stays unchanged.
        if (sender is not Button btn || btn.Tag is not string tag) return;
        _activeFilter = tag;
        // The detail view is closed first so the user sees the refiltered list instead of a hidden
        // one.
        if (DetailView.Visibility == Visibility.Visible) ReturnToList();
        ApplyFilter();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (DetailView.Visibility == Visibility.Visible) ReturnToList();
        // _loaded is false only while the reload is pending. It is set again afterwards, even if
        // the load failed, so a later LoadIfNeeded does not fetch again.
        _loaded = false;
        await LoadAsync();
        _loaded = true;
    }

    // ── Hilfsmethoden für Farben, Labels, Icons ────────────────────────────────

    private static Color CategoryColorDark(string cat) => cat.ToLower() switch
    {
        "update"   => Color.FromRgb(  7,  30,  82),
        "maintenance" => Color.FromRgb(61,  31,   0),
        "community"   => Color.FromRgb( 1,  37,  24),
        "security"    => Color.FromRgb(61,   7,   7),
        _          => Color.FromRgb(12,  22,  36),
    };
    /// <summary>
    /// Unmatched categories, including empty ones, fall through to the default color. ToLower uses
    /// the current culture, the same as in the other helpers.
    /// </summary>
    private static Color CategoryColorMid(string cat) => cat.ToLower() switch
    {
        "update"   => Color.FromRgb( 29,  78, 216),
        "maintenance" => Color.FromRgb(180, 91,   5),
        "community"   => Color.FromRgb(  5, 120,  80),
        "security"    => Color.FromRgb(185, 28,  28),
        _          => Color.FromRgb( 51,  68,  92),
    };
    /// <summary>
    /// Unmatched categories show their own name in capitals; "events", for example, becomes
    /// "EVENTS".
    /// </summary>
    private static string CategoryLabel(string cat) => cat.ToLower() switch
    {
        "update"   => "UPDATE",
        "maintenance" => "WARTUNG",
        "community"   => "COMMUNITY",
        "security"    => "SICHERHEIT",
        _          => cat.ToUpper(),
    };
    /// <summary>
    /// Unmatched categories get the generic newspaper icon.
    /// </summary>
    private static string CategoryIcon(string cat) => cat.ToLower() switch
    {
        "update"   => "🔄",
        "maintenance" => "🔧",
        "community"   => "🤝",
        "security"    => "🔒",
        _          => "📰",
    };
    private static string FormatDate(string iso)
    {
        // Parsing and the month abbreviation both follow the current culture. A string that does
        // not parse is shown exactly as it arrived.
        if (DateTime.TryParse(iso, out var dt))
            return dt.ToString("dd. MMM yyyy");
        return iso;
    }
}

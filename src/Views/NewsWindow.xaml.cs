/*
 * Shows a list of news cards fetched from ApiService, with a category filter and a modal detail
 * view. LoadAsync runs on load and on refresh, stores the fetched articles in _all and hands off
 * to ApplyFilter. ApplyFilter rebuilds ArticlePanel from _all and _activeFilter each time it runs.
 * Filter buttons only change _activeFilter and re-render without fetching again. BuildCard turns
 * one article into a clickable card, using CategoryBrush for the badge colour and FormatDate for
 * the date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.Views;

public partial class NewsWindow : Window
{
    /// <summary>
    /// Holds the articles from the last successful fetch; a failed load leaves it unchanged, so
    /// switching filters afterwards redraws the earlier list.
    /// </summary>
    private List<NewsArticle> _all = [];
    /// <summary>
    /// Either the literal "ALL", which shows everything, or a button Tag compared
    /// case-insensitively against each article's Category.
    /// </summary>
    private string _activeFilter = "ALL";

    public NewsWindow()
    {
        InitializeComponent();
        // The handler is async void, so the constructor returns before the first fetch finishes.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Text = "Lade News…";
        // The panel is emptied before the await, so the old cards disappear while the request is
        // pending.
        ArticlePanel.Children.Clear();

        var result = await ApiService.Instance.GetNewsAsync();
        // On failure the error and an offline hint go into the already-empty panel, and _all is
        // not touched.
        if (!result.IsOk)
        {
            StatusText.Text = "Fehler: " + result.Error;
            RenderOfflineInfo();
            return;
        }

        // A null Data becomes an empty list, so ApplyFilter and the Count below need no null
        // check.
        _all = result.Data ?? [];
        ApplyFilter();
        // The count covers all fetched articles, not just those matching the active filter.
        StatusText.Text = _all.Count == 0 ? "Keine News vorhanden." : $"{_all.Count} Artikel geladen.";
    }

    private void ApplyFilter()
    {
        ArticlePanel.Children.Clear();
        // Under "ALL" this is _all itself, but the sort below ends in ToList, so _all keeps its
        // fetched order. Pinned articles come first because true sorts above false. Within each
        // group, articles are ordered by the CreatedAt text, descending. For example, a pinned
        // older article still comes before an unpinned newer one.
        var filtered = _activeFilter == "ALL"
            ? _all
            : _all.Where(a => a.Category.Equals(_activeFilter, StringComparison.OrdinalIgnoreCase)).ToList();

        // Pinned first
        filtered = filtered.OrderByDescending(a => a.Pinned).ThenByDescending(a => a.CreatedAt).ToList();

        foreach (var article in filtered)
            ArticlePanel.Children.Add(BuildCard(article));

        // The empty message also appears under "ALL" when nothing was fetched.
        if (filtered.Count == 0)
        {
            ArticlePanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Keine Artikel in dieser Kategorie.",
                Foreground = new SolidColorBrush(Color.FromRgb(58,76,102)),
                FontSize = 12,
                Margin = new Thickness(0,20,0,0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });
        }
    }

    /// <summary>
    /// Builds the card from three parts: a badge row (category, optional pin marker, date), then
    /// the title, summary and author line. Hovering swaps the background, and a left-button release
    /// anywhere on the card opens the detail dialog.
    /// </summary>
    private UIElement BuildCard(NewsArticle article)
    {
        var outer = new System.Windows.Controls.Border
        {
            Background = new SolidColorBrush(Color.FromRgb(22,31,48)),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0,0,0,10),
            Padding = new Thickness(16,14,16,14),
            BorderBrush = new SolidColorBrush(Color.FromRgb(26,40,64)),
            BorderThickness = new Thickness(article.Pinned ? 0 : 1),
            Cursor = System.Windows.Input.Cursors.Hand
        };

        // Pinned cards replace the initializer's border with a 1px blue one.
        if (article.Pinned)
        {
            outer.BorderThickness = new Thickness(1);
            outer.BorderBrush = new SolidColorBrush(Color.FromRgb(59,130,246));
        }

        outer.MouseEnter += (_, _) => outer.Background = new SolidColorBrush(Color.FromRgb(26,40,64));
        outer.MouseLeave += (_, _) => outer.Background = new SolidColorBrush(Color.FromRgb(22,31,48));

        var stack = new System.Windows.Controls.StackPanel();

        // Top row: category badge + date
        var topRow = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0,0,0,8)
        };

        var catBadge = new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7,2,7,2),
            Background = CategoryBrush(article.Category),
            Margin = new Thickness(0,0,6,0)
        };
        // The label is upper-cased for display, while CategoryBrush matches on the lower-cased
        // name.
        catBadge.Child = new System.Windows.Controls.TextBlock
        {
            Text = article.Category.ToUpper(),
            FontSize = 9, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Colors.White)
        };
        topRow.Children.Add(catBadge);

        if (article.Pinned)
        {
            topRow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "📌 Gepinnt", FontSize = 9,
                Foreground = new SolidColorBrush(Color.FromRgb(59,130,246)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,8,0)
            });
        }

        topRow.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = FormatDate(article.CreatedAt), FontSize = 9,
            Foreground = new SolidColorBrush(Color.FromRgb(58,76,102)),
            VerticalAlignment = VerticalAlignment.Center
        });

        stack.Children.Add(topRow);

        // Title
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = article.Title,
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(208,220,240)),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(0,0,0,6)
        });

        // Summary
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = article.Summary,
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(107,127,160)),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(0,0,0,8),
            LineHeight = 18
        });

        // Author
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "von " + article.Author,
            FontSize = 9.5,
            Foreground = new SolidColorBrush(Color.FromRgb(42,58,84))
        });

        outer.Child = stack;
        outer.MouseLeftButtonUp += (_, _) => ShowDetail(article);

        return outer;
    }

    private void ShowDetail(NewsArticle article)
    {
        // Owner ties the dialog to this window, and ShowDialog blocks until the detail window
        // closes.
        var win = new NewsDetailWindow(article) { Owner = this };
        win.ShowDialog();
    }

    /// <summary>
    /// Only appends; LoadAsync has already cleared the panel before calling it.
    /// </summary>
    private void RenderOfflineInfo()
    {
        ArticlePanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Konnte News nicht laden. Bitte Internetverbindung prüfen.",
            Foreground = new SolidColorBrush(Color.FromRgb(107,127,160)),
            FontSize = 12,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(0,20,0,0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
    }

    private void Filter_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from senders that are not buttons, or whose Tag is not a string, are ignored.
        if (sender is System.Windows.Controls.Button btn && btn.Tag is string tag)
        {
            _activeFilter = tag;
            ApplyFilter();
        }
    }

    /// <summary>
    /// Reloads while keeping the current filter, so the new data is shown through it.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove(); }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Matching lower-cases the category, so "Update" and "UPDATE" get the same colour; any other
    /// value gets the neutral slate brush.
    /// </summary>
    private static Brush CategoryBrush(string category) => category.ToLower() switch
    {
        "update"      => new SolidColorBrush(Color.FromRgb(29,78,216)),
        "maintenance" => new SolidColorBrush(Color.FromRgb(217,119,6)),
        "community"   => new SolidColorBrush(Color.FromRgb(5,150,105)),
        "security"    => new SolidColorBrush(Color.FromRgb(220,38,38)),
        _             => new SolidColorBrush(Color.FromRgb(58,76,102)),
    };

    private static string FormatDate(string iso)
    {
        // Parsing uses the current culture. A parsable value is shown as day.month.year; otherwise
        // the raw text is returned unchanged.
        if (DateTime.TryParse(iso, out var dt))
            return dt.ToString("dd.MM.yyyy");
        return iso;
    }
}

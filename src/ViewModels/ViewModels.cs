/*
 * Three read-only wrappers turn saved servers, friends and news articles into display-ready values
 * for WPF binding: text with fallbacks, date labels and colour brushes. Each holds one model
 * object and computes every property on each read, so brushes are rebuilt per access and reflect
 * the model's current values.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using NAudio.Wave;
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.ViewModels;

public sealed class RecentServerItem
{
    readonly SavedServer _server;
    public RecentServerItem(SavedServer s) { _server = s; }
    public SavedServer Source => _server;
    /// <summary>
    /// A blank or whitespace-only server name falls back to the host, and Initials and
    /// TileBackground both build on this value.
    /// </summary>
    public string Name => !string.IsNullOrWhiteSpace(_server.Name) ? _server.Name : _server.Host;
    public string Host => _server.Host;
    public int Port => _server.Port;
    public string Nickname => _server.Nickname;
    public string ServerKey => _server.ServerKey;
    public string IconUrl => _server.IconUrl;
    public bool HasIcon => !string.IsNullOrEmpty(_server.IconUrl);
    public bool ShowIconAsBg => HasIcon;
    public string HostPort => $"{_server.Host}:{_server.Port}";
    /// <summary>
    /// DateTime.MinValue marks a server never connected to and gets the "Noch nie" label; any other
    /// value is shown as day.month.year.
    /// </summary>
    public string LastSeen => _server.LastConnected == DateTime.MinValue
        ? "Noch nie" : _server.LastConnected.ToString("dd.MM.yyyy");
    /// <summary>
    /// Because Name falls back to Host, "?" appears only when both name and host are empty.
    /// </summary>
    public string Initials => string.IsNullOrEmpty(Name) ? "?" : Name[0].ToString().ToUpper();

    public Brush TileBackground
    {
        get
        {
            // The tile colour depends only on Name, picking one of the ten palette entries by hash
            // modulo Palette.Length.
            int idx = Math.Abs(Name.GetHashCode()) % Palette.Length;
            var c = Palette[idx];
            // Each channel is scaled to 42% and truncated by the byte cast, e.g. 0x1A (26) gives
            // 10.92, stored as 10.
            var dark = Color.FromRgb((byte)(c.R * 0.42), (byte)(c.G * 0.42), (byte)(c.B * 0.42));
            var g = new GradientStopCollection();
            g.Add(new GradientStop(c, 0));
            g.Add(new GradientStop(dark, 1));
            // The gradient runs diagonally in relative coordinates from the palette colour at
            // top-left to its darkened shade at bottom-right.
            return new LinearGradientBrush(g, new Point(0, 0), new Point(1, 1));
        }
    }

    static readonly Color[] Palette = new[]
    {
        Color.FromRgb(0x1A,0x3E,0x8C), Color.FromRgb(0x2E,0x6B,0x4F),
        Color.FromRgb(0x7A,0x20,0x20), Color.FromRgb(0x5A,0x30,0x80),
        Color.FromRgb(0x1A,0x5C,0x70), Color.FromRgb(0x6B,0x45,0x20),
        Color.FromRgb(0x1A,0x4A,0x4A), Color.FromRgb(0x3D,0x20,0x80),
        Color.FromRgb(0x1A,0x4A,0x20), Color.FromRgb(0x6B,0x20,0x50),
    };
}

public sealed class OnlineFriendItem
{
    readonly FriendEntry _friend;
    public OnlineFriendItem(FriendEntry f) { _friend = f; }
    public string Username => _friend.Username;
    public string AvatarUrl => _friend.AvatarUrl;
    public bool HasAvatar => !string.IsNullOrEmpty(_friend.AvatarUrl);
    public string Initial => string.IsNullOrEmpty(_friend.Username) ? "?" : _friend.Username[0].ToString().ToUpper();
    /// <summary>
    /// Status is matched after ToLower, so "Away" and "away" agree; null or unrecognised statuses
    /// get the green default.
    /// </summary>
    public Brush StatusBrush => _friend.Status?.ToLower() switch
    {
        "away" => new SolidColorBrush(Color.FromRgb(0xFA, 0xA8, 0x1A)),
        "busy" => new SolidColorBrush(Color.FromRgb(0xED, 0x44, 0x4D)),
        _ => new SolidColorBrush(Color.FromRgb(0x36, 0xC9, 0x87)),
    };
}

public sealed class HomeNewsItem
{
    readonly NewsArticle _article;
    public HomeNewsItem(NewsArticle n) { _article = n; }
    public NewsArticle Source => _article;
    public string Title => _article.Title;
    public string Summary => _article.Summary;
    public string Category => _article.Category;
    public string Author => _article.Author;
    public bool Pinned => _article.Pinned;
    public string DateLabel
    {
        // CreatedAt is parsed with the current culture; text that does not parse is shown
        // unchanged.
        get { return DateTime.TryParse(_article.CreatedAt, out var d) ? d.ToString("dd.MM.yyyy") : _article.CreatedAt; }
    }
    /// <summary>
    /// Matching ignores case; "update" and "release" share one colour, and null or unknown
    /// categories get the grey-blue default.
    /// </summary>
    public Brush CategoryBrush => _article.Category?.ToLower() switch
    {
        "update" or "release" => new SolidColorBrush(Color.FromRgb(0x36, 0xC9, 0x87)),
        "info" => new SolidColorBrush(Color.FromRgb(0x4A, 0x90, 0xD9)),
        "warning" => new SolidColorBrush(Color.FromRgb(0xFA, 0xA8, 0x1A)),
        _ => new SolidColorBrush(Color.FromRgb(0x73, 0x82, 0xA2))
    };
}

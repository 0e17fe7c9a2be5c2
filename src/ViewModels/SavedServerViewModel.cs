/*
 * Presents a saved server entry as a start-page tile with a display name, host and port, tooltip,
 * two-letter initials and a background brush. Every value is read live from the wrapped
 * SavedServer. The name falls back to the host when empty, and the tile colour is picked from a
 * fixed palette by the name's hash.
 */
using System;
using System.Linq;
using System.Windows.Media;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.ViewModels;

/// <summary>Wraps a SavedServer for display in the start-page list.</summary>
public sealed class SavedServerViewModel : ViewModelBase
{
    public SavedServer Server { get; }

    public string  Name      => string.IsNullOrEmpty(Server.Name) ? Server.Host : Server.Name;
    public string  Host      => Server.Host;
    public int     Port      => Server.Port;
    public string  Nickname  => Server.Nickname;
    public string  ServerKey => Server.ServerKey;
    public string? IconUrl   => Server.IconUrl;
    public bool    HasIcon   => !string.IsNullOrWhiteSpace(Server.IconUrl);

    public string  Initials  => GetInitials(Name);

    /// <summary>Default tile background when no icon is loaded.</summary>
    public Brush   Background     => s_palette[Math.Abs(Name.GetHashCode()) % s_palette.Length];

    /// <summary>Tile background: transparent when an icon is set, otherwise the default colour.</summary>
    public Brush   TileBackground => HasIcon ? Brushes.Transparent : Background;

    public string  Tooltip   => $"{Name}\n{Host}:{Port}";

    public SavedServerViewModel(SavedServer server) => Server = server;

    /// <summary>
    /// Two or more parts after splitting on space, dot, dash, underscore, slash or colon give their
    /// first letters, so "Night Owl" gives "NO". Otherwise the first two characters are used, so
    /// "alpha" gives "AL", and a blank name gives "?".
    /// </summary>
    private static string GetInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "?";
        var parts = name.Split([' ', '.', '-', '_', '/', ':'])
                        .Where(p => p.Length > 0).ToArray();
        if (parts.Length >= 2) return $"{char.ToUpper(parts[0][0])}{char.ToUpper(parts[1][0])}";
        return name.Length >= 2 ? name[..2].ToUpper() : name.ToUpper();
    }

    /// <summary>
    /// Eight shared brushes; the name's hash modulo the array length picks one, so equal names get
    /// the same colour within a process.
    /// </summary>
    private static readonly Brush[] s_palette =
    [
        Frozen(0x7C, 0x4D, 0xFF),  // violet
        Frozen(0x5C, 0x5F, 0xEF),  // indigo
        Frozen(0x00, 0xB0, 0xF0),  // sky
        Frozen(0x36, 0xC9, 0x87),  // emerald
        Frozen(0xE6, 0x82, 0x32),  // orange
        Frozen(0xED, 0x44, 0x4D),  // red
        Frozen(0x1E, 0xB4, 0x64),  // green
        Frozen(0xC8, 0x50, 0xC8),  // magenta
    ];

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush is read-only and can be shared across threads and by every tile.
        br.Freeze();
        return br;
    }
}

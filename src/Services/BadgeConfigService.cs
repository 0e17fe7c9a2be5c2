/*
 * Keeps a label and hex colour for each of four user roles and turns them into brushes for badges.
 * Apply loads settings from JSON keyed by lowercase role names with label and color fields, and
 * Serialise writes the same shape back. Apply and Reset raise Changed so that displays can
 * refresh. Roles outside the four always get the fallback entry with an empty label.
 */
using System.Text.Json;
using System.Windows.Media;
using GaldaRen.WPF.Models;

namespace GaldaRen.WPF.Services;

public sealed class BadgeConfigService
{
    public static BadgeConfigService Instance { get; } = new();

    public sealed record BadgeEntry(string Label, string HexColor);

    /// <summary>
    /// The constructor fills this for all four roles, and every update path keeps all four present.
    /// </summary>
    private readonly Dictionary<UserRole, BadgeEntry> _entries = new();

    private static readonly UserRole[] RolesWithBadge =
        [UserRole.Owner, UserRole.Admin, UserRole.Mod, UserRole.Member];

    private static BadgeEntry Defaults(UserRole role) => role switch
    {
        UserRole.Owner  => new BadgeEntry("OWNER",  "F59E0B"),
        UserRole.Admin  => new BadgeEntry("ADMIN",  "EF4444"),
        UserRole.Mod    => new BadgeEntry("MOD",    "38BDF8"),
        UserRole.Member => new BadgeEntry("MEMBER", "60A5FA"),
        _               => new BadgeEntry("",       "64748B")
    };

    private BadgeConfigService() => ResetSilent();

    public event Action? Changed;

    public BadgeEntry Get(UserRole role)
        => _entries.TryGetValue(role, out var e) ? e : Defaults(role);

    public string Label(UserRole role) => Get(role).Label;

    /// <summary>
    /// The three brushes use the same colour at full opacity, 45 out of 255 and 80 out of 255.
    /// </summary>
    public Brush ForegroundBrush(UserRole role) => MakeBrush(Get(role).HexColor, 255);
    public Brush BackgroundBrush(UserRole role) => MakeBrush(Get(role).HexColor, 45);
    public Brush BorderBrush    (UserRole role) => MakeBrush(Get(role).HexColor, 80);

    public void Apply(string? json)
    {
        // Null, blank or a literal JSON null resets to defaults; Reset raises Changed itself,
        // hence the early return.
        if (string.IsNullOrWhiteSpace(json)) { Reset(); return; }
        try
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
            if (dict is null) { Reset(); return; }
            foreach (var role in RolesWithBadge)
            {
                string key = role.ToString().ToLowerInvariant();
                // A role absent from the JSON reverts to its default rather than keeping an
                // earlier value.
                if (dict.TryGetValue(key, out var el))
                {
                    string label = el.TryGetProperty("label", out var l)
                        ? l.GetString() ?? "" : "";
                    string color = el.TryGetProperty("color", out var c)
                        ? c.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(label)) label = Defaults(role).Label;
                    if (string.IsNullOrWhiteSpace(color)) color = Defaults(role).HexColor;
                    // Labels are stored in upper case and colours without a leading '#', so
                    // {"label":"vip","color":"#1A2B3C"} becomes VIP and 1A2B3C.
                    _entries[role] = new BadgeEntry(label.ToUpperInvariant(), color.TrimStart('#'));
                }
                else _entries[role] = Defaults(role);
            }
        }
        catch { ResetSilent(); }
        // Malformed JSON, or a role value that is not an object with string fields, throws. The
        // catch then restores every default, discarding roles already applied, and Changed is
        // still raised.
        Changed?.Invoke();
    }

    public void Reset()
    {
        ResetSilent();
        Changed?.Invoke();
    }

    /// <summary>
    /// Writes every role's current entry in the same shape Apply reads, so the output can be fed
    /// back to Apply.
    /// </summary>
    public string Serialise()
    {
        var dict = new Dictionary<string, object>();
        foreach (var role in RolesWithBadge)
        {
            var e = Get(role);
            dict[role.ToString().ToLowerInvariant()] = new { label = e.Label, color = e.HexColor };
        }
        return JsonSerializer.Serialize(dict);
    }

    private void ResetSilent()
    {
        foreach (var role in RolesWithBadge)
            _entries[role] = Defaults(role);
    }

    private static Brush MakeBrush(string hex, byte alpha)
    {
        try
        {
            var h = hex.TrimStart('#');
            // Only six hex digits are parsed, so 1A2B3C gives red 26, green 43 and blue 60; other
            // lengths or invalid digits give a transparent brush. Freezing makes the brush
            // immutable and usable from any thread.
            if (h.Length == 6)
            {
                byte r = Convert.ToByte(h[..2], 16);
                byte g = Convert.ToByte(h[2..4], 16);
                byte b = Convert.ToByte(h[4..6], 16);
                var brush = new SolidColorBrush(Color.FromArgb(alpha, r, g, b));
                brush.Freeze();
                return brush;
            }
        }
        catch { }
        return new SolidColorBrush(Colors.Transparent);
    }
}

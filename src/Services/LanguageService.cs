using System.Globalization;

namespace GaldaRen.WPF.Services;

/// <summary>A language the settings can offer: its culture code and the name shown for it.</summary>
public sealed record LanguageOption(string Code, string Name);

/// <summary>
/// Switches the program's UI culture. There are no language resources, so applying a language
/// sets the UI culture of the program from the code.
/// </summary>
public sealed class LanguageService
{
    public static readonly LanguageService Instance = new();

    public static IReadOnlyList<LanguageOption> SupportedLanguages { get; } = new[]
    {
        new LanguageOption("en", "English"),
        new LanguageOption("de", "Deutsch"),
    };

    private LanguageService() { }

    public void Apply(string code)
    {
        var culture = CultureInfo.GetCultureInfo(code);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    public void ApplyFromSettings() => Apply(SettingsService.Instance.Current.Language);
}

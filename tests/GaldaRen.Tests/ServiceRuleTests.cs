/*
 * Tests the fallbacks of the client's services through their singletons. UpdateService is checked
 * first with nothing listening and then against a BackendServer on the update port. ApiService's
 * token is checked over a reload of SettingsService, and SettingsService is checked recovering
 * from a broken file. The tests also check the converter that reads numbers as booleans, and how
 * AudioPresets resolves stored names. The tests change shared singleton state, so they run in one
 * collection.
 */
using System.Text.Json;
using GaldaRen.Backend;
using GaldaRen.WPF.Audio;
using GaldaRen.WPF.Services;

namespace GaldaRen.Tests;

/// <summary>
/// The rules and error paths of the services that the web jobs and the start rest on. In the web
/// services' collection: these share SettingsService, ApiService and the update manifest's port.
/// </summary>
[Collection("web services")]
public class ServiceRuleTests
{
    [Fact]
    public async Task The_update_check_reports_an_unreachable_server_and_an_unreadable_version_as_errors()
    {
        // Nothing listens on the update port yet, so the failure is reported as an error and not
        // as "no update".
        var offline = await UpdateService.Instance.CheckAsync();
        Assert.True(offline.HasError);
        Assert.False(offline.IsAvailable);

        // The backend serves a version string the client cannot parse. Await using stops the
        // server when the test ends.
        await using var manifest = await BackendServer.StartAsync(["--port", TestSetup.Ports.Update.ToString(), "--update:version", "1.3.0-beta"]);
        var unreadable = await UpdateService.Instance.CheckAsync();
        Assert.False(unreadable.IsAvailable);
        Assert.Equal("Invalid version string: 1.3.0-beta", unreadable.ErrorMessage);
    }

    [Fact]
    public void A_login_and_a_logout_are_both_kept_over_a_restart()
    {
        var api = ApiService.Instance;
        // Clears any stored token first, so the login below is the only thing that can make
        // IsLoggedIn true.
        SettingsService.Instance.Update(s => s.ApiToken = "");
        // Load rereads the settings from disk as a restart would, so IsLoggedIn afterwards shows
        // the token was stored.
        api.Token = "session-token";
        SettingsService.Instance.Load();
        Assert.True(api.IsLoggedIn);

        api.Token = null;
        SettingsService.Instance.Load();
        Assert.False(api.IsLoggedIn);
    }

    [Fact]
    public void An_unreadable_settings_file_starts_from_the_defaults_with_an_identifier()
    {
        var settings = SettingsService.Instance;
        settings.Update(s => s.DefaultNickname = "Tester");
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GaldaRen", "settings.json");
        // Overwrites the settings file in the redirected temporary folder with truncated JSON.
        File.WriteAllText(path, "{ \"defaultNickname\": ");

        settings.Load();

        Assert.Equal("", settings.Current.DefaultNickname);
        Assert.False(string.IsNullOrEmpty(settings.Current.UniqueIdentifier));
        // Writes a readable file back so that later tests in the collection do not load the broken
        // one.
        settings.Save();
    }

    [Fact]
    public void A_boolean_sent_as_a_number_binds_through_the_converter_the_web_services_use()
    {
        var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new BoolFromIntConverter() } };
        // The number 1 binds as true, and a real JSON false still binds as false.
        Assert.True(JsonSerializer.Deserialize<NewsArticle>("{\"id\":1,\"pinned\":1}", opts)!.Pinned);
        Assert.False(JsonSerializer.Deserialize<NewsArticle>("{\"id\":2,\"pinned\":false}", opts)!.Pinned);
    }
}

/// <summary>The audio presets' rules that the stored settings and the engine rest on.</summary>
public class AudioRuleTests
{
    [Fact]
    public void A_stored_preset_name_picks_its_preset_and_an_unknown_one_or_Custom_falls_back_to_Balanced()
    {
        Assert.Equal(AudioPreset.StudioVoice, AudioPresets.Parse("StudioVoice"));
        // A name that matches no preset falls back to Balanced.
        Assert.Equal(AudioPreset.Balanced, AudioPresets.Parse("Lautsprecher"));

        // Asking for Custom gives the Balanced preset, with its 64000 bitrate.
        var custom = AudioPresets.Get(AudioPreset.Custom);
        Assert.Equal((AudioPreset.Balanced, 64_000), (custom.Id, custom.Bitrate));
    }
}

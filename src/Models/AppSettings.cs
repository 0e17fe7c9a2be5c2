/*
 * A plain settings model, with its saved-server and saved-group records, shaped for
 * System.Text.Json. Every property carries an explicit JsonPropertyName, so the camelCase JSON
 * keys stay fixed even if a C# property is renamed. When System.Text.Json reads an object, the
 * parameterless constructor runs first, so any key missing from the JSON keeps the initializer
 * value written here. The classes hold data only: nothing in them validates values or clamps
 * ranges.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GaldaRen.WPF.Models;

/// <summary>
/// Changing a JsonPropertyName string changes the key that is written and read, so values stored
/// under the old key are no longer picked up and fall back to these defaults.
/// </summary>
public sealed class AppSettings
{
    [JsonPropertyName("inputDeviceId")]
    public string InputDeviceId { get; set; } = "";

    [JsonPropertyName("outputDeviceId")]
    public string OutputDeviceId { get; set; } = "";

    [JsonPropertyName("inputVolume")]
    public float InputVolume { get; set; } = 1.0f;

    [JsonPropertyName("outputVolume")]
    public float OutputVolume { get; set; } = 1.0f;

    /// <summary>
    /// VoiceActivationThreshold, NoiseGateThreshold and AgcTarget are independent floats with
    /// defaults 0.02f, 0.012f and 0.08f; nothing in this class keeps one above or below another.
    /// </summary>
    [JsonPropertyName("voiceActivationThreshold")]
    public float VoiceActivationThreshold { get; set; } = 0.02f;

    [JsonPropertyName("voiceActivationHoldTimeMs")]
    public int VoiceActivationHoldTimeMs { get; set; } = 500;

    [JsonPropertyName("pushToTalkEnabled")]
    public bool PushToTalkEnabled { get; set; } = false;

    [JsonPropertyName("pushToTalkKey")]
    public string PushToTalkKey { get; set; } = "Capital"; // Capital = CapsLock

    [JsonPropertyName("agcEnabled")]
    public bool AgcEnabled { get; set; } = false;

    [JsonPropertyName("agcTarget")]
    public float AgcTarget { get; set; } = 0.08f; // iets boven noise-gate threshold voor betere spraakafname

    [JsonPropertyName("noiseGateEnabled")]
    public bool NoiseGateEnabled { get; set; } = true;

    [JsonPropertyName("noiseGateThreshold")]
    public float NoiseGateThreshold { get; set; } = 0.012f;

    [JsonPropertyName("echoCancellationEnabled")]
    public bool EchoCancellationEnabled { get; set; } = false;

    [JsonPropertyName("soundOnMessage")]
    public bool SoundOnMessage { get; set; } = true;

    [JsonPropertyName("soundOnUserJoin")]
    public bool SoundOnUserJoin { get; set; } = true;

    [JsonPropertyName("soundOnUserLeave")]
    public bool SoundOnUserLeave { get; set; } = true;

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "Dark";

    [JsonPropertyName("fontSize")]
    public double FontSize { get; set; } = 12.5;

    [JsonPropertyName("compactMode")]
    public bool CompactMode { get; set; } = false;

    [JsonPropertyName("showPingInTree")]
    public bool ShowPingInTree { get; set; } = true;

    [JsonPropertyName("membersPanelVisible")]
    public bool MembersPanelVisible { get; set; } = true;

    [JsonPropertyName("defaultNickname")]
    public string DefaultNickname { get; set; } = "";

    [JsonPropertyName("autoConnect")]
    public bool AutoConnect { get; set; } = false;

    [JsonPropertyName("autoConnectHost")]
    public string AutoConnectHost { get; set; } = "";

    /// <summary>
    /// AutoConnectPort is a ushort while SavedServer.Port is an int, and both default to
    /// Protocol.TcpPort; copying a saved port into this property needs an explicit narrowing cast.
    /// </summary>
    [JsonPropertyName("autoConnectPort")]
    public ushort AutoConnectPort { get; set; } = Protocol.TcpPort;

    [JsonPropertyName("audioPreset")]
    public string AudioPreset { get; set; } = "Balanced";

    /// <summary>
    /// AudioPreset and the Opus fields are stored side by side and this class derives neither from
    /// the other, so setting AudioPreset leaves OpusBitrate (default 64000) and the other Opus
    /// values as they are.
    /// </summary>
    [JsonPropertyName("opusBitrate")]
    public int OpusBitrate { get; set; } = 64000;

    [JsonPropertyName("opusComplexity")]
    public int OpusComplexity { get; set; } = 8;

    [JsonPropertyName("opusVbrEnabled")]
    public bool OpusVbrEnabled { get; set; } = true;

    [JsonPropertyName("opusConstrainedVbr")]
    public bool OpusConstrainedVbr { get; set; } = true;

    [JsonPropertyName("opusFecEnabled")]
    public bool OpusFecEnabled { get; set; } = true;        // forward error correction (standaard aan voor netwerk robustness)

    [JsonPropertyName("opusDtxEnabled")]
    public bool OpusDtxEnabled { get; set; } = false;       // discontinuous transmission (standaard uit: onderbreekt audio)

    [JsonPropertyName("opusExpectedPacketLoss")]
    public int OpusExpectedPacketLoss { get; set; } = 5;

    [JsonPropertyName("jitterBufferMs")]
    public int JitterBufferMs { get; set; } = 120;

    [JsonPropertyName("uniqueIdentifier")]
    public string UniqueIdentifier { get; set; } = "";

    [JsonPropertyName("language")]
    public string Language { get; set; } = "en";

    [JsonPropertyName("developerMode")]
    public bool DeveloperMode { get; set; } = false;

    [JsonPropertyName("licenseAccepted")]
    public bool LicenseAccepted { get; set; } = false;

    /// <summary>
    /// LicenseAccepted and LicenseAcceptedVersion are separate fields, so a true flag with version
    /// 0 is a valid combination as far as this class goes.
    /// </summary>
    [JsonPropertyName("licenseAcceptedVersion")]
    public int LicenseAcceptedVersion { get; set; } = 0;

    [JsonPropertyName("apiToken")]
    public string ApiToken { get; set; } = "";

    [JsonPropertyName("accountUsername")]
    public string AccountUsername { get; set; } = "";

    [JsonPropertyName("accountAvatarUrl")]
    public string AccountAvatarUrl { get; set; } = "";

    [JsonPropertyName("accountEmail")]
    public string AccountEmail { get; set; } = "";

    [JsonPropertyName("accountBio")]
    public string AccountBio { get; set; } = "";

    [JsonPropertyName("accountBannerUrl")]
    public string AccountBannerUrl { get; set; } = "";

    [JsonPropertyName("accountProfileId")]
    public string AccountProfileId { get; set; } = "";

    [JsonPropertyName("accountCustomStatus")]
    public string AccountCustomStatus { get; set; } = "";

    [JsonPropertyName("overlayEnabled")]
    public bool OverlayEnabled { get; set; } = true;

    [JsonPropertyName("overlayOpacity")]
    public double OverlayOpacity { get; set; } = 0.85;

    [JsonPropertyName("overlayScale")]
    public double OverlayScale { get; set; } = 1.0;

    [JsonPropertyName("overlayPosition")]
    public string OverlayPosition { get; set; } = "BottomLeft";

    [JsonPropertyName("overlayHotkey")]
    public string OverlayHotkey { get; set; } = "F5";

    [JsonPropertyName("activityDetectionEnabled")]
    public bool ActivityDetectionEnabled { get; set; } = true;

    [JsonPropertyName("channelSidebarWidth")]
    public double ChannelSidebarWidth { get; set; } = 220.0;

    /// <summary>
    /// Both lists start out empty, so a freshly constructed instance never has null here; a JSON
    /// null for savedServers or savedGroups is still assigned, though, and leaves the property
    /// null.
    /// </summary>
    [JsonPropertyName("savedServers")]
    public List<SavedServer> SavedServers { get; set; } = new();

    [JsonPropertyName("savedGroups")]
    public List<SavedGroup> SavedGroups { get; set; } = new();
}

/// <summary>
/// A group entry as kept in settings. Its Id is a long, whereas the wire-level ServerGroupInfo uses
/// a uint, so converting between them needs a cast.
/// </summary>
public sealed class SavedGroup
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("color")]
    public string Color { get; set; } = "#5A7090";

    /// <summary>
    /// The permission flags have no names in the JSON, so only the position of each entry tells
    /// them apart, and the list may be shorter or longer than a reader expects.
    /// </summary>
    [JsonPropertyName("permissions")]
    public List<bool> Permissions { get; set; } = new();

    [JsonPropertyName("priority")]
    public int Priority { get; set; } = 0;
}

public sealed class SavedServer
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("port")]
    public int Port { get; set; } = Protocol.TcpPort;

    [JsonPropertyName("nickname")]
    public string Nickname { get; set; } = "";

    [JsonPropertyName("serverKey")]
    public string ServerKey { get; set; } = "";

    [JsonPropertyName("iconUrl")]
    public string IconUrl { get; set; } = "";

    /// <summary>
    /// LastConnected stays at DateTime.MinValue until it is assigned, so an ascending sort by it
    /// puts never-set entries first and a descending sort puts them last.
    /// </summary>
    [JsonPropertyName("lastConnected")]
    public System.DateTime LastConnected { get; set; } = System.DateTime.MinValue;
}

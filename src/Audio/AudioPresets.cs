/*
 * Supplies the built-in voice presets as enum values and maps each one to a fixed set of encoder,
 * buffer, noise gate and gain settings. A stored name goes through Parse to an enum value, and Get
 * turns that value into a PresetConfig record. Any name or value without its own entry ends up
 * with the Balanced settings. All lists the presets a picker can offer and leaves out Custom,
 * which has no settings here.
 */
using System.Collections.Generic;

namespace GaldaRen.WPF.Audio;

/// <summary>Selectable audio presets; Custom means user-defined settings.</summary>
public enum AudioPreset
{
    UltraLowLatency = 0,
    CompetitiveGaming = 1,
    Balanced = 2,
    HighQuality = 3,
    StudioVoice = 4,
    /// <summary>
    /// Get has no arm for Custom, so asking it for Custom returns the Balanced record.
    /// </summary>
    Custom = 5
}

/// <summary>Single preset configuration — backing for UI and engine when preset != Custom.</summary>
public sealed record PresetConfig(
    AudioPreset Id,
    string Name,
    string Description,
    int Bitrate,
    int Complexity,
    bool Vbr,
    bool ConstrainedVbr,
    bool Fec,
    int ExpectedPacketLossPercent,
    bool Dtx,
    int BufferMs,
    bool NoiseGateEnabled,
    float NoiseGateThreshold,
    bool AgcEnabled,
    float AgcTarget);

/// <summary>Built-in presets — optimised for gaming, content creation, podcasts and VoIP.</summary>
public static class AudioPresets
{
    /// <summary>
    /// Holds the five built-in presets in enum order. Custom is absent, so a list built from this
    /// never offers it.
    /// </summary>
    public static IReadOnlyList<AudioPreset> All { get; } =
    [
        AudioPreset.UltraLowLatency,
        AudioPreset.CompetitiveGaming,
        AudioPreset.Balanced,
        AudioPreset.HighQuality,
        AudioPreset.StudioVoice
    ];

    /// <summary>
    /// Builds a new record on each call. Because PresetConfig is a record, two results for the same
    /// preset still compare equal by value. The discard arm catches Custom and any cast integer
    /// outside the enum, such as (AudioPreset)42, and returns the Balanced record through one
    /// recursive call.
    /// </summary>
    public static PresetConfig Get(AudioPreset preset) => preset switch
    {
        AudioPreset.UltraLowLatency => new PresetConfig(
            AudioPreset.UltraLowLatency,
            "Ultra Low Latency",
            "Sub-20 ms end-to-end. Fixed-rate CBR, no FEC, minimum buffer. Pro-level gaming, LAN tournaments.",
            Bitrate: 24_000, Complexity: 2, Vbr: false, ConstrainedVbr: false,
            Fec: false, ExpectedPacketLossPercent: 0, Dtx: false, BufferMs: 40,
            NoiseGateEnabled: true, NoiseGateThreshold: 0.018f,
            AgcEnabled: false, AgcTarget: 0.08f),

        AudioPreset.CompetitiveGaming => new PresetConfig(
            AudioPreset.CompetitiveGaming,
            "Competitive Gaming",
            "Low latency + FEC packet recovery. Handles moderate packet loss on bad internet. Ideal for ranked play.",
            Bitrate: 40_000, Complexity: 5, Vbr: true, ConstrainedVbr: true,
            Fec: true, ExpectedPacketLossPercent: 5, Dtx: false, BufferMs: 60,
            NoiseGateEnabled: true, NoiseGateThreshold: 0.012f,
            AgcEnabled: true, AgcTarget: 0.08f),

        AudioPreset.Balanced => new PresetConfig(
            AudioPreset.Balanced,
            "Balanced",
            "Best all-round preset. Clear voice, FEC protection, constrained VBR for consistent bitrate. Default.",
            Bitrate: 64_000, Complexity: 8, Vbr: true, ConstrainedVbr: true,
            Fec: true, ExpectedPacketLossPercent: 5, Dtx: false, BufferMs: 80,
            NoiseGateEnabled: true, NoiseGateThreshold: 0.012f,
            AgcEnabled: false, AgcTarget: 0.08f),

        AudioPreset.HighQuality => new PresetConfig(
            AudioPreset.HighQuality,
            "High Quality",
            "Superior clarity for content creation and podcast-style voice. Slightly more bandwidth.",
            Bitrate: 128_000, Complexity: 9, Vbr: true, ConstrainedVbr: false,
            Fec: true, ExpectedPacketLossPercent: 3, Dtx: false, BufferMs: 100,
            NoiseGateEnabled: true, NoiseGateThreshold: 0.010f,
            AgcEnabled: false, AgcTarget: 0.08f),

        AudioPreset.StudioVoice => new PresetConfig(
            AudioPreset.StudioVoice,
            "Studio Voice",
            "Maximum Opus quality. Full complexity, unconstrained VBR. For recording, streaming, content production.",
            Bitrate: 320_000, Complexity: 10, Vbr: true, ConstrainedVbr: false,
            Fec: false, ExpectedPacketLossPercent: 0, Dtx: false, BufferMs: 120,
            NoiseGateEnabled: false, NoiseGateThreshold: 0.008f,
            AgcEnabled: false, AgcTarget: 0.08f),

        _ => Get(AudioPreset.Balanced)
    };

    /// <summary>
    /// Enum.TryParse matches names case-sensitively and also accepts numeric strings, so "3" gives
    /// HighQuality, while null, empty or unknown text gives Balanced. A numeric string outside the
    /// defined values, such as "99", parses to an undefined value that Get then maps to Balanced.
    /// </summary>
    public static AudioPreset Parse(string? name)
        => System.Enum.TryParse<AudioPreset>(name, out var p) ? p : AudioPreset.Balanced;
}

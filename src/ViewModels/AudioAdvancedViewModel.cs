/*
 * Backs an audio settings page where Opus encoder and capture values are either loaded from a
 * named preset or edited one by one. Stored settings are copied into private fields during
 * construction. Choosing a preset copies that preset's config into the fields. Editing any single
 * value through its property calls MarkCustom, which switches the active preset to Custom. Apply
 * sends the preset id or a config built from the fields to the current audio engine. Save applies
 * and then persists the fields, and auto-optimize picks a preset from the measured ping and packet
 * loss.
 */
using GaldaRen.WPF.Audio;
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Services;

namespace GaldaRen.WPF.ViewModels;

/// <summary>
/// ViewModel for the Audio Settings page with preset system.
/// </summary>
public sealed class AudioAdvancedViewModel : ViewModelBase
{
    private readonly AppSettings _settings;
    private AudioPreset _activePreset;
    private bool _manualOverride;

    public IReadOnlyList<PresetCardViewModel> Presets { get; }

    /// <summary>
    /// LoadFromSettings overwrites these initial values during construction. The fields are written
    /// directly, not through properties, so that loading values never calls MarkCustom.
    /// </summary>
    private int _bitrate = 64000;
    private int _complexity = 8;
    private bool _vbr = true;
    private bool _constrainedVbr = true;
    private bool _fec = true;
    private int _packetLoss = 5;
    private bool _dtx;
    private int _bufferMs = 80;
    private bool _noiseGate = true;
    private float _noiseGateThreshold = 0.012f;
    private bool _agc;
    private float _agcTarget = 0.08f;
    private string _statusText = "";

    public AudioAdvancedViewModel()
    {
        _settings = SettingsService.Instance.Current;

        // Builds one card per preset id and gives each card a back-reference to this view model.
        // The cards must exist before LoadFromSettings runs, because that method marks the card
        // for the stored preset as selected.
        Presets = AudioPresets.All.Select(p => new PresetCardViewModel(AudioPresets.Get(p), this)).ToList();
        LoadFromSettings();

        ApplyCommand = new RelayCommand(OnApply);
        SaveCommand = new RelayCommand(OnSave);
        ResetCommand = new RelayCommand(OnReset);
        AutoOptimizeCommand = new RelayCommand(OnAutoOptimize);
    }

    /// <summary>
    /// Selecting a non-Custom preset overwrites every editable field with that preset's config and
    /// leaves only the card with the matching Id selected. Choosing Custom keeps the current values
    /// and card states. Setting the current value again makes Set return false, so nothing changes.
    /// </summary>
    public AudioPreset ActivePreset { get => _activePreset; set
    {
        if (!Set(ref _activePreset, value)) return;
        OnPropertyChanged(nameof(IsCustom));
        OnPropertyChanged(nameof(ManualPanelVisible));
        if (value != AudioPreset.Custom)
        {
            PopulateFromConfig(AudioPresets.Get(value));
            foreach (var card in Presets) card.IsSelected = card.Id == value;
        }
        OnPropertyChanged(nameof(ActivePresetDescription));
    }}

    public bool IsCustom => ActivePreset == AudioPreset.Custom;

    public string ActivePresetDescription => ActivePreset == AudioPreset.Custom
        ? "User-defined settings — individual Opus parameters applied below."
        : AudioPresets.Get(ActivePreset).Description;

    /// <summary>
    /// Routes through the ActivePreset setter, so a preset chosen here loads its values exactly as
    /// a binding to ActivePreset would.
    /// </summary>
    internal void SelectPreset(AudioPreset id)
    {
        ActivePreset = id;
    }

    public bool ManualOverride
    {
        get => _manualOverride;
        set { Set(ref _manualOverride, value); OnPropertyChanged(nameof(ManualPanelVisible)); }
    }

    /// <summary>
    /// True whenever the preset is Custom, and every edit makes it Custom, so the controls being
    /// edited stay visible.
    /// </summary>
    public bool ManualPanelVisible => _manualOverride || IsCustom;

    public int Bitrate
    {
        get => _bitrate;
        // Each value setter calls MarkCustom after storing the value, so any manual edit switches
        // the preset to Custom. Bitrate also refreshes the derived BitrateKbps text.
        set { Set(ref _bitrate, value); OnPropertyChanged(nameof(BitrateKbps)); MarkCustom(); }
    }

    /// <summary>
    /// Writes go through the Bitrate setter, so they also mark the preset as Custom.
    /// </summary>
    public int BitrateBps
    {
        get => _bitrate;
        set => Bitrate = value;
    }

    /// <summary>
    /// Integer division truncates the value: 64000 shows as "64 kbps" and 96500 as "96 kbps".
    /// </summary>
    public string BitrateKbps => $"{_bitrate / 1000} kbps";

    public int Complexity
    {
        get => _complexity;
        set { Set(ref _complexity, value); MarkCustom(); }
    }

    public bool VbrEnabled
    {
        get => _vbr;
        set { Set(ref _vbr, value); MarkCustom(); }
    }

    public bool ConstrainedVbr
    {
        get => _constrainedVbr;
        set { Set(ref _constrainedVbr, value); MarkCustom(); }
    }

    public bool FecEnabled
    {
        get => _fec;
        set { Set(ref _fec, value); MarkCustom(); }
    }

    public int ExpectedPacketLossPercent
    {
        get => _packetLoss;
        set { Set(ref _packetLoss, value); MarkCustom(); }
    }

    public bool DtxEnabled
    {
        get => _dtx;
        set { Set(ref _dtx, value); MarkCustom(); }
    }

    public int BufferMs
    {
        get => _bufferMs;
        set { Set(ref _bufferMs, value); MarkCustom(); }
    }

    public bool NoiseGateEnabled
    {
        get => _noiseGate;
        set { Set(ref _noiseGate, value); MarkCustom(); }
    }

    public float NoiseGateThreshold
    {
        get => _noiseGateThreshold;
        set { Set(ref _noiseGateThreshold, value); MarkCustom(); }
    }

    public bool AgcEnabled
    {
        get => _agc;
        set { Set(ref _agc, value); MarkCustom(); }
    }

    public float AgcTarget
    {
        get => _agcTarget;
        set { Set(ref _agcTarget, value); MarkCustom(); }
    }

    public string StatusText
    {
        get => _statusText;
        set { Set(ref _statusText, value); OnPropertyChanged(nameof(StatusVisible)); }
    }
    public bool StatusVisible => !string.IsNullOrEmpty(_statusText);

    public RelayCommand ApplyCommand { get; }
    public RelayCommand SaveCommand { get; }
    public RelayCommand ResetCommand { get; }
    public RelayCommand AutoOptimizeCommand { get; }

    /// <summary>
    /// A named preset is applied by its id, while Custom sends a PresetConfig built from the
    /// current fields. If no engine is available, only the status text changes.
    /// </summary>
    private void OnApply()
    {
        var engine = AudioEngine.Current;
        if (engine == null) { StatusText = "No audio engine active."; return; }

        if (ActivePreset != AudioPreset.Custom)
        {
            engine.ApplyPreset(ActivePreset);
        }
        else
        {
            engine.ApplyConfig(BuildCustomConfig());
        }
        StatusText = $"Applied: {PresetDisplayName}";
    }

    /// <summary>
    /// Applies the settings first, then persists every field together with the preset name as text,
    /// which LoadFromSettings parses back later. The save still runs when OnApply found no engine,
    /// and the saved notice replaces OnApply's status.
    /// </summary>
    private void OnSave()
    {
        OnApply();
        SettingsService.Instance.Update(s =>
        {
            s.AudioPreset = ActivePreset.ToString();
            s.OpusBitrate = _bitrate;
            s.OpusComplexity = _complexity;
            s.OpusVbrEnabled = _vbr;
            s.OpusConstrainedVbr = _constrainedVbr;
            s.OpusFecEnabled = _fec;
            s.OpusExpectedPacketLoss = _packetLoss;
            s.OpusDtxEnabled = _dtx;
            s.JitterBufferMs = _bufferMs;
            s.NoiseGateEnabled = _noiseGate;
            s.NoiseGateThreshold = _noiseGateThreshold;
            s.AgcEnabled = _agc;
            s.AgcTarget = _agcTarget;
        });
        StatusText = "Settings saved.";
    }

    /// <summary>
    /// Custom has no config to return to, so it falls back to Balanced; that setter loads
    /// Balanced's values and sets its status text.
    /// </summary>
    private void OnReset()
    {
        if (ActivePreset == AudioPreset.Custom)
        {
            ActivePreset = AudioPreset.Balanced;
            return;
        }

        PopulateFromConfig(AudioPresets.Get(ActivePreset));

        StatusText = $"Reset to {PresetDisplayName}.";
    }

    private void OnAutoOptimize()
    {
        var diag = AudioDiagnosticsService.Instance;
        var ping = diag.PingMs;
        var loss = diag.PacketLoss;
        AudioPreset preset;

        // A negative ping counts as no measurement and falls back to Balanced. Otherwise the first
        // row whose ping and loss limits both hold wins. For example, ping 45 with loss 0.02 gives
        // CompetitiveGaming, ping 45 with loss 0.05 fails that loss limit and gives Balanced, and
        // ping 150 gives HighQuality.
        if (ping < 0) preset = AudioPreset.Balanced;
        else if (ping < 30 && loss < 0.01f) preset = AudioPreset.UltraLowLatency;
        else if (ping < 60 && loss < 0.03f) preset = AudioPreset.CompetitiveGaming;
        else if (ping < 120 && loss < 0.07f) preset = AudioPreset.Balanced;
        else preset = AudioPreset.HighQuality;

        // The setter loads the chosen preset's values before OnApply sends them to the engine.
        ActivePreset = preset;
        OnApply();
        StatusText = $"Auto-optimized → {PresetDisplayName} (ping {(ping >= 0 ? ping + " ms" : "N/A")})";
    }

    private string PresetDisplayName => ActivePreset != AudioPreset.Custom
        ? AudioPresets.Get(ActivePreset).Name
        : "Custom";

    /// <summary>
    /// Clears every card's selection, which the ActivePreset setter does not do when given Custom.
    /// Once the preset is Custom, later edits pass through this method without effect.
    /// </summary>
    private void MarkCustom()
    {
        if (ActivePreset != AudioPreset.Custom)
        {
            _activePreset = AudioPreset.Custom;
            OnPropertyChanged(nameof(ActivePreset));
            OnPropertyChanged(nameof(IsCustom));
            OnPropertyChanged(nameof(ManualPanelVisible));
            foreach (var c in Presets) c.IsSelected = false;
        }
    }

    /// <summary>
    /// Assigns the fields instead of the properties so that loading a preset does not turn it back
    /// into Custom. Each change is then raised by hand so that bindings refresh.
    /// </summary>
    private void PopulateFromConfig(PresetConfig cfg)
    {
        _bitrate = cfg.Bitrate;
        _complexity = cfg.Complexity;
        _vbr = cfg.Vbr;
        _constrainedVbr = cfg.ConstrainedVbr;
        _fec = cfg.Fec;
        _packetLoss = cfg.ExpectedPacketLossPercent;
        _dtx = cfg.Dtx;
        _bufferMs = cfg.BufferMs;
        _noiseGate = cfg.NoiseGateEnabled;
        _noiseGateThreshold = cfg.NoiseGateThreshold;
        _agc = cfg.AgcEnabled;
        _agcTarget = cfg.AgcTarget;

        OnPropertyChanged(nameof(Bitrate));
        OnPropertyChanged(nameof(BitrateKbps));
        OnPropertyChanged(nameof(Complexity));
        OnPropertyChanged(nameof(VbrEnabled));
        OnPropertyChanged(nameof(ConstrainedVbr));
        OnPropertyChanged(nameof(FecEnabled));
        OnPropertyChanged(nameof(ExpectedPacketLossPercent));
        OnPropertyChanged(nameof(DtxEnabled));
        OnPropertyChanged(nameof(BufferMs));
        OnPropertyChanged(nameof(NoiseGateEnabled));
        OnPropertyChanged(nameof(NoiseGateThreshold));
        OnPropertyChanged(nameof(AgcEnabled));
        OnPropertyChanged(nameof(AgcTarget));
        StatusText = $"Loaded preset: {cfg.Name}";
    }

    private PresetConfig BuildCustomConfig() => new(
        AudioPreset.Custom, "Custom", "User-defined settings",
        _bitrate, _complexity, _vbr, _constrainedVbr, _fec,
        _packetLoss, _dtx, _bufferMs, _noiseGate, _noiseGateThreshold, _agc, _agcTarget);

    /// <summary>
    /// Raises no notifications because it runs inside the constructor. The stored preset name is
    /// turned back into an id with AudioPresets.Parse.
    /// </summary>
    private void LoadFromSettings()
    {
        var s = _settings;
        _bitrate = s.OpusBitrate;
        _complexity = s.OpusComplexity;
        _vbr = s.OpusVbrEnabled;
        _constrainedVbr = s.OpusConstrainedVbr;
        _fec = s.OpusFecEnabled;
        _packetLoss = s.OpusExpectedPacketLoss;
        _dtx = s.OpusDtxEnabled;
        _bufferMs = s.JitterBufferMs;
        _noiseGate = s.NoiseGateEnabled;
        _noiseGateThreshold = s.NoiseGateThreshold;
        _agc = s.AgcEnabled;
        _agcTarget = s.AgcTarget;
        _activePreset = AudioPresets.Parse(s.AudioPreset);

        foreach (var c in Presets) c.IsSelected = c.Id == _activePreset;
    }
}

/*
 * Gives a settings dialog an editable view of the stored app settings. Each value has a backing
 * field that stays unset (null, or empty for strings) until the user edits it, and its getter
 * falls back to the stored settings until then. OnSave writes every value back in a single
 * SettingsService update. Then it sets WasSaved, stops any mic test, disposes Diagnostics and
 * raises RequestClose. OnCancel does the same steps without writing. The mic test sends the audio
 * engine's level callbacks to the UI dispatcher, and a language choice is applied the moment it is
 * set, not on save.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GaldaRen.WPF.Audio;
using GaldaRen.WPF.Models;
using GaldaRen.WPF.Services;
using GaldaRen.WPF.Views;

namespace GaldaRen.WPF.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    private readonly Models.AppSettings _s;

    public SettingsViewModel()
    {
        // Getters read _s each time they run instead of copying its values here, so any value the
        // user has not edited shows whatever _s holds at read time.
        _s = SettingsService.Instance.Current;

        // Populate device lists
        InputDevices  = new ObservableCollection<AudioDevice>(AudioDeviceService.Instance.GetInputDevices());
        OutputDevices = new ObservableCollection<AudioDevice>(AudioDeviceService.Instance.GetOutputDevices());

        // Select saved devices (empty string = OS default — insert virtual entry at top)
        InputDevices.Insert(0,  new AudioDevice { Id = "", FriendlyName = "(System Default)", IsDefault = false });
        OutputDevices.Insert(0, new AudioDevice { Id = "", FriendlyName = "(System Default)", IsDefault = false });

        // If the saved Id matches no listed device, for example an unplugged headset,
        // FirstOrDefault returns null and First() picks index 0, the "(System Default)" entry.
        // First cannot throw, because that entry was just inserted.
        SelectedInputDevice  = InputDevices.FirstOrDefault(d  => d.Id == _s.InputDeviceId)  ?? InputDevices.First();
        SelectedOutputDevice = OutputDevices.FirstOrDefault(d => d.Id == _s.OutputDeviceId) ?? OutputDevices.First();

        SaveCommand          = new RelayCommand(OnSave);
        CancelCommand        = new RelayCommand(OnCancel);
        TestMicCommand       = new RelayCommand(OnTestMic);
        StopMicTestCommand   = new RelayCommand(OnStopMicTest);
        RefreshDevicesCommand= new RelayCommand(OnRefreshDevices);

        // Starts the event with an empty handler, so it has a target even when no view subscribes.
        RequestClose = () => { };
    }

    public event Action?  RequestClose;
    /// <summary>
    /// Only OnSave sets this to true, so the owner can check it after the dialog closes to learn
    /// whether settings were written.
    /// </summary>
    public bool           WasSaved { get; private set; }

    // Audio devices
    public ObservableCollection<AudioDevice> InputDevices  { get; }
    public ObservableCollection<AudioDevice> OutputDevices { get; }

    private AudioDevice? _selectedInput;
    public AudioDevice? SelectedInputDevice
    {
        get => _selectedInput;
        set => Set(ref _selectedInput, value);
    }

    private AudioDevice? _selectedOutput;
    public AudioDevice? SelectedOutputDevice
    {
        get => _selectedOutput; set => Set(ref _selectedOutput, value);
    }

    // Volume
    private float? _inputVolume;
    public float InputVolume
    {
        // Null means "not edited", so a user choice of exactly 0 is kept and saved as 0. The same
        // rule applies to every numeric property below.
        get => _inputVolume ?? _s.InputVolume;
        set => Set(ref _inputVolume, value);
    }

    private float? _outputVolume;
    public float OutputVolume
    {
        get => _outputVolume ?? _s.OutputVolume;
        set => Set(ref _outputVolume, value);
    }

    // Mic level (display only)
    private float _micLevel;
    public float MicLevel
    {
        get => _micLevel;
        set
        {
            // Width and colour both depend on MicLevel, so both are raised together with it.
            Set(ref _micLevel, value);
            OnPropertyChanged(nameof(MicLevelWidth));
            OnPropertyChanged(nameof(MicBarBrush));
        }
    }

    /// <summary>
    /// A level of 0.5 gives a bar 150 px wide.
    /// </summary>
    public double MicLevelWidth => MicLevel * 300; // max width 300 px

    /// <summary>
    /// Builds a new brush on every read. Example: 0.2 gives green, 0.5 gives yellow, and 0.9 gives
    /// red, since 0.70 and above falls to the last arm.
    /// </summary>
    public Brush MicBarBrush => MicLevel switch
    {
        < 0.30f => new SolidColorBrush(Color.FromRgb(54, 201, 135)),  // green
        < 0.70f => new SolidColorBrush(Color.FromRgb(230, 180, 50)),  // yellow
        _       => new SolidColorBrush(Color.FromRgb(237, 68, 77))    // red
    };

    private bool _micTesting;
    public bool IsMicTesting
    {
        get => _micTesting;
        set
        {
            Set(ref _micTesting, value);
            OnPropertyChanged(nameof(MicTestLabel));
        }
    }

    public string MicTestLabel => IsMicTesting ? "Stop Test" : "Test Mic";

    // Voice Activity
    private float? _vatThreshold;
    public float VoiceActivationThreshold
    {
        get => _vatThreshold ?? _s.VoiceActivationThreshold;
        set => Set(ref _vatThreshold, value);
    }

    private int? _vatHoldTime;
    public int VoiceActivationHoldTimeMs
    {
        get => _vatHoldTime ?? _s.VoiceActivationHoldTimeMs;
        set => Set(ref _vatHoldTime, value);
    }

    private bool? _pushToTalkEnabled;
    public bool PushToTalkEnabled
    {
        get => _pushToTalkEnabled ?? _s.PushToTalkEnabled;
        set
        {
            // Assigns the field directly instead of using Set, so both notifications fire even
            // when the value has not changed.
            _pushToTalkEnabled = value;
            OnPropertyChanged(nameof(PushToTalkEnabled));
            OnPropertyChanged(nameof(ShowVatSettings)); // Refresh visibility binding
        }
    }

    public bool ShowVatSettings => !PushToTalkEnabled;

    private string? _pushToTalkKey;
    public string PushToTalkKey
    {
        // An empty edit counts as unedited, so clearing the key shows and saves the stored key
        // again. The same rule applies to the other string properties below.
        get => !string.IsNullOrEmpty(_pushToTalkKey) ? _pushToTalkKey : _s.PushToTalkKey;
        set { _pushToTalkKey = value; OnPropertyChanged(nameof(PushToTalkKey)); }
    }

    // Audio Quality
    public AudioAdvancedViewModel AudioQuality { get; } = new();

    // Noise Gate
    private bool? _noiseGate;
    public bool NoiseGateEnabled
    {
        get => _noiseGate ?? _s.NoiseGateEnabled;
        // The threshold's visibility is raised only when Set reports that the value actually
        // changed.
        set { if (Set(ref _noiseGate, value)) OnPropertyChanged(nameof(ShowNoiseGateThreshold)); }
    }
    public bool ShowNoiseGateThreshold => NoiseGateEnabled;

    private float? _noiseGateThreshold;
    public float NoiseGateThreshold
    {
        get => _noiseGateThreshold ?? _s.NoiseGateThreshold;
        set => Set(ref _noiseGateThreshold, value);
    }

    // AGC
    private bool? _agcEnabled;
    public bool AgcEnabled
    {
        get => _agcEnabled ?? _s.AgcEnabled;
        set { if (Set(ref _agcEnabled, value)) OnPropertyChanged(nameof(ShowAgcTarget)); }
    }
    public bool ShowAgcTarget => AgcEnabled;

    private float? _agcTarget;
    public float AgcTarget
    {
        get => _agcTarget ?? _s.AgcTarget;
        set => Set(ref _agcTarget, value);
    }

    // Echo Cancellation
    private bool? _echoCancellation;
    public bool EchoCancellationEnabled
    {
        get => _echoCancellation ?? _s.EchoCancellationEnabled;
        set => Set(ref _echoCancellation, value);
    }

    // Overlay
    private bool? _overlayEnabled;
    public bool OverlayEnabled { 
        get => _overlayEnabled ?? _s.OverlayEnabled; 
        set => Set(ref _overlayEnabled, value); 
    }

    private double? _overlayOpacity;
    public double OverlayOpacity { 
        get => _overlayOpacity ?? _s.OverlayOpacity; 
        set => Set(ref _overlayOpacity, value); 
    }

    private double? _overlayScale;
    public double OverlayScale { 
        get => _overlayScale ?? _s.OverlayScale; 
        set => Set(ref _overlayScale, value); 
    }

    /// <summary>
    /// A fixed list of choices for the position picker. OverlayPosition itself is not checked
    /// against this list.
    /// </summary>
    public IReadOnlyList<string> OverlayPositions { get; } = new[] { "TopLeft", "TopRight", "BottomLeft", "BottomRight" };

    private string _overlayPosition = "";
    public string OverlayPosition { 
        get => !string.IsNullOrEmpty(_overlayPosition) ? _overlayPosition : _s.OverlayPosition; 
        set => Set(ref _overlayPosition, value); 
    }

    private string _overlayHotkey = "";
    public string OverlayHotkey { 
        get => !string.IsNullOrEmpty(_overlayHotkey) ? _overlayHotkey : _s.OverlayHotkey; 
        set => Set(ref _overlayHotkey, value); 
    }

    // Voice Diagnostics
    public VoiceDiagnosticsViewModel Diagnostics { get; } = new();

    // Notifications
    private bool? _soundOnJoin, _soundOnLeave, _soundOnMsg;
    public bool SoundOnUserJoin  { get => _soundOnJoin ?? _s.SoundOnUserJoin;  set => Set(ref _soundOnJoin, value); }
    public bool SoundOnUserLeave { get => _soundOnLeave ?? _s.SoundOnUserLeave; set => Set(ref _soundOnLeave, value); }
    public bool SoundOnMessage   { get => _soundOnMsg ?? _s.SoundOnMessage;    set => Set(ref _soundOnMsg, value); }

    // General
    private string _defaultNickname = "";
    public string DefaultNickname
    {
        get => !string.IsNullOrEmpty(_defaultNickname) ? _defaultNickname : _s.DefaultNickname;
        set => Set(ref _defaultNickname, value);
    }

    private bool? _autoConnect;
    public bool AutoConnect { get => _autoConnect ?? _s.AutoConnect; set => Set(ref _autoConnect, value); }

    private string _autoConnectHost = "";
    public string AutoConnectHost
    {
        get => !string.IsNullOrEmpty(_autoConnectHost) ? _autoConnectHost : _s.AutoConnectHost;
        set => Set(ref _autoConnectHost, value);
    }

    private bool? _developerMode;
    public bool DeveloperMode { get => _developerMode ?? _s.DeveloperMode; set => Set(ref _developerMode, value); }

    private double? _fontSize;
    public double FontSizePref { get => _fontSize ?? _s.FontSize; set => Set(ref _fontSize, value); }

    private bool? _compactMode;
    public bool CompactMode { get => _compactMode ?? _s.CompactMode; set => Set(ref _compactMode, value); }

    private LanguageOption? _selectedLanguage;
    public IReadOnlyList<LanguageOption> AvailableLanguages => LanguageService.SupportedLanguages;
    public LanguageOption SelectedLanguage
    {
        // Falls back in order: the user's pick, then the supported language whose Code matches the
        // saved one, then the first supported language. The last step assumes the list is not
        // empty.
        get => _selectedLanguage ?? AvailableLanguages.FirstOrDefault(l => l.Code == _s.Language) ?? AvailableLanguages.First();
        // Applies the language at once, so the UI switches while the dialog is still open.
        // OnCancel does not undo this.
        set { if (Set(ref _selectedLanguage, value) && value is not null) LanguageService.Instance.Apply(value.Code); }
    }

    // Commands
    public RelayCommand SaveCommand           { get; }
    public RelayCommand CancelCommand         { get; }
    public RelayCommand TestMicCommand        { get; }
    public RelayCommand StopMicTestCommand    { get; }
    public RelayCommand RefreshDevicesCommand { get; }

    // Logic
    private void OnSave()
    {
        // Every field is written, including unedited ones. Those write back their stored value
        // through the fallback getters, so saving without changes leaves the values as they were.
        SettingsService.Instance.Update(s =>
        {
            // No selection saves "", which the constructor matches to the "(System Default)"
            // entry.
            s.InputDeviceId              = SelectedInputDevice?.Id  ?? "";
            s.OutputDeviceId             = SelectedOutputDevice?.Id ?? "";
            s.InputVolume                = InputVolume;
            s.OutputVolume               = OutputVolume;
            s.VoiceActivationThreshold   = VoiceActivationThreshold;
            s.VoiceActivationHoldTimeMs  = VoiceActivationHoldTimeMs;
            s.PushToTalkEnabled          = PushToTalkEnabled;
            s.PushToTalkKey              = PushToTalkKey;
            s.NoiseGateEnabled           = NoiseGateEnabled;
            s.NoiseGateThreshold         = NoiseGateThreshold;
            s.AgcEnabled                 = AgcEnabled;
            s.AgcTarget                  = AgcTarget;
            s.EchoCancellationEnabled    = EchoCancellationEnabled;
            s.OverlayEnabled             = OverlayEnabled;
            s.OverlayOpacity              = OverlayOpacity;
            s.OverlayScale               = OverlayScale;
            s.OverlayPosition            = OverlayPosition;
            s.OverlayHotkey              = OverlayHotkey;
            s.SoundOnUserJoin            = SoundOnUserJoin;
            s.SoundOnUserLeave           = SoundOnUserLeave;
            s.SoundOnMessage             = SoundOnMessage;
            s.DefaultNickname            = DefaultNickname;
            s.AutoConnect                = AutoConnect;
            s.AutoConnectHost            = AutoConnectHost;
            s.FontSize                   = FontSizePref;
            s.CompactMode                = CompactMode;
            // Saves "en" only when SelectedLanguage yields null.
            s.Language                   = SelectedLanguage?.Code ?? "en";
            s.DeveloperMode              = DeveloperMode;
        });
        WasSaved = true;
        // Stops the level monitor first. Otherwise its callback would keep dispatching MicLevel
        // updates to a closed dialog.
        OnStopMicTest(); // Stop test before closing
        // Diagnostics is disposed on both the save path and the cancel path.
        Diagnostics.Dispose();
        RequestClose?.Invoke();
    }

    private void OnCancel()
    {
        OnStopMicTest(); // Stop test before closing
        Diagnostics.Dispose();
        RequestClose?.Invoke();
    }

    private void OnTestMic()
    {
        // The same command toggles the test: a call while a test is running stops it.
        if (IsMicTesting) { OnStopMicTest(); return; }
        IsMicTesting = true;

        // The level callback is sent to the UI thread through Dispatcher.Invoke before MicLevel is
        // set, because MicLevel raises bound property changes. When no engine exists, IsMicTesting
        // stays true and no levels arrive.
        AudioEngine.Current?.StartMicMonitor(level =>
            Application.Current?.Dispatcher.Invoke(() => MicLevel = level));
    }

    private void OnStopMicTest()
    {
        AudioEngine.Current?.StopMicMonitor();
        IsMicTesting = false;
        // Resets the bar to zero width and the green brush.
        MicLevel     = 0;
    }

    private void OnRefreshDevices()
    {
        // Rebuilds both lists in place, so bound controls see the same collection instances.
        InputDevices.Clear();
        OutputDevices.Clear();

        // Adds the empty-Id default entry first, so it stays at index 0 as in the constructor.
        // IsDefault keeps its default value here.
        InputDevices.Add(new AudioDevice  { Id = "", FriendlyName = "(System Default)" });
        OutputDevices.Add(new AudioDevice { Id = "", FriendlyName = "(System Default)" });

        foreach (var d in AudioDeviceService.Instance.GetInputDevices())  InputDevices.Add(d);
        foreach (var d in AudioDeviceService.Instance.GetOutputDevices()) OutputDevices.Add(d);
    }
}

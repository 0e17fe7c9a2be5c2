/*
 * Shows one audio preset as a card, reading its name, description and bitrate from a PresetConfig
 * and passing a click to the parent's SelectPreset. IsSelected is only a display flag, and this
 * class never sets it itself. The bitrate text uses integer division, so 95999 shows as "95 kbps".
 */
using GaldaRen.WPF.Audio;

namespace GaldaRen.WPF.ViewModels
{
    /// <summary>
    /// Represents a single selectable audio preset card.
    /// </summary>
    public sealed class PresetCardViewModel : ViewModelBase
    {
        private readonly PresetConfig _cfg;
        private readonly AudioAdvancedViewModel _parent;

        private bool _isSelected;

        public PresetCardViewModel(PresetConfig config, AudioAdvancedViewModel parent)
        {
            _cfg = config;
            _parent = parent;
        }

        public AudioPreset Id         => _cfg.Id;
        public string      Name       => _cfg.Name;
        public string      Description => _cfg.Description;

        // Human-readable bitrate
        public string BitrateText => $"{_cfg.Bitrate / 1000} kbps";

        // Latency tag
        public string LatencyTag => _cfg.Id switch
        {
            AudioPreset.UltraLowLatency   => "⚡ < 20 ms",
            AudioPreset.CompetitiveGaming => "🎮 Low latency",
            AudioPreset.Balanced          => "⚖ Balanced",
            AudioPreset.HighQuality       => "✨ High clarity",
            AudioPreset.StudioVoice       => "🎙 Studio",
            _                             => ""
        };

        public bool IsSelected
        {
            get => _isSelected;
            set => Set(ref _isSelected, value);
        }

        /// <summary>
        /// A new command object is created on every read of this property.
        /// </summary>
        public RelayCommand SelectCommand => new(() => _parent.SelectPreset(Id));
    }
}

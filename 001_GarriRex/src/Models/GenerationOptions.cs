/*
 * Defines the data one 4D sequencing run works from. Each PropertyValueGroup collects model items
 * that share a property value and carries a step colour and step type that raise change
 * notifications. GenerationOptions holds run-wide naming, framing and appearance settings.
 * ColorScheme is a named list of eight ARGB hex colour strings.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Autodesk.Navisworks.Api;
using Color = System.Windows.Media.Color;

namespace GarriRex.Models
{
    public class PropertyValueGroup : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        public string DisplayValue { get; set; } = string.Empty;
        public List<string> SourceValues { get; set; } = new();
        /// <summary>
        /// When SourceValues is null or empty, this falls back to a one-element sequence holding
        /// DisplayValue, so callers always get at least one value.
        /// </summary>
        public IEnumerable<string> Values => SourceValues != null && SourceValues.Count > 0 ? SourceValues : new[] { DisplayValue };
        public List<ModelItem> Items { get; set; } = new();
        public int Count => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        private Color _stepColor = Color.FromRgb(0, 180, 0);
        public Color StepColor
        {
            get => _stepColor;
            set
            {
                // Assigning the current value returns early, so bound views get no PropertyChanged
                // event for assignments that change nothing.
                if (_stepColor == value) return;
                _stepColor = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StepColor)));
            }
        }
        private StepType _stepType = StepType.Install;
        public StepType StepType
        {
            get => _stepType;
            set
            {
                if (_stepType == value) return;
                _stepType = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StepType)));
            }
        }
        public override string ToString() => $"{DisplayValue} ({Count})";
    }

    public class GenerationOptions
    {
        public string NamePrefix { get; set; } = "EZ-4D";
        public bool FitToSelection { get; set; }
        public Color PastColor { get; set; } = Color.FromRgb(128, 128, 128);
        public bool PastKeepOriginal { get; set; }
        /// <summary>
        /// The generation service rejects NaN and values outside 0 to 1; a value of 1 hides
        /// later-step items instead of fading them.
        /// </summary>
        public double FutureTransparency { get; set; } = 1.0;
    }

    public class ColorScheme
    {
        public string Name { get; set; } = "Default";
        public List<string> Colors { get; set; } = new()
        {
            "#FFE63946", "#FFFF8C00", "#FFFFD166", "#FF44CF6C",
            "#FF00B4D8", "#FF4472C4", "#FF9B5DE5", "#FFF15BB5"
        };
    }
}

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SELTELOR.UI
{
    /// <summary>
    /// The light and dark themes of the SELTELOR windows. The choice is saved where the sign-in screens
    /// read it, so both always agree, and the EZ.* resources follow it.
    /// </summary>
    public static class ThemeManager
    {
        private static readonly object Gate = new object();
        private static ResourceDictionary _resources;

        /// <summary>Raised after the theme has changed and the resources hold the new brushes.</summary>
        public static event EventHandler ThemeChanged;

        public static bool IsDarkMode { get; private set; } = ThemeSetting.Load();

        /// <summary>Switches between light and dark, saves the choice and updates every EZ.* resource.</summary>
        public static void ToggleTheme()
        {
            IsDarkMode = !IsDarkMode;
            ThemeSetting.Save(IsDarkMode);
            Fill(Resources);
            ThemeChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>A brush of the current theme by its short key (Surface, TextPrimary, Blue, Error...).</summary>
        public static Brush GetBrush(string key)
        {
            return Resources["EZ.Brush." + key] as Brush ?? Brushes.Transparent;
        }

        /// <summary>
        /// The EZ.* resources. On first use they are merged into the application's resources, so the
        /// parts' windows find them by key.
        /// </summary>
        internal static ResourceDictionary Resources
        {
            get
            {
                lock (Gate)
                {
                    if (_resources != null) return _resources;
                    _resources = new ResourceDictionary();
                    Fill(_resources);
                    AddStyles(_resources);
                    if (Application.Current != null) Application.Current.Resources.MergedDictionaries.Add(_resources);
                    return _resources;
                }
            }
        }

        private static void Fill(ResourceDictionary resources)
        {
            bool dark = IsDarkMode;
            Set(resources, "Background", dark ? "#101820" : "#F5F7F9", "EZBackgroundBrush", "EZPanelBrush");
            Set(resources, "Surface", dark ? "#16222D" : "#FFFFFF", "EZCardBrush", "EZInputBrush");
            Set(resources, "SurfaceSubtle", dark ? "#1C2A36" : "#F0F3F6", "EZCardSubtleBrush", "EZListRowHoverBrush");
            Set(resources, "Border", dark ? "#314453" : "#D8E0E7", "EZBorderBrush", "EZBorderSubtleBrush");
            Set(resources, "BorderStrong", dark ? "#4A6073" : "#A9B6C2", "EZBorderStrongBrush");
            Set(resources, "TextPrimary", dark ? "#F3F7FA" : "#17212B", "EZTextPrimaryBrush");
            Set(resources, "TextSecondary", dark ? "#AEBBC6" : "#667482", "EZTextSecondaryBrush");
            Set(resources, "Header", dark ? "#071C2B" : "#032D50", "EZHeaderBrush");
            Set(resources, "HeaderText", "#FFFFFF");
            Set(resources, "Orange", dark ? "#FF7A12" : "#FF7300", "EZAccentBrush");
            Set(resources, "Blue", dark ? "#3FA7E8" : "#0E74B8");
            Set(resources, "Selected", dark ? "#1E4A6B" : "#D7E8F6", "EZListRowSelectedBrush");
            Set(resources, "Error", dark ? "#FF6B6B" : "#C62828");
            Set(resources, "ErrorSurface", dark ? "#4A2024" : "#FDECEA");
            Set(resources, "Warning", dark ? "#FFB74D" : "#B26A00");
            Set(resources, "Success", dark ? "#66BB6A" : "#2E7D32");
            Set(resources, "Disabled", dark ? "#6B7C8A" : "#9AA5B1");
        }

        private static void Set(ResourceDictionary resources, string key, string color, params string[] aliases)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            brush.Freeze();
            resources["EZ.Brush." + key] = brush;
            foreach (string alias in aliases) resources[alias] = brush;
        }

        private static void AddStyles(ResourceDictionary resources)
        {
            var header = new Style(typeof(Button));
            header.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            header.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("EZ.Brush.HeaderText")));
            header.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("EZ.Brush.HeaderText")));
            header.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 3, 10, 3)));
            resources["EZ.Button.Header"] = header;

            var editor = new Style(typeof(TextBox));
            editor.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2, 0, 2, 0)));
            editor.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            editor.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("EZ.Brush.Surface")));
            editor.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("EZ.Brush.TextPrimary")));
            resources["EZ.Compact.DataGrid.Editor"] = editor;

            var choice = new Style(typeof(ComboBox));
            choice.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(2, 0, 2, 0)));
            choice.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0.0));
            resources["EZ.Compact.DataGrid.ChoiceEditor"] = choice;

            var readOnly = new Style(typeof(TextBox));
            readOnly.Setters.Add(new Setter(TextBox.IsReadOnlyProperty, true));
            readOnly.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            readOnly.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            readOnly.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("EZ.Brush.TextPrimary")));
            readOnly.Setters.Add(new Setter(TextBox.TextWrappingProperty, TextWrapping.Wrap));
            resources["EZReadOnlyTextBoxStyle"] = readOnly;

            // The plain buttons of the dialogs: a borderline one (the token picker's) and a toolbar one.
            var ghost = new Style(typeof(Button));
            ghost.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            ghost.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("EZ.Brush.TextPrimary")));
            ghost.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("EZ.Brush.Border")));
            resources["GhostButton"] = ghost;

            var toolbar = new Style(typeof(Button));
            toolbar.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("EZ.Brush.SurfaceSubtle")));
            toolbar.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("EZ.Brush.TextPrimary")));
            toolbar.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 3, 10, 3)));
            resources["ToolbarButton"] = toolbar;
        }
    }

    /// <summary>
    /// The saved light/dark choice: %LOCALAPPDATA%\SELTELOR\UI\theme.txt holding "Dark" or "Light", the
    /// file SELTELOR.Licensing's palette reads.
    /// </summary>
    internal static class ThemeSetting
    {
        internal static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELTELOR", "UI", "theme.txt");

        internal static bool Load()
        {
            try { return File.Exists(FilePath) && File.ReadAllText(FilePath).Trim().Equals("Dark", StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        internal static void Save(bool dark)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, dark ? "Dark" : "Light");
            }
            catch (Exception) { }
        }
    }
}

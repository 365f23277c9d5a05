/*
 * Loads and saves UserSettings as indented JSON, with enums written by name. Load fills in a null
 * Layout or GridColumns so callers can use them without checks. Save creates the folder and
 * overwrites the whole file, and its exceptions reach the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SELTELOR.ViewSheetManager.Core.Logging;

namespace SELTELOR.ViewSheetManager.Core.Settings;

/// <summary>
/// The settings as one JSON file, by default %APPDATA%\SELTELOR\ViewSheetManager\settings.json.
/// A missing or unreadable file gives the defaults.
/// </summary>
public sealed class JsonSettingsRepository : ISettingsRepository
{
    /// <summary>
    /// The string enum converter writes enum names, so the file stays readable and does not depend
    /// on the enums' numeric values.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public JsonSettingsRepository(string? filePath = null)
    {
        FilePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SELTELOR", "ViewSheetManager", "settings.json");
    }

    public string FilePath { get; }

    public UserSettings Load()
    {
        if (!File.Exists(FilePath)) return new UserSettings();
        try
        {
            // A file holding only null deserialises to null and is treated like a missing file.
            var settings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath), Options) ?? new UserSettings();
            settings.Layout ??= new();
            settings.GridColumns ??= new();
            return settings;
        }
        catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
        {
            // Only JSON, I/O and access failures reach this fallback; any other exception
            // propagates to the caller.
            Log.Warn("The settings could not be read; the defaults are used.", ex);
            return new UserSettings();
        }
    }

    public void Save(UserSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
    }
}

/*
 * Holds the dialog's last used options in one shared instance, loaded when the type is first used
 * and written back by Save. Loading never throws: a missing or unreadable file gives defaults.
 * Saving writes a temporary file beside the target and then swaps it in, logging any failure
 * instead of throwing.
 */
using System.IO;
using System.Text.Json;
using SELTELOR.ViewCreator3D.Logging;

namespace SELTELOR.ViewCreator3D.Views;

/// <summary>
/// The dialog's last used settings, kept as JSON in the user's application data folder.
/// </summary>
internal sealed class SessionSettings
{
    /// <summary>
    /// The file is read only once, so setters change memory only until Save writes it back.
    /// </summary>
    public static SessionSettings Current { get; } = Load();
    public HashSet<string> LevelNames { get; set; } = new();
    public HashSet<string> ScopeNames { get; set; } = new();
    public string? SourceName { get; set; }
    /// <summary>
    /// Deserialization starts from these initial values, so any property missing from the file
    /// keeps its default, such as -1.0 here.
    /// </summary>
    public double BottomOffset { get; set; } = -1.0;
    public double TopLevelHeight { get; set; } = 30.0;
    public double TopOffset { get; set; }
    public bool IncludeTopLevel { get; set; } = true;

    public string? TemplateName { get; set; }
    public string NamePattern { get; set; } = "3D_{Scope}_{Level}";

    public string? ParameterName { get; set; }
    public string? ParameterKey { get; set; }
    public string? ParameterChoiceKey { get; set; }
    public string ParameterValue { get; set; } = "EZ 3D Views";
    public bool MatchOrientation { get; set; }
    public bool UpdateExisting { get; set; } = true;
    public bool Export { get; set; }
    public string? ExportFolder { get; set; }
    public bool ExportLinks { get; set; } = true;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SELTELOR",
        "3DViewCreator",
        "settings.json");

    internal static SessionSettings Load(string? path = null)
    {
        try
        {
            path ??= FilePath;
            if (!File.Exists(path)) return new();
            var settings = JsonSerializer.Deserialize<SessionSettings>(File.ReadAllText(path)) ?? new();
            // A file containing "LevelNames": null yields a null set. Replacing it here lets
            // callers use both sets without null checks.
            settings.LevelNames ??= new();
            settings.ScopeNames ??= new();
            return settings;
        }
        catch (Exception exception)
        {
            Log.Warn("Settings could not be read; using defaults.", exception);
            return new();
        }
    }

    internal void Save(string? path = null)
    {
        path ??= FilePath;
        // A unique name per call keeps overlapping saves from sharing a temporary file.
        string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(temporaryPath, json);
            // Replace swaps the finished file over the old one. A first save only has to move the
            // file into place.
            if (File.Exists(path)) File.Replace(temporaryPath, path, null);
            else File.Move(temporaryPath, path);
        }
        catch (Exception exception)
        {
            Log.Warn("Settings could not be saved.", exception);
        }
        finally
        {
            // After a successful replace or move, the temporary file is already gone. It is
            // deleted here only when a step failed and left it behind.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}

/*
 * Loads and saves user settings, and reports the file path they live in.
 */
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Planning;

namespace SELTELOR.ViewSheetManager.Core.Settings;

public interface ISettingsRepository
{
    UserSettings Load();
    void Save(UserSettings settings);
    string FilePath { get; }
}

/*
 * Checks that saving the theme choice writes a file the sign-in palette takes as dark only for the
 * dark choice, and that Load reads each saved choice back.
 */
using Xunit;

namespace SELTELOR.Tests.UI;

public class ThemeSettingTests
{
    [Fact]
    public void SavedChoiceIsWhatTheSignInPaletteReads()
    {
        // SELTELOR.Licensing's Palette reads %LOCALAPPDATA%\SELTELOR\UI\theme.txt and takes "Dark",
        // ignoring case and spaces, as the dark set.
        string palettePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SELTELOR", "UI", "theme.txt");

        // The file lands under the temporary user folders that TestEnvironment sets up before any
        // test.
        SELTELOR.UI.ThemeSetting.Save(true);
        Assert.Equal("dark", File.ReadAllText(palettePath).Trim().ToLowerInvariant());
        Assert.True(SELTELOR.UI.ThemeSetting.Load());

        // Saving light after dark checks that the file is overwritten.
        SELTELOR.UI.ThemeSetting.Save(false);
        Assert.NotEqual("dark", File.ReadAllText(palettePath).Trim().ToLowerInvariant());
        Assert.False(SELTELOR.UI.ThemeSetting.Load());
    }
}

/*
 * Checks SettingsService against a settings file under the temporary profile. The constructor
 * resets it before every test, since xUnit builds one instance per test. Load writes defaults when
 * the file is missing or unreadable, and Save writes changes that a new instance loads back.
 */
using PrideVio.Services;
using Xunit;

namespace PrideVio.Tests;

public class SettingsServiceTests
{
    public SettingsServiceTests() => TestEnvironment.ResetSettings();

    [Fact]
    public void FirstLoadWritesDefaultsUnderTheTemporaryProfile()
    {
        var service = new SettingsService();
        service.Load();

        // SettingsPath must sit under TestEnvironment.Root so that no test touches a real profile.
        Assert.StartsWith(TestEnvironment.Root, SettingsService.SettingsPath);
        Assert.True(File.Exists(SettingsService.SettingsPath));
        Assert.Contains(service.Settings.Aliases, a => a.Key == "@blog" && a.Type == "url");
        Assert.Contains(service.Settings.Aliases, a => a.Key == "~home" && a.Type == "folder");
        Assert.Contains("\"@blog\"", File.ReadAllText(SettingsService.SettingsPath));
    }

    [Fact]
    public void ChangedValueSurvivesSaveAndLoad()
    {
        var service = new SettingsService();
        service.Load();
        // Both a scalar and a list entry are changed, to check that nested settings round-trip.
        service.Settings.Launcher.MaxResults = 12;
        service.Settings.Snippets.Add(new() { Key = "sig", Name = "서명", Content = "감사합니다" });
        service.Save();

        var reloaded = new SettingsService();
        reloaded.Load();
        Assert.Equal(12, reloaded.Settings.Launcher.MaxResults);
        Assert.Equal("감사합니다", Assert.Single(reloaded.Settings.Snippets).Content);
    }

    [Fact]
    public void CorruptFileIsBackedUpAndReplacedByDefaults()
    {
        Directory.CreateDirectory(TestEnvironment.AppData);
        // Load keeps this text in a .bak file beside the path, then writes the defaults over it.
        File.WriteAllText(SettingsService.SettingsPath, "{ not json");

        var service = new SettingsService();
        service.Load();

        Assert.Equal("{ not json", File.ReadAllText(SettingsService.SettingsPath + ".bak"));
        Assert.Contains(service.Settings.Aliases, a => a.Key == "@blog");
        Assert.Contains("\"@blog\"", File.ReadAllText(SettingsService.SettingsPath));
    }
}

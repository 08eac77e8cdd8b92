/*
 * Loads and saves the app's settings as indented JSON in a fixed file under the user's application
 * data folder, creating the folder tree first. Load falls back to built-in defaults when the file
 * is missing or unreadable and writes them back. Every Save raises SettingsChanged, including the
 * saves that Load makes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using PrideVio.Models;

namespace PrideVio.Services;

public class SettingsService
{
    private static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "PrideVio");

    public static readonly string SettingsPath = Path.Combine(AppDataDir, "settings.json");

    public AppSettings Settings => _settings;

    private AppSettings _settings = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public event EventHandler? SettingsChanged;

    public void Load()
    {
        EnsureDirectories();
        if (!File.Exists(SettingsPath))
        {
            _settings = CreateDefaults();
            Save();
            return;
        }

        try
        {
            var json = File.ReadAllText(SettingsPath);
            // A file holding just null deserializes to null; that gives an empty AppSettings, not
            // the defaults, and nothing is written.
            _settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            // The unreadable file is copied to settings.json.bak, replacing any earlier backup,
            // before the defaults overwrite it.
            var backup = SettingsPath + ".bak";
            try { File.Copy(SettingsPath, backup, true); }
            catch (Exception copyEx) { LogService.Warn("settings.json 백업 실패: " + copyEx.Message); }
            LogService.Error("settings.json 파싱 실패, 기본값으로 복구: " + ex.Message);
            _settings = CreateDefaults();
            Save();
        }
    }

    public void Save()
    {
        EnsureDirectories();
        var json = JsonSerializer.Serialize(_settings, JsonOptions);
        File.WriteAllText(SettingsPath, json);
        SettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    private static void EnsureDirectories()
    {
        // CreateDirectory does nothing for folders that already exist, so this runs harmlessly on
        // every Load and Save.
        Directory.CreateDirectory(AppDataDir);
        Directory.CreateDirectory(Path.Combine(AppDataDir, "logs"));
        Directory.CreateDirectory(Path.Combine(AppDataDir, "crashes"));
        Directory.CreateDirectory(Path.Combine(AppDataDir, "skills"));
    }

    private static AppSettings CreateDefaults()
    {
        // Paths keep their %VAR% form; IndexService expands them when scanning and watching.
        var paths = new List<string>
        {
            "%USERPROFILE%\\Desktop",
            "%APPDATA%\\Microsoft\\Windows\\Start Menu"
        };

        // The extra folder is added only if it exists at the moment the defaults are created.
        if (Directory.Exists(@"D:\Non_Document"))
            paths.Add(@"D:\Non_Document");

        return new AppSettings
        {
            IndexPaths = paths,
            Aliases = new List<AliasEntry>
            {
                new() { Key = "@blog", Type = "url", Target = "https://example.com", Description = "내 블로그" },
                new() { Key = "~home", Type = "folder", Target = "%USERPROFILE%", Description = "홈 폴더" }
            },
            Launcher = new LauncherSettings
            {
                CustomTheme = new CustomThemeColors()
            }
        };
    }
}

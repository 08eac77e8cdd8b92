using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PrideVio.Tests;

/// <summary>
/// Points ApplicationData and LocalApplicationData at temporary folders before any PrideVio type
/// is used, so no test touches the real profile.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "PrideVio.Tests-" + Environment.ProcessId);

    public static string AppData => Path.Combine(Root, "config", "PrideVio");

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Directory.CreateDirectory(AppData);
        Directory.CreateDirectory(Path.Combine(Root, "data"));
    }

    /// <summary>Removes settings.json, so the next Load starts from the defaults.</summary>
    public static void ResetSettings()
    {
        File.Delete(Path.Combine(AppData, "settings.json"));
        File.Delete(Path.Combine(AppData, "settings.json.bak"));
    }
}

using System.Reflection;
using PrideVio.Handlers;
using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Core;

/// <summary>
/// 설정의 플러그인 어셈블리(IActionHandler 구현)와 %APPDATA%\PrideVio\skills의 JSON 스킬을 리졸버에 등록합니다.
/// </summary>
public class PluginHost
{
    private static readonly string SkillsDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrideVio", "skills");

    private readonly SettingsService _settings;
    private readonly CommandResolver _resolver;
    // What the last load registered, so Reload can take it out again.
    private readonly List<IActionHandler> _loaded = new();

    public PluginHost(SettingsService settings, CommandResolver resolver)
    {
        _settings = settings;
        _resolver = resolver;
    }

    public void LoadAll()
    {
        foreach (var entry in _settings.Settings.Plugins.Where(p => p.Enabled))
        {
            try
            {
                // An assembly already loaded from the same path is reused, so Reload does not
                // pick up a rebuilt plugin file until the next start.
                var assembly = Assembly.LoadFrom(Environment.ExpandEnvironmentVariables(entry.Path));
                foreach (var type in assembly.GetExportedTypes().Where(t =>
                             !t.IsAbstract && typeof(IActionHandler).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) is not null))
                    Register((IActionHandler)Activator.CreateInstance(type)!);
            }
            catch (Exception ex)
            {
                LogService.Error($"플러그인 로드 실패 ({entry.Path}): {ex.Message}");
            }
        }

        if (Directory.Exists(SkillsDir))
        {
            foreach (var file in Directory.GetFiles(SkillsDir, "*.json"))
            {
                try
                {
                    if (JsonSkillLoader.Load(file) is { } skill) Register(skill);
                }
                catch (Exception ex)
                {
                    LogService.Error($"스킬 로드 실패 ({Path.GetFileName(file)}): {ex.Message}");
                }
            }
        }

        LogService.Info($"플러그인/스킬 {_loaded.Count}개 로드됨");
    }

    public void Reload()
    {
        foreach (var handler in _loaded)
            _resolver.UnregisterHandler(handler);
        _loaded.Clear();
        LoadAll();
    }

    private void Register(IActionHandler handler)
    {
        _resolver.RegisterHandler(handler);
        _loaded.Add(handler);
    }
}

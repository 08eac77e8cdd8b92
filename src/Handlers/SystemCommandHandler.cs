using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

public class SystemCommandHandler : IActionHandler
{
    public SystemCommandHandler(SettingsService settings) { }

    public string? Prefix => throw new NotImplementedException();
    public PluginMetadata Metadata => throw new NotImplementedException();

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct) => throw new NotImplementedException();

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct) => throw new NotImplementedException();
}

using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Handlers;

public class ServiceHandler : IActionHandler
{
    public ServiceHandler(ClipboardHistoryService clipboardHistory) { }

    public string? Prefix => throw new NotImplementedException();
    public PluginMetadata Metadata => throw new NotImplementedException();

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct) => throw new NotImplementedException();

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct) => throw new NotImplementedException();
}

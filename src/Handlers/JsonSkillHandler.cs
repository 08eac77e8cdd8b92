using PrideVio.SDK;

namespace PrideVio.Handlers;

public class JsonSkillHandler : IActionHandler
{
    public JsonSkillHandler(JsonSkillDefinition definition) { }

    public string? Prefix => throw new NotImplementedException();
    public PluginMetadata Metadata => throw new NotImplementedException();

    public Task<IEnumerable<LauncherItem>> GetItemsAsync(string query, CancellationToken ct) => throw new NotImplementedException();

    public Task ExecuteAsync(LauncherItem item, CancellationToken ct) => throw new NotImplementedException();
}

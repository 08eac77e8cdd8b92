using PrideVio.Services;

namespace PrideVio.Core;

public class PluginHost
{
    public PluginHost(SettingsService settings, CommandResolver resolver) => throw new NotImplementedException();

    public void LoadAll() => throw new NotImplementedException();

    public void Reload() => throw new NotImplementedException();
}

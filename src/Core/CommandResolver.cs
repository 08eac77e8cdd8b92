using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Core;

public class CommandResolver
{
    public CommandResolver(FuzzyEngine fuzzy, SettingsService settings) => throw new NotImplementedException();

    public void RegisterHandler(IActionHandler handler) => throw new NotImplementedException();
}

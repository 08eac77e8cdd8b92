using PrideVio.SDK;
using PrideVio.Services;

namespace PrideVio.Core;

public class FuzzyEngine
{
    public FuzzyEngine(IndexService index) => throw new NotImplementedException();
}

/*
 * Runs the rates server in-process on a free loopback port and points the converter at it through
 * PRIDEVIO_RATES_URL. The variable's earlier value is kept and put back on disposal, so other
 * tests see it unchanged. Conversion, an unknown target code and a lookup after the server stops
 * are checked in that order.
 */
using PrideVio.Stubs;
using Xunit;

namespace PrideVio.Tests;

public class CurrencyTests : IDisposable
{
    private readonly string? _ratesUrl = Environment.GetEnvironmentVariable("PRIDEVIO_RATES_URL");

    public void Dispose() => Environment.SetEnvironmentVariable("PRIDEVIO_RATES_URL", _ratesUrl);

    [Fact]
    public async Task CalculatorConvertsThroughTheRatesStandIn()
    {
        var port = PluginAndSkillTests.FreePort();
        Environment.SetEnvironmentVariable("PRIDEVIO_RATES_URL", $"http://127.0.0.1:{port}/v6/latest/{{0}}");
        var launcher = new TestLauncher();

        using (var server = new RatesServer(port, Path.Combine(AppContext.BaseDirectory, "rates.txt")))
        {
            server.Start();
            // rates.txt: 1 USD = 1380 KRW.
            var items = await launcher.QueryAsync("= 100 USD to KRW");
            // At 1380 per USD, 100 USD gives 138000; both sides use current-culture number
            // formats.
            Assert.Equal($"{100:N2} USD  =  {138000:N0} KRW", items[0].Title);
            Assert.Equal($"{138000:N0}", items[1].Data);
            Assert.StartsWith("지원하지 않는 통화: XYZ", Assert.Single(await launcher.QueryAsync("= 100 USD to XYZ")).Title);
        }

        // Rates are cached per base code, so a base not asked for yet reaches the stopped server.
        Assert.Equal("환율 조회 실패", Assert.Single(await launcher.QueryAsync("= 100 EUR to KRW")).Title);
    }
}

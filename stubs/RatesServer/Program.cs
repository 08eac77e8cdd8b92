// Stand-in for the exchange-rate API (open.er-api.com): serves rates.txt on 127.0.0.1 at the port given.
// Point PrideVio at it with PRIDEVIO_RATES_URL=http://127.0.0.1:<port>/v6/latest/{0}
using PrideVio.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 5005;
using var server = new RatesServer(port, Path.Combine(AppContext.BaseDirectory, "rates.txt"));
server.Start();
Console.WriteLine($"RatesServer: http://127.0.0.1:{port}/v6/latest/{{BASE}} (Ctrl+C to stop)");
Thread.Sleep(Timeout.Infinite);

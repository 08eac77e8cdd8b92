// Stand-in for the exchange-rate API (open.er-api.com) that CurrencyConverter calls.
// The test project links this file and runs it in-process.
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace PrideVio.Stubs;

/// <summary>
/// GET /v6/latest/{BASE} on 127.0.0.1: {"result":"success","base_code":..,"rates":{..}} with the rates
/// for BASE computed from a file of rates against USD ("CODE value" lines, '#' comments);
/// {"result":"error"} for a base the file does not hold.
/// </summary>
public sealed class RatesServer : IDisposable
{
    private const string Route = "/v6/latest/";
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, double> _perUsd;

    public RatesServer(int port, string ratesFile)
    {
        _perUsd = File.ReadLines(ratesFile)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToDictionary(p => p[0].ToUpperInvariant(), p => double.Parse(p[1], CultureInfo.InvariantCulture));
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // closed
            Answer(context);
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var path = context.Request.Url!.AbsolutePath;
        var code = path.StartsWith(Route, StringComparison.Ordinal) ? path[Route.Length..].ToUpperInvariant() : "";
        object body = context.Request.HttpMethod == "GET" && _perUsd.TryGetValue(code, out var basePerUsd)
            ? new
            {
                result = "success",
                base_code = code,
                // Cross rate: units of X per 1 BASE = (X per USD) / (BASE per USD).
                rates = _perUsd.ToDictionary(r => r.Key, r => r.Value / basePerUsd),
            }
            : new { result = "error" };

        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}

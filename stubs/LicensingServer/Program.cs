// Stand-in for the vendor's licensing service, which can't be had here. It answers the three
// routes that LicensingApiClient posts to, always with a refusal: no licence key is accepted, no
// entitlement is issued, and it listens on 127.0.0.1 only.
// Usage: dotnet run --project stubs/LicensingServer -- [port]   (default 5080)
using System.Net;
using System.Text.Json;
using Bralavo.Licensing.Contracts;

namespace LicensingServer;

public static class Program
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0], System.Globalization.CultureInfo.InvariantCulture) : 5080;
        using var server = new LicensingServerStub(port);
        Console.WriteLine($"Licensing stand-in listening on {server.BaseAddress}; it refuses every request. Stop it with Ctrl+C.");
        Thread.Sleep(Timeout.Infinite);
    }
}

/// <summary>A loopback HTTP listener that refuses every activation, refresh and deactivation.</summary>
public sealed class LicensingServerStub : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private int _requestCount;

    public LicensingServerStub(int port)
    {
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = ServeAsync();
    }

    public Uri BaseAddress { get; }

    /// <summary>How many requests reached a licensing route.</summary>
    public int RequestCount => Volatile.Read(ref _requestCount);

    /// <summary>The refusal for a licensing route, or null for any other path.</summary>
    public static LicenseApiResponse? Refusal(string path) => path switch
    {
        "/api/licenses/activate" => new(false, LicenseState.LicenseMissing, "LICENSE_NOT_FOUND", "The licensing stand-in recognizes no license key."),
        "/api/licenses/refresh" => new(false, LicenseState.LicenseMissing, "ACTIVATION_NOT_FOUND", "The licensing stand-in holds no activation."),
        "/api/licenses/deactivate" => new(false, LicenseState.LicenseMissing, "ACTIVATION_NOT_FOUND", "The licensing stand-in holds no activation."),
        _ => null
    };

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            using var response = context.Response;
            var refusal = context.Request.HttpMethod == "POST" ? Refusal(context.Request.Url!.AbsolutePath) : null;
            if (refusal is null)
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                continue;
            }
            Interlocked.Increment(ref _requestCount);
            response.StatusCode = (int)HttpStatusCode.Forbidden;
            response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(response.OutputStream, refusal, JsonOptions);
        }
    }

    public void Dispose() => _listener.Close();
}

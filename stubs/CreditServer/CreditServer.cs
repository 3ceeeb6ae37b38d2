// Stand-in for the AudioFilter server, a billing service that is not rebuilt here. It answers the
// calls of the app on localhost and never sells or accepts anything: every credit code is refused,
// every email has no credits and every purchase stays unpaid. The newest version is the one given.
// Usage: CreditServer [port, default 5080] [newest version, default 1.0.0]
using System.Net;
using System.Text;
using System.Text.Json;

namespace CreditServer;

public static class CreditServerHost
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        string version = args.Length > 1 ? args[1] : "1.0.0";
        using var listener = Start(port, version);
        Console.WriteLine($"Credit server stand-in on http://localhost:{port}/ (newest version {version}). Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Starts answering on http://localhost:{port}/ until the listener is closed.
    /// </summary>
    public static HttpListener Start(int port, string newestVersion)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Answer(context, newestVersion);
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext context, string newestVersion)
    {
        var request = context.Request;
        object? body = (request.HttpMethod, request.Url?.AbsolutePath) switch
        {
            ("GET", "/api/version") => new { version = newestVersion },
            ("GET", "/api/credits") => new { codes = Array.Empty<string>() },
            ("POST", "/api/credits/consume") => new { valid = false, message = "This credit code is not valid." },
            ("POST", "/api/purchase") => new { paid = false, message = "The payment was not completed.", codes = Array.Empty<string>() },
            _ => null
        };

        context.Response.StatusCode = body == null ? 404 : 200;
        context.Response.ContentType = "application/json";
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body ?? new { error = "not found" }));
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}

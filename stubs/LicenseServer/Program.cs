// STAND-IN, not the real service: a local licence server in the shape of Lemon Squeezy's licence
// API (POST /v1/licenses/activate, /validate, /deactivate, form fields in, JSON out). It refuses
// every key, so nothing run against it is ever activated. It listens on 127.0.0.1; a caller points
// the library at it with new LemonSqueezyClient("http://127.0.0.1:<port>").
//
//   dotnet run --project stubs/LicenseServer -- 5057

using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace VelriFen.Setup.Stubs;

public static class RefusingLicenseServer
{
    public static int Main(string[] args)
    {
        if (args.Length != 1 || !int.TryParse(args[0], out var port) || port is <= 0 or > 65535)
        {
            Console.Error.WriteLine("usage: LicenseServer <port>");
            return 2;
        }
        using var listener = Start(port);
        Console.WriteLine("Refusing licence server on http://127.0.0.1:" + port + "/ (Ctrl+C stops it)");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }

    /// <summary>Listens on 127.0.0.1 and answers on a background thread until the listener is closed.</summary>
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() => Serve(listener)) { IsBackground = true }.Start();
        return listener;
    }

    private static void Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            try { Answer(context); }
            catch (Exception ex) when (ex is HttpListenerException or IOException) { }
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        string form;
        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
        {
            form = reader.ReadToEnd();
        }
        var fields = form.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "");

        // Each call reports its own verdict field as false.
        var verdict = (context.Request.Url?.AbsolutePath ?? "").TrimEnd('/') switch
        {
            "/v1/licenses/activate" => "activated",
            "/v1/licenses/validate" => "valid",
            "/v1/licenses/deactivate" => "deactivated",
            _ => null,
        };
        int status;
        string error;
        if (context.Request.HttpMethod != "POST" || verdict is null)
        {
            (status, error) = (404, "Not found.");
        }
        else if (!fields.TryGetValue("license_key", out var key) || string.IsNullOrWhiteSpace(key))
        {
            (status, error) = (422, "The license key field is required.");
        }
        else
        {
            (status, error) = (404, "license_key not found.");
        }

        var body = new JsonObject { ["error"] = error, ["license_key"] = null, ["instance"] = null, ["meta"] = null };
        if (verdict is not null) body[verdict] = false;
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }
}

// Stand-in for the licensing service, which cannot be had here. It listens on the loopback URL given
// on its command line, reads each activate, refresh and deactivate request the client posts, and
// always refuses: Succeeded false, a code and a message, never an entitlement.
using System.Net;
using System.Text;
using System.Text.Json;
using Wolfe1.Licensing.Contracts;

namespace LicenseServerStandIn;

public static class StandInLicenseServer
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: mono LicenseServerStandIn.exe http://127.0.0.1:PORT/"); return 2; }
        using var listener = Start(args[0]);
        Console.WriteLine($"Licence-server stand-in listening on {args[0]}; every request is refused.");
        Serve(listener);
        return 0;
    }

    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        return listener;
    }

    /// <summary>
    /// Answers requests until the listener is stopped.
    /// </summary>
    public static void Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var (status, response) = Answer(context.Request.Url!.AbsolutePath.TrimEnd('/').Split('/').Last(), reader.ReadToEnd());
            var body = JsonSerializer.SerializeToUtf8Bytes(response, Json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }

    private static (int Status, LicenseApiResponse Response) Answer(string action, string body)
    {
        try
        {
            switch (action)
            {
                case "activate":
                    var activation = JsonSerializer.Deserialize<ActivationRequest>(body, Json)!;
                    return Refuse(403, "KEY_NOT_RECOGNIZED", $"The {activation.Product} license key was not recognized. This stand-in service issues no licenses.");
                case "refresh":
                    var refresh = JsonSerializer.Deserialize<RefreshRequest>(body, Json)!;
                    return Refuse(404, "ACTIVATION_NOT_FOUND", $"Activation {refresh.ActivationId} is not known to this stand-in service.");
                case "deactivate":
                    var deactivation = JsonSerializer.Deserialize<DeactivationRequest>(body, Json)!;
                    return Refuse(404, "ACTIVATION_NOT_FOUND", $"Activation {deactivation.ActivationId} is not known to this stand-in service.");
                default:
                    return Refuse(404, "UNKNOWN_OPERATION", $"'{action}' is not a licensing operation.");
            }
        }
        catch (Exception ex) when (ex is JsonException or NullReferenceException)
        {
            return Refuse(400, "MALFORMED_REQUEST", "The request body is not a valid licensing request.");
        }
    }

    private static (int, LicenseApiResponse) Refuse(int status, string code, string message) => (status, new LicenseApiResponse(false, code, message, LicenseState.Free, null, null));
}

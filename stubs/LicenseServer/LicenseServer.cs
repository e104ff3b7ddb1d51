// Stand-in for the vendor's licence server, which the product asks at https://caldebex.com/api/license/
// to activate an RG- activation code for a machine ("activate") and to check again a licence got
// that way ("check"). The real server answers a code it holds with a licence key signed for the
// machine; this one holds no signing key and no codes, so it reads and checks each request as the
// real one would and then refuses every code, as the real server refuses a code it does not know.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalraVel.Stubs;

/// <summary>An HTTP listener on 127.0.0.1, on a free port, until disposed.</summary>
public sealed class LicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LicenseServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = "http://127.0.0.1:" + port + "/api/license/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The address the client's server address is pointed at.</summary>
    public string Url { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // closed
            var (status, answer) = Answer(context.Request);
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Both services take a JSON body {"code", "machine"}. An unknown service is 404, a malformed
    /// request 400, and a well-formed code 403 with the reason, since none is known here.
    /// </summary>
    private static (int, Dictionary<string, string>) Answer(HttpListenerRequest request)
    {
        string service = request.Url.AbsolutePath.Substring(request.Url.AbsolutePath.LastIndexOf('/') + 1);
        if (request.HttpMethod != "POST" || (service != "activate" && service != "check"))
            return (404, new() { ["error"] = "No such service." });

        string? code, machine;
        try
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            using var document = JsonDocument.Parse(reader.ReadToEnd());
            code = document.RootElement.GetProperty("code").GetString();
            machine = document.RootElement.GetProperty("machine").GetString();
        }
        catch (Exception)
        {
            return (400, new() { ["error"] = "The request could not be read." });
        }

        if (code is null || !Regex.IsMatch(code, "^RG(-[A-Z0-9]+)+$") || string.IsNullOrEmpty(machine))
            return (400, new() { ["error"] = "The request needs an activation code and a machine code." });

        return (403, new()
        {
            ["status"] = service == "activate" ? "unknown" : "revoked",
            ["error"] = "The activation code " + code + " is not known to the license server.",
        });
    }
}

/*
 * STAND-IN for the MivaTo cloud server, answering the agent's calls on this machine. It serves
 * from a data folder: accounts.json (each account with its token, tenants and files),
 * files/ (the documents; those under files/cloud/ lie in a cloud folder) and version.json (the
 * agent's update feed).
 *   POST /api/agent/download?fileIdentifier=ID  token in the JSON body {OutlookId, AccessToken} or
 *        as ?accessToken=T: 401 unknown token, 404 unknown file, else the file as an attachment,
 *        with a file-path header (its Windows path in the cloud folder) when it lies in one
 *   GET  /api/agent/account?accessToken=T  the account that owns T, as AccountDto JSON; 401 unknown
 *   GET  /agent/version.json  the update feed
 * Usage: mono MivaTo.CloudServer.exe [port, default 5055] [data folder, default data beside the exe]
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace MivaTo.Stubs;

public sealed class CloudServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _dataFolder;

    public CloudServer(int port, string dataFolder)
    {
        _dataFolder = dataFolder;
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 5055;
        string dataFolder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        using var server = new CloudServer(port, dataFolder);
        server.Start();
        Console.WriteLine($"MivaTo cloud stand-in on http://localhost:{port}/, data: {dataFolder}");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { Handle(context.Request, context.Response); }
                catch (Exception ex) { Send(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
            }
        });
    }

    private void Handle(HttpListenerRequest request, HttpListenerResponse response)
    {
        string route = request.HttpMethod + " " + request.Url.AbsolutePath.ToLowerInvariant();
        Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery);
        if (route == "GET /agent/version.json")
        {
            Send(response, 200, "application/json", File.ReadAllBytes(Path.Combine(_dataFolder, "version.json")));
            return;
        }
        if (route != "POST /api/agent/download" && route != "GET /api/agent/account")
        {
            Send(response, 404, "text/plain", Encoding.UTF8.GetBytes("Unknown route: " + route));
            return;
        }

        string? token = request.QueryString["accessToken"];
        using (var reader = new StreamReader(request.InputStream))
        {
            string body = reader.ReadToEnd();
            if (body.Trim().StartsWith("{") && JsonNode.Parse(body)?["AccessToken"] is JsonNode bodyToken)
                token = (string?)bodyToken;
        }
        JsonArray accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(_dataFolder, "accounts.json"))).AsArray();
        JsonObject? account = accounts.OfType<JsonObject>().FirstOrDefault(a => token != null && (string?)a["accessToken"] == token);
        if (account == null)
        {
            Send(response, 401, "text/plain", Encoding.UTF8.GetBytes("Unknown access token."));
            return;
        }

        if (route == "GET /api/agent/account")
        {
            account.Remove("files");
            account["serverUrl"] = $"{request.Url.Scheme}://{request.Url.Authority}/".ToLower();
            Send(response, 200, "application/json", Encoding.UTF8.GetBytes(account.ToJsonString()));
            return;
        }

        string? file = (string?)account["files"]?[request.QueryString["fileIdentifier"] ?? ""];
        if (file == null)
        {
            Send(response, 404, "text/plain", Encoding.UTF8.GetBytes("Unknown file."));
            return;
        }
        response.AddHeader("Content-Disposition", $"attachment; filename=\"{Path.GetFileName(file)}\"");
        if (file.StartsWith("cloud/"))
            response.AddHeader("file-path", file.Substring("cloud/".Length).Replace('/', '\\'));
        Send(response, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(_dataFolder, "files", file)));
    }

    private static void Send(HttpListenerResponse response, int status, string contentType, byte[] body)
    {
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        response.Close();
    }

    public void Dispose() => _listener.Close();
}

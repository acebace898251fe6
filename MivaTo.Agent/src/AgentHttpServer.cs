/*
 * Runs a JSON HTTP endpoint on localhost that cross-origin callers use to store access tokens,
 * open server files and register or unregister the file handler. Start begins listening and
 * launches a background accept loop, and each request then runs on its own task through
 * HandleAsync, which routes by method and lower-cased path. POST /token must have stored a token
 * for a server, account and username before POST /open for the same triple can download and open a
 * file. Validation failures still answer HTTP 200 with status "error" and a numeric code. Only
 * unknown routes get 404, and only thrown exceptions get 500. Dispose cancels and stops the
 * listener, which ends the accept loop.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MivaTo.Agent.Models;

namespace MivaTo.Agent;

public sealed class AgentHttpServer : IDisposable
{
    private readonly HttpListener _listener;
    /// <summary>
    /// Signals the accept loop to stop; it is cancelled before the listener is stopped so the
    /// resulting listener exception is read as shutdown.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// One client shared by all requests for account lookups; it follows up to 10 redirects and
    /// allows 10 minutes per call.
    /// </summary>
    private static readonly HttpClient Http;
    static AgentHttpServer()
    {
        Http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10
        })
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    public AgentHttpServer(int port)
    {
        _listener = new HttpListener();
        // The prefix binds only the host name localhost, so requests addressed to other host names
        // are not matched.
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        AppLogger.Info("HTTP listener started: " + string.Join(", ", _listener.Prefixes));
        // The loop is not awaited, so Start returns as soon as listening begins.
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                HttpListenerContext ctx = await _listener.GetContextAsync().ConfigureAwait(continueOnCapturedContext: false);
                // Each request is handed off without awaiting, so a slow download in /open does
                // not hold up accepting the next connection.
                _ = Task.Run(() => HandleAsync(ctx));
            }
            catch (HttpListenerException) when (_cts.IsCancellationRequested)
            {
                // A listener exception counts as shutdown only when cancellation was requested;
                // otherwise this filter does not catch it.
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    private static async Task HandleAsync(HttpListenerContext ctx)
    {
        // Lower-casing lets "/Open" and "/open" reach the same route; a missing Url falls back to
        // "/".
        string path = ctx.Request.Url?.AbsolutePath.ToLowerInvariant() ?? "/";
        string method = ctx.Request.HttpMethod.ToUpperInvariant();
        try
        {
            AppLogger.Info("Request:  " + method + " " + path);

            // A preflight is answered for any path with 204, CORS headers and no body.
            if (method == "OPTIONS")
            {
                AddCorsHeaders(ctx.Response, ctx.Request);
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
            }
            else
            {
                // Handlers never return null, so a null body means only that the default arm
                // matched, which becomes the 404 below.
                var body = method switch
                {
                    "POST" when path == "/open" => await HandleOpenFilePostAsync(ctx.Request),
                    "POST" when path == "/token" => await HandleTokenAsync(ctx.Request),
                    "POST" when path == "/register" => HandleRegister(),
                    "POST" when path == "/unregister" => HandleUnregister(),
                    "GET" when path == "/health" => new { status = "ok" },
                    _ => null,
                };

                if (body == null)
                {
                    AppLogger.Warn("Unknown route: " + method + " " + path);
                    await WriteJsonAsync(ctx.Response, 404, ctx.Request, new { status = "error", error = "Unknown route: " + method + " " + path });
                }
                else
                {
                    AppLogger.Info($"Response: {method} {path} -> 200");
                    await WriteJsonAsync(ctx.Response, 200, ctx.Request, body);
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Unhandled error processing " + method + " " + path, ex);
            try
            {
                // If the response was already partly written or the client left, this second write
                // can throw, which is swallowed.
                await WriteJsonAsync(ctx.Response, 500, ctx.Request, new { status = "error", error = ex.Message });
            }
            catch
            {
                // connection already lost — nothing we can do
            }
        }
    }

    private static void AddCorsHeaders(HttpListenerResponse response, HttpListenerRequest request)
    {
        // Echoes the caller's Origin when present, so the allowed origin always matches the page
        // that sent the request; without the header it falls back to "*".
        string origin = request.Headers["Origin"] ?? "*";
        response.Headers.Set("Access-Control-Allow-Origin", origin);
        response.Headers.Set("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        response.Headers.Set("Access-Control-Allow-Headers", "Content-Type, Authorization, WindowName");
    }

    private static async Task<object> HandleTokenAsync(HttpListenerRequest request)
    {
        using StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding);
        // An empty or non-JSON body, or a property whose value is not a string, makes Deserialize
        // throw, which HandleAsync turns into a 500; a literal JSON null gives null and code 1.
        string requestBody = await reader.ReadToEndAsync();
        Dictionary<string, string> data = JsonSerializer.Deserialize<Dictionary<string, string>>(requestBody);

        if (data == null)
        {
            AppLogger.Warn("/token: missing request body");
            return new { status = "error", code = 1, error = "Missing request body" };
        }

        // Checks run in a fixed order and the first missing or blank property decides the code,
        // from 2 for serverUrl to 5 for accessToken.
        if (!data.TryGetValue("serverUrl", out string server_url) || string.IsNullOrWhiteSpace(server_url))
        {
            AppLogger.Warn("/token: missing serverUrl");
            return new { status = "error", code = 2, error = "Missing required JSON property: serverUrl" };
        }
        if (!data.TryGetValue("username", out string username) || string.IsNullOrWhiteSpace(username))
        {
            AppLogger.Warn("/token: missing username (serverUrl=" + server_url + ")");
            return new { status = "error", code = 3, error = "Missing required JSON property: username" };
        }
        if (!data.TryGetValue("accountGuid", out string accountGuid) || string.IsNullOrWhiteSpace(accountGuid))
        {
            AppLogger.Warn($"/token: missing accountGuid (serverUrl={server_url}, username={username})");
            return new { status = "error", code = 4, error = "Missing required JSON property: accountGuid" };
        }
        if (!data.TryGetValue("accessToken", out string accessToken) || string.IsNullOrWhiteSpace(accessToken))
        {
            AppLogger.Warn($"/token: missing accessToken (serverUrl={server_url}, username={username})");
            return new { status = "error", code = 5, error = "Missing required JSON property: accessToken" };
        }

        server_url = server_url.TrimEnd('/').ToLower() + "/";
        AccessTokenRegistryStorage.UpsertAccessToken(new AccessTokenDto
        {            
            ServerUrl = server_url,
            Username = username,
            AccountIdentifier = accountGuid,
            AccessToken = accessToken,
        });

        AppLogger.Info($"/token: token stored for username={username}, serverUrl={server_url}, accountGuid={accountGuid}");
        return new { status = "ok" };
    }

    private static async Task<object> HandleOpenFilePostAsync(HttpListenerRequest request)
    {
        using StreamReader reader = new StreamReader(request.InputStream, request.ContentEncoding);
        string requestBody = await reader.ReadToEndAsync();
        // Same parsing rules as /token; empty or malformed bodies throw and end as a 500.
        Dictionary<string, string> data = JsonSerializer.Deserialize<Dictionary<string, string>>(requestBody);

        if (data == null)
        {
            AppLogger.Warn("/open: missing request body");
            return new { status = "error", code = 10, error = "Missing request body" };
        }

        // Codes 11 to 14 follow the same order as /token; folderIdentifier is optional here and is
        // read only for .xdtpx files.
        if (!data.TryGetValue("serverUrl", out string server_url) || string.IsNullOrWhiteSpace(server_url))
        {
            AppLogger.Warn("/open: missing serverUrl");
            return new { status = "error", code = 11, error = "Missing required JSON property: serverUrl" };
        }
        if (!data.TryGetValue("username", out string username) || string.IsNullOrWhiteSpace(username))
        {
            AppLogger.Warn("/open: missing username (serverUrl=" + server_url + ")");
            return new { status = "error", code = 12, error = "Missing required JSON property: username" };
        }
        if (!data.TryGetValue("accountGuid", out string accountGuid) || string.IsNullOrWhiteSpace(accountGuid))
        {
            AppLogger.Warn($"/open: missing accountGuid (serverUrl={server_url}, username={username})");
            return new { status = "error", code = 13, error = "Missing required JSON property: accountGuid" };
        }
        if (!data.TryGetValue("fileIdentifier", out string fileIdentifier) || string.IsNullOrWhiteSpace(fileIdentifier))
        {
            AppLogger.Warn($"/open: missing fileIdentifier (serverUrl={server_url}, username={username})");
            return new { status = "error", code = 14, error = "Missing required JSON property: fileIdentifier" };
        }

        // Must match the normalisation in HandleTokenAsync, or the lookup below misses a token
        // that was stored.
        server_url = server_url.TrimEnd('/').ToLower() + "/";
        AppLogger.Info($"/open: serverUrl={server_url}, username={username}, accountGuid={accountGuid}, fileIdentifier={fileIdentifier}");

        // The token is found by normalised server URL, account GUID and username, so all three
        // must match what /token stored.
        AccessTokenDto? accessToken = AccessTokenRegistryStorage.GetAccessToken(server_url, accountGuid, username);

        if (accessToken == null)
        {
            AppLogger.Warn($"/open: no stored token for username={username}, serverUrl={server_url}, accountGuid={accountGuid}");
            // This code 1 is also the number /token uses for a missing body, so callers have to
            // read the code together with the route.
            return new { status = "error", code = 1, error = "Missing access token." };
        }

        // Download document from the MivaTo server.
        string url = server_url + "api/agent/download?fileIdentifier=" + fileIdentifier;

        // The file identifier travels both in the query string and as OutlookId in the body, next
        // to the stored token.
        var downloadRequestBody =
            new { OutlookId = fileIdentifier, AccessToken = accessToken.AccessToken };

        FileHandlerResult result = await FileHandler.DownloadFileAsync(url, downloadRequestBody);

        // Download failures pass on FileHandler's own code and message.
        if (!result.Success)
        {
            return new { status = "error", code = result.Code, error = result.Error };
        }

        // If this is a cloud-linked document (.xdtpx), stamp the DocVariables that link it
        // back to its account and drive:
        //   accountDetails        – "Cloud_<username>§<folderIdentifier>"
        //   folderIdentifier, fileIdentifier
        //   ForeignFileSystemPath – "<driveLetter>:\<serverFilePath>"
        if (!string.IsNullOrEmpty(result.ServerFilePath) && result.FilePath.EndsWith(".xdtpx", StringComparison.OrdinalIgnoreCase))
        {
            // Variables are stamped only when the server reported a file path and the local file
            // ends in .xdtpx, compared without regard to case.
            if (!data.TryGetValue("folderIdentifier", out string folderIdentifier) || string.IsNullOrWhiteSpace(folderIdentifier))
            {
                AppLogger.Warn($"Failed to set ForeignFileSystemPath for {result.FilePath}: missing folderIdentifier (serverUrl={server_url}, username={username})");
            }
            else
            {
                try
                {
                    // 1. Resolve the drive letter from the registry.
                    string driveLetter = RegistryHelper.GetDriveLetter(server_url, username, accountGuid);
                    // A network error here is caught below, but then none of the variables in this
                    // block are set.
                    AccountDto? ownerAccount = await HandleAccountGetAsync(server_url, accessToken.AccessToken);

                    if (string.IsNullOrEmpty(driveLetter))
                    {
                        AppLogger.Warn($"Drive letter not found for serverUrl={server_url}, username={username}, accountGuid={accountGuid} — skipping ForeignFileSystemPath");
                    }

                    // A null account, returned for any non-success status, skips the three account
                    // variables, while ForeignFileSystemPath is still written below.
                    if (ownerAccount != null)
                    {
                        CloudAccountsRegistryStorage.UpsertCloudAccount(ownerAccount);

                        // accountDetails takes the username and folder from the server's account
                        // record, not from the request.
                        WordDocumentProcessor.SetDocumentVariable(result.FilePath, "accountDetails", $"Cloud_{ownerAccount.UserName}§{ownerAccount.FolderIdentifier}");
                        WordDocumentProcessor.SetDocumentVariable(result.FilePath, "folderIdentifier", folderIdentifier);
                        WordDocumentProcessor.SetDocumentVariable(result.FilePath, "fileIdentifier", fileIdentifier);
                    }

                    // The drive letter is read again after the account upsert, and this second
                    // value is the one used for the path.
                    driveLetter = RegistryHelper.GetDriveLetter(server_url, username, accountGuid);

                    // 2. Build the drive-relative path: "<server_folder_path>\<file_name>.xdtpx".
                    string foreignPath = driveLetter + ":\\" + result.ServerFilePath;

                    // For drive letter "M" and server path "Reports\Q1.xdtpx" this is
                    // "M:\Reports\Q1.xdtpx".
                    AppLogger.Info($"Setting ForeignFileSystemPath = {foreignPath}");
                    WordDocumentProcessor.SetDocumentVariable(result.FilePath, "ForeignFileSystemPath", foreignPath);
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"Failed to set ForeignFileSystemPath for {result.FilePath}", ex);
                }
            }
        }

        // Runs for every downloaded file, whether or not variables were stamped, and failures of
        // the stamping step above do not stop it.
        try
        {
            AppLogger.Info("Opening file: " + result.FilePath);
            FileHandler.OpenFile(result.FilePath);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Cannot open file: " + result.FilePath, ex);
            return new { status = "error", code = 24, error = "Cannot open file: " + ex.Message };
        }

        // Code 0 marks success, and filePath is the local path that was opened.
        return new { status = "ok", code = 0, filePath = result.FilePath };
    }

    private static async Task<AccountDto?> HandleAccountGetAsync(string server_url, string accessToken)
    {
        AccountDto? account = null;

        // Normalises again so the method gives the same URL whether or not the caller already
        // normalised it.
        server_url = server_url.TrimEnd('/').ToLower() + "/";

        string url = server_url + "api/agent/account?accessToken=" + accessToken;
        using HttpResponseMessage response = await Http
            .GetAsync(url);

        // Only a success status is parsed; any other status yields null rather than throwing.
        if (response.IsSuccessStatusCode)
        {
            account = await response.Content.ReadFromJsonAsync<AccountDto>();
        }

        return account;
    }

    private static object HandleRegister()
    {
        RegistrationResult result = FileHandler.Register();
        // The cast gives both branches a common type for the conditional; the ! asserts Error is
        // set whenever Success is false.
        return result.Success
            ? new { status = "ok", detail = result.Detail }
            : (object)new { status = "error", error = result.Error! };
    }

    private static object HandleUnregister()
    {
        RegistrationResult result = FileHandler.Unregister();
        return result.Success
            ? new { status = "ok", detail = result.Detail }
            : (object)new { status = "error", error = result.Error! };
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, int statusCode, HttpListenerRequest request, object body)
    {
        // Camel case applies to any PascalCase member names; the anonymous bodies here already use
        // lower-case names.
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(body, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        });
        // Every JSON answer carries CORS headers, so a browser page can read error bodies as well
        // as successes.
        AddCorsHeaders(response, request);
        response.StatusCode = statusCode;
        response.ContentType = "application/json";
        // The length is set before writing, and Close then ends the response.
        response.ContentLength64 = data.Length;
        await response.OutputStream.WriteAsync(data, 0, data.Length);
        response.Close();
    }

    public void Dispose()
    {
        // Each step has its own catch so one failure does not skip the rest, and calling Dispose a
        // second time is harmless.
        try { _cts.Cancel(); } catch { }
        try { _listener.Stop(); _listener.Close(); } catch { }
        try { _cts.Dispose(); } catch { }
    }
}

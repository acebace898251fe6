using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace MivaTo.Agent;

public static class FileHandler
{
    // Process-wide client. Created once and reused so connections can be pooled across
    // downloads (creating a new HttpClient per request leaks sockets/handles). The
    // generous timeout lets large files download without being aborted mid-stream.
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 10
    })
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    public static string DownloadsFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MivaToAgent");

    // Extract the 'url' parameter from mivato://?file=download&url=<encoded-url>
    // If the input is already an http(s) URL, return it as-is.
    public static string? ParseUrl(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        if (input.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            input.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return input;

        if (input.StartsWith("mivato://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(input, UriKind.Absolute, out var uri))
                return null;

            var query = uri.Query.TrimStart('?');
            if (string.IsNullOrEmpty(query))
                return null;

            foreach (var pair in query.Split('&'))
            {
                var kv = pair.IndexOf('=');
                if (kv < 0) continue;

                var key = Uri.UnescapeDataString(pair[..kv]);
                var value = Uri.UnescapeDataString(pair[(kv + 1)..]);

                if (key.Equals("url", StringComparison.OrdinalIgnoreCase))
                    return value;
            }
        }

        return null;
    }

    // POSTs the serialized JSON body to the file-serving URL, resolves the filename from
    // Content-Disposition / the URL / a default, streams the response body to DownloadsFolder,
    // and returns an outcome the caller can map to an exit code and message.
    public static async Task<FileHandlerResult> DownloadFileAsync(string url, object body)
    {
        AppLogger.Info($"Download requested: {url}");
        try
        {
            var (filePath, serverFilePath) = await FetchToLocalFileAsync(url, body);
            AppLogger.Info($"Download complete: {filePath}");
            if (!string.IsNullOrEmpty(serverFilePath))
                AppLogger.Info($"Server file path: {serverFilePath}");
            return FileHandlerResult.Ok(filePath, serverFilePath);
        }
        // Network failures — bad/unreachable URL, DNS, connection refused/reset, TLS errors,
        // and non-success HTTP status codes (reported as HttpRequestException).
        catch (HttpRequestException ex)
        {
            AppLogger.Error($"Network error downloading {url}", ex);
            return FileHandlerResult.Fail($"Network error: {ex.Message}", 1);
        }
        // A request that exceeds the configured Timeout surfaces as TaskCanceledException.
        catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException || !ex.CancellationToken.IsCancellationRequested)
        {
            AppLogger.Warn($"Download timed out: {url}");
            return FileHandlerResult.Fail("Network error: The request timed out.", 22);
        }
        // Filesystem failures while writing the downloaded bytes.
        catch (IOException ex)
        {
            AppLogger.Error($"Filesystem error downloading {url}", ex);
            return FileHandlerResult.Fail($"Filesystem error: {ex.Message}", 23);
        }
        catch (UnauthorizedAccessException ex)
        {
            AppLogger.Error($"Access denied downloading {url}", ex);
            return FileHandlerResult.Fail($"Filesystem error: Access denied — {ex.Message}", 1);
        }
    }

    // Returns the local path the file was saved to, and the server-reported document path from the
    // 'file-path' response header (null when the header is absent).
    private static async Task<(string FilePath, string? ServerFilePath)> FetchToLocalFileAsync(string url, object body)
    {
        Directory.CreateDirectory(DownloadsFolder);

        var json = JsonSerializer.Serialize(body);

        using var jsonContent = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(url, jsonContent);
        // Non-success status codes become failures (surfaced as exit code 1).
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Server returned HTTP {(int)response.StatusCode} {response.ReasonPhrase}");

        // The server tells us where on disk it generated the document (Windows path).
        string? serverFilePath = response.Headers.TryGetValues("file-path", out var fpValues)
            ? fpValues.FirstOrDefault()
            : null;

        string fileName = DetermineFileName(response, url);
        string filePath = GetUniqueFilePath(DownloadsFolder, fileName);

        using var src = await response.Content.ReadAsStreamAsync();
        using var dest = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true);
        var buf = new byte[81920];
        int read;
        while ((read = await src.ReadAsync(buf, 0, buf.Length)) > 0)
            await dest.WriteAsync(buf, 0, read);

        return (filePath, serverFilePath);
    }

    private static string DetermineFileName(HttpResponseMessage response, string url)
    {
        // 1. Content-Disposition: attachment; filename="12345_ProposalAB_0225.docx"
        string? name = response.Content.Headers.ContentDisposition?.FileNameStar
                    ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');

        // 2. Last segment of the URL path
        if (string.IsNullOrWhiteSpace(name) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var seg = uri.Segments.LastOrDefault(s => s != "/") ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(seg))
                name = Uri.UnescapeDataString(seg);
        }

        // 3. Fallback
        if (string.IsNullOrWhiteSpace(name))
            name = "downloaded_file";

        // Strip invalid filename characters
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');

        return name.Trim();
    }

    private static string GetUniqueFilePath(string folder, string fileName)
    {
        var candidate = Path.Combine(folder, fileName);
        if (!File.Exists(candidate))
            return candidate;

        string stem = Path.GetFileNameWithoutExtension(fileName);
        string ext = Path.GetExtension(fileName);
        int counter = 1;

        while (true)
        {
            var numbered = $"{stem}({counter}){ext}";
            candidate = Path.Combine(folder, numbered);
            if (!File.Exists(candidate))
                return candidate;
            counter++;
        }
    }

    // ------------------------------------------------------------------ //
    //  File opening
    //  ------------------------------------------------------------------ //

    // Opens the downloaded file. Throws on failure (the caller decides the exit code).
    //
    // When Word is the registered handler for the file type, the file is opened in Word
    // as a new unsaved document; otherwise (or if that fails) the shell association is used.
    public static void OpenFile(string filePath)
    {
        if (WillFileBeOpenedByWord(filePath))
        {
            try
            {
                OpenInWordAsUnsaved(filePath);
                return;
            }
            catch (Exception e)
            {
                AppLogger.Error("Opening file (" + filePath + ") in Word failed, resorting to opening through Process.Start", e);
            }
        }

        var psi = new ProcessStartInfo { FileName = filePath, UseShellExecute = true };
        try
        {
            // Null means no new process: an application that was already running took the file.
            if (Process.Start(psi) == null)
                AppLogger.Info("Opened by an already running application: " + filePath);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // ERROR_NO_ASSOCIATION (Win32 error 1155) — no default app registered
            throw new InvalidOperationException(
                $"No application registered to open '{Path.GetExtension(filePath)}' files. " +
                $"(Win32 error {ex.NativeErrorCode}: {ex.Message})");
        }
    }

    #region File openers

    [SupportedOSPlatform("windows")]
    private static bool WillFileBeOpenedByWord(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        if (string.IsNullOrEmpty(extension))
            return false;

        try
        {
            // Per-user choice first, then fall back to the machine-wide default.
            var assoc = GetUserChoiceProgId(extension) ?? GetDefaultProgId(extension);
            if (string.IsNullOrEmpty(assoc))
                return false;

            var cmd = GetOpenCommand(assoc);
            if (string.IsNullOrEmpty(cmd))
                return false;

            var exe = ExtractExecutablePath(cmd);
            return !string.IsNullOrEmpty(exe)
                && Path.GetFileName(exe).Equals("WINWORD.EXE", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // If we can't determine the handler, behave as if Word is not the opener
            // so the caller falls back to normal association-based launching.
            AppLogger.Warn($"Failed to determine the registered handler for '{extension}': {ex.Message}");
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static string? GetUserChoiceProgId(string extension)
    {
        using var key = Registry.CurrentUser.OpenSubKey(
            $@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{extension}\UserChoice");
        return key?.GetValue("ProgId") as string;
    }

    [SupportedOSPlatform("windows")]
    private static string? GetDefaultProgId(string extension)
    {
        using var key = Registry.ClassesRoot.OpenSubKey(extension);
        return key?.GetValue(null) as string;
    }

    [SupportedOSPlatform("windows")]
    private static string? GetOpenCommand(string progId)
    {
        using var key = Registry.ClassesRoot.OpenSubKey($@"{progId}\shell\open\command");
        return key?.GetValue(null) as string;
    }

    // Pulls the executable path out of a registry command line such as
    // "C:\Program Files\...\EXCEL.EXE" "%1" or C:\Program Files\...\EXCEL.EXE /dde.
    private static string? ExtractExecutablePath(string command)
    {
        command = command.Trim();
        if (command.StartsWith("\""))
        {
            var end = command.IndexOf('"', 1);
            return end > 0 ? command[1..end] : null;
        }

        var space = command.IndexOf(' ');
        return space > 0 ? command[..space] : command;
    }

    [SupportedOSPlatform("windows")]
    private static void OpenInWordAsUnsaved(string filePath)
    {
        var wordType = Type.GetTypeFromProgID("Word.Application");
        if (wordType == null)
            throw new InvalidOperationException("Microsoft Word is not installed (ProgID 'Word.Application' not registered).");

        // dynamic + late binding: drive Word over COM instead of referencing a Word primary
        // interop assembly, which would have to be redistributed with the agent.
        dynamic? word = null;
        try
        {
            word = Activator.CreateInstance(wordType);
            // Setting Visible = true makes sure the Word window is shown for the new document.
            // The document window is later activated with Activate.
            word.Visible = true;

            // The downloaded file is used as the template of a new document.
            dynamic document = word.Documents.Add(Template: filePath, Visible: true);

            // Mark the new document as modified so Word prompts to save it when it is
            // closed; the downloaded file itself stays untouched.
            document.Saved = false;

            document.Activate();
        }
        catch (COMException ex)
        {
            throw new InvalidOperationException(
                $"Failed to open the document as unsaved in Word: {ex.Message}", ex);
        }
        finally
        {
            if (word != null)
                Marshal.ReleaseComObject(word);
        }
    }
    #endregion

    // ------------------------------------------------------------------ //
    //  HKCU registration
    // ------------------------------------------------------------------ //

    [SupportedOSPlatform("windows")]
    public static RegistrationResult Register()
    {
        AppLogger.Info("Registering mivato:// protocol");
        var exePath = Application.ExecutablePath;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            AppLogger.Warn("Register failed: cannot determine executable path");
            return RegistrationResult.Fail("Cannot determine the current executable path.");
        }

        try
        {
            using (var key = Registry.ClassesRoot.CreateSubKey("mivato"))
            {
                key.SetValue("", "URL:MivaTo Protocol");
                key.SetValue("URL Protocol", "");
            }

            using (var key = Registry.ClassesRoot.CreateSubKey(@"mivato\shell\open\command"))
            {
                key.SetValue("", $"\"{exePath}\" \"%1\"");
            }

            AppLogger.Info($"Protocol registered: {exePath}");
            return RegistrationResult.Ok(exePath);
        }
        catch (UnauthorizedAccessException ex)
        {
            AppLogger.Error("Register failed: access denied", ex);
            return RegistrationResult.Fail("Access denied. Run the agent as Administrator.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Register failed", ex);
            return RegistrationResult.Fail(ex.Message);
        }
    }

    [SupportedOSPlatform("windows")]
    public static RegistrationResult Unregister()
    {
        AppLogger.Info("Unregistering mivato:// protocol");
        try
        {
            bool existed;
            using (var existing = Registry.ClassesRoot.OpenSubKey("mivato"))
                existed = existing != null;
            Registry.ClassesRoot.DeleteSubKeyTree("mivato", throwOnMissingSubKey: false);
            var message = existed ? "Unregistered." : "Was not registered.";
            AppLogger.Info($"Unregister result: {message}");
            return RegistrationResult.Ok(message);
        }
        catch (UnauthorizedAccessException ex)
        {
            AppLogger.Error("Unregister failed: access denied", ex);
            return RegistrationResult.Fail("Access denied. Run the agent as Administrator.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Unregister failed", ex);
            return RegistrationResult.Fail(ex.Message);
        }
    }
}

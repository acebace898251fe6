/*
 * Runs an update check on demand: Program sets UpdateUrl once at start, and each CheckAsync call
 * fetches the feed, compares versions and reports through Tell, which shows a message box only
 * when asked to.
 */
using System.Reflection;
using System.Text.Json;

namespace MivaTo.Agent;

/// <summary>
/// Compares the running version with the update feed at Agent:UpdateUrl, a JSON document
/// {"version": "x.y.z", "downloadUrl": "…"}. A newer version is always told; the other outcomes
/// only on a manual check. Every outcome is logged. It downloads and installs nothing.
/// </summary>
public static class UpdateChecker
{
    /// <summary>
    /// One client serves every check; its 30-second timeout surfaces as an exception caught in
    /// CheckAsync.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static string? UpdateUrl { get; set; }

    public static async Task CheckAsync(IWin32Window? owner, bool manual)
    {
        if (string.IsNullOrWhiteSpace(UpdateUrl))
        {
            AppLogger.Warn("Update check skipped: no Agent:UpdateUrl in appsettings.json");
            Tell(owner, manual, "No update address is configured (Agent:UpdateUrl in appsettings.json).", MessageBoxIcon.Warning);
            return;
        }

        Version current = new(Assembly.GetExecutingAssembly().GetName().Version.ToString(3));
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(UpdateUrl);
            // Failure statuses, timeouts, missing feed properties and unparsable versions all
            // throw and end in the catch below.
            response.EnsureSuccessStatusCode();
            using JsonDocument feed = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            Version latest = Version.Parse(feed.RootElement.GetProperty("version").GetString());
            string downloadUrl = feed.RootElement.GetProperty("downloadUrl").GetString();

            if (latest > current)
            {
                AppLogger.Info($"Update available: {latest} (running {current}), download: {downloadUrl}");
                Tell(owner, true, $"MivaTo Agent {latest} is available (you have {current}).\nDownload it from:\n{downloadUrl}", MessageBoxIcon.Information);
            }
            else
            {
                AppLogger.Info($"Update check: version {current} is up to date (feed: {latest})");
                Tell(owner, manual, $"MivaTo Agent {current} is up to date.", MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Update check failed: " + UpdateUrl, ex);
            Tell(owner, manual, "The update check failed: " + ex.Message, MessageBoxIcon.Error);
        }
    }

    private static void Tell(IWin32Window? owner, bool show, string message, MessageBoxIcon icon)
    {
        if (show)
            MessageBox.Show(owner, message, "MivaTo Agent", MessageBoxButtons.OK, icon);
    }
}

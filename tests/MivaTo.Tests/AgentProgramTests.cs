/*
 * Exercises the agent outside its HTTP API, with the AgentApi fixture supplying the server URL and
 * a list of downloaded files. Link handling runs the real executable under mono in a child process
 * and is judged by its exit code and by new files. URL parsing is checked directly. The update
 * check is judged by text appended to the day's log file. The tray menu is driven through its
 * private NotifyIcon, with a stub explorer on PATH recording what it was asked to open.
 */
using System.Diagnostics;
using System.Reflection;
using MivaTo.Agent;
using Xunit;

namespace MivaTo.Tests;

/// <summary>
/// The program around the HTTP API: mivato:// links, the update check and the tray menu.
/// </summary>
public class AgentProgramTests(AgentApi api) : IClassFixture<AgentApi>
{
    /// <summary>
    /// Log file for the current day under the machine-wide application data folder, where the
    /// update check's outcome is expected to appear.
    /// </summary>
    private static readonly string LogFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MivaTo", "Agent", $"{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>
    /// Five directory levels up from the test output folder, the root under which the stubs folder
    /// is found.
    /// </summary>
    private static readonly string RepositoryRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

    [Fact]
    public void A_link_downloads_the_file_and_ends_with_the_open_outcome()
    {
        string url = AgentApi.ServerUrl + "/api/agent/download?fileIdentifier=letter-1&accessToken=token-anna";
        // Snapshot of the existing downloads, so that Except below isolates the one file added by
        // this run.
        string[] before = AgentApi.Downloads();

        int opened = RunAgent("mivato://?file=download&url=" + Uri.EscapeDataString(url));
        // A mivato link without a url parameter must end with a nonzero exit code.
        int noUrl = RunAgent("mivato://?file=download");

        Assert.Equal(24, opened);
        // The optional "(n)" part also accepts a numbered name such as Letter(2).docx when a file
        // of that name already exists.
        Assert.Matches(@"Letter(\(\d+\))?\.docx$", Assert.Single(AgentApi.Downloads().Except(before)));
        Assert.NotEqual(0, noUrl);
    }

    [Theory]
    [InlineData("https://cloud.example/api/agent/download?fileIdentifier=1", "https://cloud.example/api/agent/download?fileIdentifier=1")]
    [InlineData("mivato://?file=download&url=http%3A%2F%2Fcloud.example%2Fa%3Fb%3D1%26c%3D2", "http://cloud.example/a?b=1&c=2")]
    [InlineData("mivato://?file=download", null)]
    [InlineData("mivato://", null)]
    [InlineData("ftp://cloud.example/file", null)]
    public void ParseUrl_takes_http_as_is_and_the_unescaped_url_of_a_mivato_link(string input, string? expected)
    {
        // A link without url, a bare mivato scheme or any other scheme such as ftp all yield null.
        Assert.Equal(expected, FileHandler.ParseUrl(input));
    }

    [Theory]
    [InlineData(AgentApi.ServerUrl + "/agent/version.json", "Update check: version 1.0.0 is up to date")]
    [InlineData("http://localhost:5999/agent/version.json", "[ERROR] Update check failed")]
    public async Task The_start_up_update_check_only_logs_when_nothing_is_newer(string updateUrl, string logged)
    {
        // Only text written after this point is searched, since the same log file collects entries
        // for the whole day.
        string logBefore = File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
        // UpdateUrl is static, so this setting stays in effect for any later check in the process.
        UpdateChecker.UpdateUrl = updateUrl;

        Task check = UpdateChecker.CheckAsync(null, manual: false);

        // The 20-second delay bounds the wait: if the check hangs, WhenAny returns the delay task
        // and the assertion fails instead of blocking the run.
        Assert.Same(check, await Task.WhenAny(check, Task.Delay(TimeSpan.FromSeconds(20))));
        Assert.Contains(logged, File.ReadAllText(LogFile).Substring(logBefore.Length));
    }

    [Fact]
    public void Tray_menu_shows_one_log_window_and_opens_the_downloads_folder_in_explorer()
    {
        string explorerLog = Path.Combine(Path.GetTempPath(), "mivato-tests-explorer.log");
        File.Delete(explorerLog);
        Environment.SetEnvironmentVariable("EXPLORER_LOG", explorerLog);
        // Putting stubs/bin first on PATH makes the stub explorer be found before any other, and
        // it writes its arguments to the EXPLORER_LOG file.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepositoryRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        using var form = new AgentMainForm(52381);
        // The tray icon is held in a private field, so it is reached by reflection.
        var tray = (NotifyIcon)typeof(AgentMainForm).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        // Single makes the click fail if the menu has no item, or more than one, with that text.
        void Click(string item) => tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();

        Click("Show Logs");
        // Pumping messages lets the log window be created and listed in Application.OpenForms.
        Application.DoEvents();
        LoggingForm logs = Application.OpenForms.OfType<LoggingForm>().Single();
        Assert.Contains("Agent started on port 52381", logs.Controls.OfType<TextBox>().Single().Text);
        // A second click must reuse the open log window rather than add another.
        Click("Show Logs");
        Assert.Same(logs, Application.OpenForms.OfType<LoggingForm>().Single());

        Click("Open Folder");
        // The explorer stub runs separately, so its log is polled for up to 50 × 100 ms = 5
        // seconds.
        for (int i = 0; i < 50 && !File.Exists(explorerLog); i++)
            Thread.Sleep(100);
        Assert.Contains("open " + FileHandler.DownloadsFolder, File.ReadAllText(explorerLog));
    }

    /// <summary>
    /// Runs the agent under mono from the test output folder, with the link passed as one quoted
    /// argument, and returns its exit code.
    /// </summary>
    private static int RunAgent(string argument)
    {
        using Process process = Process.Start(new ProcessStartInfo("mono", $"MivaTo.Agent.exe \"{argument}\"")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false,
        });
        // After 60 seconds the process is killed; the second wait ensures it has ended so ExitCode
        // can be read.
        if (!process.WaitForExit(60000))
            process.Kill();
        process.WaitForExit();
        return process.ExitCode;
    }
}

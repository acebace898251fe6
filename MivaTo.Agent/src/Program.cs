/*
 * Starts the agent in one of two ways: with an argument, it takes args[0] as a link, downloads the
 * file the link names, opens it and returns an exit code; without one, it reads the port and
 * update address from appsettings.json, hands the address to UpdateChecker and runs the main form
 * until it closes.
 */
using System.Text.Json;

namespace MivaTo.Agent;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        AppLogger.Info("Application starting");

        // Started by a mivato:// link (the command that /register writes): download and open, no tray.
        if (args.Length > 0)
            return OpenLink(args[0]);

        AgentConfig config = LoadConfig();
        AppLogger.Info($"Config loaded. Port: {config.Port}");
        // Set before the form runs, since UpdateChecker reads this static property on each check.
        UpdateChecker.UpdateUrl = config.UpdateUrl;

        Application.Run(new AgentMainForm(config.Port));
        AppLogger.Info("Application stopped");
        return 0;
    }

    private static int OpenLink(string link)
    {
        AppLogger.Info("Opening link: " + link);
        string? url = FileHandler.ParseUrl(link);
        if (url == null)
        {
            AppLogger.Warn("No download URL in link: " + link);
            return 1;
        }

        FileHandlerResult result = FileHandler.DownloadFileAsync(url, new { }).GetAwaiter().GetResult();
        // A failed download's own code becomes the process exit code.
        if (!result.Success)
            return result.Code;

        try
        {
            AppLogger.Info("Opening file: " + result.FilePath);
            FileHandler.OpenFile(result.FilePath);
            return 0;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Cannot open file: " + result.FilePath, ex);
            // 24 marks a file that downloaded but could not be opened.
            return 24;
        }
    }

    private static AgentConfig LoadConfig()
    {
        // The path is relative, so it is looked up in the current working directory.
        if (!File.Exists(path: "appsettings.json"))
        {
            return new AgentConfig();
        }

        using FileStream stream = File.OpenRead(path: "appsettings.json");
        using JsonDocument root = JsonDocument.Parse(stream);

        // Port decides: with no Agent object, no Port or a non-integer Port the defaults come back
        // and UpdateUrl is not read, so {"Agent":{"UpdateUrl":"u"}} yields no update address.
        if (root.RootElement.TryGetProperty("Agent", out JsonElement agentElement) &&
            agentElement.TryGetProperty("Port", out JsonElement portElement) &&
            portElement.TryGetInt32(out int port))
        {
            return new AgentConfig
            {
                Port = port,
                UpdateUrl = agentElement.TryGetProperty("UpdateUrl", out JsonElement urlElement) ? urlElement.GetString() : null,
            };
        }

        return new AgentConfig();
    }
}

using System.Text.Json;

namespace MivaTo.Agent;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        AppLogger.Info("Application starting");

        AgentConfig config = LoadConfig();
        AppLogger.Info($"Config loaded. Port: {config.Port}");
        UpdateChecker.UpdateUrl = config.UpdateUrl;

        Application.Run(new AgentMainForm(config.Port));
        AppLogger.Info("Application stopped");
    }

    private static AgentConfig LoadConfig()
    {
        if (!File.Exists(path: "appsettings.json"))
        {
            return new AgentConfig();
        }

        using FileStream stream = File.OpenRead(path: "appsettings.json");
        JsonDocument root = JsonDocument.Parse(stream);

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

using System.Text;
using System.Text.Json;
using MivaTo.Agent;
using MivaTo.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivaTo.Tests;

/// <summary>
/// The agent's HTTP server, started as AgentMainForm starts it, beside the cloud stand-in, with the
/// registry stand-in pointed at a fresh file.
/// </summary>
public sealed class AgentApi : IDisposable
{
    public const int AgentPort = 52380;
    public const int CloudPort = 5056;
    public const string ServerUrl = "http://localhost:5056";
    public static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

    private readonly AgentHttpServer _agent = new(AgentPort);
    private readonly CloudServer _cloud = new(CloudPort, DataFolder);

    public HttpClient Http { get; } = new();

    public AgentApi()
    {
        string registryFile = Path.Combine(Path.GetTempPath(), "mivato-tests-registry.json");
        // The variable is set and the leftover file deleted before the agent starts, so no entries
        // from an earlier run reach it.
        Environment.SetEnvironmentVariable("MIVATO_REGISTRY_FILE", registryFile);
        File.Delete(registryFile);
        _agent.Start();
        _cloud.Start();
    }

    public async Task<(int Status, JsonElement Body)> PostAsync(string path, string json)
    {
        using HttpResponseMessage response = await Http.PostAsync($"http://localhost:{AgentPort}{path}", new StringContent(json, Encoding.UTF8, "application/json"));
        // The body is parsed as JSON whatever the status, so a non-JSON reply throws here.
        return ((int)response.StatusCode, JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement);
    }

    public Task<(int Status, JsonElement Body)> PostAsync(string path, object body) => PostAsync(path, JsonSerializer.Serialize(body));

    /// <summary>
    /// A missing downloads folder gives an empty array.
    /// </summary>
    public static string[] Downloads() =>
        Directory.Exists(FileHandler.DownloadsFolder) ? Directory.GetFiles(FileHandler.DownloadsFolder) : [];

    public void Dispose()
    {
        _agent.Dispose();
        _cloud.Dispose();
        Http.Dispose();
    }
}

using MivaTo.Agent;
using Xunit;

namespace MivaTo.Tests;

public class AgentHttpServerTests
{
    private const int Port = 52380;

    [Fact]
    public async Task Health_answers_ok()
    {
        using var server = new AgentHttpServer(Port);
        server.Start();
        using var http = new HttpClient();

        string body = await http.GetStringAsync($"http://localhost:{Port}/health");

        Assert.Equal("{\"status\":\"ok\"}", body);
    }
}

/*
 * Holds the agent's listening port, defaulting to 52369, and an optional update URL.
 */
namespace MivaTo.Agent;

public class AgentConfig
{
    public int Port { get; set; } = 52369;
    public string? UpdateUrl { get; set; }
}

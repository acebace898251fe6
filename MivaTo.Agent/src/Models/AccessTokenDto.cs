/*
 * Carries one stored access token with the server, account and user it belongs to.
 */
namespace MivaTo.Agent.Models;

public class AccessTokenDto
{
    public string ServerUrl { get; set; }
    public string Username { get; set; }
    public string AccountIdentifier { get; set; }
    public string AccessToken { get; set; }
}

using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MivaTo.Agent;
using Xunit;

namespace MivaTo.Tests;

public class AgentHttpServerTests(AgentApi api) : IClassFixture<AgentApi>
{
    private const string AnnaGuid = "a1b2c3d4-0000-4000-8000-00000000000a";
    private const string BertGuid = "b1b2c3d4-0000-4000-8000-00000000000b";

    [Fact]
    public async Task Health_answers_ok()
    {
        string body = await api.Http.GetStringAsync($"http://localhost:{AgentApi.AgentPort}/health");

        Assert.Equal("{\"status\":\"ok\"}", body);
    }

    [Fact]
    public async Task Token_then_open_of_an_xdtpx_downloads_stamps_it_and_stores_the_cloud_accounts()
    {
        // The test expects anna on the first reserved letter and bert on the second.
        string[] reserved = CloudAccountsRegistryStorage.reservedDriveLetters;

        string anna = await OpenStoredAsync("anna", AnnaGuid, "token-anna", "offer-1");
        var variables = DocumentVariables(anna);
        Assert.Equal("Cloud_anna§4f0c1a9e-anna-folder", variables["accountDetails"]);
        Assert.Equal("folder-1", variables["folderIdentifier"]);
        Assert.Equal("offer-1", variables["fileIdentifier"]);
        Assert.Equal(reserved[0] + @":\Projects\Offer.xdtpx", variables["ForeignFileSystemPath"]);

        string bert = await OpenStoredAsync("bert", BertGuid, "token-bert", "offer-2");
        Assert.Equal(reserved[1] + @":\Projects\Offer.xdtpx", DocumentVariables(bert)["ForeignFileSystemPath"]);

        // Opening anna again must keep her letter; the asserts below fail if a second open gives
        // her a new one.
        await OpenStoredAsync("anna", AnnaGuid, "token-anna", "offer-1");
        var accounts = CloudAccountsRegistryStorage.Load();
        Assert.Equal(reserved[0], accounts.Single(a => a.UserName == "anna").Tenants.Single().DriveLetter);
        Assert.Equal(reserved[1], accounts.Single(a => a.UserName == "bert").Tenants.Single().DriveLetter);
        Assert.Equal(AgentApi.ServerUrl + "/", accounts[0].ServerUrl);
        Assert.Single(accounts, a => a.IsDefault);
    }

    [Fact]
    public async Task A_taken_file_name_gets_a_free_numbered_name()
    {
        // The first name may already be numbered, since an earlier test can have downloaded the
        // same file; the second must be numbered because the plain name or an earlier number is
        // taken.
        string first = await OpenStoredAsync("anna", AnnaGuid, "token-anna", "letter-1");
        string second = await OpenStoredAsync("anna", AnnaGuid, "token-anna", "letter-1");

        Assert.Matches(@"^Letter(\(\d+\))?\.docx$", Path.GetFileName(first));
        Assert.Matches(@"^Letter\(\d+\)\.docx$", Path.GetFileName(second));
        // Both copies come from one source file, so their bytes match.
        Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(second));
    }

    /// <summary>
    /// One code per missing field: for /token 2 serverUrl, 3 username, 4 accountGuid, 5
    /// accessToken; for /open 11 serverUrl, 12 username, 13 accountGuid, 14 fileIdentifier. A JSON
    /// null body gives 1 or 10, a blank token counts as missing, and errors still come back with
    /// status 200.
    /// </summary>
    [Theory]
    [InlineData("/token", "null", 1)]
    [InlineData("/token", "{}", 2)]
    [InlineData("/token", "{\"serverUrl\":\"s\"}", 3)]
    [InlineData("/token", "{\"serverUrl\":\"s\",\"username\":\"u\"}", 4)]
    [InlineData("/token", "{\"serverUrl\":\"s\",\"username\":\"u\",\"accountGuid\":\"g\",\"accessToken\":\" \"}", 5)]
    [InlineData("/open", "null", 10)]
    [InlineData("/open", "{\"username\":\"u\"}", 11)]
    [InlineData("/open", "{\"serverUrl\":\"s\"}", 12)]
    [InlineData("/open", "{\"serverUrl\":\"s\",\"username\":\"u\"}", 13)]
    [InlineData("/open", "{\"serverUrl\":\"s\",\"username\":\"u\",\"accountGuid\":\"g\"}", 14)]
    public async Task A_missing_field_answers_its_error_code(string path, string json, int code)
    {
        var (status, body) = await api.PostAsync(path, json);

        Assert.Equal(200, status);
        Assert.Equal("error", body.GetProperty("status").GetString());
        Assert.Equal(code, body.GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task Open_without_a_stored_token_answers_code_1()
    {
        // No token was stored for nobody, and the lookup needs server, account and user to match.
        var (_, body) = await api.PostAsync("/open", Open("nobody", AnnaGuid, "letter-1"));

        Assert.Equal(1, body.GetProperty("code").GetInt32());
        Assert.Equal("Missing access token.", body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task A_server_refusal_answers_code_1_with_its_status()
    {
        await StoreTokenAsync("anna", AnnaGuid, "token-stale");

        var (_, body) = await api.PostAsync("/open", Open("anna", AnnaGuid, "letter-1"));

        Assert.Equal(1, body.GetProperty("code").GetInt32());
        Assert.Contains("401", body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Register_then_unregister_twice()
    {
        var (_, registered) = await api.PostAsync("/register", "");
        var (_, unregistered) = await api.PostAsync("/unregister", "");
        var (_, again) = await api.PostAsync("/unregister", "");

        Assert.Equal("ok", registered.GetProperty("status").GetString());
        Assert.Equal("Unregistered.", unregistered.GetProperty("detail").GetString());
        Assert.Equal("Was not registered.", again.GetProperty("detail").GetString());
    }

    [Fact]
    public async Task An_unknown_route_answers_404_and_bad_json_500()
    {
        var (unknownStatus, unknown) = await api.PostAsync("/nowhere", "{}");
        // Both error replies must be JSON, since PostAsync parses every body.
        var (badStatus, bad) = await api.PostAsync("/token", "{not json");

        Assert.Equal(404, unknownStatus);
        Assert.Equal("Unknown route: POST /nowhere", unknown.GetProperty("error").GetString());
        Assert.Equal(500, badStatus);
        Assert.Equal("error", bad.GetProperty("status").GetString());
    }

    [Fact]
    public async Task Options_answers_204_and_echoes_the_origin()
    {
        using var request = new HttpRequestMessage(new HttpMethod("OPTIONS"), $"http://localhost:{AgentApi.AgentPort}/open");
        request.Headers.Add("Origin", "https://app.example");

        using HttpResponseMessage response = await api.Http.SendAsync(request);

        Assert.Equal(204, (int)response.StatusCode);
        Assert.Equal("https://app.example", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }

    /// <summary>
    /// Checked here so that a later failure is not caused by a token that was never stored.
    /// </summary>
    private async Task StoreTokenAsync(string username, string accountGuid, string token)
    {
        var (_, body) = await api.PostAsync("/token", new { serverUrl = AgentApi.ServerUrl, username, accountGuid, accessToken = token });
        Assert.Equal("ok", body.GetProperty("status").GetString());
    }

    /// <summary>
    /// Stores the token, opens the file and returns the file it downloaded. The shell open at the
    /// end fails on this host, so /open answers code 24 after the download.
    /// </summary>
    private async Task<string> OpenStoredAsync(string username, string accountGuid, string token, string fileIdentifier)
    {
        await StoreTokenAsync(username, accountGuid, token);
        // The difference with this earlier listing finds the one new file even when earlier tests
        // left downloads behind.
        string[] before = AgentApi.Downloads();

        var (_, body) = await api.PostAsync("/open", Open(username, accountGuid, fileIdentifier));

        Assert.Equal(24, body.GetProperty("code").GetInt32());
        Assert.StartsWith("Cannot open file: ", body.GetProperty("error").GetString());
        return Assert.Single(AgentApi.Downloads().Except(before));
    }

    private static object Open(string username, string accountGuid, string fileIdentifier) =>
        new { serverUrl = AgentApi.ServerUrl, username, accountGuid, fileIdentifier, folderIdentifier = "folder-1" };

    /// <summary>
    /// The file needs a settings part, and a variable name present twice would make ToDictionary
    /// throw.
    /// </summary>
    private static Dictionary<string, string> DocumentVariables(string path)
    {
        using WordprocessingDocument document = WordprocessingDocument.Open(path, false);
        return document.MainDocumentPart.DocumentSettingsPart.Settings.Descendants<DocumentVariable>()
            .ToDictionary(v => v.Name.Value, v => v.Val.Value);
    }
}

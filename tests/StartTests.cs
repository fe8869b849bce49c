/*
 * Checks basic startup: the index page and handshake of a default server, the help text naming
 * setup-users, and the -s option loading another config whose index then answers a fields request.
 */
namespace Obrevik.DataServer.Tests;

public class StartTests
{
    [Fact]
    public async Task Start_AnswersIndexAndHandshake()
    {
        using var server = new ServerProcess().Start();

        string index = await server.Http.GetStringAsync("/");
        Assert.Contains("Obrevik Data Server (v. 1.0.0) is up and running", index);
        Assert.Contains($"URL: http://127.0.0.1:{server.Port}", index);
        var handshake = await server.PostJson("/handshake", "{}");
        // The handshake reports a fixed protocol version, 2.8.22, which is separate from the 1.0.0
        // server version on the index page.
        Assert.Equal("{\"version\":\"2.8.22\"}", await handshake.Content.ReadAsStringAsync());
        Assert.Contains("is now listening on", server.Output);
    }

    [Fact]
    public void Help_NamesTheSetupUsersCommand()
    {
        using var server = new ServerProcess();
        Assert.Contains("setup-users", server.Cli("-h"));
    }

    [Fact]
    public async Task SettingsOption_PicksAnotherConfig()
    {
        using var server = new ServerProcess();
        string data = server.WriteFile("d.json", "[{\"A\":1}]");
        // Doubled braces in the interpolated string give literal JSON braces around a json data
        // source whose index, other, points at d.json.
        string config = server.WriteFile("other.json",
            $"{{\"DataSources\":[{{\"Type\":\"json\",\"Indexes\":{{\"other\":{{\"Path\":\"{data}\"}}}}}}]}}");
        server.Start("-s", config);

        var fields = await server.PostForJson("/fields", "{\"type\":\"fields\",\"index\":\"other\"}");
        Assert.Equal("A", fields.GetProperty("fields")[0].GetProperty("uniqueName").GetString());
    }
}

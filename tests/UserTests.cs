/*
 * Drives the setup-users command line to add, list, update and delete users, and checks Basic
 * authorization on a running server. Cli takes the strings after the command as answers to its
 * prompts, such as a password and its confirmation. Status posts a handshake with optional
 * credentials and returns only the status code. Eventually polls for changes made while the server
 * runs.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace Obrevik.DataServer.Tests;

public class UserTests
{
    /// <summary>
    /// Encodes user:password as UTF-8 and then Base64; for example, user a with password b gives
    /// the Base64 of a:b.
    /// </summary>
    static AuthenticationHeaderValue Basic(string user, string password) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));

    static async Task<HttpStatusCode> Status(ServerProcess server, string user = null, string password = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/handshake") { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
        // Without a user, no Authorization header is sent, which gives the anonymous case.
        if (user != null) request.Headers.Authorization = Basic(user, password);
        return (await server.Http.SendAsync(request)).StatusCode;
    }

    [Fact]
    public void SetupUsers_AddAndList()
    {
        using var server = new ServerProcess();

        Assert.Contains("No users", server.Cli("setup-users list"));
        // Mismatched password entries must leave no user behind, as the next list shows.
        Assert.Contains("Passwords don't match", server.Cli("setup-users add ann", "one", "two"));
        Assert.Contains("No users", server.Cli("setup-users list"));
        Assert.Contains("User was created.", server.Cli("setup-users add ann", "secret", "secret"));
        // A duplicate name is rejected before any password prompt, so no answers are passed.
        Assert.Contains("User with 'ann' user name already exists.", server.Cli("setup-users add ann"));
        Assert.Contains("User name is required", server.Cli("setup-users add"));
        Assert.Contains("User was created.", server.Cli("setup-users add bo", "pw", "pw"));
        // The list output is split into trimmed, non-empty lines and must be exactly ann then bo.
        var list = server.Cli("setup-users list").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(new[] { "ann", "bo" }, list);
    }

    [Fact]
    public async Task SetupUsers_UpdateAndDelete()
    {
        using var server = new ServerProcess("{\"Security\":{\"Authorization\":{\"Enabled\":true}}}");
        server.Cli("setup-users add ann", "old", "old");

        Assert.Contains("User was updated.", server.Cli("setup-users update ann", "new", "new"));
        Assert.Contains("User with 'zed' user name was not found.", server.Cli("setup-users update zed"));
        Assert.Contains("User with 'zed' user name was not found.", server.Cli("setup-users delete zed"));
        server.Start();
        // The old password must now fail, which shows the update replaced it.
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(server, "ann", "old"));
        Assert.Equal(HttpStatusCode.OK, await Status(server, "ann", "new"));

        // The first answer, maybe, is not accepted, so the confirmation prompt appears again
        // before y deletes the user. The number of split pieces minus one counts the prompts,
        // which must be two.
        string deleted = server.Cli("setup-users delete ann", "maybe", "y");
        Assert.Equal(2, deleted.Split("Confirm deleting(yes/no)").Length - 1);
        Assert.Contains("User was deleted.", deleted);
        Assert.Contains("No users", server.Cli("setup-users list"));
    }

    [Fact]
    public async Task BasicAuth_GuardsDataEndpoints()
    {
        using var server = new ServerProcess("{\"Security\":{\"Authorization\":{\"Enabled\":true}},\"DataSources\":[]}");
        server.Cli("setup-users add ann", "secret", "secret");
        server.Start();

        // With authorization on, even the index page needs credentials, and the challenge must
        // name the Basic scheme.
        var anonymous = await server.Http.GetAsync("/");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal("Basic", anonymous.Headers.WwwAuthenticate.Single().Scheme);
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(server, "ann", "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(server, "nobody", "secret"));
        Assert.Equal(HttpStatusCode.OK, await Status(server, "ann", "secret"));
        var fields = new HttpRequestMessage(HttpMethod.Post, "/fields") { Content = new StringContent("{\"type\":\"fields\",\"index\":\"x\"}", Encoding.UTF8, "application/json") };
        // A data endpoint called without a header is refused as well.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.SendAsync(fields)).StatusCode);
    }

    [Fact]
    public async Task UsersChangedWhileRunning_CountAtOnce()
    {
        using var server = new ServerProcess("{\"Security\":{\"Authorization\":{\"Enabled\":true}}}").Start();
        Assert.Equal(HttpStatusCode.Unauthorized, await Status(server, "ann", "secret"));

        server.Cli("setup-users add ann", "secret", "secret");
        // A user added while the server runs must take effect without a restart, so Eventually
        // retries instead of asserting once.
        Assert.True(await Eventually(async () => await Status(server, "ann", "secret") == HttpStatusCode.OK));

        // A single yes confirms the deletion.
        server.Cli("setup-users delete ann", "yes");
        Assert.True(await Eventually(async () => await Status(server, "ann", "secret") == HttpStatusCode.Unauthorized));
    }

    static async Task<bool> Eventually(Func<Task<bool>> condition)
    {
        // Tries up to 40 times with 250 ms pauses, about 10 seconds plus request time, and returns
        // false if the condition never holds.
        for (int i = 0; i < 40; i++)
        {
            if (await condition()) return true;
            await Task.Delay(250);
        }
        return false;
    }
}

using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Obrevik.DataServer.Tests;

public class ReportTests
{
    public const string Secret = "test-secret";

    public static string Sign(string report, string secret = Secret) =>
        Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(report)));

    static async Task<HttpResponseMessage> Save(ServerProcess server, string report, string signature)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/save") { Content = new StringContent(report, Encoding.UTF8, "application/json") };
        if (signature != null) request.Headers.Add("x-obrevik", signature);
        return await server.Http.SendAsync(request);
    }

    static string BigReport(char fill) => $"{{\"slice\":\"{new string(fill, 400 * 1024)}\"}}";

    static ServerProcess StartWith(ServerProcess server, object reportSharing)
    {
        server.WriteConfig(new { DataSources = Array.Empty<object>(), ReportSharingOptions = reportSharing });
        return server.Start();
    }

    [Fact]
    public async Task SaveAndLoad_RoundTripSignedReports()
    {
        using var server = StartWith(new ServerProcess(), new { EndpointEnabled = true, ApiSecret = Secret });
        string report = """{"dataSource":{"index":"sales"},"slice":{"rows":[{"uniqueName":"Country"}]},"title":"<Q1> é"}""";

        var saved = await Save(server, report, Sign(report));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        string id = await saved.Content.ReadAsStringAsync();
        Assert.Equal("\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(report))).ToLowerInvariant() + "\"", id);
        Assert.True(File.Exists(Path.Combine(server.ProgramData, "reports", id.Trim('"') + ".json")));
        var loaded = await server.PostJson("/load", id);
        Assert.True(System.Text.Json.JsonElement.DeepEquals(System.Text.Json.JsonDocument.Parse(report).RootElement,
            System.Text.Json.JsonDocument.Parse(await loaded.Content.ReadAsStringAsync()).RootElement));

        Assert.Equal(HttpStatusCode.BadRequest, (await Save(server, report, null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Save(server, report, Sign("{}"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Save(server, report, Sign(report, "YOUR_API_SECRET"))).StatusCode);
        var unknown = await server.PostJson("/load", "\"0123\"");
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Contains("Report was not found", await unknown.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task EndpointSwitchedOff_AnswersNotFound()
    {
        using var server = StartWith(new ServerProcess(), new { EndpointEnabled = false, ApiSecret = Secret });
        Assert.Equal(HttpStatusCode.NotFound, (await Save(server, "{}", Sign("{}"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await server.PostJson("/load", "\"abc\"")).StatusCode);
    }

    [Fact]
    public async Task NoApiSecret_RefusesEverySave()
    {
        using var server = StartWith(new ServerProcess(), new { EndpointEnabled = true });
        Assert.Equal(HttpStatusCode.BadRequest, (await Save(server, "{}", Sign("{}", ""))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await Save(server, "{}", Sign("{}", "YOUR_API_SECRET"))).StatusCode);
    }

    [Fact]
    public async Task FolderLimit_WithAutoDeleting_DropsTheOldestReport()
    {
        using var server = new ServerProcess();
        string folder = Directory.CreateDirectory(Path.Combine(server.Root, "shared")).FullName;
        StartWith(server, new { EndpointEnabled = true, ApiSecret = Secret, PathToFolder = folder, MaxSizeOfFolder = 1, AutoDeletingEnabled = true });

        var ids = new List<string>();
        foreach (char fill in "abc")
        {
            var response = await Save(server, BigReport(fill), Sign(BigReport(fill)));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            ids.Add((await response.Content.ReadAsStringAsync()).Trim('"'));
            await Task.Delay(50);
        }
        Assert.Equal(ids.Skip(1).Select(id => id + ".json").OrderBy(n => n), Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public async Task FolderLimit_WithoutAutoDeleting_RefusesTheSave()
    {
        using var server = new ServerProcess();
        string folder = Directory.CreateDirectory(Path.Combine(server.Root, "shared")).FullName;
        StartWith(server, new { EndpointEnabled = true, ApiSecret = Secret, PathToFolder = folder, MaxSizeOfFolder = 1 });

        Assert.Equal(HttpStatusCode.OK, (await Save(server, BigReport('a'), Sign(BigReport('a')))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Save(server, BigReport('b'), Sign(BigReport('b')))).StatusCode);
        var refused = await Save(server, BigReport('c'), Sign(BigReport('c')));
        Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
        Assert.Contains("limit", await refused.Content.ReadAsStringAsync());
        Assert.Equal(2, Directory.GetFiles(folder).Length);
    }
}

public class ReportExpirationTests
{
    [Fact]
    public async Task ExpiredReport_IsDeletedByTheNextCheck()
    {
        using var server = new ServerProcess(new { ReportSharingOptions = new { EndpointEnabled = true, ApiSecret = ReportTests.Secret, ReportExpirationTime = 1 } }).Start();
        string report = "{\"expires\":true}";
        var request = new HttpRequestMessage(HttpMethod.Post, "/save") { Content = new StringContent(report, Encoding.UTF8, "application/json") };
        request.Headers.Add("x-obrevik", ReportTests.Sign(report));
        string id = (await (await server.Http.SendAsync(request)).Content.ReadAsStringAsync()).Trim('"');
        string file = Path.Combine(server.ProgramData, "reports", id + ".json");
        Assert.True(File.Exists(file));

        var deadline = DateTime.Now.AddSeconds(150);
        while (File.Exists(file) && DateTime.Now < deadline) await Task.Delay(1000);
        Assert.False(File.Exists(file), "the report was not deleted within 150 seconds");
    }
}

/*
 * End-to-end tests of the admin HTTP API against a separately started server process. Each test
 * starts its own ServerProcess, some with config overrides, and checks status codes, response
 * bodies and the files the server writes. Send returns status and body without asserting, while Ok
 * requires 200 and returns the body. Index tests also call the data API's /fields endpoint to see
 * each admin change take effect. The database test needs a PostgreSQL connection string from the
 * environment.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Obrevik.DataServer.Tests;

public class AdminTests
{
    static async Task<(HttpStatusCode status, string body)> Send(ServerProcess server, HttpMethod method, string url, string json = null)
    {
        var request = new HttpRequestMessage(method, url);
        // A body is attached only when JSON is given, so GET and DELETE calls without JSON send no
        // content.
        if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = await server.Http.SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    static async Task<string> Ok(ServerProcess server, HttpMethod method, string url, string json = null)
    {
        var (status, body) = await Send(server, method, url, json);
        // The failure message carries the method, URL, numeric status and body, so a failing call
        // shows the server's own error text.
        Assert.True(status == HttpStatusCode.OK, $"{method} {url}: {(int)status} {body}");
        return body;
    }

    [Fact]
    public async Task AdminIndex_ShowsVersion_AndDropsTheOldConfig()
    {
        using var server = new ServerProcess().Start();
        // A leftover old config placed before the first admin call; the admin index is expected to
        // delete it.
        string oldConfig = Path.Combine(server.ProgramData, "obrevik-config.old");
        File.WriteAllText(oldConfig, "{}");

        var info = JsonDocument.Parse(await Ok(server, HttpMethod.Get, "/admin")).RootElement;
        Assert.Equal("1.0.0", info.GetProperty("version").GetString());
        Assert.False(info.GetProperty("isErrorOccuredOnStart").GetBoolean());
        Assert.False(File.Exists(oldConfig));
    }

    [Fact]
    public async Task AdminSafeList_RefusesOtherAddresses()
    {
        // Admin access is limited to an address other than the test client's. Every admin GET and
        // the user add POST must return 403, while the root page still answers 200.
        using var server = new ServerProcess(new { AdminSafeList = "10.255.255.1" }).Start();
        foreach (var url in new[] { "/admin", "/admin/session", "/admin/users", "/admin/settings", "/admin/indexes", "/admin/settings/logs?count=1" })
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(server, HttpMethod.Get, url)).status);
        }
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(server, HttpMethod.Post, "/admin/users/add", """{"username":"x","password":"y"}""")).status);
        Assert.Equal(HttpStatusCode.OK, (await server.Http.GetAsync("/")).StatusCode);
    }

    [Fact]
    public async Task Session_ListsTheLatestDataRequests()
    {
        using var server = new ServerProcess().Start();
        // Exactly one handshake first, so the pool holds a single entry to inspect.
        await server.PostJson("/handshake", "{}");

        var pool = JsonDocument.Parse(await Ok(server, HttpMethod.Get, "/admin/session")).RootElement;
        // Single fails if the pool holds more or fewer than one entry.
        var entry = pool.EnumerateArray().Single();
        Assert.Equal("127.0.0.1", entry.GetProperty("ip").GetString());
        Assert.Equal("/handshake", entry.GetProperty("type").GetString());
        Assert.True(entry.GetProperty("timestamp").GetDouble() > 1.7e12);
        Assert.True(entry.TryGetProperty("duration", out _));

        // Requests at the same time each land, and the pool keeps the 100 newest.
        await Task.WhenAll(Enumerable.Range(0, 400).Select(_ => server.PostJson("/handshake", "{}")));
        pool = JsonDocument.Parse(await Ok(server, HttpMethod.Get, "/admin/session")).RootElement;
        Assert.Equal(100, pool.GetArrayLength());
        // Every entry must be a JSON object, none null or of another kind, after the concurrent
        // adds.
        Assert.All(pool.EnumerateArray(), e => Assert.Equal(JsonValueKind.Object, e.ValueKind));
    }

    [Fact]
    public async Task Users_AddUpdateListDelete()
    {
        // Authorization is on, so the handshake below carries Basic credentials.
        using var server = new ServerProcess(new { Security = new { Authorization = new { Enabled = true } } }).Start();
        // A factory, because an HttpRequestMessage can be sent only once.
        var handshake = () => new HttpRequestMessage(HttpMethod.Post, "/handshake") { Content = new StringContent("{}", Encoding.UTF8, "application/json") };

        await Ok(server, HttpMethod.Post, "/admin/users/add", """{"username":"ann","password":"one"}""");
        // The listing holds names only, with no password hash or salt.
        Assert.Equal("""[{"username":"ann"}]""", await Ok(server, HttpMethod.Get, "/admin/users"));
        var duplicate = await Send(server, HttpMethod.Post, "/admin/users/add", """{"username":"ann","password":"two"}""");
        Assert.Equal((HttpStatusCode.InternalServerError, "\"User with \\u0027ann\\u0027 user name already exists.\""), duplicate);

        await Ok(server, HttpMethod.Put, "/admin/users/update", """{"username":"ann","password":"two"}""");
        var request = handshake();
        // Basic credentials are the base64 of name:password; a 200 with the new password shows the
        // update took effect.
        request.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("ann:two")));
        Assert.Equal(HttpStatusCode.OK, (await server.Http.SendAsync(request)).StatusCode);

        await Ok(server, HttpMethod.Delete, "/admin/users/delete", """{"username":"ann"}""");
        Assert.Equal("[]", await Ok(server, HttpMethod.Get, "/admin/users"));
        // Deleting a name that is already gone gives a 500 whose body contains "No user with".
        var unknown = await Send(server, HttpMethod.Delete, "/admin/users/delete", """{"username":"ann"}""");
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.status);
        Assert.Contains("No user with", unknown.body);
    }

    [Fact]
    public async Task Settings_ShowUpdateLogsMemoryAndImport()
    {
        // No datasources and the Info level, so the hosting's listening message reaches the logs
        // checked below.
        using var server = new ServerProcess(new { DataSources = Array.Empty<object>(), LoggerMinLevel = "Info" }).Start();
        // Settings changes are written to this pending temp config.
        string pending = Path.Combine(server.ProgramData, "obrevik-config.temp.json");

        var settings = JsonDocument.Parse(await Ok(server, HttpMethod.Get, "/admin/settings")).RootElement;
        Assert.Equal(server.Port, settings.GetProperty("port").GetInt32());

        // The request uses lowercase keys; the written file has PascalCase keys and nests headers
        // under Security.
        await Ok(server, HttpMethod.Put, "/admin/settings/update", """{"port":9999,"headers":{"X-Test":"1"}}""");
        var written = JsonDocument.Parse(File.ReadAllText(pending)).RootElement;
        Assert.Equal(9999, written.GetProperty("Port").GetInt32());
        Assert.Equal("1", written.GetProperty("Security").GetProperty("Headers").GetProperty("X-Test").GetString());
        // A report folder path that does not exist is refused with 400.
        var badFolder = await Send(server, HttpMethod.Put, "/admin/settings/update", """{"pathToFolder":"/no/such/folder"}""");
        Assert.Equal(HttpStatusCode.BadRequest, badFolder.status);

        Assert.Equal(Path.Combine(server.ProgramData, "logs"), JsonSerializer.Deserialize<string>(await Ok(server, HttpMethod.Get, "/admin/settings/logs/path")));
        // count limits how many recent log lines come back.
        var logs = JsonSerializer.Deserialize<string[]>(await Ok(server, HttpMethod.Get, "/admin/settings/logs?count=2"));
        Assert.Equal(2, logs.Length);
        Assert.Contains(JsonSerializer.Deserialize<string[]>(await Ok(server, HttpMethod.Get, "/admin/settings/logs?count=100")), line => line.Contains("is now listening on"));
        Assert.True(JsonDocument.Parse(await Ok(server, HttpMethod.Get, "/admin/settings/memory")).RootElement.GetProperty("memoryTotal").GetInt64() > 0);

        // A missing import file gives a 400 whose body names the path field.
        var missing = await Send(server, HttpMethod.Post, "/admin/settings/import", """{"path":"/no/such.json"}""");
        Assert.Equal(HttpStatusCode.BadRequest, missing.status);
        Assert.Contains("path", missing.body);
        string other = server.WriteFile("other.json", """{"name":"not a config"}""");
        // Valid JSON that is not a config is also refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(server, HttpMethod.Post, "/admin/settings/import", JsonSerializer.Serialize(new { path = other }))).status);
        string config = server.WriteFile("import.json", """{"Port":9777,"DataSources":[]}""");
        // A file that another program holds open still imports.
        using (File.Open(config, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            await Ok(server, HttpMethod.Post, "/admin/settings/import", JsonSerializer.Serialize(new { path = config }));
        }
        // Import copies the file's text verbatim into the pending temp config.
        Assert.Equal(File.ReadAllText(config), File.ReadAllText(pending));
    }

    [Fact]
    public async Task Indexes_CreateUpdateDisableMapAndDelete_LandInTheConfig()
    {
        // A global DataRefreshTime of 5 minutes, which new indexes report as their refreshTime
        // below.
        using var server = new ServerProcess(new { DataSources = Array.Empty<object>(), DataStorageOptions = new { DataRefreshTime = 5 } }).Start();
        string json = server.WriteFile("sales.json", """[{"Country":"Canada","Price":120},{"Country":"France","Price":80}]""");
        // The CSV uses a semicolon delimiter and a decimal comma, both passed at creation; the
        // test expects Price to come out as a number.
        string csv = server.WriteFile("sales.csv", "Country;Price\nCanada;1,5\n");
        // Posts a fields request for the given index and returns status and body without
        // asserting.
        var fields = async (string index) => await Send(server, HttpMethod.Post, "/fields", $$"""{"type":"fields","index":"{{index}}"}""");

        // A JSON index whose file does not exist gives a 400 that names the path property.
        var badPath = await Send(server, HttpMethod.Post, "/admin/indexes/create/json", """{"indexName":"x","path":"/no/such.json"}""");
        Assert.Equal(HttpStatusCode.BadRequest, badPath.status);
        Assert.Contains("\"path\"", badPath.body);

        await Ok(server, HttpMethod.Post, "/admin/indexes/create/json", JsonSerializer.Serialize(new { indexName = "sales", path = json }));
        // JSON numbers come out as a number field; the assertion matches the serialized schema
        // text exactly as written.
        Assert.Contains("\"Price\",\"type\":\"number\"", (await fields("sales")).body);
        await Ok(server, HttpMethod.Post, "/admin/indexes/create/csv", JsonSerializer.Serialize(new { indexName = "local", path = csv, delimiter = ";", decimalSeparator = "," }));
        Assert.Contains("\"Price\",\"type\":\"number\"", (await fields("local")).body);
        // The index list is an object keyed by index name; names are sorted here because their
        // order is not checked.
        Assert.Equal(new[] { "local", "sales" }, JsonDocument.Parse(await Ok(server, HttpMethod.Get, "/admin/indexes")).RootElement.EnumerateObject().Select(p => p.Name).OrderBy(n => n));
        var sales = JsonDocument.Parse(await Ok(server, HttpMethod.Get, "/admin/indexes/sales")).RootElement;
        Assert.Equal(json, sales.GetProperty("path").GetString());
        Assert.Equal(5, sales.GetProperty("refreshTime").GetInt32());

        // Updating with a new indexName renames the index: the old name now gives a 400, and the
        // new one answers 200.
        await Ok(server, HttpMethod.Put, "/admin/indexes/update/csv/local", JsonSerializer.Serialize(new { indexName = "renamed", path = csv, delimiter = ";", decimalSeparator = "," }));
        Assert.Equal(HttpStatusCode.BadRequest, (await fields("local")).status);
        Assert.Equal(HttpStatusCode.OK, (await fields("renamed")).status);

        // A disabled index answers fields requests with a 400 that mentions disabled; enabling it
        // restores them.
        await Ok(server, HttpMethod.Put, "/admin/indexes/disable/sales");
        var disabled = await fields("sales");
        Assert.Equal(HttpStatusCode.BadRequest, disabled.status);
        Assert.Contains("disabled", disabled.body);
        await Ok(server, HttpMethod.Put, "/admin/indexes/enable/sales");
        Assert.Equal(HttpStatusCode.OK, (await fields("sales")).status);

        // The mapping lists detected types under PascalCase Type keys; posting only Price changes
        // Price and leaves Country as it was.
        Assert.Equal("""{"Country":{"Type":"string"},"Price":{"Type":"number"}}""", await Ok(server, HttpMethod.Get, "/admin/indexes/mapping/sales"));
        await Ok(server, HttpMethod.Post, "/admin/indexes/mapping/sales", """{"Price":{"type":"string"}}""");
        Assert.Equal("""{"Country":{"Type":"string"},"Price":{"Type":"string"}}""", await Ok(server, HttpMethod.Get, "/admin/indexes/mapping/sales"));
        // The fields request reflects the new mapping without a reload.
        Assert.Contains("\"Price\",\"type\":\"string\"", (await fields("sales")).body);

        // The file gains a Year column, and an explicit reload picks it up even though the 5
        // minute refresh time has not passed.
        File.WriteAllText(json, """[{"Country":"Canada","Price":120,"Year":2024}]""");
        await Ok(server, HttpMethod.Put, "/admin/indexes/reload/sales");
        Assert.Contains("Year", (await fields("sales")).body);
        // Reloading an unknown index gives a 500, not the 400 that a fields request for an unknown
        // index gives.
        Assert.Equal(HttpStatusCode.InternalServerError, (await Send(server, HttpMethod.Put, "/admin/indexes/reload/nothing")).status);

        await Ok(server, HttpMethod.Delete, "/admin/indexes/delete/renamed");
        Assert.Equal(HttpStatusCode.BadRequest, (await fields("renamed")).status);

        // Each change landed in the config beside the executable, so a restart keeps it.
        var config = File.ReadAllText(server.ConfigPath);
        // The deleted index is gone from the file, not only from memory.
        Assert.DoesNotContain("renamed", config);
        server.Stop();
        // After a restart, the mapping and the reloaded Year column are still there; deleting the
        // mapping then brings Price back to its detected number type.
        server.Start();
        Assert.Contains("\"Price\",\"type\":\"string\"", (await fields("sales")).body);
        Assert.Contains("Year", (await fields("sales")).body);
        await Ok(server, HttpMethod.Delete, "/admin/indexes/mapping/sales");
        Assert.Contains("\"Price\",\"type\":\"number\"", (await fields("sales")).body);
    }

    [Fact]
    public async Task DatabaseIndexes_TestTheConnectionBeforeCreate()
    {
        // Without the variable the test throws and fails instead of being skipped.
        string connection = Environment.GetEnvironmentVariable("OBREVIK_TEST_POSTGRES") ?? throw new InvalidOperationException("run the tests with tests/run.sh");
        using var server = new ServerProcess(new { DataSources = Array.Empty<object>() }).Start();

        await Ok(server, HttpMethod.Post, "/admin/indexes/database/test", JsonSerializer.Serialize(new { type = "postgresql", connectionString = connection }));
        // The same connection pointed at a database that does not exist gives a 400 whose message
        // names that database.
        var refused = await Send(server, HttpMethod.Post, "/admin/indexes/database/test", JsonSerializer.Serialize(new { type = "postgresql", connectionString = connection.Replace("Database=obrevik_test", "Database=nosuch") }));
        Assert.Equal(HttpStatusCode.BadRequest, refused.status);
        Assert.Contains("nosuch", refused.body);

        // This anonymous object is reused below with a with expression, which copies it and
        // changes two members.
        var create = new { indexName = "one", databaseType = "postgresql", connectionString = connection, query = "SELECT 1 AS n" };
        await Ok(server, HttpMethod.Post, "/admin/indexes/create/database", JsonSerializer.Serialize(create));
        Assert.Contains("\"n\",\"type\":\"number\"", (await Send(server, HttpMethod.Post, "/fields", """{"type":"fields","index":"one"}""")).body);
        // Updating renames the index and swaps the query; the field types come from the new
        // query's result.
        await Ok(server, HttpMethod.Put, "/admin/indexes/update/database/one", JsonSerializer.Serialize(create with { indexName = "two", query = "SELECT 'a' AS s" }));
        Assert.Contains("\"s\",\"type\":\"string\"", (await Send(server, HttpMethod.Post, "/fields", """{"type":"fields","index":"two"}""")).body);
        // The config escapes the apostrophes, so they are unescaped before searching for the
        // stored query.
        Assert.Contains("SELECT \u0027a\u0027 AS s", File.ReadAllText(server.ConfigPath).Replace("\\u0027", "'"));
    }
}

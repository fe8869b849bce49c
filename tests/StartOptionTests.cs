/*
 * Starts the data server under different options and configurations, then checks what it does
 * through HTTP responses, files under the program data folder and captured output. Each test
 * builds a ServerProcess, writes any config or data files it needs, calls Start and then asserts.
 * The order matters because files the server reads at startup must exist before Start is called.
 * Helpers make a short-lived self-signed certificate, export it as a password-protected PFX, and
 * fetch the raw fields JSON of an index.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Obrevik.DataServer.Tests;

public class StartOptionTests
{
    /// <summary>
    /// Creates an RSA 2048 key and a self-signed CN=localhost certificate that is valid from one
    /// day ago to one day ahead, so it counts as currently valid while the test runs.
    /// </summary>
    static X509Certificate2 SelfSigned()
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
    }

    static string Pfx(ServerProcess server)
    {
        string path = Path.Combine(server.Root, "cert.pfx");
        // Writes the PFX into the server root with the same password that the HTTPS configs pass
        // as Certificate.Password.
        File.WriteAllBytes(path, SelfSigned().Export(X509ContentType.Pfx, "secret"));
        return path;
    }

    /// <summary>
    /// Returns the fields array as raw JSON text, so callers can search it with Assert.Contains
    /// without walking the JSON.
    /// </summary>
    static async Task<string> Fields(ServerProcess server, string index) =>
        (await server.PostForJson("/fields", $$"""{"type":"fields","index":"{{index}}"}""")).GetProperty("fields").GetRawText();

    [Fact]
    public async Task Service_FirstStartWritesTheSampleIndex()
    {
        // With --service and no prepared config, the server is expected to create a sample CSV and
        // a config that names sample-index. WaitUrl points at fixed port 9555, not at the
        // generated port.
        using var server = new ServerProcess { WaitUrl = "http://127.0.0.1:9555" }.Start("--service");

        Assert.True(File.Exists(Path.Combine(server.ProgramData, "data.csv")));
        Assert.Contains("sample-index", File.ReadAllText(Path.Combine(server.ProgramData, "obrevik-config.json")));
        Assert.Contains("\"type\":\"number\"", await Fields(server, "sample-index"));
        var members = await server.PostForJson("/members", """{"type":"members","index":"sample-index","field":{"uniqueName":"Region"}}""");
        // Region in the sample data must have exactly four distinct members.
        Assert.Equal(4, members.GetProperty("members").GetArrayLength());
        var select = await server.PostForJson("/select", """{"type":"select","index":"sample-index","query":{"aggs":{"values":[{"field":{"uniqueName":"Units"},"func":"sum"}]}}}""");
        // Only a positive Units sum is checked, so the assert does not depend on the exact sample
        // figures.
        Assert.True(select.GetProperty("aggs")[0].GetProperty("values").GetProperty("Units").GetProperty("sum").GetDouble() > 0);
    }

    [Fact]
    public async Task Https_ServesAPfxCertificate()
    {
        using var server = new ServerProcess { Scheme = "https" };
        // The config must be written before Start because HTTPS is set up from it at startup. Pfx
        // uses the server only for its Root folder.
        server.WriteConfig(new { HTTPS = new { Enabled = true, Certificate = new { Path = Pfx(server), Password = "secret" } } });
        server.Start();
        Assert.Contains("URL: https://", await server.Http.GetStringAsync("/"));
    }

    [Fact]
    public async Task Https_ServesAPemCertificateWithItsKey()
    {
        using var server = new ServerProcess { Scheme = "https" };
        var certificate = SelfSigned();
        string cert = server.WriteFile("cert.pem", certificate.ExportCertificatePem());
        // In the PEM case the private key is a separate PKCS#8 file, named through KeyPath, and no
        // password is given.
        string key = server.WriteFile("key.pem", certificate.GetRSAPrivateKey().ExportPkcs8PrivateKeyPem());
        server.WriteConfig(new { HTTPS = new { Enabled = true, Certificate = new { Path = cert, KeyPath = key } } });
        server.Start();
        Assert.Contains("URL: https://", await server.Http.GetStringAsync("/"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("custom.json")]
    public async Task PendingConfig_ReplacesTheConfigAtTheNextStart(string settings)
    {
        using var server = new ServerProcess();
        // When settings is null, the default config name is used and no -s option is passed. With
        // custom.json the file sits in AppDir and is chosen by -s, so both paths must apply the
        // pending file.
        string configPath = Path.Combine(server.AppDir, settings ?? "obrevik-config.json");
        File.WriteAllText(configPath, "{\"DataSources\":[]}");
        string data = server.WriteFile("pending.json", """[{"Item":"a","Qty":1}]""");
        string pending = JsonSerializer.Serialize(new { DataSources = new[] { new { Type = "json", Indexes = new { pending = new { Path = data } } } } });
        Directory.CreateDirectory(server.ProgramData);
        // The pending config goes into ProgramData before Start. The asserts below expect it to
        // replace the active config and then be deleted, with the old content kept as the only
        // file under configs.
        File.WriteAllText(Path.Combine(server.ProgramData, "obrevik-config.temp.json"), pending);
        server.Start(settings == null ? [] : ["-s", settings]);

        Assert.Contains("Qty", await Fields(server, "pending"));
        // Exact text equality shows that the pending content was written over the active config
        // unchanged.
        Assert.Equal(pending, File.ReadAllText(configPath));
        Assert.False(File.Exists(Path.Combine(server.ProgramData, "obrevik-config.temp.json")));
        // Single throws on zero or several files, so exactly one archived copy of the old config
        // must exist.
        Assert.Equal("{\"DataSources\":[]}", File.ReadAllText(Directory.GetFiles(Path.Combine(server.ProgramData, "configs")).Single()));
        // Admin changes are saved to the same settings file.
        Assert.Equal(HttpStatusCode.OK, (await server.Http.PutAsync("/admin/indexes/disable/pending", null)).StatusCode);
        // The disable is expected in configPath, which is the custom file when -s was used.
        Assert.Contains("disabled", File.ReadAllText(configPath));
    }

    [Fact]
    public async Task PendingConfigThatCannotStart_IsRolledBack()
    {
        // The active config has no data sources. The pending one enables HTTPS with a certificate
        // path that does not exist, so starting with it fails.
        using var server = new ServerProcess(new { DataSources = Array.Empty<object>() });
        Directory.CreateDirectory(server.ProgramData);
        File.WriteAllText(Path.Combine(server.ProgramData, "obrevik-config.temp.json"),
            JsonSerializer.Serialize(new { HTTPS = new { Enabled = true, Certificate = new { Path = "/no/such/cert.pfx" } } }));
        server.Start();

        // After the rollback the active config keeps its original text, and the server still
        // answers /admin to report the start error.
        Assert.Equal("{\"DataSources\":[]}", File.ReadAllText(server.ConfigPath));
        var info = JsonDocument.Parse(await server.Http.GetStringAsync("/admin")).RootElement;
        Assert.True(info.GetProperty("isErrorOccuredOnStart").GetBoolean());
        Assert.Contains("Https configuration failed", info.GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task ConfigValues_TakeEnvironmentVariables()
    {
        // Port is a placeholder that the server is expected to fill from the environment variable
        // named inside the braces.
        using var server = new ServerProcess("""{"Port":"${OBREVIK_TEST_PORT}"}""");
        server.Env["OBREVIK_TEST_PORT"] = server.Port.ToString();
        // The -p option names another free port, yet the index must show server.Port. The test
        // therefore passes only if the value substituted from the environment is the port in use.
        server.Start("-p", ServerProcess.FreePort().ToString());
        Assert.Contains($":{server.Port}", await server.Http.GetStringAsync("/"));
    }

    [Fact]
    public async Task LoggerMinLevelWarn_LeavesInfoLinesOut()
    {
        using var server = new ServerProcess(new { LoggerMinLevel = "Warn" }).Start();
        await server.PostJson("/fields", """{"type":"fields","index":"missing"}""");
        // A request for a missing index produces an error log entry. The half-second wait gives
        // the output and the log file time to receive it before they are read.
        await Task.Delay(500);

        // Output lines put the level and logger between pipes, so a pipe-delimited INFO from the
        // server's own namespace must be absent.
        Assert.DoesNotContain("|INFO|Obrevik.DataServer.", server.Output);
        Assert.Contains("|ERROR|Obrevik.DataServer.Middlewares.ErrorHandlingMiddleware|Index missing does not exist", server.Output);
        // The log file under ProgramData/logs must follow the same Warn threshold as the console
        // output.
        string log = File.ReadAllText(Path.Combine(server.ProgramData, "logs", "fmlog.log"));
        Assert.Contains("Index missing does not exist", log);
        Assert.DoesNotContain("|INFO|", log);
    }

    [Fact]
    public async Task Security_AddsHeadersCorsAndHsts()
    {
        using var server = new ServerProcess { Scheme = "https" };
        server.WriteConfig(new
        {
            HTTPS = new { Enabled = true, Certificate = new { Path = Pfx(server), Password = "secret" } },
            Security = new { Headers = new Dictionary<string, string> { ["X-Frame-Options"] = "DENY" }, CORS = new { AllowOrigin = "http://client.test" }, HSTS = new { MaxAge = 60000 } }
        });
        server.Start();

        var request = new HttpRequestMessage(HttpMethod.Get, "/");
        request.Headers.Host = "obrevik.test";
        var response = await server.Http.SendAsync(request);
        Assert.Equal("DENY", response.Headers.GetValues("X-Frame-Options").Single());
        // HSTS MaxAge 60000 must come out as max-age=60, so the config value is read in
        // milliseconds and turned into seconds: 60000 / 1000 = 60.
        Assert.Equal("max-age=60", response.Headers.GetValues("Strict-Transport-Security").Single());

        // A CORS preflight from the allowed origin must get 204 No Content and have that origin
        // echoed back.
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/fields");
        preflight.Headers.Add("Origin", "http://client.test");
        preflight.Headers.Add("Access-Control-Request-Method", "POST");
        var allowed = await server.Http.SendAsync(preflight);
        Assert.Equal(HttpStatusCode.NoContent, allowed.StatusCode);
        Assert.Equal("http://client.test", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
    }
}

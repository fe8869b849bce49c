using System.Net;
using System.Text.Json;
using MySqlConnector;
using Npgsql;

namespace Obrevik.DataServer.Tests;

/// <summary>A server with a JSON, a CSV and a malformed JSON index, shared by the data tests.</summary>
public sealed class DataServerFixture : IDisposable
{
    public ServerProcess Server { get; }

    public DataServerFixture()
    {
        Server = new ServerProcess();
        string sales = Server.WriteFile("sales.json", """
            [{"Country":"Canada","Category":"Bikes","Price":120,"Date":"2024-01-05"},
             {"Country":"Canada","Category":"Cars","Price":80,"Date":"2024-02-05"},
             {"Country":"France","Category":"Bikes","Price":160,"Date":"2024-03-05"},
             {"Country":"Spain","Category":"Cars","Price":40},
             {"Country":"Spain","Category":"Bikes","Price":null}]
            """);
        string orders = Server.WriteFile("orders.csv", "Name;Amount;Note;Code\n\"Ann;B\";1.234,5;\"say \"\"hi\"\"\";007\nCid;2,5;;1.234,5\nCid;3;x;007\n");
        string bad = Server.WriteFile("bad.json", "{\"not\":\"an array\"}");
        Server.WriteConfig(new
        {
            DataSources = new object[]
            {
                new { Type = "json", Indexes = new Dictionary<string, object> {
                    ["sales"] = new { Path = sales },
                    ["typed"] = new { Path = sales, Mapping = new { Price = new { Type = "string" } } },
                    ["bad"] = new { Path = bad } } },
                new { Type = "csv", Indexes = new Dictionary<string, object> {
                    ["orders"] = new { Path = orders, Delimiter = ";", DecimalSeparator = ",", ThousandsSeparator = ".", Mapping = new { Code = new { Type = "string" } } } } }
            }
        });
        Server.Start();
    }

    public void Dispose() => Server.Dispose();
}

public class DataApiTests : IClassFixture<DataServerFixture>
{
    readonly ServerProcess _server;

    public DataApiTests(DataServerFixture fixture) => _server = fixture.Server;

    static string Fields(JsonElement schema) =>
        string.Join(",", schema.GetProperty("fields").EnumerateArray().Select(f => $"{f.GetProperty("uniqueName")}:{f.GetProperty("type")}"));

    static string Members(JsonElement response) =>
        string.Join(",", response.GetProperty("members").EnumerateArray().Select(m => m.GetProperty("value").ToString()));

    /// <summary>Each aggregation as "keys => values", keys and values in JSON.</summary>
    static List<string> Aggs(JsonElement response) =>
        response.GetProperty("aggs").EnumerateArray()
            .Select(a => (a.TryGetProperty("keys", out var keys) ? keys.GetRawText() : "total") + " => " + a.GetProperty("values").GetRawText())
            .ToList();

    [Fact]
    public async Task JsonIndex_AnswersFieldsMembersAndSelect()
    {
        var fields = await _server.PostForJson("/fields", """{"type":"fields","index":"sales"}""");
        Assert.Equal("Country:string,Category:string,Price:number,Date:date", Fields(fields));
        Assert.Equal("""["sum","count","distinctcount","average","min","max"]""", fields.GetProperty("aggregations").GetProperty("number").GetRawText());

        Assert.Equal("Canada,France,Spain", Members(await _server.PostForJson("/members", """{"type":"members","index":"sales","field":{"uniqueName":"Country"}}""")));
        Assert.Equal("1704412800000,1707091200000,1709596800000", Members(await _server.PostForJson("/members", """{"type":"members","index":"sales","field":{"uniqueName":"Date"}}""")));

        var select = await _server.PostForJson("/select", """
            {"type":"select","index":"sales","query":{"aggs":{"by":{"rows":[{"uniqueName":"Country"}]},
             "values":[{"field":{"uniqueName":"Price"},"func":"sum"},{"field":{"uniqueName":"Price"},"func":"average"},{"field":{"uniqueName":"Date"},"func":"max"}]}}}
            """);
        var aggs = Aggs(select);
        Assert.Contains("""total => {"Price":{"sum":400,"average":100},"Date":{"max":1709596800000}}""", aggs);
        Assert.Contains("""{"Country":"Canada"} => {"Price":{"sum":200,"average":100},"Date":{"max":1707091200000}}""", aggs);
        Assert.Contains("""{"Country":"Spain"} => {"Price":{"sum":40,"average":40},"Date":{"max":null}}""", aggs);
        Assert.Equal(4, aggs.Count);
    }

    [Fact]
    public async Task CsvIndex_ReadsDelimiterQuotesAndSeparators()
    {
        Assert.Equal("Name:string,Amount:number,Note:string,Code:string", Fields(await _server.PostForJson("/fields", """{"type":"fields","index":"orders"}""")));
        // A field that the Mapping makes a string keeps the file's text.
        Assert.Equal("007,1.234,5", Members(await _server.PostForJson("/members", """{"type":"members","index":"orders","field":{"uniqueName":"Code"}}""")));
        Assert.Equal("Ann;B,Cid", Members(await _server.PostForJson("/members", """{"type":"members","index":"orders","field":{"uniqueName":"Name"}}""")));
        Assert.Equal("say \"hi\",x", Members(await _server.PostForJson("/members", """{"type":"members","index":"orders","field":{"uniqueName":"Note"}}""")));

        var aggs = Aggs(await _server.PostForJson("/select", """
            {"type":"select","index":"orders","query":{"aggs":{"by":{"rows":[{"uniqueName":"Name"}]},
             "values":[{"field":{"uniqueName":"Amount"},"func":"sum"},{"field":{"uniqueName":"Note"},"func":"count"}]}}}
            """));
        Assert.Contains("""{"Name":"Ann;B"} => {"Amount":{"sum":1234.5},"Note":{"count":1}}""", aggs);
        Assert.Contains("""{"Name":"Cid"} => {"Amount":{"sum":5.5},"Note":{"count":1}}""", aggs);
    }

    [Fact]
    public async Task Select_GroupsRowsAndColsWithSubtotalsAndGrandTotal()
    {
        var aggs = Aggs(await _server.PostForJson("/select", """
            {"type":"select","index":"sales","query":{"aggs":{"by":{"rows":[{"uniqueName":"Country"}],"cols":[{"uniqueName":"Category"}]},
             "values":[{"field":{"uniqueName":"Price"},"func":"sum"},{"field":{"uniqueName":"Category"},"func":"distinctcount"}]}}}
            """));
        Assert.Equal(new[]
        {
            """total => {"Price":{"sum":400},"Category":{"distinctcount":2}}""",
            """{"Category":"Bikes"} => {"Price":{"sum":280},"Category":{"distinctcount":1}}""",
            """{"Category":"Cars"} => {"Price":{"sum":120},"Category":{"distinctcount":1}}""",
            """{"Country":"Canada"} => {"Price":{"sum":200},"Category":{"distinctcount":2}}""",
            """{"Country":"France"} => {"Price":{"sum":160},"Category":{"distinctcount":1}}""",
            """{"Country":"Spain"} => {"Price":{"sum":40},"Category":{"distinctcount":2}}""",
            """{"Country":"Canada","Category":"Bikes"} => {"Price":{"sum":120},"Category":{"distinctcount":1}}""",
            """{"Country":"Canada","Category":"Cars"} => {"Price":{"sum":80},"Category":{"distinctcount":1}}""",
            """{"Country":"France","Category":"Bikes"} => {"Price":{"sum":160},"Category":{"distinctcount":1}}""",
            """{"Country":"Spain","Category":"Cars"} => {"Price":{"sum":40},"Category":{"distinctcount":1}}""",
            """{"Country":"Spain","Category":"Bikes"} => {"Price":{"sum":0},"Category":{"distinctcount":1}}"""
        }.OrderBy(a => a), aggs.OrderBy(a => a));
    }

    [Fact]
    public async Task Filters_IncludeAndExcludeAllApply()
    {
        var aggs = Aggs(await _server.PostForJson("/select", """
            {"type":"select","index":"sales","query":{"aggs":{"values":[{"field":{"uniqueName":"Price"},"func":"sum"}]},
             "filter":[{"field":{"uniqueName":"Country"},"include":[{"member":"Canada"},{"member":"Spain"}]},
                       {"field":{"uniqueName":"Price"},"exclude":[{"member":80}]}]}}
            """));
        Assert.Equal(new[] { """total => {"Price":{"sum":160}}""" }, aggs);
    }

    [Fact]
    public async Task Mapping_TurnsNumberFieldIntoString()
    {
        Assert.Equal("Country:string,Category:string,Price:string,Date:date", Fields(await _server.PostForJson("/fields", """{"type":"fields","index":"typed"}""")));
        Assert.Equal("120,160,40,80", Members(await _server.PostForJson("/members", """{"type":"members","index":"typed","field":{"uniqueName":"Price"}}""")));
        var sum = await _server.PostJson("/select", """{"type":"select","index":"typed","query":{"aggs":{"values":[{"field":{"uniqueName":"Price"},"func":"sum"}]}}}""");
        Assert.Equal(HttpStatusCode.BadRequest, sum.StatusCode);
    }

    [Fact]
    public async Task FailedLoadAtStart_SetsTheIndexError()
    {
        var bad = JsonDocument.Parse(await _server.Http.GetStringAsync("/admin/indexes/bad")).RootElement;
        Assert.Contains("wrong format", bad.GetProperty("errorMessage").GetString());
        Assert.StartsWith("https://", bad.GetProperty("errorMessageLink").GetString());
    }

    [Theory]
    [InlineData("""{"type":"fields","index":"bad"}""", HttpStatusCode.InternalServerError, "wrong format")]
    [InlineData("""{"type":"fields","index":"missing"}""", HttpStatusCode.BadRequest, "missing")]
    [InlineData("""{"type":"members","index":"sales","field":{"uniqueName":"Nope"}}""", HttpStatusCode.BadRequest, "Nope")]
    [InlineData("""{"type":"select","index":"sales","query":{"aggs":{"values":[{"field":{"uniqueName":"Country"},"func":"sum"}]}}}""", HttpStatusCode.BadRequest, "sum")]
    [InlineData("""{"type":"select","index":"sales","query":{"aggs":{"values":[{"field":{"uniqueName":"Price"},"func":"median"}]}}}""", HttpStatusCode.BadRequest, "median")]
    public async Task BadRequests_AnswerWithAMessageNamingTheCause(string request, HttpStatusCode status, string named)
    {
        string url = "/" + JsonDocument.Parse(request).RootElement.GetProperty("type").GetString();
        var response = await _server.PostJson(url, request);
        Assert.Equal(status, response.StatusCode);
        Assert.Contains(named, await response.Content.ReadAsStringAsync());
    }
}

public class DatabaseIndexTests
{
    [Theory]
    [InlineData("mysql", "OBREVIK_TEST_MYSQL")]
    [InlineData("postgresql", "OBREVIK_TEST_POSTGRES")]
    public async Task DatabaseIndex_AnswersFieldsMembersAndSelect(string databaseType, string setting)
    {
        string connection = Environment.GetEnvironmentVariable(setting) ?? throw new InvalidOperationException($"{setting} is not set: run the tests with tests/run.sh");
        await using (System.Data.Common.DbConnection db = databaseType == "mysql" ? new MySqlConnection(connection) : new NpgsqlConnection(connection))
        {
            await db.OpenAsync();
            var command = db.CreateCommand();
            command.CommandText = """
                DROP TABLE IF EXISTS stock;
                CREATE TABLE stock (item VARCHAR(20), qty INT, price DECIMAL(6,2), arrived DATE);
                INSERT INTO stock VALUES ('bolt', 10, 0.25, '2024-01-05'), ('nut', 5, 0.1, '2024-02-05'), ('bolt', 2, 0.25, NULL);
                """;
            await command.ExecuteNonQueryAsync();
        }
        using var server = new ServerProcess(new
        {
            DataSources = new[] { new { Type = "database", DatabaseType = databaseType, ConnectionString = connection,
                Indexes = new { stock = new { Query = "SELECT item, qty, price, arrived FROM stock" } } } }
        }).Start();

        var fields = await server.PostForJson("/fields", """{"type":"fields","index":"stock"}""");
        Assert.Equal("item:string,qty:number,price:number,arrived:date",
            string.Join(",", fields.GetProperty("fields").EnumerateArray().Select(f => $"{f.GetProperty("uniqueName")}:{f.GetProperty("type")}")));
        var members = await server.PostForJson("/members", """{"type":"members","index":"stock","field":{"uniqueName":"arrived"}}""");
        Assert.Equal("[{\"value\":1704412800000},{\"value\":1707091200000}]", members.GetProperty("members").GetRawText());
        var select = await server.PostForJson("/select", """{"type":"select","index":"stock","query":{"aggs":{"by":{"rows":[{"uniqueName":"item"}]},"values":[{"field":{"uniqueName":"qty"},"func":"sum"}]}}}""");
        Assert.Contains("""{"keys":{"item":"bolt"},"values":{"qty":{"sum":12}}}""", select.GetProperty("aggs").GetRawText());
    }
}

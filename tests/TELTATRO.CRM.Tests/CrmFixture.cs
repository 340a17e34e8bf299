using Bunit;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Npgsql;
using TELTATRO.CRM.Example;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.StandIns.Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATRO.CRM.Tests;

/// <summary>
/// A fresh database (crm_test on the PostgreSQL that .ci/run or `start.sh db` starts; CRM_TEST_PG
/// overrides the server) and the stand-in server on a free port of 127.0.0.1.
/// </summary>
public sealed class CrmFixture : IAsyncLifetime
{
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Without CRM_TEST_PG the default server is used; the database name is appended to it.
    /// </summary>
    private static readonly string Server = Environment.GetEnvironmentVariable("CRM_TEST_PG") ?? "Host=127.0.0.1;Port=55432;Username=postgres";
    public string ConnectionString { get; } = Server + ";Database=crm_test";
    public string ServerUrl { get; private set; } = "";
    public const string ApiKey = "test-key";
    public NpgsqlDataSource DataSource { get; private set; } = null!;
    private WebApplication _server = null!;

    public async Task InitializeAsync()
    {
        // The admin connection goes to the postgres database because crm_test can't be dropped
        // from inside itself; FORCE ends sessions still open on it, so a run that stopped halfway
        // doesn't block the next.
        await using (var admin = NpgsqlDataSource.Create(Server + ";Database=postgres"))
        {
            await admin.CreateCommand("DROP DATABASE IF EXISTS crm_test WITH (FORCE)").ExecuteNonQueryAsync();
            await admin.CreateCommand("CREATE DATABASE crm_test").ExecuteNonQueryAsync();
        }
        DataSource = NpgsqlDataSource.Create(ConnectionString);
        // Both schema files run before the server starts; the sample data comes later, from each
        // test's Reset.
        await RunFile("stubs/stand-ins.sql");
        await RunFile("TELTATRO.CRM.Infrastructure/schema.sql");
        // Port 0 lets the system pick a free port; these arguments become configuration, giving
        // the server the test database and the key its cron routes then require.
        _server = StandInServer.Build(new[] { "--urls", "http://127.0.0.1:0", "--ConnectionStrings:Crm=" + ConnectionString, "--AGENTS_API_KEY=" + ApiKey });
        await _server.StartAsync();
        // Read after StartAsync, this holds the bound address with the chosen port.
        ServerUrl = _server.Urls.First();
        // What the cron-jobs page reads, as the start command sets it for the example.
        Environment.SetEnvironmentVariable("CRON_SERVICE_URL", ServerUrl);
        // Both values stay set for the whole test process.
        Environment.SetEnvironmentVariable("AGENTS_API_KEY", ApiKey);
    }

    public async Task DisposeAsync()
    {
        await _server.StopAsync();
        await DataSource.DisposeAsync();
    }

    /// <summary>
    /// Back to the sample data alone.
    /// </summary>
    public void Reset() => RunFile("stubs/sample-data.sql").GetAwaiter().GetResult();

    /// <summary>
    /// The whole file runs as one command; paths are relative to the solution folder.
    /// </summary>
    public Task RunFile(string path) => DataSource.CreateCommand(File.ReadAllText(Path.Combine(Root, path))).ExecuteNonQueryAsync();

    public IConfiguration Config(Dictionary<string, string?>? more = null) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Crm"] = ConnectionString,
            ["StandIns:ServerUrl"] = ServerUrl,
            ["CrmApi:BaseUrl"] = ServerUrl,
            ["NoteStream:BaseUrl"] = ServerUrl,
            ["Agents:BaseUrl"] = ServerUrl,
            ["SignIn:UserName"] = "jdoe",
        })
        .AddInMemoryCollection(more ?? new())
        .Build();

    /// <summary>
    /// Walks up from the test binaries until a folder holds TELTATRO.CRM.sln; if none does, dir
    /// becomes null past the file system root and the loop throws.
    /// </summary>
    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "TELTATRO.CRM.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>
/// The name ties this to [Collection("crm")], so every CrmTest class shares one fixture instance
/// with its database and server.
/// </summary>
[CollectionDefinition("crm")]
public class CrmCollection : ICollectionFixture<CrmFixture> { }

/// <summary>
/// A bUnit context wired as the example wires the host, on the sample data.
/// </summary>
[Collection("crm")]
public abstract class CrmTest : BunitContext
{
    protected readonly CrmFixture Fixture;

    /// <summary>
    /// xUnit builds a new instance for each test, so Reset reloads the sample data before every
    /// test; the wait timeout is static and applies to every context.
    /// </summary>
    protected CrmTest(CrmFixture fixture)
    {
        Fixture = fixture;
        fixture.Reset();
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        ExampleHost.AddServices(Services, fixture.Config());
    }

    // Each waits until the page has handled the event, the awaited work of its handler included.
    protected static Task Click(AngleSharp.Dom.IElement e) => e.ClickAsync(new MouseEventArgs());
    /// <summary>
    /// Change raises the change event that selects, checkboxes and change-bound inputs handle;
    /// Input raises the input event that search as you type listens to.
    /// </summary>
    protected static Task Change(AngleSharp.Dom.IElement e, object value) => e.ChangeAsync(new ChangeEventArgs { Value = value });
    protected static Task Input(AngleSharp.Dom.IElement e, string value) => e.InputAsync(new ChangeEventArgs { Value = value });

    /// <summary>
    /// Takes the first button whose trimmed text is exactly the given one; no match throws.
    /// </summary>
    protected static AngleSharp.Dom.IElement Button<T>(IRenderedComponent<T> cut, string text) where T : IComponent
        => cut.FindAll("button").First(b => b.TextContent.Trim() == text);

    /// <summary>
    /// Reads through the same repository registration the pages use, so tests see what the pages
    /// stored; Result blocks until the repository is ready.
    /// </summary>
    protected IEntityRepository<TEntity, Guid> Repo<TEntity>() where TEntity : TELTATRO.Data.Core.PersistableEntityMinimal
        => Services.GetRequiredService<IEntityRepositoryCache<TEntity, Guid>>().GetRepositoryForTenant("ARM").Result;

    /// <summary>
    /// Exactly one body row on the whole page must contain the text, else Single throws.
    /// </summary>
    protected static AngleSharp.Dom.IElement Row<T>(IRenderedComponent<T> cut, string text) where T : IComponent
        => cut.FindAll("tbody tr").Single(r => r.TextContent.Contains(text));
}

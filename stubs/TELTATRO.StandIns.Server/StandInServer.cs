// The stand-in server: plays the CRM backend (commands) and the services the pages call over
// HTTP, all on the shared entities of stubs/stand-ins.sql. Not the real services.
using System.Text.Json;
using Npgsql;
using TELTATRO.CRM.Core.Domain;

namespace TELTATRO.StandIns.Server;

public static class StandInServer
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// The server with every route; settings: ConnectionStrings:Crm, AGENTS_API_KEY (when set, the
    /// cron routes want it in X-API-Key).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton(_ => NpgsqlDataSource.Create(builder.Configuration.GetConnectionString("Crm")!));
        builder.Services.AddSingleton<CrmBackend>();
        var app = builder.Build();

        var commandTypes = typeof(Command).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command))).ToDictionary(t => t.Name);
        app.MapPost("/commands/{tenant}/{type}", async (string tenant, string type, HttpRequest request, CrmBackend backend) =>
        {
            if (!commandTypes.TryGetValue(type, out var commandType)) return Results.NotFound($"Unknown command {type}");
            var command = (Command)(await JsonSerializer.DeserializeAsync(request.Body, commandType, JsonSerializerOptions.Web))!;
            var error = await backend.Apply(tenant, command);
            return error == null ? Results.Ok() : Results.NotFound(error);
        });
        CrmApi.Map(app);
        CronService.Map(app);
        NoteStreamService.Map(app);
        AgentsService.Map(app);
        return app;
    }
}

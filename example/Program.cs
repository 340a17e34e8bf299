/*
 * Starts the example Blazor Server host and registers what the shared UI library's pages resolve.
 * Main configures services through AddServices, builds the app, then adds the middleware and
 * endpoints in order. AddServices reads connection and base-URL settings from configuration and
 * wires the database source, the repositories, the CRM API client and the HTTP clients for the
 * agent, note-stream and dispatcher services.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Npgsql;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CRM.Example.Components;
using TELTATRO.Agents.Client;
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.CRM.Infrastructure.Voice;
using TELTATRO.CRM.UI.Components.Api;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.StandIns.SignIn;

namespace TELTATRO.CRM.Example;

public static class ExampleHost
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The library's and the framework's files (_content/, _framework/) in every environment.
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        AddServices(builder.Services, builder.Configuration);

        var app = builder.Build();
        app.UseStaticFiles();
        app.UseAntiforgery();
        app.MapStaticAssets();
        // The extra assembly is the UI library's, so its routable pages are found alongside this
        // app's own.
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(typeof(TELTATRO.CRM.UI.Components.Pages.Campaigns).Assembly);
        app.Run();
    }

    /// <summary>
    /// What the library's pages need; the tests call it too. Settings: ConnectionStrings:Crm,
    /// StandIns:ServerUrl (the stand-in server), CrmApi (CrmApiClientOptions), NoteStream:BaseUrl,
    /// Agents:BaseUrl and SignIn:UserName (the sign-in stand-in). The cron-jobs page reads
    /// CRON_SERVICE_URL and AGENTS_API_KEY from the environment.
    /// </summary>
    public static void AddServices(IServiceCollection services, IConfiguration config)
    {
        // The factory runs on first resolve, so the connection string is read then, not at
        // startup.
        services.AddSingleton(_ => NpgsqlDataSource.Create(config.GetConnectionString("Crm")!));
        services.AddSingleton(typeof(IEntityRepositoryCache<,>), typeof(EntityRepositoryCache<,>));
        services.AddSingleton<DefinedListRepository>();
        // Scoped, so each Blazor circuit gets its own provider built from the sign-in settings.
        services.AddScoped<AuthenticationStateProvider>(_ => new SettingsUserAuthenticationStateProvider(config));
        services.AddScoped<SchedulingPreferencesRepository>();
        services.AddCrmApiClient(o => config.GetSection("CrmApi").Bind(o));
        services.AddSingleton<VoiceProfileRepository>();
        services.AddSingleton<VoiceProfileAmendmentCommands>();
        services.AddSingleton<IChatMarkdownRenderer, ChatMarkdownRenderer>();
        Uri BaseUrl(string key) => new(config[key]!.TrimEnd('/') + "/");
        // Read once here and shared by the three typed clients below; the other two base URLs are
        // read inside their configure lambdas, when those clients are created.
        var agents = BaseUrl("Agents:BaseUrl");
        services.AddHttpClient<VoiceRewriteRunner>(http => http.BaseAddress = agents);
        services.AddHttpClient<VoiceCoachRunner>(http => http.BaseAddress = agents);
        services.AddHttpClient<VoiceUpdateReviewRunner>(http => http.BaseAddress = agents);
        // A named client rather than a typed one, so consumers ask IHttpClientFactory for it by
        // this exact name.
        services.AddHttpClient("NoteStreamDirectClient", http => http.BaseAddress = BaseUrl("NoteStream:BaseUrl"));
        services.AddHttpClient<IMessageDispatcher, HttpMessageDispatcher>(http => http.BaseAddress = BaseUrl("StandIns:ServerUrl"));
    }
}

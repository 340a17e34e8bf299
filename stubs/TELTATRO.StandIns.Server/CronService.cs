// Stand-in for the cron service: the job catalog of stubs/cron-jobs.json, and a trigger that does
// the job's plain work on the shared entities and writes a SystemLog row. Not the real scheduler.
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Text.Json;
using System.Text.Json.Nodes;
using Cronos;
using TELTATRO.CRM.Core.Model;

namespace TELTATRO.StandIns.Server;

public static class CronService
{
    private const string Tenant = "ARM";

    public static void Map(WebApplication app)
    {
        var cron = app.MapGroup("/cron");
        var key = app.Configuration["AGENTS_API_KEY"];
        if (!string.IsNullOrEmpty(key))
            cron.AddEndpointFilter(async (context, next) =>
                context.HttpContext.Request.Headers["X-API-Key"] == key ? await next(context) : Results.Unauthorized());

        cron.MapGet("/status", () =>
        {
            var jobs = Catalog();
            foreach (var job in jobs.Cast<JsonObject>())
            {
                var zone = TimeZoneInfo.FindSystemTimeZoneById((string)job["schedulerTimezone"]!);
                job["nextRunAt"] = CronExpression.Parse((string)job["schedule"]!).GetNextOccurrence(DateTimeOffset.UtcNow, zone)?.ToString("O");
            }
            return Results.Json(jobs);
        });

        cron.MapPost("/{job}/trigger", async (string job, CrmBackend b) =>
        {
            if (!Catalog().Any(j => (string)j!["job_name"]! == job)) return Results.NotFound($"Unknown job {job}");
            var watch = Stopwatch.StartNew();
            string status = "success", output;
            try { output = JsonSerializer.Serialize(await Work(job, b)); }
            catch (Exception ex) { (status, output) = ("error", JsonSerializer.Serialize(new { error = ex.Message, trigger = "manual" })); }
            var log = new SystemLog { _id = Guid.NewGuid(), JobName = job, Status = status, DurationMs = (int)watch.ElapsedMilliseconds, CreatedAt = DateTime.UtcNow, OutputSummary = output };
            await b.Repo<SystemLog>(Tenant).Create(log);
            return Results.Ok(log);
        });
    }

    private static JsonArray Catalog() => JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cron-jobs.json")))!.AsArray();

    private static async Task<object> Work(string job, CrmBackend b)
    {
        var sequences = b.Repo<SequenceInstance>(Tenant);
        var active = (await sequences.GetAll()).Where(s => s.IsActive).ToList();
        var companies = (await b.Repo<OrganizationAccount>(Tenant).GetAll()).Where(c => c.AccountStatus != "Archived").ToList();
        switch (job)
        {
            case "next_actions":
            {
                var waiting = active.Where(s => s.StepStatus is "PendingDraft" or "FollowUpDue").ToList();
                var opps = (await b.Repo<OpportunityRecord>(Tenant).GetAll()).ToDictionary(o => o._id);
                foreach (var s in waiting)
                    await b.Repo<ActivityEvent>(Tenant).Create(new ActivityEvent
                    {
                        _id = Guid.NewGuid(), EventType = "ActionQueued", CreatedBy = "next_actions", DateCreated = DateTime.UtcNow,
                        Summary = $"Next action queued: {s.TemplateName} step {s.CurrentStep}", Detail = s.StepStatus,
                        OpportunityAggregateID = s.OpportunityAggregateID, CompanyAggregateID = opps.GetValueOrDefault(s.OpportunityAggregateID)?.CompanyAggregateID,
                    });
                return new { sequences_checked = active.Count, actions_queued = waiting.Count, trigger = "manual" };
            }
            case "daily_digest":
            {
                var since = DateTime.UtcNow.AddDays(-1);
                return new
                {
                    companies = companies.Count,
                    open_opportunities = (await b.Repo<OpportunityRecord>(Tenant).GetAll()).Count(o => !o.IsArchived),
                    active_sequences = active.Count,
                    events_last_24h = (await b.Repo<ActivityEvent>(Tenant).GetAll()).Count(e => e.DateCreated >= since),
                    trigger = "manual",
                };
            }
            case "follow_up_check":
            {
                var due = active.Where(s => s.StepStatus == "WaitingForReply" && s.DateCreated < DateTime.UtcNow.AddDays(-3)).ToList();
                foreach (var s in due)
                {
                    s.StepStatus = "FollowUpDue";
                    await sequences.Update(s);
                }
                return new { sequences_checked = active.Count, follow_ups_due = due.Count, trigger = "manual" };
            }
            case "daily_research_sweep":
                return new
                {
                    companies_checked = companies.Count,
                    missing_scores = companies.Count(c => c.WorkstreamScore == null && c.B380Score == null),
                    trigger = "manual",
                };
            default: // stale_lead_reeval
            {
                var since = DateTime.UtcNow.AddDays(-30);
                var recent = (await b.Repo<ActivityEvent>(Tenant).GetAll()).Where(e => e.DateCreated >= since).Select(e => e.CompanyAggregateID).ToHashSet();
                var leads = companies.Where(c => c.AccountStatus == "Lead").ToList();
                return new { leads_checked = leads.Count, stale_leads = leads.Count(c => !recent.Contains(c._id)), trigger = "manual" };
            }
        }
    }
}

using System.Net.Http;
using System.Text.Json;
using System.Web;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using TELTATRO.CRM.Core.Model;
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.Data.Core.Repositories;

namespace TELTATRO.CRM.UI.Components.Pages;

/// <summary>
/// Admin UI page that lists every registered background job, shows its
/// schedule label + next-run + last-result, and offers a "Run now" button.
/// Fetches the job catalog from the cron service
/// (<c>CRON_SERVICE_URL</c>) and joins in the latest run from the
/// persistent system_log table.
///
/// Times are displayed in the current user's preferred time zone (Settings
/// page). The cron expressions are written in the cron-service's configured
/// timezone; we convert each scheduled time over to the user's zone before
/// rendering so admins see the actual local wall-clock used by the jobs.
/// Past-event times (lastRunAt) are simple absolute timestamps, converted
/// the same way.
/// </summary>
[Route("/cron-jobs")]
public class CronJobs : ComponentBase
{
    [Inject] SchedulingPreferencesRepository SchedRepo { get; set; } = default!;
    [Inject] NavigationManager Navigation { get; set; } = default!;
    [Inject] IHttpClientFactory HttpClientFactory { get; set; } = default!;
    [Inject] IEntityRepositoryCache<SystemLog, Guid> LogRepoCache { get; set; } = default!;

    private List<JobRow>? Rows;
    private bool IsLoading;
    private string? LoadError;
    private string? _runningJob;

    /// <summary>Resolved time zone for display. Defaults to UTC if the
    /// auth context isn't available yet or the lookup fails.</summary>
    private TimeZoneInfo _displayTz = TimeZoneInfo.Utc;
    /// <summary>
    /// This must always name the same zone as _displayTz, because abbreviations are looked up by
    /// this id.
    /// </summary>
    private string _displayTzId = "UTC";

    /// <summary>Output DTO for one row of the table.</summary>
    private class JobRow
    {
        public string JobName { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string HumanSchedule { get; set; } = "";
        public DateTime? NextRun { get; set; }
        public DateTime? LastRun { get; set; }
        public string? LastStatus { get; set; }
        public int? LastDurationMs { get; set; }
        /// <summary>Short, human-readable summary of the last run's output.</summary>
        public string HeadlineSummary { get; set; } = "";
        /// <summary>Pretty-printed key/value HTML table of the full output_summary.</summary>
        public string PrettyHtml { get; set; } = "";
        public List<Prereq> Prerequisites { get; set; } = new();
    }

    private class Prereq
    {
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "scheduled"; // "chained" or "scheduled"
        public string Title { get; set; } = "";
    }

    private const string PageStyles = """
<style>
    /* Table layout: percentage widths so the Result column gets the room it needs. */
    .cron-table { table-layout: fixed; width: 100%; }
    .cron-table th, .cron-table td { vertical-align: top; }
    .cron-table th { font-size: 12px; color: #6c757d; text-transform: uppercase; letter-spacing: 0.04em; }

    /* Result cell — anchor for the hover popover. */
    .result-cell { position: relative; }
    .result-headline { font-size: 0.85rem; color: #444; line-height: 1.35; word-break: break-word; }

    /* Popover. Shown on cell hover; sized so the full pretty JSON is legible. */
    .result-popover {
        position: absolute; top: 100%; left: 0; margin-top: 4px;
        display: none; z-index: 1000;
        min-width: 480px; max-width: 720px; max-height: 480px;
        overflow: auto;
        background: #fff; color: #222;
        border: 1px solid #d0d7de; border-radius: 6px;
        box-shadow: 0 8px 24px rgba(0, 0, 0, 0.18);
        padding: 12px 14px;
        font-size: 12.5px; line-height: 1.5;
    }
    .result-cell:hover .result-popover { display: block; }
    .result-popover .pop-title {
        font-weight: 600; color: #495057; margin-bottom: 8px;
        padding-bottom: 6px; border-bottom: 1px solid #eef0f2;
    }
    .result-popover .kv { display: grid; grid-template-columns: 200px 1fr; gap: 4px 12px; align-items: start; }
    .result-popover .k { color: #6c757d; }
    .result-popover .v { color: #1e2a32; word-break: break-word; }
    .result-popover .v.null { color: #98a2b3; font-style: italic; }
    .result-popover .v.bool-true { color: #198754; }
    .result-popover .v.bool-false { color: #dc3545; }
    .result-popover .group { margin-top: 6px; padding-top: 6px; border-top: 1px dashed #eef0f2; }
    .result-popover .nested { margin-left: 12px; }
    .result-popover .arr-item { padding: 2px 0; }

    /* Hint that the cell is interactive. */
    .result-cell .has-popover { cursor: help; border-bottom: 1px dotted #adb5bd; }

    /* Prerequisites */
    .prereqs { margin-top: 4px; font-size: 0.8rem; color: #555; }
    .prereqs .prereq-label { font-weight: 600; color: #6c757d; margin-right: 4px; }
    .prereqs .prereq-pill {
        display: inline-block; padding: 1px 8px; margin: 1px 3px 1px 0;
        border-radius: 999px; background: #f1f3f5; color: #1f2d3d;
        font-size: 0.78rem; line-height: 1.5;
    }
    .prereqs .prereq-pill.chained { background: #e7f1ff; color: #084298; border: 1px solid #cfe2ff; }
    .prereqs .prereq-pill.scheduled { background: #f5f5f5; color: #495057; border: 1px solid #e0e0e0; }
    .prereqs .prereq-pill .kind-tag { font-size: 0.7rem; opacity: 0.75; margin-left: 4px; }
</style>

""";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals. The diff matches frames by them, so repeating the
        // same numbers on each loop pass is expected, but they must never be computed at run time.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "TELTATRO CRM — Cron Jobs")));
        builder.CloseComponent();
        builder.AddMarkupContent(4, PageStyles);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "container-fluid px-4 py-3");

        // Header: title, time-zone hint and refresh button.
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "d-flex justify-content-between align-items-center mb-3");
        builder.OpenElement(9, "div");
        builder.AddMarkupContent(10, "<h4 class=\"mb-0\">Scheduled Jobs</h4>");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "small text-muted");
        builder.AddMarkupContent(13, "Background tasks running on the CrewAI scheduler. Hover the result for full details.\n                Times shown in ");
        builder.OpenElement(14, "strong");
        builder.AddContent(15, CurrentTzAbbrev);
        builder.CloseElement();
        builder.AddContent(16, " (");
        builder.AddContent(17, _displayTzId);
        builder.AddMarkupContent(18, ") — change in Settings.");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        // The button is disabled while IsLoading is set, which stops repeated clicks during a
        // refresh.
        builder.AddAttribute(23, "disabled", IsLoading);
        builder.AddContent(24, IsLoading ? "Refreshing…" : "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        if (LoadError != null)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "alert alert-danger small");
            builder.AddContent(27, LoadError);
            builder.CloseElement();
        }

        // Rows is null only until the first Load completes.
        if (Rows == null)
        {
            builder.AddMarkupContent(28, "<div class=\"text-muted\">Loading…</div>");
        }
        else if (Rows.Count == 0)
        {
            builder.AddMarkupContent(29, "<div class=\"text-muted\">No jobs registered.</div>");
        }
        else
        {
            builder.OpenElement(30, "table");
            builder.AddAttribute(31, "class", "table table-sm align-middle cron-table");
            builder.AddMarkupContent(32,
                "<colgroup><col style=\"width:22%\"><col style=\"width:17%\"><col style=\"width:11%\">" +
                "<col style=\"width:34%\"><col style=\"width:8%\"><col style=\"width:8%\"></colgroup>");
            builder.AddMarkupContent(33,
                "<thead><tr><th>Job</th><th>When it runs</th><th>Last run</th>" +
                "<th>Result</th><th>Next run</th><th></th></tr></thead>");
            builder.OpenElement(34, "tbody");
            foreach (var row in Rows)
            {
                builder.OpenElement(35, "tr");
                // Status is compared case-sensitively. Any value other than "success" or "error"
                // shows a dash.
                builder.AddAttribute(36, "class", row.LastStatus == "error" ? "table-danger" : "");

                // Job: title, description, internal name and prerequisites.
                builder.OpenElement(37, "td");
                builder.OpenElement(38, "div");
                builder.OpenElement(39, "strong");
                builder.AddContent(40, row.Title);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "small text-muted");
                builder.AddContent(44, row.Description);
                builder.CloseElement();
                builder.OpenElement(46, "code");
                builder.AddAttribute(47, "class", "small text-muted");
                builder.AddContent(48, row.JobName);
                builder.CloseElement();
                if (row.Prerequisites.Count > 0)
                {
                    builder.OpenElement(49, "div");
                    builder.AddAttribute(50, "class", "prereqs");
                    builder.AddMarkupContent(51, "<span class=\"prereq-label\">Runs after:</span>");
                    foreach (var p in row.Prerequisites)
                    {
                        // Any kind other than "chained", including a missing one, is styled as
                        // scheduled.
                        var chained = p.Kind == "chained";
                        builder.OpenElement(52, "span");
                        builder.AddAttribute(53, "class", "prereq-pill " + (chained ? "chained" : "scheduled"));
                        builder.AddAttribute(54, "title", chained
                            ? "Invoked by this job before its main work"
                            : "Scheduled to run shortly before this job");
                        builder.AddContent(55, p.Title);
                        builder.AddMarkupContent(56, " ");
                        builder.OpenElement(57, "span");
                        builder.AddAttribute(58, "class", "kind-tag");
                        builder.AddContent(59, chained ? "chained" : "scheduled");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();

                // When it runs.
                builder.OpenElement(61, "td");
                builder.AddAttribute(62, "class", "small");
                builder.AddContent(63, row.HumanSchedule);
                builder.CloseElement();

                // Last run.
                builder.OpenElement(65, "td");
                builder.AddAttribute(66, "class", "small");
                if (row.LastRun.HasValue)
                {
                    builder.OpenElement(67, "div");
                    builder.AddContent(68, FormatInUserTz(row.LastRun.Value));
                    builder.CloseElement();
                    builder.OpenElement(70, "div");
                    builder.AddAttribute(71, "class", "text-muted");
                    builder.AddContent(72, RelativeTime(row.LastRun.Value));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(73, "<span class=\"text-muted\">—</span>");
                }
                builder.CloseElement();

                // Result: status badge, duration, headline and hover details.
                builder.OpenElement(75, "td");
                builder.AddAttribute(76, "class", "result-cell");
                builder.OpenElement(77, "div");
                if (row.LastStatus == "success")
                    builder.AddMarkupContent(78, "<span class=\"badge bg-success\">success</span>");
                else if (row.LastStatus == "error")
                    builder.AddMarkupContent(79, "<span class=\"badge bg-danger\">error</span>");
                else
                    builder.AddMarkupContent(80, "<span class=\"text-muted small\">—</span>");
                if (row.LastDurationMs.HasValue)
                {
                    builder.OpenElement(81, "span");
                    builder.AddAttribute(82, "class", "ms-2 small text-muted");
                    builder.AddContent(83, row.LastDurationMs);
                    builder.AddContent(84, " ms");
                    builder.CloseElement();
                }
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(row.HeadlineSummary))
                {
                    builder.OpenElement(85, "div");
                    builder.AddAttribute(86, "class", "result-headline mt-1 has-popover");
                    builder.AddContent(87, row.HeadlineSummary);
                    builder.CloseElement();
                    builder.OpenElement(89, "div");
                    builder.AddAttribute(90, "class", "result-popover");
                    builder.OpenElement(91, "div");
                    builder.AddAttribute(92, "class", "pop-title");
                    builder.AddContent(93, row.Title);
                    builder.AddMarkupContent(94, " — last run details");
                    builder.CloseElement();
                    // This is inserted as raw markup, so keys and string values must already be
                    // HTML-encoded when PrettyHtml is built.
                    builder.AddContent(96, (MarkupString)row.PrettyHtml);
                    builder.CloseElement();
                }
                builder.CloseElement();

                // Next run.
                builder.OpenElement(98, "td");
                builder.AddAttribute(99, "class", "small");
                if (row.NextRun.HasValue)
                    builder.AddContent(100, FormatInUserTz(row.NextRun.Value));
                else
                    builder.AddMarkupContent(101, "<span class=\"text-muted\">—</span>");
                builder.CloseElement();

                // Run now.
                builder.OpenElement(103, "td");
                builder.OpenElement(104, "button");
                builder.AddAttribute(105, "class", "btn btn-sm btn-outline-primary");
                // Only the row whose job is running is disabled; the other buttons stay clickable.
                builder.AddAttribute(106, "disabled", _runningJob == row.JobName);
                // The foreach variable is fresh on each iteration, so each button triggers its own
                // row's job.
                builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunNow(row.JobName)));
                builder.AddContent(108, _runningJob == row.JobName ? "Running…" : "Run now");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await Load();

    private async Task Load()
    {
        // Rows is not cleared, so a refresh keeps the old table on screen until new data replaces
        // it.
        IsLoading = true;
        LoadError = null;
        try
        {
            // Resolve display TZ from the user's preferences. The repo
            // resolves the current user via its auth-context provider, so
            // we don't need to pass an id explicitly. Returns UTC by
            // default if no preferences row exists or the lookup fails.
            try
            {
                var prefs = await SchedRepo.GetAsync();
                // An unknown id makes FindSystemTimeZoneById throw. The catch resets both fields
                // together so that the abbreviation lookup keyed by _displayTzId matches
                // _displayTz.
                _displayTzId = string.IsNullOrWhiteSpace(prefs?.TimeZone) ? "UTC" : prefs!.TimeZone;
                _displayTz = TimeZoneInfo.FindSystemTimeZoneById(_displayTzId);
            }
            catch
            {
                _displayTz = TimeZoneInfo.Utc;
                _displayTzId = "UTC";
            }

            var http = HttpClientFactory.CreateClient();
            // RunNow repeats this URL and header setup. Both places must agree, or Run now reaches
            // a different service than the one the table was loaded from.
            var baseUrl = Environment.GetEnvironmentVariable("CRON_SERVICE_URL") ?? "http://b3-agents-api:80";
            var apiKey = Environment.GetEnvironmentVariable("AGENTS_API_KEY");
            if (!string.IsNullOrEmpty(apiKey))
            {
                // Remove comes first because Add appends a second value when the header is already
                // present on the client.
                http.DefaultRequestHeaders.Remove("X-API-Key");
                http.DefaultRequestHeaders.Add("X-API-Key", apiKey);
                http.DefaultRequestHeaders.Add("X-API-Caller", "cron-jobs-page");
            }

            var resp = await http.GetAsync($"{baseUrl}/cron/status");
            if (!resp.IsSuccessStatusCode)
            {
                // Rows is set to an empty list rather than left null, so the page shows the error
                // with "No jobs registered." instead of staying on "Loading…".
                LoadError = $"Failed to load {baseUrl}/cron/status: HTTP {(int)resp.StatusCode}";
                Rows = new List<JobRow>();
                return;
            }
            var json = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            // If the root is not an array, no rows are built and the table reads "No jobs
            // registered."
            var root = doc.RootElement; // flat array of jobs

            // Pull recent runs so we can show last-status next to each
            // job. Take the last 200 rows by created_at DESC.
            var logRepo = await LogRepoCache.GetRepositoryForTenant("ARM", null);
            // The ordering must come before Take so that the 200 rows kept are the newest ones.
            var recentLogs = (await logRepo.GetAll())
                .OrderByDescending(l => l.CreatedAt)
                .Take(200)
                .ToList();
            // The list is already newest-first, and GroupBy keeps source order inside each group,
            // so First() is the latest run of each job. A job whose latest run is not among the
            // 200 newest log rows gets no entry and shows dashes for last run, status and result.
            var lastByJob = recentLogs
                .GroupBy(l => l.JobName)
                .ToDictionary(g => g.Key, g => g.First());

            var list = new List<JobRow>();
            if (root.ValueKind == JsonValueKind.Array)
            {
                foreach (var jobEl in root.EnumerateArray())
                {
                    // GetString throws when the value is neither a JSON string nor null. That
                    // throw lands in the outer catch and fails the whole load, not just this row.
                    // Missing fields become "", and a missing title falls back to the job name.
                    var jobName = jobEl.TryGetProperty("job_name", out var jn)
                        ? (jn.GetString() ?? "")
                        : "";
                    var title = jobEl.TryGetProperty("title", out var t)
                        ? (t.GetString() ?? jobName)
                        : jobName;
                    var description = jobEl.TryGetProperty("description", out var d)
                        ? (d.GetString() ?? "")
                        : "";
                    var scheduleCron = jobEl.TryGetProperty("schedule", out var schedule)
                        ? (schedule.GetString() ?? "")
                        : "";
                    // schedulerTimezone is the zone the cron job actually
                    // fires in (cron-service's TZ env var). The humanizer
                    // converts each scheduled time to the user's display
                    // zone so admins see 8:50pm etc. instead of the raw UTC hour.
                    var schedulerTz = jobEl.TryGetProperty("schedulerTimezone", out var stz)
                        ? (stz.GetString() ?? "America/Chicago")
                        : "America/Chicago";
                    var humanSchedule = HumanizeCronInUserTz(scheduleCron, schedulerTz);
                    DateTime? nextRun = null;
                    // Only a string that parses as a DateTimeOffset is used. A value without an
                    // offset is read in the server's local zone. It is stored as UTC so that
                    // FormatInUserTz takes the Utc branch.
                    if (jobEl.TryGetProperty("nextRunAt", out var nra) && nra.ValueKind == JsonValueKind.String
                        && DateTimeOffset.TryParse(nra.GetString(), out var parsed))
                        nextRun = parsed.UtcDateTime;

                    // A job with no matching log row leaves every Last field null, and these
                    // render as dashes.
                    var last = lastByJob.TryGetValue(jobName, out var lastLog) ? lastLog : null;
                    var rawOutput = last?.OutputSummary;
                    var prereqs = new List<Prereq>();
                    if (jobEl.TryGetProperty("prerequisites", out var pr) && pr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var pe in pr.EnumerateArray())
                        {
                            prereqs.Add(new Prereq
                            {
                                Name = pe.TryGetProperty("name", out var pn) ? (pn.GetString() ?? "") : "",
                                Kind = pe.TryGetProperty("kind", out var pk) ? (pk.GetString() ?? "scheduled") : "scheduled",
                                Title = pe.TryGetProperty("title", out var pt) ? (pt.GetString() ?? "") : "",
                            });
                        }
                    }

                    list.Add(new JobRow
                    {
                        JobName = jobName,
                        Title = title,
                        Description = description,
                        HumanSchedule = string.IsNullOrWhiteSpace(humanSchedule) ? scheduleCron : humanSchedule,
                        NextRun = nextRun,
                        LastRun = last?.CreatedAt,
                        LastStatus = last?.Status,
                        LastDurationMs = last?.DurationMs,
                        HeadlineSummary = HeadlineFor(rawOutput),
                        PrettyHtml = PrettyHtmlFor(rawOutput),
                        Prerequisites = prereqs,
                    });
                }
            }
            // Table order is by display title, not the order returned by the service.
            Rows = list.OrderBy(r => r.Title).ToList();
        }
        catch (Exception ex)
        {
            LoadError = ex.Message;
            // As above, a non-null empty Rows ends the loading placeholder.
            Rows = new List<JobRow>();
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task RunNow(string jobName)
    {
        // The running job is set and a render is forced before the first await, so the button
        // disables at once. Only one job is tracked, so starting another job replaces this value.
        _runningJob = jobName;
        StateHasChanged();
        try
        {
            var http = HttpClientFactory.CreateClient();
            var baseUrl = Environment.GetEnvironmentVariable("CRON_SERVICE_URL") ?? "http://b3-agents-api:80";
            var apiKey = Environment.GetEnvironmentVariable("AGENTS_API_KEY");
            if (!string.IsNullOrEmpty(apiKey))
            {
                http.DefaultRequestHeaders.Remove("X-API-Key");
                http.DefaultRequestHeaders.Add("X-API-Key", apiKey);
                http.DefaultRequestHeaders.Add("X-API-Caller", "cron-jobs-page");
            }

            // The response status is not inspected. Whatever comes back, the finally block reloads
            // the table.
            await http.PostAsync(
                $"{baseUrl}/cron/{jobName}/trigger",
                new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
            // Refresh after firing so the row reflects "just ran".
        }
        catch { /* best-effort — the dashboard will show stale state at worst */ }
        finally
        {
            // The value is cleared before Load so that the reload renders the button enabled
            // again. Load runs even if the trigger throws.
            _runningJob = null;
            await Load();
        }
    }

    private static string RelativeTime(DateTime t)
    {
        // Any kind other than UTC is relabelled as UTC without shifting the clock value. A time in
        // the future gives a negative delta and reads "just now". For example, 90 minutes ago
        // reads "1 hr ago" and 50 hours ago reads "2 d ago".
        var utc = t.Kind == DateTimeKind.Utc ? t : DateTime.SpecifyKind(t, DateTimeKind.Utc);
        var delta = DateTime.UtcNow - utc;
        if (delta.TotalSeconds < 60) return "just now";
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes} min ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours} hr ago";
        return $"{(int)delta.TotalDays} d ago";
    }

    /// <summary>Standard and daylight abbreviations per IANA zone, so we
    /// can pick the right one at the current instant.</summary>
    private static readonly Dictionary<string, (string Std, string Dst)> TzAbbrev = new()
    {
        ["Pacific/Honolulu"]   = ("HST",  "HST"),
        ["America/Anchorage"]  = ("AKST", "AKDT"),
        ["America/Los_Angeles"]= ("PST",  "PDT"),
        ["America/Denver"]     = ("MST",  "MDT"),
        ["America/Phoenix"]    = ("MST",  "MST"),  // Arizona — no DST
        ["America/Chicago"]    = ("CST",  "CDT"),
        ["America/New_York"]   = ("EST",  "EDT"),
        ["America/Halifax"]    = ("AST",  "ADT"),
        ["America/Sao_Paulo"]  = ("BRT",  "BRT"),
        ["UTC"]                = ("UTC",  "UTC"),
        ["Europe/London"]      = ("GMT",  "BST"),
        ["Europe/Berlin"]      = ("CET",  "CEST"),
        ["Europe/Paris"]       = ("CET",  "CEST"),
        ["Europe/Athens"]      = ("EET",  "EEST"),
        ["Asia/Dubai"]         = ("GST",  "GST"),
        ["Asia/Singapore"]     = ("SGT",  "SGT"),
        ["Asia/Tokyo"]         = ("JST",  "JST"),
        ["Australia/Sydney"]   = ("AEST", "AEDT"),
        ["Pacific/Auckland"]   = ("NZST", "NZDT"),
    };

    /// <summary>Resolve the short wall-clock abbreviation (e.g. PDT/PST/CST/CDT)
    /// for a given IANA zone at a given instant. Falls back to a UTC offset
    /// string for zones we don't have a hand-maintained map for.</summary>
    private static string AbbrevForTz(string ianaId, TimeZoneInfo tz, DateTime utc)
    {
        // The lookup uses the exact id string as stored in the preferences. A Windows-style id or
        // a different casing misses the map and falls back to the numeric offset.
        if (TzAbbrev.TryGetValue(ianaId, out var pair))
        {
            // Pick STD or DST based on whether the instant is in DST
            // under that zone.
            bool isDst = tz.IsDaylightSavingTime(TimeZoneInfo.ConvertTimeFromUtc(utc, tz));
            return isDst ? pair.Dst : pair.Std;
        }
        // Fallback: format as UTC±HH:mm.
        var offset = tz.GetUtcOffset(utc);
        // Hours and Minutes both carry the sign of the offset, so each is made absolute and the
        // sign is written once. For example, -3:30 gives "UTC-03:30", +5:30 gives "UTC+05:30" and
        // zero gives "UTC+00:00".
        return $"UTC{(offset >= TimeSpan.Zero ? "+" : "-")}{Math.Abs(offset.Hours):D2}:{Math.Abs(offset.Minutes):D2}";
    }

    private string FormatInUserTz(DateTime instant)
    {
        // Treat unspecified kind as UTC — all DB dates landed from the
        // API as UTC anyway.
        var utc = instant.Kind switch
        {
            DateTimeKind.Utc => instant,
            DateTimeKind.Local => instant.ToUniversalTime(),
            _ => DateTime.SpecifyKind(instant, DateTimeKind.Utc)
        };
        var local = TimeZoneInfo.ConvertTimeFromUtc(utc, _displayTz);
        var abbrev = AbbrevForTz(_displayTzId, _displayTz, utc);
        // e.g. "May 12, 11:59 AM MDT" — month+day + time + abbreviation.
        // (No year so the table doesn't wrap; the relative-time label
        // beneath already shows "how long ago".)
        return $"{local:MMM d, h:mm tt} {abbrev}";
    }

    /// <summary>Short abbreviation for the user's display zone right now,
    /// shown in the page header so admins know what zone every time on the
    /// table is in.</summary>
    private string CurrentTzAbbrev => AbbrevForTz(_displayTzId, _displayTz, DateTime.UtcNow);

    /// <summary>Day-of-week field of a cron expression → human label.
    /// Accepts the standard 3-letter shorthand (sun, mon, …).</summary>
    private static readonly Dictionary<string, string> DowFullNames = new()
    {
        ["mon"] = "Monday", ["tue"] = "Tuesday", ["wed"] = "Wednesday",
        ["thu"] = "Thursday", ["fri"] = "Friday", ["sat"] = "Saturday", ["sun"] = "Sunday"
    };

    /// <summary>Translate a 5-field cron (m h dom mon dow) into a friendly
    /// phrase. Times are converted from the cron's own zone into the
    /// current user's display zone so a "Daily 9 PM" job shows as "9 PM
    /// PDT" for a Pacific user instead of "21:00" (which would read as
    /// UTC). Returns the raw expression if it doesn't have five fields.
    /// Patterns recognized:
    ///   "M * * * *"            → at M after every hour
    ///   "M */H * * *"          → every H hours
    ///   "M H1-H2 * * *"        → hourly between H1 and H2 (in user TZ)
    ///   "M H * * *"            → daily at H:M (in user TZ)
    ///   "M H * * DAY"          → weekly on DAY at H:M (in user TZ)</summary>
    private string HumanizeCronInUserTz(string? expr, string schedulerTzId)
    {
        if (string.IsNullOrWhiteSpace(expr)) return "";
        var parts = expr.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An expression with six fields (one with seconds) or any other field count is returned
        // unchanged.
        if (parts.Length != 5) return expr; // unknown shape — show raw

        // Day-of-month and month are ignored, so "0 9 1 * *" reads as every day at 9:00 AM.
        var minute = parts[0]; var hour = parts[1];
        // day-of-month + month are ignored.
        var dow = parts[4];

        TimeZoneInfo schedTz;
        // An unknown scheduler zone id falls back to UTC.
        try { schedTz = TimeZoneInfo.FindSystemTimeZoneById(schedulerTzId); }
        catch { schedTz = TimeZoneInfo.Utc; }

        // Reference instant for the display-zone offset: ~2 days out so
        // weekend edges don't keep flipping. Computing this from "now"
        // gives the right DST offset for whatever date the job will
        // actually next fire on.
        var refUtc = DateTime.UtcNow.AddDays(2);

        string ConvertTimeStr(string h, string m)
        {
            // A non-numeric or out-of-range hour is returned unconverted as "h:m", so hour "1,13"
            // with minute "0" shows as "1,13:0". A minute that is not a plain number leaves mm at
            // 0, so the time shows as ":00".
            if (!int.TryParse(h, out var hh) || hh < 0 || hh > 23) return h + ":" + m;
            int.TryParse(m, out var mm);
            // Treat the cron time as occurring today in the scheduler zone,
            // convert through UTC into the display zone, format as 12h.
            var sched = TimeZoneInfo.ConvertTimeFromUtc(refUtc, schedTz).Date;
            var unspecified = new DateTime(sched.Year, sched.Month, sched.Day, hh, mm, 0, DateTimeKind.Unspecified);
            DateTime utcMoment;
            // A wall-clock time skipped by a daylight-saving jump makes ConvertTimeToUtc throw. In
            // that case the cron time is read as UTC.
            try { utcMoment = TimeZoneInfo.ConvertTimeToUtc(unspecified, schedTz); }
            catch { utcMoment = DateTime.SpecifyKind(unspecified, DateTimeKind.Utc); }
            var displayLocal = TimeZoneInfo.ConvertTimeFromUtc(utcMoment, _displayTz);
            return displayLocal.ToString("h:mm tt");
        }

        var tzLabel = AbbrevForTz(_displayTzId, _displayTz, refUtc);

        // DOW + qualifier
        string when;
        var dowLower = dow.ToLowerInvariant();
        // Only these exact spellings are recognized. "6,0" and single numeric days such as "1"
        // fall through to the raw "day-of-week" text.
        if (dow == "*")                     when = "every day";
        else if (dowLower == "mon-fri" || dowLower == "1-5")  when = "weekdays";
        else if (dowLower == "sat,sun" || dowLower == "sat-sun" || dowLower == "0,6") when = "weekends";
        else
        {
            // single named day — "sun" becomes "Sundays"; anything else is shown raw
            when = DowFullNames.TryGetValue(dowLower, out var n) ? n + "s" : "day-of-week " + dow;
        }

        // Time
        if (hour == "*")
        {
            var mStr = string.IsNullOrEmpty(minute) || minute == "0" ? "00" : minute.PadLeft(2, '0');
            return $"every hour at :{mStr} {tzLabel} on {when}";
        }
        if (hour.Contains('/'))
        {
            var step = hour.Split('/').Last();
            return $"every {step} hours, {when} ({tzLabel})";
        }
        if (hour.Contains('-'))
        {
            // Each end of the range is converted on its own. A range with a step, such as
            // "9-17/2", contains '/' and is handled by the branch above.
            var r = hour.Split('-');
            if (r.Length == 2)
            {
                var from = ConvertTimeStr(r[0], minute);
                var to = ConvertTimeStr(r[1], minute);
                return $"hourly from {from} to {to} {tzLabel} on {when}";
            }
        }
        return $"{ConvertTimeStr(hour, minute)} {tzLabel} on {when}";
    }

    /// <summary>Reduce a job's raw output_summary JSON to a single short
    /// sentence suitable for a table cell. Strategy: skip plumbing fields,
    /// take up to 4 top-level scalar fields, join with " · ".</summary>
    private static string HeadlineFor(string? rawJson)
    {
        // A root that is not an object, or an object with no usable scalar fields, shows the raw
        // text cut to 140 characters.
        if (string.IsNullOrWhiteSpace(rawJson)) return "";
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return Truncate(rawJson, 140);

            // Build a friendly one-line string out of a couple of key
            // leaf scalars. Skip nested objects and arrays at the top
            // level — they belong in the expanded detail view.
            var pieces = new List<string>();
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                var key = p.Name;
                if (IsPlumbingKey(key)) continue;

                if (p.Value.ValueKind == JsonValueKind.Object ||
                    p.Value.ValueKind == JsonValueKind.Array) continue;

                pieces.Add($"{Humanize(key)}: {ScalarText(p.Value)}");
                // The loop stops after four fields, taken in document order.
                if (pieces.Count >= 4) break;
            }
            return pieces.Count > 0 ? string.Join(" · ", pieces) : Truncate(rawJson, 140);
        }
        catch
        {
            return Truncate(rawJson, 140);
        }
    }

    /// <summary>Pretty-print a raw JSON string as a nested definition list.
    /// Renders nested objects as sub-tables and arrays as numbered items.
    /// Used as the hover popover content for the Result cell.</summary>
    private static string PrettyHtmlFor(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson))
            return "";
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var sb = new System.Text.StringBuilder();
            RenderElement(doc.RootElement, sb, depth: 0);
            return sb.ToString();
        }
        catch
        {
            // Text that is not valid JSON is shown HTML-encoded as preformatted text.
            return "<pre style='margin:0;white-space:pre-wrap;'>" + HttpUtility.HtmlEncode(rawJson) + "</pre>";
        }
    }

    private static void RenderElement(JsonElement el, System.Text.StringBuilder sb, int depth)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                sb.Append("<div class='kv'>");
                foreach (var p in el.EnumerateObject())
                {
                    sb.Append("<div class='k'>").Append(HttpUtility.HtmlEncode(Humanize(p.Name))).Append("</div>");
                    sb.Append("<div class='v'>");
                    if (p.Value.ValueKind == JsonValueKind.Object || p.Value.ValueKind == JsonValueKind.Array)
                    {
                        sb.Append("<div class='nested'>");
                        RenderElement(p.Value, sb, depth + 1);
                        sb.Append("</div>");
                    }
                    else
                    {
                        sb.Append(ScalarHtml(p.Value));
                    }
                    sb.Append("</div>");
                }
                sb.Append("</div>");
                break;
            case JsonValueKind.Array:
                var i = 0;
                foreach (var item in el.EnumerateArray())
                {
                    sb.Append("<div class='arr-item'>");
                    if (item.ValueKind == JsonValueKind.Object || item.ValueKind == JsonValueKind.Array)
                    {
                        // Nested items are numbered from 1 and scalar items get a bullet. An empty
                        // array shows "(empty)", and an empty object renders an empty grid.
                        sb.Append("<span class='k'>#").Append(i + 1).Append("</span>");
                        RenderElement(item, sb, depth + 1);
                    }
                    else
                    {
                        sb.Append("• ").Append(ScalarHtml(item));
                    }
                    sb.Append("</div>");
                    i++;
                }
                if (i == 0)
                    sb.Append("<span class='v null'>(empty)</span>");
                break;
            default:
                sb.Append(ScalarHtml(el));
                break;
        }
    }

    private static string ScalarHtml(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.Null => "<span class='v null'>null</span>",
        JsonValueKind.True => "<span class='v bool-true'>true</span>",
        JsonValueKind.False => "<span class='v bool-false'>false</span>",
        JsonValueKind.String => "<span class='v'>" + HttpUtility.HtmlEncode(el.GetString() ?? "") + "</span>",
        JsonValueKind.Number => "<span class='v'>" + el.GetRawText() + "</span>",
        _ => "<span class='v'>" + HttpUtility.HtmlEncode(el.GetRawText()) + "</span>"
    };

    private static string ScalarText(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString() ?? "",
        JsonValueKind.Number => el.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => "null",
        _ => el.GetRawText()
    };

    /// <summary>
    /// Keys match case-insensitively. These keys are left out of the headline only; the popover
    /// still lists them.
    /// </summary>
    private static bool IsPlumbingKey(string k) =>
        k.Equals("durationMs", StringComparison.OrdinalIgnoreCase) ||
        k.Equals("trigger", StringComparison.OrdinalIgnoreCase) ||
        k.Equals("generated_at", StringComparison.OrdinalIgnoreCase) ||
        k.Equals("generatedAt", StringComparison.OrdinalIgnoreCase);

    /// <summary>"last_run_at" → "Last Run At".</summary>
    private static string Humanize(string key)
    {
        if (string.IsNullOrEmpty(key)) return key;
        var spaced = key.Replace("_", " ").Replace("-", " ");
        var sb = new System.Text.StringBuilder(spaced.Length + 8);
        for (int i = 0; i < spaced.Length; i++)
        {
            var c = spaced[i];
            // A space goes before an uppercase letter that starts a word or follows a lowercase
            // letter. So "lastRunAt" becomes "Last Run At" and "HTTPStatus" becomes "HTTP Status".
            if (i > 0 && char.IsUpper(c)
                && ((i + 1 < spaced.Length && !char.IsUpper(spaced[i + 1]))
                    || !char.IsUpper(spaced[i - 1])))
                sb.Append(' ');
            sb.Append(i == 0 ? char.ToUpper(c) : c);
        }
        var parts = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " ").Trim().Split(' ');
        for (int i = 0; i < parts.Length; i++)
            if (parts[i].Length > 0) parts[i] = char.ToUpper(parts[i][0]) + parts[i][1..];
        return string.Join(' ', parts);
    }

    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s.Substring(0, max) + "…";
}

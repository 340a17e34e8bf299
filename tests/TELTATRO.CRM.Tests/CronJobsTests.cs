/*
 * Drives the cron jobs page and its service through the shared fixture. Rows come from the
 * service's job list, with each job's latest run read from stored system logs. A row button
 * triggers a job, whose result is written back as a log row and activity events. Schedules are
 * worded in the viewing user's time zone. The tests check rendered text, so they depend on the
 * seeded jobs and logs and on the service URL taken from the environment.
 */
using TELTATRO.CRM.Core.Model;
using TELTATRO.CRM.UI.Components.Pages;

namespace TELTATRO.CRM.Tests;

public class CronJobsTests : CrmTest
{
    public CronJobsTests(CrmFixture fixture) : base(fixture) { }

    /// <summary>
    /// Finds the one body row whose first cell starts with the title; Single throws on zero or
    /// several matches, so a prefix such as "Stale Lead" must stay unique among the titles.
    /// </summary>
    private static AngleSharp.Dom.IElement Job(IRenderedComponent<CronJobs> cut, string title)
        => cut.FindAll("tbody tr").Single(r => r.QuerySelector("td")!.TextContent.StartsWith(title));

    [Fact]
    public async Task Lists_the_jobs_with_their_latest_run_and_runs_one_now()
    {
        var cut = Render<CronJobs>();
        // Rows load asynchronously, so every test waits for all five seeded jobs before reading
        // them.
        cut.WaitForAssertion(() => Assert.Equal(5, cut.FindAll("tbody tr").Count));
        var titles = new[] { "Daily Digest", "Follow-up Check", "Next Actions", "Research Sweep", "Stale Lead Re-evaluation" };
        // Zip pairs each expected title with the row in the same position, so the page must list
        // the jobs in this alphabetical order.
        Assert.All(titles.Zip(cut.FindAll("tbody tr")), p => Assert.StartsWith(p.First, p.Second.QuerySelector("td")!.TextContent));
        Assert.Contains("<strong>MST</strong> (America/Phoenix)", cut.Markup);
        var next = Job(cut, "Next Actions");
        Assert.Contains("Dec 12, 6:00 AM MST", next.TextContent);
        Assert.Contains("Actions Queued: 3 · Opportunities Checked: 4", next.TextContent);
        Assert.Contains("table-danger", Job(cut, "Follow-up Check").ClassName ?? "");

        await Click(next.QuerySelector("button")!);
        // The triggered run finishes asynchronously; once done, the row reads the run just made
        // rather than the seeded one.
        cut.WaitForAssertion(() => Assert.Contains("just now", Job(cut, "Next Actions").TextContent));
        Assert.Contains("Sequences Checked: 5 · Actions Queued: 2", Job(cut, "Next Actions").TextContent);
        // The newest log by creation time is the run just triggered.
        var log = (await Repo<SystemLog>().GetAll()).OrderByDescending(l => l.CreatedAt).First();
        Assert.Equal(("next_actions", "success"), (log.JobName, log.Status));
        // Exactly two activity events carry the job name as creator, the same count as the queued
        // actions in the new summary.
        Assert.Equal(2, (await Repo<ActivityEvent>().GetAll()).Count(e => e.CreatedBy == "next_actions"));
    }

    [Fact]
    public void Schedules_are_worded_in_the_users_zone()
    {
        var cut = Render<CronJobs>();
        cut.WaitForAssertion(() => Assert.Equal(5, cut.FindAll("tbody tr").Count));
        Assert.Contains("every 2 hours, every day (MST)", Job(cut, "Next Actions").TextContent);
        Assert.Contains("7:00 AM MST on weekdays", Job(cut, "Daily Digest").TextContent);
        Assert.Contains("hourly from 7:30 AM to 4:30 PM MST on every day", Job(cut, "Follow-up Check").TextContent);
        Assert.Contains("2:00 AM MST on every day", Job(cut, "Research Sweep").TextContent);
        Assert.Contains("6:15 AM MST on Sundays", Job(cut, "Stale Lead").TextContent);
        Assert.Contains("Follow-up Check", Job(cut, "Next Actions").QuerySelector(".prereqs")!.TextContent);
    }

    [Fact]
    public async Task Results_and_times_read_from_the_latest_rows()
    {
        var logs = Repo<SystemLog>();
        await logs.Create(new SystemLog { _id = Guid.NewGuid(), JobName = "daily_digest", Status = "success", CreatedAt = DateTime.UtcNow.AddMinutes(-90),
            OutputSummary = """{"trigger":"manual","sent":true,"details":{"items":2},"a":1,"b":"x","c":null,"d":4}""" });
        await logs.Create(new SystemLog { _id = Guid.NewGuid(), JobName = "stale_lead_reeval", Status = "success", CreatedAt = DateTime.UtcNow.AddHours(-50), OutputSummary = "not json <b>" });

        var cut = Render<CronJobs>();
        cut.WaitForAssertion(() => Assert.Equal(5, cut.FindAll("tbody tr").Count));
        var digest = Job(cut, "Daily Digest");
        Assert.Contains("1 hr ago", digest.TextContent);
        Assert.Contains("Sent: true · A: 1 · B: x · C: null", digest.QuerySelector(".result-headline")!.TextContent);
        Assert.Contains("<div class=\"k\">Trigger</div>", digest.QuerySelector(".result-popover")!.InnerHtml);
        Assert.Contains("<div class=\"k\">Items</div>", digest.QuerySelector(".result-popover")!.InnerHtml);
        var sweep = Job(cut, "Stale Lead");
        Assert.Contains("2 d ago", sweep.TextContent);
        Assert.Contains("not json &lt;b&gt;", sweep.QuerySelector(".result-popover")!.InnerHtml);
    }

    [Fact]
    public async Task The_service_refuses_a_missing_key_and_unknown_jobs()
    {
        using var http = new HttpClient { BaseAddress = new Uri(Fixture.ServerUrl) };
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await http.GetAsync("cron/status")).StatusCode);
        http.DefaultRequestHeaders.Add("X-API-Key", CrmFixture.ApiKey);
        // The key is set first, so this 404 comes from the job lookup and not from the missing-key
        // check above.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.PostAsync("cron/no_such_job/trigger", null)).StatusCode);
    }

    [Fact]
    public void A_service_that_is_down_shows_the_error_and_no_jobs()
    {
        // Points the page at a port nothing listens on; the finally block restores the fixture's
        // URL because the variable is process-wide and later tests read it.
        Environment.SetEnvironmentVariable("CRON_SERVICE_URL", "http://127.0.0.1:1");
        try
        {
            var cut = Render<CronJobs>();
            cut.WaitForAssertion(() => Assert.Contains("No jobs registered.", cut.Markup));
            Assert.NotEmpty(cut.Find(".alert-danger").TextContent);
        }
        finally { Environment.SetEnvironmentVariable("CRON_SERVICE_URL", Fixture.ServerUrl); }
    }
}

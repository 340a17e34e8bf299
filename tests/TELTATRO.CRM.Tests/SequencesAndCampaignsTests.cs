/*
 * Covers four list pages against the fixture's seeded data. The campaigns page filters, creates
 * and archives campaigns. The sequences page sends one command per row and redraws from the
 * reloaded list. The logs page caps and filters system logs, and the activity timeline lists
 * events for a company or an opportunity. Each test waits for the asynchronous first load before
 * acting, and store checks go through repositories or raw SQL on the fixture's data source.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components.RenderTree;
using TELTATRO.CRM.Core.Model;
using TELTATRO.CRM.UI.Components;
using TELTATRO.CRM.UI.Components.Pages;

namespace TELTATRO.CRM.Tests;

public class CampaignsTests : CrmTest
{
    public CampaignsTests(CrmFixture fixture) : base(fixture) { }

    [Fact]
    public async Task Lists_filters_creates_and_archives()
    {
        var cut = Render<Campaigns>();
        cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("tbody tr").Count));
        Assert.Contains("2026.3-EXPO", cut.FindAll("tbody tr")[0].TextContent);
        // Archived campaigns are left out of the list, as the archive step below shows for a new
        // one.
        Assert.DoesNotContain("2025.4-REF", cut.Markup);

        // The last select is the type filter; one seeded campaign has this type, and the empty
        // value clears the filter again.
        await Change(cut.FindAll("select").Last(), "WarmNetwork");
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tbody tr")));
        await Change(cut.FindAll("select").Last(), "");

        await Click(cut.Find("button.btn-success"));
        // Input 0 is the code, input 1 the name and select 0 the type of the new campaign.
        await Change(cut.FindAll("input")[0], " 2026.4-cl-x ");
        await Change(cut.FindAll("input")[1], "Winter push");
        await Change(cut.FindAll("select")[0], "Manual");
        await Click(cut.Find("button.w-100"));
        // The code is stored trimmed and uppercased, so " 2026.4-cl-x " becomes "2026.4-CL-X",
        // while the confirmation echoes the raw input.
        cut.WaitForAssertion(() => Assert.Contains("2026.4-CL-X", cut.FindAll("tbody tr")[0].TextContent));
        Assert.Contains("Campaign ' 2026.4-cl-x ' created", cut.Markup);

        await Click(Row(cut, "2026.4-CL-X").QuerySelector("button")!);
        cut.WaitForAssertion(() => Assert.Contains("Campaign archived", cut.Markup));
        Assert.DoesNotContain("2026.4-CL-X", cut.Find("tbody").TextContent);
        var stored = await Repo<Campaign>().GetAll();
        // Archiving keeps the campaign in the store with IsActive false; it only drops out of the
        // page.
        Assert.False(stored.Single(c => c.Code == "2026.4-CL-X").IsActive);
    }

    [Fact]
    public async Task A_blank_name_creates_nothing()
    {
        var cut = Render<Campaigns>();
        cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("tbody tr").Count));
        await Click(cut.Find("button.btn-success"));
        await Change(cut.FindAll("input")[0], "2026.9-X");
        await Change(cut.FindAll("input")[1], "   ");
        await Click(cut.Find("button.w-100"));
        // A whitespace-only name counts as blank: no row is added and no confirmation appears.
        Assert.Equal(4, cut.FindAll("tbody tr").Count);
        Assert.DoesNotContain("created", cut.Markup);
    }
}

public class SequencesTests : CrmTest
{
    public SequencesTests(CrmFixture fixture) : base(fixture) { }

    [Fact]
    public async Task Every_change_sends_its_command_and_the_row_shows_it()
    {
        var cut = Render<Sequences>();
        cut.WaitForAssertion(() => Assert.Equal(5, cut.FindAll("tbody tr").Count));
        var first = cut.FindAll("tbody tr")[0].TextContent;
        Assert.Contains("BRIGHT", first);
        Assert.Contains("Bright clinic scheduling", first);

        // Keys taken before any command, so they can be compared with the keys after the reload.
        var keys = RowKeys(cut);
        await Change(Row(cut, "Acme fleet dispatch").QuerySelector("select")!, "demo");
        cut.WaitForAssertion(() => Assert.Contains("Sequence advanced (DemoComplete)", cut.Markup));
        // The demo command moves this sequence to step 2 of 5.
        Assert.Contains("2 / 5", Row(cut, "Acme fleet dispatch").TextContent);
        // Each row is keyed by the sequence just loaded, so the browser draws every row anew and
        // each box reads "Change To..." again.
        Assert.All(RowKeys(cut), k => Assert.DoesNotContain(k, keys));

        await Change(Row(cut, "Warm follow-up").QuerySelector("select")!, "pause");
        cut.WaitForAssertion(() => Assert.Contains("Sequence paused", cut.Markup));
        Assert.Contains("Paused", Row(cut, "Warm follow-up").TextContent);
        // A paused row offers two commands; one is subtracted for the placeholder option.
        Assert.Equal(2, Row(cut, "Warm follow-up").QuerySelectorAll("option").Length - 1);

        await Change(Row(cut, "Warm follow-up").QuerySelector("select")!, "resume");
        cut.WaitForAssertion(() => Assert.Contains("Sequence resumed", cut.Markup));
        Assert.Contains("WaitingForReply", Row(cut, "Warm follow-up").TextContent);

        await Change(Row(cut, "Proposal chase").QuerySelector("select")!, "cancel");
        cut.WaitForAssertion(() => Assert.Contains("Sequence cancelled", cut.Markup));
        // Cancelling drops the sequence from the list.
        Assert.Equal(4, cut.FindAll("tbody tr").Count);
    }

    private List<object?> RowKeys(IRenderedComponent<Sequences> cut)
    {
        // Reads the renderer's current frames for this component through a non-public method; the
        // range's backing array can be longer than its Count, so only the first Count frames are
        // used.
        var frames = (ArrayRange<RenderTreeFrame>)typeof(Renderer)
            .GetMethod("GetCurrentRenderTreeFrames", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Renderer, new object[] { cut.ComponentId })!;
        // Keeps the tr element frames at that one sequence value and returns their keys; if no row
        // frame carries that value, the list is empty.
        return frames.Array.Take(frames.Count).Where(f => f.FrameType == RenderTreeFrameType.Element && f.ElementName == "tr" && f.Sequence == 38)
            .Select(f => f.ElementKey).ToList();
    }

    [Fact]
    public async Task Advancing_the_last_step_completes_the_sequence()
    {
        var cut = Render<Sequences>();
        cut.WaitForAssertion(() => Assert.Equal(5, cut.FindAll("tbody tr").Count));
        // Reply on the last step finishes the sequence, so its row leaves the active list.
        await Change(Row(cut, "Coral line monitoring").QuerySelector("select")!, "reply");
        cut.WaitForAssertion(() => Assert.Equal(4, cut.FindAll("tbody tr").Count));
        var seq = (await Repo<SequenceInstance>().GetByID(Guid.Parse("f0000000-0000-4000-8000-000000000004")))!;
        Assert.Equal(("Completed", false), (seq.StepStatus, seq.IsActive));
    }

    [Fact]
    public async Task A_sequence_gone_from_the_store_shows_the_error()
    {
        var cut = Render<Sequences>();
        cut.WaitForAssertion(() => Assert.Equal(5, cut.FindAll("tbody tr").Count));
        // Deletes the stored row behind the page, which still shows it, so the next command meets
        // a missing sequence.
        Fixture.DataSource.CreateCommand("DELETE FROM stand_in_entities WHERE id = 'f0000000-0000-4000-8000-000000000001'").ExecuteNonQuery();
        await Change(Row(cut, "Acme fleet dispatch").QuerySelector("select")!, "pause");
        cut.WaitForAssertion(() => Assert.Contains("alert-danger", cut.Markup));
        Assert.Contains("not found", cut.Find(".alert-danger").TextContent);
    }
}

public class LogsAndTimelineTests : CrmTest
{
    public LogsAndTimelineTests(CrmFixture fixture) : base(fixture) { }

    [Fact]
    public async Task Logs_show_the_newest_20_of_the_filtered_rows()
    {
        var repo = Repo<SystemLog>();
        // Twenty-five rows one hour apart, more than the page shows.
        for (var i = 0; i < 25; i++)
            await repo.Create(new SystemLog { _id = Guid.NewGuid(), JobName = "daily_digest", Status = "success", CreatedAt = new DateTime(2026, 1, 1).AddHours(i) });

        var cut = Render<Logs>();
        // Only the newest 20 rows are kept; the seeded next_actions log is newer than all of
        // these, so it comes first.
        cut.WaitForAssertion(() => Assert.Contains("20 entries", cut.Markup));
        Assert.Contains("next_actions", cut.FindAll(".b3-card")[0].TextContent);

        // Select 0 filters by job and select 1 by status; the two filters combine, leaving the one
        // seeded error run.
        await Change(cut.FindAll("select")[0], "follow_up_check");
        cut.WaitForAssertion(() => Assert.Contains("2 entries", cut.Markup));
        await Change(cut.FindAll("select")[1], "error");
        cut.WaitForAssertion(() => Assert.Contains("1 entries", cut.Markup));
        Assert.Contains("mail server timed out", cut.Find("pre").TextContent);
    }

    [Fact]
    public void Timeline_shows_a_company_or_an_opportunity_newest_first_up_to_the_limit()
    {
        var company = Render<ActivityTimeline>(p => p
            .Add(c => c.CompanyID, Guid.Parse("c0000000-0000-4000-8000-000000000002")).Add(c => c.Limit, 2));
        // With Limit 2, only the two newest events for the company show, newest first.
        company.WaitForAssertion(() => Assert.Equal(2, company.FindAll(".fw-semibold").Count));
        Assert.Equal(new[] { "Sequence paused at step 3", "Follow-up email drafted" }, company.FindAll(".fw-semibold").Select(e => e.TextContent));

        var opp = Render<ActivityTimeline>(p => p.Add(c => c.OpportunityID, Guid.Parse("e0000000-0000-4000-8000-000000000001")));
        opp.WaitForAssertion(() => Assert.Equal(2, opp.FindAll(".fw-semibold").Count));
        Assert.Contains("Sequence assigned", opp.FindAll(".fw-semibold")[0].TextContent);
    }
}

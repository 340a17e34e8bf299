using Bunit.TestDoubles;
using TELTATRO.CRM.Core.Model;
using TELTATRO.CRM.UI.Components.Api;
using TELTATRO.CRM.UI.Components.Pages;

namespace TELTATRO.CRM.Tests;

public class DefinedListsTests : CrmTest
{
    public DefinedListsTests(CrmFixture fixture) : base(fixture) { }

    [Fact]
    public async Task Tabs_add_edit_and_delete_items()
    {
        var cut = Render<DefinedLists>();
        // The rows come from the page's asynchronous load, hence the wait; the first tab holds 5
        // items in the sample data.
        cut.WaitForAssertion(() => Assert.Equal(5, cut.FindAll("tbody tr").Count));
        Assert.Equal(4, cut.FindAll(".nav-link").Count);

        // The Note Type items must appear in exactly this order.
        await Click(Button(cut, "Note Type"));
        Assert.Equal(new[] { "Call", "Meeting", "Email", "Note" }, cut.FindAll("tbody strong").Select(s => s.TextContent));

        // The first form input takes the new value; submitting the form stands in for pressing its
        // save button.
        await Click(Button(cut, "+ Add New"));
        await Change(cut.FindAll("form input")[0], "Text message");
        await cut.Find("form").SubmitAsync();
        Assert.Contains("Text message", cut.Find("tbody").TextContent);

        // Within a row, button 0 edits and button 1 deletes; the second form input is the one
        // whose text then shows in the Meeting row.
        await Click(Row(cut, "Meeting").QuerySelectorAll("button")[0]);
        await Change(cut.FindAll("form input")[1], "In person");
        await cut.Find("form").SubmitAsync();
        Assert.Contains("In person", Row(cut, "Meeting").TextContent);

        // Worked count: Note Type starts with 4 items, the added one makes 5, and this delete
        // leaves 4.
        await Click(Row(cut, "Call").QuerySelectorAll("button")[1]);
        await Click(Button(cut, "Yes, Delete"));
        Assert.DoesNotContain("Call", cut.Find("tbody").TextContent);
        Assert.Equal(4, cut.FindAll("tbody tr").Count);
    }

    [Fact]
    public async Task A_blank_value_shows_its_message_and_saves_nothing()
    {
        var cut = Render<DefinedLists>();
        cut.WaitForAssertion(() => Assert.Equal(5, cut.FindAll("tbody tr").Count));
        await Click(Button(cut, "+ Add New"));
        await cut.Find("form").SubmitAsync();
        Assert.Contains("Value is required.", cut.Find(".validation-message").TextContent);
        Assert.Equal(5, cut.FindAll("tbody tr").Count);
    }
}

public class CompanyDetailTests : CrmTest
{
    /// <summary>
    /// Id of the sample company Acme Logistics, handed to the page as a string parameter.
    /// </summary>
    private const string Acme = "c0000000-0000-4000-8000-000000000001";

    public CompanyDetailTests(CrmFixture fixture) : base(fixture) { }

    [Fact]
    public async Task Shows_the_company_and_applies_each_action()
    {
        var cut = Render<CompanyDetail>(p => p.Add(c => c.CompanyID, Acme));
        cut.WaitForAssertion(() => Assert.Contains("Company created: Acme Logistics", cut.Markup));
        Assert.Contains("Q1 Lee Research Texas", cut.Markup);
        Assert.Contains("Lead (prospect)", cut.Markup);
        Assert.Contains("Contacts (2)", cut.Markup);

        // Only the first and third selects are set; the second is left alone, and the stored
        // B380Score must then be 6.
        await Click(Button(cut, "Qualify Lead"));
        await Change(cut.FindAll("select")[0], "9");
        await Change(cut.FindAll("select")[2], "Maybe");
        await Click(Button(cut, "Save"));
        Assert.Contains("Lead qualified successfully.", cut.Markup);
        var acme = await Repo<OrganizationAccount>().GetByID(Guid.Parse(Acme));
        // The byte? casts give the expected tuple the same type as the stored one, so the values
        // are compared.
        Assert.Equal(((byte?)9, (byte?)6, "Maybe"), (acme!.WorkstreamScore, acme.B380Score, acme.Recommendation));

        await Click(Button(cut, "Promote to Account"));
        await Click(Button(cut, "Create Opportunity"));
        Assert.Contains("Opportunity 'Acme Logistics' created.", cut.Markup);
        Assert.Contains("lead_promotion", Row(cut, "Acme Logistics").TextContent);

        // The new opportunity must be the first body row on the page.
        await Click(Button(cut, "+ Add Opportunity"));
        await Change(cut.FindAll("input")[0], "Yard management");
        await Click(Button(cut, "Add"));
        Assert.Contains("Yard management", cut.FindAll("tbody tr")[0].TextContent);

        // Ticking #dm-check must store the new contact with a DecisionMaker status, and the count
        // goes from 2 to 3.
        await Click(Button(cut, "+ Add Contact"));
        await Change(cut.FindAll("input")[0], "Ana");
        await Change(cut.FindAll("input")[1], "Silva");
        await Change(cut.Find("#dm-check"), true);
        await Click(Button(cut, "Add"));
        Assert.Contains("Contacts (3)", cut.Markup);
        Assert.Contains("DecisionMaker", (await Repo<Contact>().GetAll()).Single(c => c.LastName == "Silva").ContactStatus);

        // In the edit form input 0 is the org code and input 5 the state; both are typed in lower
        // case and must come back upper case, ACMEX in the heading and OK in storage.
        await Click(Button(cut, "Edit"));
        await Change(cut.FindAll("input")[0], "acmex");
        await Change(cut.FindAll("input")[5], "ok");
        await Click(Button(cut, "Save"));
        Assert.Contains("Company details saved", cut.Markup);
        Assert.Contains("ACMEX", cut.Find("h4").TextContent);
        Assert.Equal("OK", (await Repo<OrganizationAccount>().GetByID(Guid.Parse(Acme)))!.State);

        // The row's first button archives the contact. The confirmation text also names Sam Ortiz,
        // so it is cut out before checking that the column no longer lists him.
        await Click(Row(cut, "Sam Ortiz").QuerySelector("button")!);
        await Click(Button(cut, "Yes, Archive"));
        Assert.Contains("Contact Sam Ortiz archived", cut.Markup);
        Assert.DoesNotContain("Sam Ortiz", cut.Find(".col-lg-8").TextContent.Replace("Contact Sam Ortiz archived", ""));
    }

    [Fact]
    public async Task A_contact_without_a_name_and_unchanged_notes_send_nothing()
    {
        var cut = Render<CompanyDetail>(p => p.Add(c => c.CompanyID, Acme));
        cut.WaitForAssertion(() => Assert.Contains("Contacts (2)", cut.Markup));
        await Click(Button(cut, "+ Add Contact"));
        await Change(cut.FindAll("input")[2], "Owner");
        await Click(Button(cut, "Add"));
        await Click(Button(cut, "Edit"));
        await Click(Button(cut, "Save"));
        var events = (await Repo<ActivityEvent>().GetAll()).Select(e => e.EventType).ToList();
        Assert.DoesNotContain("ContactAdded", events);
        Assert.DoesNotContain("LeadNotesSet", events);
        Assert.Contains("AccountDetailsUpdated", events);
    }

    [Fact]
    public async Task Archiving_the_company_cascades_and_goes_home()
    {
        // Rendering Acme first and then the same component with Bright's id checks that the page
        // reloads when its parameter changes.
        var bright = "c0000000-0000-4000-8000-000000000002";
        var cut = Render<CompanyDetail>(p => p.Add(c => c.CompanyID, Acme));
        cut.WaitForAssertion(() => Assert.Contains("ACME", cut.Find("h4").TextContent));
        cut.Render(p => p.Add(c => c.CompanyID, bright));
        cut.WaitForAssertion(() => Assert.Contains("BRIGHT", cut.Find("h4").TextContent));
        Assert.Contains("Contacts (2)", cut.Markup);
        // Archiving must send the user to bUnit's base address and cascade: Bright's opportunities
        // archived, their sequences inactive, contacts with org code BRIGHT archived, and the
        // API's company list without BRIGHT but still with ACME.
        await Click(Button(cut, "Archive Company"));
        await Click(Button(cut, "Yes, Archive"));

        Assert.Equal("http://localhost/", Services.GetRequiredService<BunitNavigationManager>().Uri);
        var opps = (await Repo<OpportunityRecord>().GetAll()).Where(o => o.CompanyAggregateID == Guid.Parse(bright)).ToList();
        Assert.All(opps, o => Assert.True(o.IsArchived));
        var oppIDs = opps.Select(o => o._id).ToHashSet();
        Assert.All((await Repo<SequenceInstance>().GetAll()).Where(s => oppIDs.Contains(s.OpportunityAggregateID)), s => Assert.False(s.IsActive));
        Assert.All((await Repo<Contact>().GetAll()).Where(c => c.OrgCode == "BRIGHT"), c => Assert.Equal("Archived", c.ContactStatus));
        var companies = await Services.GetRequiredService<ICrmApiClient>().GetCompaniesAsync();
        Assert.DoesNotContain(companies, c => c.OrgCode == "BRIGHT");
        Assert.Contains(companies, c => c.OrgCode == "ACME");
    }
}

/*
 * Tests the Contacts list and ContactEdit pages and the two embeddable mini cards against the
 * sample data: search and role filtering, saving a contact and reloading it, card links and the
 * stylesheet rules for their classes, an unknown id and an unreachable server.
 */
using System.Text.RegularExpressions;
using TELTATRO.CRM.Core.Model;
using TELTATRO.CRM.UI.Components.Api;
using TELTATRO.CRM.UI.Components.Embed;
using TELTATRO.CRM.UI.Components.Pages;

namespace TELTATRO.CRM.Tests;

public class ContactsTests : CrmTest
{
    /// <summary>
    /// Id of the sample contact Sam Ortiz, who belongs to Acme.
    /// </summary>
    private const string Sam = "d0000000-0000-4000-8000-000000000002";

    public ContactsTests(CrmFixture fixture) : base(fixture) { }

    [Fact]
    public async Task Contacts_search_as_you_type_and_filter_by_role()
    {
        var cut = Render<Contacts>();
        // The sample data holds 5 contacts; each row links to contact/ plus its id, relative to
        // the base address.
        cut.WaitForAssertion(() => Assert.Contains("5 contacts", cut.Markup));
        Assert.Equal("contact/" + Sam, Row(cut, "Sam").QuerySelector("a")!.GetAttribute("href"));

        // "  SHAH " finds 1 contact, so the search ignores surrounding spaces and case; a company
        // name finds that company's 2 contacts; clearing the box before picking the role leaves
        // only the role filter.
        await Input(cut.Find("input"), "  SHAH ");
        Assert.Contains("1 contacts", cut.Markup);
        await Input(cut.Find("input"), "acme logistics");
        Assert.Contains("2 contacts", cut.Markup);
        await Input(cut.Find("input"), "");
        await Change(cut.Find("select"), "DecisionMaker");
        // Both sides are sorted, so the row order doesn't matter.
        Assert.Equal(new[] { "Priya Shah", "Dana Reyes" }.Order(), cut.FindAll("tbody strong").Select(s => s.TextContent).Order());
    }

    [Fact]
    public async Task Contact_edit_saves_through_UpdateContact_and_reloads()
    {
        var cut = Render<ContactEdit>(p => p.Add(c => c.ContactID, Sam));
        cut.WaitForAssertion(() => Assert.Contains("Sam Ortiz", cut.Find("h4").TextContent));
        // Both the company link and Cancel must lead back to Acme's page.
        Assert.All(cut.FindAll("a").Where(a => a.TextContent.Contains("Company") || a.TextContent == "Cancel"),
            a => Assert.Equal("company/c0000000-0000-4000-8000-000000000001", a.GetAttribute("href")));

        // Input 1 is the last name and the checkbox makes the stored status DecisionMaker; the
        // heading shows the new name only once the page has reloaded the contact.
        await Change(cut.FindAll("input")[1], "Ortiz-Vega");
        await Change(cut.Find("input[type=checkbox]"), true);
        await Click(cut.FindAll("button").Single(b => b.TextContent == "Save"));
        cut.WaitForAssertion(() => Assert.Contains("Sam Ortiz-Vega", cut.Find("h4").TextContent));
        Assert.Contains("Contact saved", cut.Markup);
        var stored = (await Repo<Contact>().GetByID(Guid.Parse(Sam)))!;
        Assert.Equal(("Ortiz-Vega", "DecisionMaker"), (stored.LastName, stored.ContactStatus));
    }

    [Fact]
    public void A_contact_id_that_is_no_guid_stays_loading()
    {
        // An id that doesn't parse as a Guid loads nothing, so the first render's Loading text
        // remains and no wait is needed.
        var cut = Render<ContactEdit>(p => p.Add(c => c.ContactID, "not-a-guid"));
        Assert.Contains("Loading...", cut.Markup);
    }
}

public class MiniCardTests : CrmTest
{
    public MiniCardTests(CrmFixture fixture) : base(fixture) { }

    [Fact]
    public void Cards_show_the_record_with_its_link()
    {
        // The company card gets a base URL ending in a slash and the opportunity card one without,
        // and both links must come out with exactly one slash before the path.
        var company = Render<CompanyMiniCard>(p => p.Add(c => c.Id, Guid.Parse("c0000000-0000-4000-8000-000000000002")).Add(c => c.CrmDeepLinkBaseUrl, "http://crm.test/"));
        company.WaitForAssertion(() => Assert.Contains("Bright Health Clinics", company.Markup));
        Assert.Contains("Priya", company.Markup);
        Assert.Contains("http://crm.test/company/c0000000-0000-4000-8000-000000000002", company.Markup);

        var opp = Render<OpportunityMiniCard>(p => p.Add(c => c.Id, Guid.Parse("e0000000-0000-4000-8000-000000000003")).Add(c => c.CrmDeepLinkBaseUrl, "http://crm.test"));
        opp.WaitForAssertion(() => Assert.Contains("Bright billing cleanup", opp.Markup));
        Assert.Contains("BRIGHT", opp.Markup);
        Assert.Contains("http://crm.test/opportunity/e0000000-0000-4000-8000-000000000003", opp.Markup);

        // Every card class the two use has a rule in the library's stylesheet.
        var css = File.ReadAllText(Path.Combine(CrmFixture.Root, "src/wwwroot/miniCard.css"));
        // The trailing space in the searched ".name " keeps a class from counting as found when it
        // is only the start of a longer class name.
        Assert.All(Regex.Matches(company.Markup + opp.Markup, @"crm-mini-card[\w-]*").Select(m => m.Value).Distinct(), c => Assert.Contains("." + c + " ", css));
    }

    [Fact]
    public void An_unknown_id_is_not_found()
    {
        // A fresh random Guid matches no record.
        var cut = Render<OpportunityMiniCard>(p => p.Add(c => c.Id, Guid.NewGuid()));
        cut.WaitForAssertion(() => Assert.Contains("not found in CRM.", cut.Markup));
    }

    [Fact]
    public void A_server_that_is_down_is_a_lookup_failure()
    {
        // Set after the services are registered, this points the client at port 1 on the loopback
        // address, where the connection is refused; the card must then show its failure text
        // rather than the not-found one.
        Services.Configure<CrmApiClientOptions>(o => o.BaseUrl = "http://127.0.0.1:1");
        var cut = Render<CompanyMiniCard>(p => p.Add(c => c.Id, Guid.NewGuid()));
        cut.WaitForAssertion(() => Assert.Contains("CRM lookup failed: ", cut.Markup));
    }
}

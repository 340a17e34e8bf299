// Stand-in for the CRM API server: answers the requests of CrmApiClient from the shared entities
// of tenant ARM. Not the real API.
using System.Text.Json;
using System.Text.Json.Nodes;
using TELTATRO.CRM.Core.Model;

namespace TELTATRO.StandIns.Server;

public static class CrmApi
{
    private const string Tenant = "ARM";

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api");
        api.MapGet("/companies", async (CrmBackend b, bool includeArchived = false) =>
            (await b.Repo<OrganizationAccount>(Tenant).GetAll()).Where(c => includeArchived || !IsArchived(c)).OrderBy(c => c.OrgName).ToList());
        api.MapGet("/companies/{id:guid}", async (CrmBackend b, Guid id) =>
            await Details(b, await b.Repo<OrganizationAccount>(Tenant).GetByID(id)));
        api.MapGet("/companies/by-code/{orgCode}", async (CrmBackend b, string orgCode) =>
            await Details(b, (await b.Repo<OrganizationAccount>(Tenant).GetAll()).FirstOrDefault(c => c.OrgCode == orgCode)));

        api.MapGet("/opportunities", async (CrmBackend b, Guid? companyID, bool includeArchivedParents = false) =>
        {
            var archivedCompanies = (await b.Repo<OrganizationAccount>(Tenant).GetAll()).Where(IsArchived).Select(c => c._id).ToHashSet();
            return (await b.Repo<OpportunityRecord>(Tenant).GetAll())
                .Where(o => companyID == null || o.CompanyAggregateID == companyID)
                .Where(o => includeArchivedParents || !archivedCompanies.Contains(o.CompanyAggregateID))
                .OrderByDescending(o => o.DateCreated).ToList();
        });
        api.MapGet("/opportunities/{id:guid}", async (CrmBackend b, Guid id) =>
            await b.Repo<OpportunityRecord>(Tenant).GetByID(id) is { } o ? Results.Ok(o) : Results.NotFound());

        api.MapGet("/contacts", async (CrmBackend b, string? orgCode, bool includeArchived = false) =>
            (await Contacts(b, string.IsNullOrEmpty(orgCode) ? null : orgCode, includeArchived)));
        api.MapGet("/contacts/{id:guid}", async (CrmBackend b, Guid id) =>
            await b.Repo<Contact>(Tenant).GetByID(id) is { } c ? Results.Ok(c) : Results.NotFound());

        api.MapGet("/campaigns", async (CrmBackend b, bool activeOnly = false) =>
            (await b.Repo<Campaign>(Tenant).GetAll()).Where(c => !activeOnly || c.IsActive).OrderByDescending(c => c.DateCreated).ToList());

        api.MapGet("/sequences", async (CrmBackend b, Guid? opportunityID, bool? active) =>
            (await b.Repo<SequenceInstance>(Tenant).GetAll())
                .Where(s => opportunityID == null || s.OpportunityAggregateID == opportunityID)
                .Where(s => active == null || s.IsActive == active)
                .OrderBy(s => s.DateCreated).ToList());
    }

    private static bool IsArchived(OrganizationAccount c) => c.AccountStatus == "Archived";

    private static async Task<List<Contact>> Contacts(CrmBackend b, string? orgCode, bool includeArchived)
        => (await b.Repo<Contact>(Tenant).GetAll())
            .Where(c => orgCode == null || c.OrgCode == orgCode)
            .Where(c => includeArchived || c.ContactStatus != "Archived")
            .OrderBy(c => c.LastName).ToList();

    /// <summary>
    /// The company's own fields with its contacts beside them.
    /// </summary>
    private static async Task<IResult> Details(CrmBackend b, OrganizationAccount? company)
    {
        if (company == null) return Results.NotFound();
        var json = (JsonObject)JsonSerializer.SerializeToNode(company, JsonSerializerOptions.Web)!;
        json["contacts"] = JsonSerializer.SerializeToNode(await Contacts(b, company.OrgCode, false), JsonSerializerOptions.Web);
        return Results.Json(json);
    }
}

// Stand-in for the CRM backend: applies each command to the shared entities and records an
// ActivityEvent for it. Not the real backend.
using Npgsql;
using TELTATRO.CRM.Core.Domain;
using TELTATRO.CRM.Core.Domain.Account.Commands;
using TELTATRO.CRM.Core.Domain.Journey.Commands;
using TELTATRO.CRM.Core.Domain.Opportunity.Commands;
using TELTATRO.CRM.Core.Model;
using TELTATRO.Data.Core;
using TELTATRO.Data.Core.Repositories;

namespace TELTATRO.StandIns.Server;

/// <summary>
/// The status a sequence had when it was paused, kept so that ResumeSequence can give it back.
/// </summary>
public class PausedSequenceStatus : PersistableEntityMinimal
{
    public string StepStatus { get; set; } = "";
}

public class CrmBackend
{
    private readonly NpgsqlDataSource _dataSource;

    public CrmBackend(NpgsqlDataSource dataSource) => _dataSource = dataSource;

    public IEntityRepository<T, Guid> Repo<T>(string tenant) where T : PersistableEntityMinimal => new EntityRepository<T, Guid>(_dataSource, tenant);

    /// <summary>
    /// Applies the command; returns an error when its aggregate is missing, else null.
    /// </summary>
    public async Task<string?> Apply(string tenant, Command command)
    {
        switch (command)
        {
            case QualifyLead c:
                return await OnCompany(tenant, c, "ScoresUpdated", co =>
                {
                    co.WorkstreamScore = c.WorkstreamScore;
                    co.B380Score = c.B380Score;
                    co.Recommendation = c.Recommendation?.ToString();
                    return $"Lead qualified: WS {c.WorkstreamScore?.ToString() ?? "—"}, B380 {c.B380Score?.ToString() ?? "—"}, {c.Recommendation?.ToString() ?? "no recommendation"}";
                });
            case UpdateAccountDetails c:
            {
                // Contacts belong to the company by its code, so they follow a new code.
                var oldCode = (await Repo<OrganizationAccount>(tenant).GetByID(c.AggregateID))?.OrgCode;
                var contacts = Repo<Contact>(tenant);
                foreach (var contact in (await contacts.GetAll()).Where(x => oldCode != null && x.OrgCode == oldCode))
                {
                    (contact.OrgCode, contact.OrgName) = (c.OrgCode, c.OrgName);
                    await contacts.Update(contact);
                }
                return await OnCompany(tenant, c, "AccountDetailsUpdated", co =>
                {
                    (co.OrgCode, co.OrgName, co.OrgPhone, co.OrgWebsite) = (c.OrgCode, c.OrgName, c.OrgPhone, c.OrgWebsite);
                    (co.IndustryVertical, co.City, co.State) = (c.IndustryVertical, c.City, c.State);
                    return "Company details updated";
                });
            }
            case SetLeadNotes c:
                return await OnCompany(tenant, c, "LeadNotesSet", co => { co.LeadNotes = c.LeadNotes; return "Lead notes updated"; });
            case ArchiveAccount c:
                return await OnCompany(tenant, c, "CompanyArchived", co => { co.AccountStatus = "Archived"; return "Company archived"; });
            case AddContact c:
            {
                var company = await Repo<OrganizationAccount>(tenant).GetByID(c.AggregateID);
                if (company == null) return $"Company {c.AggregateID} not found";
                await Repo<Contact>(tenant).Create(new Contact
                {
                    _id = c.ContactID, FirstName = c.FirstName, LastName = c.LastName, Title = c.Title, Email = c.Email,
                    MobilePhone = c.MobilePhone, OrgCode = c.OrgCode, OrgName = c.OrgName, ContactStatus = ContactStatus(c.IsDecisionMaker),
                });
                await Record(tenant, c, "ContactAdded", $"Contact added: {c.FirstName} {c.LastName}", company._id, null);
                return null;
            }
            case UpdateContact c:
                return await OnContact(tenant, c, c.ContactID, "ContactUpdated", x =>
                {
                    (x.FirstName, x.LastName, x.Title, x.Email) = (c.FirstName, c.LastName, c.Title, c.Email);
                    (x.MobilePhone, x.OfficePhone, x.ContactStatus) = (c.MobilePhone, c.OfficePhone, ContactStatus(c.IsDecisionMaker));
                    return $"Contact updated: {c.FirstName} {c.LastName}";
                });
            case ArchiveContact c:
                return await OnContact(tenant, c, c.ContactID, "ContactArchived", x => { x.ContactStatus = "Archived"; return $"Contact archived: {x.FirstName} {x.LastName}"; });
            case CreateOpportunity c:
            {
                var company = await Repo<OrganizationAccount>(tenant).GetByID(c.CompanyAggregateID);
                if (company == null) return $"Company {c.CompanyAggregateID} not found";
                await Repo<OpportunityRecord>(tenant).Create(new OpportunityRecord
                {
                    _id = c.AggregateID, CompanyAggregateID = c.CompanyAggregateID, Name = c.Name, Description = c.Description,
                    Source = c.Source, DateCreated = DateTime.UtcNow,
                });
                await Record(tenant, c, "OpportunityCreated", $"Opportunity created: {c.Name}", company._id, c.AggregateID, c.AgentNotes);
                return null;
            }
            case ArchiveOpportunity c:
            {
                var opps = Repo<OpportunityRecord>(tenant);
                var opp = await opps.GetByID(c.AggregateID);
                if (opp == null) return $"Opportunity {c.AggregateID} not found";
                opp.IsArchived = true;
                await opps.Update(opp);
                await Record(tenant, c, "OpportunityArchived", $"Opportunity archived: {opp.Name}", opp.CompanyAggregateID, opp._id, c.Reason);
                return null;
            }
            case AdvanceSequence c:
                return await OnSequence(tenant, c, async s =>
                {
                    if (s.CurrentStep >= s.TotalSteps)
                    {
                        (s.StepStatus, s.IsActive) = ("Completed", false);
                        return ("SequenceCompleted", $"Sequence completed ({c.Trigger})");
                    }
                    s.CurrentStep++;
                    s.StepStatus = "PendingDraft";
                    return ("SequenceAdvanced", $"Sequence advanced to step {s.CurrentStep} of {s.TotalSteps} ({c.Trigger})");
                });
            case PauseSequence c:
                return await OnSequence(tenant, c, async s =>
                {
                    var paused = Repo<PausedSequenceStatus>(tenant);
                    var saved = new PausedSequenceStatus { _id = s._id, StepStatus = s.StepStatus };
                    if (await paused.GetByID(s._id) == null) await paused.Create(saved); else await paused.Update(saved);
                    s.StepStatus = "Paused";
                    return ("SequencePaused", $"Sequence paused at step {s.CurrentStep}");
                });
            case ResumeSequence c:
                return await OnSequence(tenant, c, async s =>
                {
                    s.StepStatus = (await Repo<PausedSequenceStatus>(tenant).GetByID(s._id))?.StepStatus ?? "PendingDraft";
                    return ("SequenceResumed", $"Sequence resumed at step {s.CurrentStep}");
                });
            case CancelSequence c:
                return await OnSequence(tenant, c, async s =>
                {
                    s.IsActive = false;
                    return ("SequenceCancelled", "Sequence cancelled" + (c.Reason == null ? "" : $": {c.Reason}"));
                });
        }
        return $"No handler for {command.GetType().Name}";
    }

    private static string ContactStatus(bool isDecisionMaker) => isDecisionMaker ? "DecisionMaker" : "Contact";

    private async Task<string?> OnCompany(string tenant, Command c, string eventType, Func<OrganizationAccount, string> change)
    {
        var companies = Repo<OrganizationAccount>(tenant);
        var company = await companies.GetByID(c.AggregateID);
        if (company == null) return $"Company {c.AggregateID} not found";
        var summary = change(company);
        await companies.Update(company);
        await Record(tenant, c, eventType, summary, company._id, null);
        return null;
    }

    private async Task<string?> OnContact(string tenant, Command c, Guid contactID, string eventType, Func<Contact, string> change)
    {
        var contacts = Repo<Contact>(tenant);
        var contact = await contacts.GetByID(contactID);
        if (contact == null) return $"Contact {contactID} not found";
        var summary = change(contact);
        await contacts.Update(contact);
        await Record(tenant, c, eventType, summary, c.AggregateID, null);
        return null;
    }

    private async Task<string?> OnSequence(string tenant, Command c, Func<SequenceInstance, Task<(string EventType, string Summary)>> change)
    {
        var sequences = Repo<SequenceInstance>(tenant);
        var sequence = await sequences.GetByID(c.AggregateID);
        if (sequence == null) return $"Sequence {c.AggregateID} not found";
        var (eventType, summary) = await change(sequence);
        await sequences.Update(sequence);
        var opp = await Repo<OpportunityRecord>(tenant).GetByID(sequence.OpportunityAggregateID);
        await Record(tenant, c, eventType, summary, opp?.CompanyAggregateID, sequence.OpportunityAggregateID, sequence.TemplateName);
        return null;
    }

    private Task Record(string tenant, Command c, string eventType, string summary, Guid? companyID, Guid? opportunityID, string? detail = null)
        => Repo<ActivityEvent>(tenant).Create(new ActivityEvent
        {
            _id = Guid.NewGuid(), EventType = eventType, CreatedBy = c.CreatedBy, Summary = summary, Detail = detail,
            DateCreated = DateTime.UtcNow, CompanyAggregateID = companyID, OpportunityAggregateID = opportunityID,
        });
}

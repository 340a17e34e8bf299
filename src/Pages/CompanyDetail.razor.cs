/*
 * Backs the company detail page, which two routes reach. Each time parameters are set, it parses
 * the route ID into CompanyGuid, loads lookup lists and calls Load, which reads the company, its
 * contacts, campaign name and opportunities through CrmApi and seeds every form field from the
 * company. Reads go through CrmApi, and each write handler builds commands with fresh IDs and
 * sends them through MessageDispatcher. It then sets StatusMessage, resets its form, pauses and
 * calls Load again. Archiving the company cancels sequences, then archives opportunities, contacts
 * and the account, in that order, before leaving the page.
 */
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CRM.Core.Model;
using TELTATRO.CRM.Infrastructure.DataAccess;
using Microsoft.AspNetCore.Components;
using TELTATRO.CRM.Core.Domain.Account.Commands;
using TELTATRO.CRM.Core.Domain.Account.Model.AccountParts;
using TELTATRO.CRM.Core.Domain.Journey.Commands;
using TELTATRO.CRM.Core.Domain.Opportunity.Commands;

namespace TELTATRO.CRM.UI.Components.Pages
{
    [Route("/company/{CompanyID}")]
    [Route("/crm/company/{CompanyID}")]
    public partial class CompanyDetail
    {
        [Parameter] public string CompanyID { get; set; } = "";

        /// <summary>
        /// Set only by the TryParse in OnParametersSetAsync; every query and company-level command
        /// targets it.
        /// </summary>
        private Guid CompanyGuid;
        /// <summary>
        /// Stays null until Load returns a company, and each form handler returns early while it is
        /// null.
        /// </summary>
        private OrganizationAccount Company;
        private List<Contact> Contacts = new();
        private List<OpportunityRecord> Opportunities = new();
        /// <summary>
        /// Set by each action handler and never cleared in this code, so it shows the most recent
        /// action.
        /// </summary>
        private string StatusMessage;
        private string CampaignName;

        // Add contact form
        private bool ShowAddContact = false;
        /// <summary>
        /// Cleared after the contact command is sent, so the form opens empty next time.
        /// </summary>
        private string NewContact_First = "", NewContact_Last = "", NewContact_Title = "", NewContact_Email = "", NewContact_Phone = "";
        private bool NewContact_DM = false;

        // Add opportunity form
        private bool ShowAddOpp = false;
        private string NewOpp_Name = "", NewOpp_Source = "", NewOpp_Notes = "";

        // Qualify form
        private bool ShowQualifyForm = false;
        /// <summary>
        /// Kept as text so the fields can bind directly; SubmitQualification parses them, and Load
        /// refills them from the company.
        /// </summary>
        private string QualifyWS = "", QualifyB3 = "", QualifyRec = "";

        // Edit details
        private bool EditingDetails = false;
        private string Edit_OrgCode = "", Edit_OrgName = "", Edit_OrgPhone = "", Edit_OrgWebsite = "";
        private string Edit_Vertical = "", Edit_City = "", Edit_State = "", Edit_LeadNotes = "";
        private List<DefinedListItem> _industries = new();
        /// <summary>
        /// Maps stored status codes to display labels for StatusLabel.
        /// </summary>
        private Dictionary<string, string> _statusLabels = new();

        // Promote form
        private bool ShowPromoteForm = false;
        private string PromoteOppName = "", PromoteOppDesc = "";

        [Inject] private IHttpClientFactory HttpClientFactory { get; set; }
        [Inject] private NavigationManager Navigation { get; set; }
        [Inject] private IMessageDispatcher MessageDispatcher { get; set; }
        [Inject] private DefinedListRepository DefinedListRepo { get; set; }
        [Inject] private Api.ICrmApiClient CrmApi { get; set; }

        // Archive confirm dialogs
        private bool _confirmArchiveCompany = false;
        /// <summary>
        /// Guid.Empty means no contact archive dialog is open; any other value is the contact
        /// awaiting confirmation.
        /// </summary>
        private Guid _confirmArchiveContactID = Guid.Empty;
        private string _confirmArchiveContactName = "";

        // Runs again when the route moves to another company while the page stays mounted.
        protected override async Task OnParametersSetAsync()
        {
            // A CompanyID that is not a Guid returns before any loading, so on a first visit
            // Company stays null and the page keeps showing "Loading..." indefinitely.
            if (!Guid.TryParse(CompanyID, out CompanyGuid)) return;
            // Both lookup lists are fetched again on every parameter change, before Load runs.
            _industries = await DefinedListRepo.GetByTypeAsync("Industry");
            _statusLabels = await DefinedListRepo.GetLabelMapAsync("AccountStatusLabel");
            await Load();
        }

        private async Task Load()
        {
            var result = await CrmApi.GetCompanyAsync(CompanyGuid);
            // A null result leaves Company null and Contacts an empty list rather than null.
            Company = result?.Company;
            Contacts = result?.Contacts ?? new();

            // Reset first so a campaign name from a previously shown company does not linger.
            CampaignName = null;
            if (!string.IsNullOrWhiteSpace(Company?.CampaignCode))
            {
                var campaigns = await CrmApi.GetCampaignsAsync();
                // Left null when no campaign's Code matches.
                CampaignName = campaigns.FirstOrDefault(c => c.Code == Company.CampaignCode)?.Name;
            }

            // Each Load overwrites these fields, so unsaved edits in any form are replaced after
            // every action that reloads.
            if (Company != null)
            {
                QualifyWS = Company.WorkstreamScore?.ToString() ?? "";
                QualifyB3 = Company.B380Score?.ToString() ?? "";
                QualifyRec = Company.Recommendation ?? "";
                // Falls back to the code when there is no name; for example, a null OrgName with
                // OrgCode "ABC" gives "ABC".
                PromoteOppName = Company.OrgName ?? Company.OrgCode ?? "";
                Edit_OrgCode = Company.OrgCode ?? "";
                Edit_OrgName = Company.OrgName ?? "";
                Edit_OrgPhone = Company.OrgPhone ?? "";
                Edit_OrgWebsite = Company.OrgWebsite ?? "";
                Edit_Vertical = Company.IndustryVertical ?? "";
                Edit_City = Company.City ?? "";
                Edit_State = Company.State ?? "";
                Edit_LeadNotes = Company.LeadNotes ?? "";
            }

            var opps = await CrmApi.GetOpportunitiesAsync(CompanyGuid);
            // Newest first by DateCreated.
            Opportunities = opps.OrderByDescending(o => o.DateCreated).ToList();
        }

        // Re-qualifies the lead via the QualifyLead command
        private async Task SubmitQualification()
        {
            if (Company == null) return;
            // A blank or non-numeric score, or one above 255 such as "300", fails byte parsing and
            // is sent as null. Enum.TryParse is case-sensitive here and also accepts numeric
            // strings.
            var cmd = new QualifyLead
            {
                ID = Guid.NewGuid(), AggregateID = CompanyGuid, CreatedBy = "jdoe",
                WorkstreamScore = byte.TryParse(QualifyWS, out var ws) ? ws : null,
                B380Score = byte.TryParse(QualifyB3, out var b3) ? b3 : null,
                Recommendation = Enum.TryParse<Recommendation>(QualifyRec, out var r) ? r : null,
            };
            await MessageDispatcher.SendCommand(cmd);

            // Reached only if SendCommand completes without throwing.
            StatusMessage = "Lead qualified successfully.";
            ShowQualifyForm = false;
            await Task.Delay(500);
            await Load();
        }

        // Creates an opportunity for the company
        private async Task SubmitPromote()
        {
            if (Company == null || string.IsNullOrWhiteSpace(PromoteOppName)) return;
            // Aggregate ID of the new opportunity, separate from the command's own ID.
            var oppID = Guid.NewGuid();
            // Source is fixed here, while AddOpportunity takes it from the form.
            var cmd = new CreateOpportunity
            {
                ID = Guid.NewGuid(), AggregateID = oppID, CreatedBy = "jdoe",
                CompanyAggregateID = CompanyGuid,
                Name = PromoteOppName,
                Description = PromoteOppDesc,
                Source = "lead_promotion",
            };
            await MessageDispatcher.SendCommand(cmd);

            StatusMessage = $"Opportunity '{PromoteOppName}' created.";
            ShowPromoteForm = false;
            // Load later refills PromoteOppName from the company name, so the cleared value does
            // not last.
            PromoteOppName = "";
            PromoteOppDesc = "";
            await Task.Delay(500);
            await Load();
        }

        private async Task AddContact()
        {
            // At least one of first or last name must be non-blank; every other field may be
            // empty.
            if (Company == null || (string.IsNullOrWhiteSpace(NewContact_First) && string.IsNullOrWhiteSpace(NewContact_Last))) return;

            // Generate new ContactID client-side
            var cmd = new AddContact
            {
                ID = Guid.NewGuid(), AggregateID = CompanyGuid, CreatedBy = "jdoe",
                ContactID = Guid.NewGuid(),
                FirstName = NewContact_First, LastName = NewContact_Last,
                Title = NewContact_Title, Email = NewContact_Email, MobilePhone = NewContact_Phone,
                // Read-only cache of parent Account (sub-entity pattern)
                OrgCode = Company.OrgCode,
                OrgName = Company.OrgName,
                IsDecisionMaker = NewContact_DM,
            };
            await MessageDispatcher.SendCommand(cmd);

            StatusMessage = $"Contact {NewContact_First} {NewContact_Last} added";
            ShowAddContact = false;
            // Chained assignment clears all five text fields to "".
            NewContact_First = NewContact_Last = NewContact_Title = NewContact_Email = NewContact_Phone = "";
            NewContact_DM = false;

            await Task.Delay(500);
            await Load();
        }

        // Generates new Opportunity ID client-side
        private async Task AddOpportunity()
        {
            if (Company == null || string.IsNullOrWhiteSpace(NewOpp_Name)) return;

            var newOppID = Guid.NewGuid();
            // A blank Source or note is sent as null rather than an empty string.
            var cmd = new CreateOpportunity
            {
                ID = Guid.NewGuid(), AggregateID = newOppID, CreatedBy = "jdoe",
                CompanyAggregateID = CompanyGuid,
                Name = NewOpp_Name,
                Source = string.IsNullOrWhiteSpace(NewOpp_Source) ? null : NewOpp_Source,
                AgentNotes = string.IsNullOrWhiteSpace(NewOpp_Notes) ? null : NewOpp_Notes,
            };
            await MessageDispatcher.SendCommand(cmd);

            StatusMessage = $"Opportunity '{NewOpp_Name}' created";
            ShowAddOpp = false;
            NewOpp_Name = ""; NewOpp_Source = ""; NewOpp_Notes = "";

            // This handler pauses 300 ms, the others 500 ms, before reloading.
            await Task.Delay(300);
            await Load();
        }

        // UpdateAccountDetails + SetLeadNotes dispatch
        private async Task SaveCompanyDetails()
        {
            if (Company == null) return;
            // Only OrgCode and State are upper-cased, using the invariant culture; the other
            // fields are sent as typed, empty strings included.
            var cmd = new UpdateAccountDetails
            {
                ID = Guid.NewGuid(), AggregateID = CompanyGuid, CreatedBy = "jdoe",
                OrgCode = Edit_OrgCode?.ToUpperInvariant(), OrgName = Edit_OrgName, OrgPhone = Edit_OrgPhone,
                OrgWebsite = Edit_OrgWebsite, IndustryVertical = Edit_Vertical,
                City = Edit_City, State = Edit_State?.ToUpperInvariant(),
            };
            await MessageDispatcher.SendCommand(cmd);

            // Notes are sent only when they changed. A null stored value counts as "", so an
            // untouched empty field sends nothing, while "x" against null sends SetLeadNotes.
            if (Edit_LeadNotes != (Company.LeadNotes ?? ""))
            {
                var notesCmd = new SetLeadNotes
                {
                    ID = Guid.NewGuid(), AggregateID = CompanyGuid, CreatedBy = "jdoe",
                    LeadNotes = Edit_LeadNotes,
                };
                await MessageDispatcher.SendCommand(notesCmd);
            }

            StatusMessage = "Company details saved";
            EditingDetails = false;
            await Task.Delay(500);
            await Load();
        }

        // Archives a single contact of the company
        private async Task ArchiveContactClick(Guid contactID, string name)
        {
            // Closes the confirmation dialog before the command is sent.
            _confirmArchiveContactID = Guid.Empty;
            var cmd = new ArchiveContact
            {
                ID = Guid.NewGuid(), AggregateID = CompanyGuid, CreatedBy = "jdoe",
                ContactID = contactID,
            };
            await MessageDispatcher.SendCommand(cmd);
            StatusMessage = $"Contact {name} archived";
            await Task.Delay(500);
            await Load();
        }

        // Cascades to opps/contacts/sequences via dispatched commands
        private async Task ArchiveCompanyClick()
        {
            _confirmArchiveCompany = false;

            // 1. Cancel sequences on all opportunities
            var activeSeqs = await CrmApi.GetSequencesAsync(null, active: null);
            // Uses the opportunities from the last Load, so any created since then are not
            // covered.
            var oppIDs = Opportunities.Select(o => o._id).ToHashSet();
            foreach (var s in activeSeqs.Where(s => oppIDs.Contains(s.OpportunityAggregateID)))
            {
                var cancelCmd = new CancelSequence { ID = Guid.NewGuid(), AggregateID = s._id, CreatedBy = "jdoe", Reason = "Company archived" };
                await MessageDispatcher.SendCommand(cancelCmd);
            }

            // 2. Archive opportunities
            foreach (var opp in Opportunities)
            {
                var archiveOpp = new ArchiveOpportunity { ID = Guid.NewGuid(), AggregateID = opp._id, CreatedBy = "jdoe", Reason = "Company archived" };
                await MessageDispatcher.SendCommand(archiveOpp);
            }

            // 3. Archive all contacts
            foreach (var c in Contacts)
            {
                // Contacts live on the company aggregate, so the command targets CompanyGuid and
                // names the contact by ContactID.
                var archiveContact = new ArchiveContact { ID = Guid.NewGuid(), AggregateID = CompanyGuid, CreatedBy = "jdoe", ContactID = c._id };
                await MessageDispatcher.SendCommand(archiveContact);
            }

            // 4. Archive company
            var cmd = new ArchiveAccount { ID = Guid.NewGuid(), AggregateID = CompanyGuid, CreatedBy = "jdoe" };
            // Sent only after every sequence, opportunity and contact command has been awaited.
            await MessageDispatcher.SendCommand(cmd);

            // forceLoad makes the browser load the base address afresh instead of routing within
            // the app.
            Navigation.NavigateTo(Navigation.BaseUri, forceLoad: true);
        }

        /// <summary>
        /// A null status shows "Lead", and a status without a label shows its raw code; for
        /// example, "Q" with no entry gives "Q".
        /// </summary>
        private string StatusLabel(string s) => s is not null && _statusLabels.TryGetValue(s, out var l) ? l : s ?? "Lead";
    }
}

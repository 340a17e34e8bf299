/*
 * Declares the asynchronous read calls for companies, opportunities, contacts, campaigns and
 * sequences, each taking an optional cancellation token; CrmApiClient is registered for it as a
 * typed HTTP client.
 */
using TELTATRO.CRM.Core.Model;

namespace TELTATRO.CRM.UI.Components.Api;

public interface ICrmApiClient
{
    Task<List<OrganizationAccount>> GetCompaniesAsync(bool includeArchived = false, CancellationToken ct = default);
    /// <summary>
    /// Company lookups by Guid and by organization code both return CompanyDetails, the company
    /// together with its contacts.
    /// </summary>
    Task<CompanyDetails> GetCompanyAsync(Guid id, CancellationToken ct = default);
    Task<CompanyDetails> GetCompanyByCodeAsync(string orgCode, CancellationToken ct = default);
    Task<List<OpportunityRecord>> GetOpportunitiesAsync(Guid? companyID = null, bool includeArchivedParents = false, CancellationToken ct = default);
    Task<OpportunityRecord> GetOpportunityAsync(Guid id, CancellationToken ct = default);
    Task<List<Contact>> GetContactsAsync(string orgCode = null, bool includeArchived = false, CancellationToken ct = default);
    Task<Contact> GetContactAsync(Guid id, CancellationToken ct = default);
    Task<List<Campaign>> GetCampaignsAsync(bool activeOnly = false, CancellationToken ct = default);
    /// <summary>
    /// Both filters are nullable and default to null.
    /// </summary>
    Task<List<SequenceInstance>> GetSequencesAsync(Guid? opportunityID = null, bool? active = null, CancellationToken ct = default);
}

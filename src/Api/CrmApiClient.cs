/*
 * Reads CRM data over HTTP for the UI. Each public getter builds a relative path, adding filters
 * through Query and escaping path segments, then hands it to Get. Get turns a 404 into null and
 * throws on any other failed status. Company lookups take a further step and read one JSON body
 * into two types. The base address and headers are set once in the constructor, so every request
 * carries them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using TELTATRO.CRM.Core.Model;

namespace TELTATRO.CRM.UI.Components.Api;

/// <summary>
/// The typed HttpClient behind ICrmApiClient. A missing record (404) comes back as null; any other
/// failure throws.
/// </summary>
public class CrmApiClient : ICrmApiClient
{
    private readonly HttpClient _http;

    /// <summary>
    /// The options override any base address the typed client was registered with.
    /// </summary>
    public CrmApiClient(HttpClient http, IOptions<CrmApiClientOptions> options)
    {
        var o = options.Value;
        _http = http;
        _http.BaseAddress = new Uri(o.BaseUrl.TrimEnd('/') + "/");
        if (!string.IsNullOrEmpty(o.ApiKey))
            _http.DefaultRequestHeaders.Add("X-API-Key", o.ApiKey);
        // The caller header goes on every request; the API key goes only when one is configured.
        _http.DefaultRequestHeaders.Add("X-API-Caller", o.Caller);
    }

    /// <summary>
    /// The ! only quiets the nullable check, so a 404 still comes back as null.
    /// </summary>
    public async Task<List<OrganizationAccount>> GetCompaniesAsync(bool includeArchived = false, CancellationToken ct = default)
        => (await Get<List<OrganizationAccount>>(Query("api/companies", ("includeArchived", includeArchived)), ct))!;

    public Task<CompanyDetails> GetCompanyAsync(Guid id, CancellationToken ct = default)
        => GetCompanyDetails($"api/companies/{id}", ct);

    /// <summary>
    /// Escaped as one path segment, so a code like "A/B" is sent as "A%2FB".
    /// </summary>
    public Task<CompanyDetails> GetCompanyByCodeAsync(string orgCode, CancellationToken ct = default)
        => GetCompanyDetails($"api/companies/by-code/{Uri.EscapeDataString(orgCode)}", ct);

    /// <summary>
    /// With no company and the default flag, this requests
    /// "api/opportunities?includeArchivedParents=False", since bool.ToString gives "False".
    /// </summary>
    public async Task<List<OpportunityRecord>> GetOpportunitiesAsync(Guid? companyID = null, bool includeArchivedParents = false, CancellationToken ct = default)
        => (await Get<List<OpportunityRecord>>(Query("api/opportunities", ("companyID", companyID), ("includeArchivedParents", includeArchivedParents)), ct))!;

    public async Task<OpportunityRecord> GetOpportunityAsync(Guid id, CancellationToken ct = default)
        => (await Get<OpportunityRecord>($"api/opportunities/{id}", ct))!;

    public async Task<List<Contact>> GetContactsAsync(string? orgCode = null, bool includeArchived = false, CancellationToken ct = default)
        => (await Get<List<Contact>>(Query("api/contacts", ("orgCode", orgCode), ("includeArchived", includeArchived)), ct))!;

    public async Task<Contact> GetContactAsync(Guid id, CancellationToken ct = default)
        => (await Get<Contact>($"api/contacts/{id}", ct))!;

    public async Task<List<Campaign>> GetCampaignsAsync(bool activeOnly = false, CancellationToken ct = default)
        => (await Get<List<Campaign>>(Query("api/campaigns", ("activeOnly", activeOnly)), ct))!;

    /// <summary>
    /// With both filters null, every pair is dropped and the path ends in a bare "?".
    /// </summary>
    public async Task<List<SequenceInstance>> GetSequencesAsync(Guid? opportunityID = null, bool? active = null, CancellationToken ct = default)
        => (await Get<List<SequenceInstance>>(Query("api/sequences", ("opportunityID", opportunityID), ("active", active)), ct))!;

    /// <summary>
    /// The API answers a company's own fields with its contacts beside them, so the same body is
    /// read once as the details and once as the company.
    /// </summary>
    private async Task<CompanyDetails> GetCompanyDetails(string path, CancellationToken ct)
    {
        // Read as a nullable element so that a 404 shows up as null here instead of failing
        // deserialization.
        var body = await Get<JsonElement?>(path, ct);
        if (body is not { } json) return null!;
        // JsonSerializerOptions.Web matches property names case-insensitively and uses camelCase,
        // matching Get.
        var details = json.Deserialize<CompanyDetails>(JsonSerializerOptions.Web)!;
        details.Company = json.Deserialize<OrganizationAccount>(JsonSerializerOptions.Web)!;
        return details;
    }

    /// <summary>
    /// A null filter is left out of the query, so the API does not apply it.
    /// </summary>
    private static string Query(string path, params (string Name, object? Value)[] filters)
        => path + "?" + string.Join("&", filters.Where(f => f.Value != null).Select(f => f.Name + "=" + Uri.EscapeDataString(f.Value!.ToString()!)));

    /// <summary>
    /// A 404 gives default(T), which is null for the reference and nullable types used here. Any
    /// other non-success status throws HttpRequestException from EnsureSuccessStatusCode. The
    /// response is disposed once the body has been read.
    /// </summary>
    private async Task<T?> Get<T>(string path, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(path, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return default;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<T>(JsonSerializerOptions.Web, ct);
    }
}

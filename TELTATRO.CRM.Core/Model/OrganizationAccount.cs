using TELTATRO.Data.Core;

namespace TELTATRO.CRM.Core.Model;

/// <summary>
/// A company: a lead until it is promoted, then an account. Contacts belong to it by OrgCode.
/// </summary>
public class OrganizationAccount : PersistableEntityMinimal
{
    public string? OrgCode { get; set; }
    public string? OrgName { get; set; }
    public string? OrgPhone { get; set; }
    public string? OrgWebsite { get; set; }
    public string? IndustryVertical { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
    /// <summary>
    /// "Lead", "Account" or "Archived".
    /// </summary>
    public string? AccountStatus { get; set; }
    public string? CampaignCode { get; set; }
    /// <summary>
    /// "Yes", "Maybe" or "No".
    /// </summary>
    public string? Recommendation { get; set; }
    public string? LeadNotes { get; set; }
    public byte? WorkstreamScore { get; set; }
    public byte? B380Score { get; set; }
    public int? EmployeeCountEstimate { get; set; }
}

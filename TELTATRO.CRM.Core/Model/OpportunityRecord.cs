using TELTATRO.Data.Core;

namespace TELTATRO.CRM.Core.Model;

/// <summary>
/// A stored opportunity, linked to its company by CompanyAggregateID, with its stage, source,
/// scores, creation time and an archived flag.
/// </summary>
public class OpportunityRecord : PersistableEntityMinimal
{
    public Guid CompanyAggregateID { get; set; }
    public string Name { get; set; } = "";
    public string? Stage { get; set; }
    /// <summary>
    /// Kept as text here, while QualifyLead carries the Recommendation enum.
    /// </summary>
    public string? Recommendation { get; set; }
    public string? Source { get; set; }
    public string? Description { get; set; }
    public byte? WorkstreamScore { get; set; }
    public byte? B380Score { get; set; }
    public DateTime DateCreated { get; set; }
    public bool IsArchived { get; set; }
}

namespace TELTATRO.CRM.Infrastructure.DataAccess;

/// <summary>
/// One writing voice: the markdown document and its structured lists.
/// </summary>
public class VoiceProfileRecord
{
    public int Id { get; set; }
    public string OwnerName { get; set; } = "";
    public string Content { get; set; } = "";
    /// <summary>
    /// Moves on with every save; a save from an older version is refused.
    /// </summary>
    public int Version { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? LastAnalyzedAt { get; set; }
    /// <summary>
    /// JSON array of {id, name, description}.
    /// </summary>
    public string? CorePatterns { get; set; }
    /// <summary>
    /// JSON array of {id, rule}.
    /// </summary>
    public string? AntiPatterns { get; set; }
    /// <summary>
    /// JSON array of {id, rule}.
    /// </summary>
    public string? StyleRules { get; set; }
}

/// <summary>
/// A change to a profile that the system proposes from what it learned.
/// </summary>
public class VoiceRefinementRecord
{
    public int Id { get; set; }
    /// <summary>
    /// Pending, Applied, Dismissed or Expired.
    /// </summary>
    public string Status { get; set; } = "Pending";
    public string Source { get; set; } = "";
    public string ProposedChange { get; set; } = "";
    public double Confidence { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? Evidence { get; set; }
}

/// <summary>
/// One line of a profile's change log: a refinement, or an update applied to it.
/// </summary>
public class VoiceChangeLogEntry
{
    /// <summary>
    /// "refinement" or "update".
    /// </summary>
    public string EntryType { get; set; } = "";
    public string Status { get; set; } = "";
    /// <summary>
    /// sent_email, correction, draft_edit or manual.
    /// </summary>
    public string Source { get; set; } = "";
    public double? Confidence { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public string? Summary { get; set; }
    public string? Detail { get; set; }
}

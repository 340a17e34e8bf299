using TELTATRO.Data.Core;

namespace TELTATRO.CRM.Core.Model;

/// <summary>
/// One run of a scheduled job.
/// </summary>
public class SystemLog : PersistableEntityMinimal
{
    public string JobName { get; set; } = "";
    /// <summary>
    /// "success" or "error".
    /// </summary>
    public string Status { get; set; } = "";
    public int? DurationMs { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// A JSON object describing what the run did.
    /// </summary>
    public string? OutputSummary { get; set; }
}

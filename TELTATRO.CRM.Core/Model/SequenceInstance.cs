using TELTATRO.Data.Core;

namespace TELTATRO.CRM.Core.Model;

/// <summary>
/// An outreach sequence running for one opportunity.
/// </summary>
public class SequenceInstance : PersistableEntityMinimal
{
    public Guid OpportunityAggregateID { get; set; }
    public string? TemplateName { get; set; }
    public int CurrentStep { get; set; }
    public int TotalSteps { get; set; }
    /// <summary>
    /// PendingDraft, WaitingForReply, WaitingForManual, FollowUpDue, Paused or Completed.
    /// </summary>
    public string StepStatus { get; set; } = "PendingDraft";
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
}

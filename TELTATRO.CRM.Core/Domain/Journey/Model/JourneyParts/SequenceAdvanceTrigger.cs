namespace TELTATRO.CRM.Core.Domain.Journey.Model.JourneyParts;

/// <summary>
/// What moved a sequence on to its next step.
/// </summary>
public enum SequenceAdvanceTrigger
{
    ProspectReply,
    PocComplete,
    DemoComplete,
    ProposalSent,
}

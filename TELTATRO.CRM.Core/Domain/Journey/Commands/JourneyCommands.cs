using TELTATRO.CRM.Core.Domain.Journey.Model.JourneyParts;

namespace TELTATRO.CRM.Core.Domain.Journey.Commands;

// Every command here has the sequence as its aggregate.

public class AdvanceSequence : Command
{
    public SequenceAdvanceTrigger Trigger { get; set; }
}

public class PauseSequence : Command
{
}

public class ResumeSequence : Command
{
}

public class CancelSequence : Command
{
    public string? Reason { get; set; }
}

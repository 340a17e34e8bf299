namespace TELTATRO.CRM.Core.Domain.Opportunity.Commands;

// Every command here has the opportunity as its aggregate.

public class CreateOpportunity : Command
{
    public Guid CompanyAggregateID { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? Source { get; set; }
    public string? AgentNotes { get; set; }
}

public class ArchiveOpportunity : Command
{
    public string? Reason { get; set; }
}

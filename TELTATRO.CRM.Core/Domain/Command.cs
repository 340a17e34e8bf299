namespace TELTATRO.CRM.Core.Domain;

/// <summary>
/// What every command carries: its own ID, the aggregate it acts on and who sent it.
/// </summary>
public abstract class Command
{
    public Guid ID { get; set; }
    public Guid AggregateID { get; set; }
    public string CreatedBy { get; set; } = "";
}

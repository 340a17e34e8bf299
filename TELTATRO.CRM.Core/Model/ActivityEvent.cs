using TELTATRO.Data.Core;

namespace TELTATRO.CRM.Core.Model;

/// <summary>
/// One entry of a company's or an opportunity's activity timeline.
/// </summary>
public class ActivityEvent : PersistableEntityMinimal
{
    public string EventType { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public string Summary { get; set; } = "";
    public string? Detail { get; set; }
    public DateTime DateCreated { get; set; }
    public Guid? OpportunityAggregateID { get; set; }
    public Guid? CompanyAggregateID { get; set; }
}

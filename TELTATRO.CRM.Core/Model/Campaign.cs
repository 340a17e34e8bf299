using TELTATRO.Data.Core;

namespace TELTATRO.CRM.Core.Model;

/// <summary>
/// A stored campaign with its code, name, optional type and description, an active flag, and
/// creation and update times.
/// </summary>
public class Campaign : PersistableEntityMinimal
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? CampaignType { get; set; }
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DateUpdated { get; set; }
}

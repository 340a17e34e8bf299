using System.ComponentModel.DataAnnotations;

namespace TELTATRO.CRM.Infrastructure.DataAccess;

/// <summary>
/// One value of a defined list (industries, campaign types, note types, status labels).
/// </summary>
public class DefinedListItem
{
    /// <summary>
    /// 0 for an item not saved yet.
    /// </summary>
    public int Id { get; set; }
    public string DefinedListType { get; set; } = "";
    [Required(ErrorMessage = "Value is required.")]
    public string DefinedListValue { get; set; } = "";
    public string? DefinedListDescription { get; set; }
    public string? ExternalSystemID { get; set; }
    public bool DefinedListDefault { get; set; }
    public int DefinedListSort { get; set; }
    public DateTime DateUpdated { get; set; }
}

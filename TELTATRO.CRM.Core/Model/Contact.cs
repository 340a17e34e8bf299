using TELTATRO.Data.Core;

namespace TELTATRO.CRM.Core.Model;

/// <summary>
/// A stored contact person with names, title, email and phones, the company code and name it is
/// filed under, and a status.
/// </summary>
public class Contact : PersistableEntityMinimal
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Title { get; set; }
    public string? Email { get; set; }
    public string? MobilePhone { get; set; }
    public string? OfficePhone { get; set; }
    /// <summary>
    /// Ties the contact to the OrganizationAccount that holds the same OrgCode.
    /// </summary>
    public string? OrgCode { get; set; }
    public string? OrgName { get; set; }
    /// <summary>
    /// "DecisionMaker", "Contact" or "Archived".
    /// </summary>
    public string? ContactStatus { get; set; }
}

using TELTATRO.CRM.Core.Model;

namespace TELTATRO.CRM.UI.Components.Api;

/// <summary>
/// A company plus its contacts.
/// </summary>
public class CompanyDetails
{
    /// <summary>
    /// Assigned by the client after deserialization; never null once returned.
    /// </summary>
    public OrganizationAccount Company { get; set; } = default!;
    public List<Contact> Contacts { get; set; } = new();
}

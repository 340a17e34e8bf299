/*
 * Defines the commands sent against a company. QualifyLead records the two scores and a
 * recommendation. AddContact, UpdateContact and ArchiveContact pick out a contact by ContactID.
 * UpdateAccountDetails and SetLeadNotes edit the company's own fields, and ArchiveAccount acts on
 * the company alone. Each command gets its ID, AggregateID and CreatedBy from Command.
 */
using TELTATRO.CRM.Core.Domain.Account.Model.AccountParts;

namespace TELTATRO.CRM.Core.Domain.Account.Commands;

// Every command here has the company as its aggregate.

public class QualifyLead : Command
{
    /// <summary>
    /// Nullable byte, so a score is either absent or a whole number from 0 to 255.
    /// </summary>
    public byte? WorkstreamScore { get; set; }
    public byte? B380Score { get; set; }
    public Recommendation? Recommendation { get; set; }
}

public class AddContact : Command
{
    /// <summary>
    /// The caller supplies the new contact's ID.
    /// </summary>
    public Guid ContactID { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Title { get; set; }
    public string? Email { get; set; }
    public string? MobilePhone { get; set; }
    /// <summary>
    /// Of the contact commands, only AddContact carries the company code and name.
    /// </summary>
    public string? OrgCode { get; set; }
    public string? OrgName { get; set; }
    public bool IsDecisionMaker { get; set; }
}

public class UpdateContact : Command
{
    public Guid ContactID { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Title { get; set; }
    public string? Email { get; set; }
    public string? MobilePhone { get; set; }
    /// <summary>
    /// Only UpdateContact carries the office phone; AddContact has no such field.
    /// </summary>
    public string? OfficePhone { get; set; }
    public bool IsDecisionMaker { get; set; }
}

public class UpdateAccountDetails : Command
{
    public string? OrgCode { get; set; }
    public string? OrgName { get; set; }
    public string? OrgPhone { get; set; }
    public string? OrgWebsite { get; set; }
    public string? IndustryVertical { get; set; }
    public string? City { get; set; }
    public string? State { get; set; }
}

public class SetLeadNotes : Command
{
    public string? LeadNotes { get; set; }
}

public class ArchiveContact : Command
{
    public Guid ContactID { get; set; }
}

/// <summary>
/// Adds nothing to Command: the aggregate ID alone names the company to archive.
/// </summary>
public class ArchiveAccount : Command
{
}

/*
 * The three answers a lead qualification can record.
 */
namespace TELTATRO.CRM.Core.Domain.Account.Model.AccountParts;

public enum Recommendation
{
    /// <summary>
    /// Declared in this order, so the values are Yes = 0, Maybe = 1 and No = 2.
    /// </summary>
    Yes,
    Maybe,
    No,
}

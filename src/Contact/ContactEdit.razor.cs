/*
 * Shows an edit form for one contact from the "contacts" list, with the data store name looked up
 * for TenantCode in the tenant catalog. OnInitializedAsync awaits that lookup and stores the name
 * in _dataStoreName, so until it completes EditOne is rendered with a null data store name.
 */
using TELTATRO.Common.Tenancy;

using Microsoft.AspNetCore.Components;

namespace TELTATRO.CRM.UI.Components.Contact;

public class ContactEdit : ComponentBase
{
    string? _dataStoreName;
    #region Template

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<TELTATRO.CRUD.UI.Components.EditOne<global::System.Guid>>(0);
        __builder.AddComponentParameter(1, "DataStoreName", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(_dataStoreName));
        __builder.AddComponentParameter(2, "DataListName", "contacts");
        __builder.AddComponentParameter(3, "RecordID", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Guid>(ContactID));
        // '|' separates groups of semicolon-separated column names; how the groups are laid out is
        // up to EditOne.
        __builder.AddComponentParameter(4, "ShowDataColumnsInGridColumns", "Prefix;FirstName;MiddleName;LastName;Suffix|Title;Email;OfficePhone;MobilePhone;OrgCode;OrgName|ContactStatus;MailingAddress1;MailingAddress2;MailingCity;MailingState;MailingPostalCode");
        __builder.CloseComponent();
    }

    #endregion
    #region Properties

    [Parameter] public string TenantCode { get; set; } = default!;
    [Parameter] public Guid ContactID { get; set; } = default!;
    [Inject] ITenantCatalog TenantCatalog { get; set; } = default!;
    #endregion
    #region Lifecycle Methods

    protected override async Task OnInitializedAsync()
    {
        // Parameters are assigned before OnInitializedAsync runs, so TenantCode is already set
        // here.
        var configInfo = await TenantCatalog.GetDataStoreConfiguration(TenantCode);
        _dataStoreName = configInfo.Name;
    }

    #endregion
}

/*
 * Renders an account list page: a Create Org button, an optional quick-create organization form,
 * and a read-only grid over the "accountinfos" list of the data store named by DataStoreName.
 * Clicking the button sets _showAddForm, which hides the button through its style and renders the
 * QuickCreateNewOrganization component beside the grid. When that component reports a new
 * organization, the grid is refreshed through the reference captured during rendering.
 * OnInitialized prepares an empty filter array and an Edit row command that navigates to the
 * tenant's OrgEdit page for that row. Exceptions raised by the grid go to the injected error
 * logger.
 */
using System.Text.Json;

using TELTATRO.CRM.Core.Domain.Account.Commands;
using TELTATRO.CRM.Core.Domain.Account.Models;
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;
using TELTATRO.CRUD.UI.Components;
using TELTATRO.CRUD.UI.Components.Model;
using TELTATRO.Data.Core.Dictionaries;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.CRM.UI.Components.Account;

public class AccountList : ComponentBase
{
    #region Template
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<h3>Account List</h3>\n\n");
        // The button stays in the markup while the form is open and is hidden only through
        // createOrgButtonStyle.
        __builder.OpenElement(1, "button");
        __builder.AddAttribute(2, "class", "btn");
        __builder.AddAttribute(3, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new global::System.Action(ShowForm)));
        __builder.AddAttribute(4, "style", createOrgButtonStyle);
        __builder.AddContent(5, "Create Org");
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\n\n");
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "d-flex");
        // The form renders only after ShowForm has set _showAddForm.
        if (_showAddForm)
        {
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "id", "quickAddDiv");
            __builder.AddAttribute(11, "class", "me-3");
            __builder.OpenComponent<QuickCreateNewOrganization>(12);
            __builder.AddComponentParameter(13, "TenantCode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(TenantCode));
            // AfterNewOrgCreated receives the create command and refreshes the grid.
            __builder.AddComponentParameter(14, "AfterNewOrganizationCreated", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::TELTATRO.CRM.Core.Domain.Account.Commands.CreateNewOrganizationAccountWithContact>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::TELTATRO.CRM.Core.Domain.Account.Commands.CreateNewOrganizationAccountWithContact>(this, new global::System.Func<global::TELTATRO.CRM.Core.Domain.Account.Commands.CreateNewOrganizationAccountWithContact, global::System.Threading.Tasks.Task>(AfterNewOrgCreated))));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        __builder.OpenComponent<TELTATRO.CRUD.UI.Components.DataGrid<System.Guid>>(15);
        __builder.AddComponentParameter(16, "DataStoreName", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.String>(DataStoreName));
        __builder.AddComponentParameter(17, "DataListName", "accountinfos");
        __builder.AddComponentParameter(18, "EnableColumnFiltering", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true));
        __builder.AddComponentParameter(19, "PageSize", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Int32>(30));
        // Column names are separated by semicolons.
        __builder.AddComponentParameter(20, "VisibleColumns", "AccountRecordType;FriendlyID;AccountStatus;AccountUrgency;Group");
        __builder.AddComponentParameter(21, "InitialSortColumns", "FriendlyID");
        __builder.AddComponentParameter(22, "ReadOnly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Boolean>(true));
        // The single Edit command built in OnInitialized is wrapped in a one-element array.
        __builder.AddComponentParameter(23, "GridCustomCommandSpecifications", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::TELTATRO.CRUD.UI.Components.Model.GridCustomCommandSpecification<global::System.Guid>[]>(new GridCustomCommandSpecification<Guid>[]{ _gridCustomCommandSpecification }));
        __builder.AddComponentParameter(24, "Filters", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::TELTATRO.CRUD.UI.Components.Model.FilterDataSourceBy[]>(_gridFilterAIS));
        __builder.AddComponentParameter(25, "OnException", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::TELTATRO.Common.ErrorHandling.Exceptions.SimpleFriendlyException>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::TELTATRO.Common.ErrorHandling.Exceptions.SimpleFriendlyException>(this, new global::System.Action<global::TELTATRO.Common.ErrorHandling.Exceptions.SimpleFriendlyException>(HandleException))));
        // Fills _accountInfosDataGrid once the grid component exists, which AfterNewOrgCreated
        // depends on.
        __builder.AddComponentReferenceCapture(26, (__value) => {
            _accountInfosDataGrid = (global::TELTATRO.CRUD.UI.Components.DataGrid<global::System.Guid>)__value;
        }
        );
        __builder.CloseComponent();
        __builder.CloseElement();
    }
    #endregion
    #region Properties

    [EditorRequired , Parameter] public string TenantCode { get; set; } = null!;
    [EditorRequired , Parameter] public string DataStoreName { get; set; } = null!;

    [Inject] NavigationManager NavigationManager { get; set; } = null!;
    [Inject] IErrorLogger EventLogger { get; set; } = null!;
    #endregion
    #region Private Variables

    /// <summary>
    /// Null until the grid's reference capture runs during the first render.
    /// </summary>
    DataGrid<Guid>? _accountInfosDataGrid;
    FilterDataSourceBy[]? _gridFilterAIS;

    /// <summary>
    /// Replaced in OnInitialized by a fully configured instance, so this initializer only keeps the
    /// field non-null before then.
    /// </summary>
    GridCustomCommandSpecification<Guid> _gridCustomCommandSpecification = new("GoEdit");

    private bool _showAddForm;

    /// <summary>
    /// Returns "display: none;" while the form is open, otherwise an empty style so the button
    /// shows.
    /// </summary>
    private string createOrgButtonStyle => _showAddForm ? "display: none;" : "";
    #endregion

    #region Lifecycle Methods

    protected override void OnInitialized()
    {
        // An empty array passes no filters to the grid.
        _gridFilterAIS = Array.Empty<FilterDataSourceBy>();

        _gridCustomCommandSpecification = new GridCustomCommandSpecification<Guid>("GoEdit")
        {
            CommandButtonCSS = "btn",
            CommandText = "Edit",
            CustomCommandEventCallback = EventCallback.Factory.Create<CustomCommandEventCallbackArgs<Guid>>(
                this,
                args =>
                {
                    // The edit URL uses the row's FriendlyID, not its Guid key, so TenantCode "t1"
                    // and FriendlyID "42" give "/t1/OrgEdit/42"; replace: false keeps the list in
                    // browser history and forceLoad: false navigates inside the app without a full
                    // page reload.
                    string friendlyID = args.RowData.GetSafeStringValue("FriendlyID");
                    NavigationManager.NavigateTo(
                        $"/{TenantCode}/OrgEdit/{friendlyID}", replace: false, forceLoad: false
                        );
                }
                )
        };
    }
    #endregion

    #region Custom Event handlers

    /// <summary>
    /// Hands the grid's friendly exception to the error log.
    /// </summary>
    private void HandleException(SimpleFriendlyException ex) =>
        EventLogger.AddToErrorLog(ex);
    #endregion

    #region UI Event handlers

    private void ShowForm() => _showAddForm = true;

    private async Task AfterNewOrgCreated(CreateNewOrganizationAccountWithContact createCommand)
    {
        // The null-forgiving operator relies on the grid having rendered and captured its
        // reference; the grid renders on every pass alongside the form, so it exists by the time a
        // creation is reported.
        await _accountInfosDataGrid!.Refresh();
    }
    #endregion
}

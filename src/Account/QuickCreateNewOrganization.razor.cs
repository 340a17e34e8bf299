/*
 * Backs a quick-create form for an organization account with an optional primary contact.
 * RefreshForm runs on init and after each successful Submit, building a fresh command, a blank
 * contact and default flags (Lead status, no urgency flag). Submit validates, copies organization
 * details onto the contact, maps the flags to enums, dispatches the command for TenantCode, resets
 * the form, then raises AfterNewOrganizationCreated.
 */
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CRM.Core.Domain.Account.Commands;
using TELTATRO.CRM.Core.Domain.Account.Model.AccountParts;
using TELTATRO.CRM.Core.Domain.Account.Validators;
using TELTATRO.CRM.Core.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using NameParser;
using NS.UI.Components.Indicators;
using Syncfusion.Blazor.SplitButtons;
using System;
using System.Threading.Tasks;

namespace TELTATRO.CRM.UI.Components.Account;

public partial class QuickCreateNewOrganization : ComponentBase
{
    [Parameter]
    public string TenantCode { get; set; }

    [Parameter]
    public EventCallback<CreateNewOrganizationAccountWithContact> AfterNewOrganizationCreated { get; set; }

    [Inject] private CQRS.Core.CQRS.IMessageDispatcher MessageDispatcher { get; set; }

    private CreateNewOrganizationAccountWithContact CreateNewOrganizationAccount { get; set; }
    private Contact primaryContact;
    private string _contactFullName;
    private string ContactFullName
    {
        get => _contactFullName;
        set
        {
            // Null or whitespace is stored but leaves the contact untouched, so RefreshForm's null
            // assignment keeps the contact it just created.
            _contactFullName = value;
            if (string.IsNullOrWhiteSpace(value)) return;
            if (primaryContact == null)
                primaryContact = new Contact();
            var name = new HumanName(value);
            primaryContact.Prefix = name.Title;
            primaryContact.FirstName = name.First;
            primaryContact.MiddleName = name.Middle;
            primaryContact.LastName = name.Last;
            primaryContact.Suffix = name.Suffix;
            // Each non-empty name gives the contact a new id.
            primaryContact._id = Guid.NewGuid();
        }
    }

    private bool accountStatus_LeadSelected;
    private bool accountStatus_AccountSelected;
    private bool accountStatus_CustomerSelected;
    private bool accountStatus_InactiveSelected;

    private bool accountUrgency_Cold;
    private bool accountUrgency_Warm;
    private bool accountUrgency_Hot;

    protected override void OnInitialized()
    {
        RefreshForm();
    }

    private void RefreshForm()
    {
        CreateNewOrganizationAccount = new CreateNewOrganizationAccountWithContact { AggregateID = Guid.NewGuid() };
        CreateNewOrganizationAccount.ID = Guid.NewGuid();
        primaryContact = new Contact();
        primaryContact._id = Guid.NewGuid();
        ContactFullName = null;

        accountUrgency_Cold = false;
        accountUrgency_Warm = false;
        accountUrgency_Hot = false;

        accountStatus_LeadSelected = true;
        accountStatus_AccountSelected = false;
        accountStatus_CustomerSelected = false;
        accountStatus_InactiveSelected = false;
    }


    private async Task Submit(EditContext context)
    {
        if (CreateNewOrganizationAccount == null) return;
        var valid = context.Validate();
        if (!valid) return;
        // The contact is attached only when its id is not the default Guid, and it takes the
        // organization's code and name.
        if (primaryContact._id != default)
        {
            primaryContact.OrgCode = CreateNewOrganizationAccount.OrgCode;
            primaryContact.OrgName = CreateNewOrganizationAccount.OrgName;
            CreateNewOrganizationAccount.PrimaryContact = primaryContact;
        }
        // Replaces the AggregateID set in RefreshForm, so each submit gets its own.
        CreateNewOrganizationAccount.AggregateID = Guid.NewGuid();
        // Cold wins over Warm; with no flag set, as after RefreshForm, urgency is Hot.
        CreateNewOrganizationAccount.AccountUrgency = accountUrgency_Cold ? AccountUrgency.Cold : accountUrgency_Warm ? AccountUrgency.Warm : AccountUrgency.Hot;
        // Lead is checked first; with all four flags false the status is Inactive.
        CreateNewOrganizationAccount.AccountStatus = accountStatus_LeadSelected ? AccountStatus.Lead : accountStatus_AccountSelected ? AccountStatus.Account : accountStatus_CustomerSelected ? AccountStatus.Customer : AccountStatus.Inactive;
        await MessageDispatcher.SendCommand(CreateNewOrganizationAccount, TenantCode);
        // Kept before RefreshForm replaces the field, so the callback gets the sent command; if
        // SendCommand throws, neither reset nor callback happens.
        var createdAccount = CreateNewOrganizationAccount;
        RefreshForm();
        await AfterNewOrganizationCreated.InvokeAsync(createdAccount);
    }

}

/*
 * Shows one contact and lets the user edit and save it. OnInitializedAsync parses the route's
 * ContactID, loads the contact, copies its fields into the Edit_ working fields, then looks up the
 * contact's company by OrgCode to get CompanyAggID. BuildRenderTree binds inputs to those working
 * fields, and Save packs them into an UpdateContact command for that company aggregate. After
 * dispatching, Save shows a status message and reloads the contact.
 */
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CRM.Core.Domain.Account.Commands;
using TELTATRO.CRM.Core.Model;
using TELTATRO.CRM.UI.Components.Api;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.CRM.UI.Components.Pages;

[Route("/contact/{ContactID}")]
public class ContactEdit : ComponentBase
{


	[Inject] private NavigationManager Navigation { get; set; } = default!;
	[Inject] private IMessageDispatcher MessageDispatcher { get; set; } = default!;
	[Inject] private ICrmApiClient CrmApi { get; set; } = default!;

	/// <summary>
	/// Raw route text; it is only parsed as a Guid in OnInitializedAsync, and text that is not a
	/// Guid leaves the page on its Loading view.
	/// </summary>
	[Parameter] public string ContactID { get; set; } = "";

	/// <summary>
	/// Null until loading succeeds, and BuildRenderTree shows only the Loading paragraph while it
	/// is null.
	/// </summary>
	private Contact? ContactRecord;
	/// <summary>
	/// Used as the command's AggregateID and as the target of every company link; it is Guid.Empty
	/// when the company lookup yields no company.
	/// </summary>
	private Guid CompanyAggID;
	private string? StatusMessage;

	/// <summary>
	/// Working copies of the contact's fields. Edits touch only these until Save sends them, so
	/// Cancel discards them just by navigating away.
	/// </summary>
	private string Edit_First = "";
	private string Edit_Last = "";
	private string Edit_Title = "";
	private string Edit_Email = "";
	private string Edit_Mobile = "";
	private string Edit_Office = "";
	/// <summary>
	/// True only when ContactStatus is exactly "DecisionMaker"; any other status loads as false.
	/// </summary>
	private bool Edit_DM;

	/// <summary>
	/// Sequence numbers are fixed literals tied to each source position, which lets the renderer
	/// match elements between renders; conditional branches use their own numbers.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "TELTATRO CRM — Contact")));
		builder.CloseComponent();

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "container");
		builder.AddAttribute(6, "style", "max-width:700px;");
		if (ContactRecord == null)
		{
			builder.AddMarkupContent(7, "<p class=\"text-muted py-4\">Loading...</p>");
		}
		else
		{
			var companyLink = "company/" + CompanyAggID;

			builder.OpenElement(8, "div");
			builder.AddAttribute(9, "class", "d-flex justify-content-between align-items-center mb-4");
			builder.OpenElement(10, "div");
			builder.OpenElement(11, "h4");
			builder.AddAttribute(12, "class", "mb-0");
			builder.AddContent(13, ContactRecord.FirstName);
			builder.AddContent(14, " ");
			builder.AddContent(15, ContactRecord.LastName);
			builder.CloseElement();
			builder.OpenElement(17, "small");
			builder.AddAttribute(18, "class", "text-muted");
			builder.AddContent(19, ContactRecord.Title ?? "");
			builder.AddContent(20, " at ");
			builder.OpenElement(21, "a");
			builder.AddAttribute(22, "href", companyLink);
			builder.AddContent(23, ContactRecord.OrgCode);
			builder.CloseElement();
			builder.AddContent(24, " ");
			builder.AddContent(25, ContactRecord.OrgName ?? "");
			builder.CloseElement();
			builder.CloseElement();
			builder.OpenElement(27, "a");
			builder.AddAttribute(28, "href", companyLink);
			builder.AddAttribute(29, "class", "btn btn-sm btn-outline-secondary");
			builder.AddContent(30, "Back to Company");
			builder.CloseElement();
			builder.CloseElement();

			// Null until the first Save completes, and it stays shown for the rest of the page's
			// life.
			if (StatusMessage != null)
			{
				builder.OpenElement(31, "div");
				builder.AddAttribute(32, "class", "alert alert-success");
				builder.AddContent(33, StatusMessage);
				builder.CloseElement();
			}

			builder.OpenElement(34, "div");
			builder.AddAttribute(35, "class", "b3-card");
			builder.OpenElement(36, "div");
			builder.AddAttribute(37, "class", "b3-card__body");

			builder.OpenElement(38, "div");
			builder.AddAttribute(39, "class", "row g-3");
			// Each call opens its own region, so the calls are spaced by 9 (40, 49, 58, ...) and
			// each field reuses the inner numbers 0–7 without clashing.
			AddTextField(builder, 40, "col-md-4", "First Name", "text", Edit_First, value => Edit_First = value);
			AddTextField(builder, 49, "col-md-4", "Last Name", "text", Edit_Last, value => Edit_Last = value);
			AddTextField(builder, 58, "col-md-4", "Title", "text", Edit_Title, value => Edit_Title = value);
			AddTextField(builder, 67, "col-md-4", "Email", "email", Edit_Email, value => Edit_Email = value);
			AddTextField(builder, 76, "col-md-3", "Mobile Phone", "tel", Edit_Mobile, value => Edit_Mobile = value);
			AddTextField(builder, 85, "col-md-3", "Office Phone", "tel", Edit_Office, value => Edit_Office = value);

			builder.OpenElement(94, "div");
			builder.AddAttribute(95, "class", "col-md-2 d-flex align-items-center pt-4");
			builder.OpenElement(96, "div");
			builder.AddAttribute(97, "class", "form-check");
			builder.OpenElement(98, "input");
			builder.AddAttribute(99, "type", "checkbox");
			builder.AddAttribute(100, "class", "form-check-input");
			builder.AddAttribute(101, "id", "edit-dm");
			builder.AddAttribute(102, "checked", BindConverter.FormatValue(Edit_DM));
			// Rebuilt each render around the current Edit_DM; SetUpdatesAttributeName tells the
			// renderer that this handler updates "checked".
			builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => Edit_DM = value, Edit_DM));
			builder.SetUpdatesAttributeName("checked");
			builder.CloseElement();
			builder.AddMarkupContent(104, " ");
			builder.AddMarkupContent(105, "<label class=\"form-check-label small\" for=\"edit-dm\">Decision Maker</label>");
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(107, "div");
			builder.AddAttribute(108, "class", "mt-3");
			builder.OpenElement(109, "button");
			builder.AddAttribute(110, "class", "btn btn-sm btn-success");
			// After Save's task completes, the component re-renders, which shows StatusMessage and
			// the reloaded contact.
			builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
			builder.AddContent(112, "Save");
			builder.CloseElement();
			builder.AddMarkupContent(113, " ");
			builder.OpenElement(114, "a");
			builder.AddAttribute(115, "href", companyLink);
			builder.AddAttribute(116, "class", "btn btn-sm btn-outline-secondary ms-2");
			builder.AddContent(117, "Cancel");
			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
	}

	/// <summary>
	/// Renders one labelled input bound through setValue. The region scopes the inner sequence
	/// numbers, so the caller's sequence value is the only number that must stay unique.
	/// </summary>
	private void AddTextField(RenderTreeBuilder builder, int sequence, string columnClass, string label, string inputType, string value, Action<string> setValue)
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "class", columnClass);
		builder.AddMarkupContent(2, "<label class=\"form-label small fw-semibold\">" + label + "</label>");
		builder.OpenElement(3, "input");
		builder.AddAttribute(4, "type", inputType);
		builder.AddAttribute(5, "class", "form-control form-control-sm");
		builder.AddAttribute(6, "value", BindConverter.FormatValue(value));
		// The binder runs on the input's change event, so the field is updated when the value is
		// committed, not on every keystroke.
		builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseRegion();
	}

	protected override async Task OnInitializedAsync()
	{
		if (!Guid.TryParse(ContactID, out var contactId)) return;

		ContactRecord = await CrmApi.GetContactAsync(contactId);
		// If no contact is found, the Edit_ fields stay empty and CompanyAggID stays at its
		// default.
		if (ContactRecord == null) return;

		Edit_First = ContactRecord.FirstName ?? "";
		Edit_Last = ContactRecord.LastName ?? "";
		Edit_Title = ContactRecord.Title ?? "";
		Edit_Email = ContactRecord.Email ?? "";
		Edit_Mobile = ContactRecord.MobilePhone ?? "";
		Edit_Office = ContactRecord.OfficePhone ?? "";
		Edit_DM = ContactRecord.ContactStatus == "DecisionMaker";

		var companyDetails = await CrmApi.GetCompanyByCodeAsync(ContactRecord.OrgCode);
		// Either a null result or a null Company falls back to Guid.Empty.
		CompanyAggID = companyDetails?.Company?._id ?? Guid.Empty;
	}

	private async Task Save()
	{
		// Guards against a click before loading succeeds.
		if (ContactRecord == null) return;

		// Each save gets a fresh command ID. Every Edit_ value is sent as is, including empty
		// strings for cleared fields.
		var cmd = new UpdateContact
		{
			ID = Guid.NewGuid(),
			AggregateID = CompanyAggID,
			CreatedBy = "sample.user",
			ContactID = ContactRecord._id,
			FirstName = Edit_First,
			LastName = Edit_Last,
			Title = Edit_Title,
			Email = Edit_Email,
			MobilePhone = Edit_Mobile,
			OfficePhone = Edit_Office,
			IsDecisionMaker = Edit_DM
		};
		// Awaited before the message is set, so "Contact saved" appears only if dispatch returns
		// without throwing.
		await MessageDispatcher.SendCommand(cmd, "ARM", CancellationToken.None, true);

		StatusMessage = "Contact saved";

		// Reloads from the API so the header reflects the stored data; a null result puts the page
		// back on its Loading view.
		ContactRecord = await CrmApi.GetContactAsync(ContactRecord._id);
	}
}

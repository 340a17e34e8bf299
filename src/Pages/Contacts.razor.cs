/*
 * Lists every contact with a live search box and a role filter. OnInitializedAsync loads the full
 * list into All once. After that, each keystroke in the search box and each role change stores the
 * new value and calls ApplyFilter, which rebuilds Filtered from All. The table and the count in
 * the header render only from Filtered. Each row links to the contact's edit page and to the
 * company list filtered by its org code.
 */
using TELTATRO.CRM.Core.Model;
using TELTATRO.CRM.UI.Components.Api;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.CRM.UI.Components.Pages;

[Route("/contacts")]
public class Contacts : ComponentBase
{


	[Inject] private ICrmApiClient CrmApi { get; set; } = default!;

	
	/// <summary>
	/// All is the unfiltered source and is never changed after loading. Filtered is replaced
	/// wholesale by ApplyFilter. Both start empty, so the first render shows "0 contacts" and the
	/// empty row.
	/// </summary>
	private List<Contact> All = new();
	private List<Contact> Filtered = new();
	private string SearchText = "";
	private string FilterRole = "";

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "TELTATRO CRM — Contacts")));
		builder.CloseComponent();

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "container-fluid px-4 py-3");

		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "d-flex justify-content-between align-items-center mb-4");
		builder.AddMarkupContent(8, "<h4 class=\"mb-0\">All Contacts</h4>");
		builder.OpenElement(9, "span");
		builder.AddAttribute(10, "class", "small text-muted");
		// Counts the contacts that pass the filter, not the total.
		builder.AddContent(11, Filtered.Count);
		builder.AddContent(12, " contacts");
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(14, "div");
		builder.AddAttribute(15, "class", "d-flex gap-2 mb-3");
		builder.OpenElement(16, "input");
		builder.AddAttribute(17, "class", "form-control form-control-sm");
		builder.AddAttribute(18, "style", "max-width: 280px;");
		builder.AddAttribute(19, "placeholder", "Search name, email, or company");
		builder.AddAttribute(20, "value", BindConverter.FormatValue(SearchText));
		// oninput fires on every keystroke, so filtering runs as the user types.
		builder.AddAttribute(21, "oninput", EventCallback.Factory.CreateBinder(this, (string value) =>
		{
			SearchText = value;
			ApplyFilter();
		}, SearchText));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();

		builder.OpenElement(23, "select");
		builder.AddAttribute(24, "class", "form-select form-select-sm");
		builder.AddAttribute(25, "style", "width:auto; min-width:160px;");
		builder.AddAttribute(26, "value", BindConverter.FormatValue(FilterRole));
		// Both SearchText and FilterRole apply together; changing one keeps the other.
		builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, (string value) =>
		{
			FilterRole = value;
			ApplyFilter();
		}, FilterRole));
		builder.SetUpdatesAttributeName("value");
		builder.OpenElement(28, "option");
		builder.AddAttribute(29, "value");
		builder.AddContent(30, "All roles");
		builder.CloseElement();
		builder.OpenElement(32, "option");
		builder.AddAttribute(33, "value", "DecisionMaker");
		builder.AddContent(34, "Decision Makers");
		builder.CloseElement();
		builder.OpenElement(36, "option");
		builder.AddAttribute(37, "value", "Contact");
		builder.AddContent(38, "Contacts");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.OpenElement(40, "div");
		builder.AddAttribute(41, "class", "b3-card");
		builder.OpenElement(42, "div");
		builder.AddAttribute(43, "class", "b3-card__body p-0");
		builder.OpenElement(44, "table");
		builder.AddAttribute(45, "class", "table table-sm table-hover mb-0");
		builder.AddMarkupContent(46, "<thead class=\"table-light\"><tr><th>Name</th><th>Title</th><th>Company</th><th>Email</th><th>Phone</th><th>Role</th></tr></thead>");
		builder.OpenElement(47, "tbody");
		foreach (var c in Filtered)
		{
			builder.OpenElement(48, "tr");

			builder.OpenElement(49, "td");
			builder.OpenElement(50, "a");
			// Relative link that resolves to the ContactEdit route for this contact's _id.
			builder.AddAttribute(51, "href", "contact/" + c._id);
			builder.OpenElement(52, "strong");
			builder.AddContent(53, c.FirstName);
			builder.AddContent(54, " ");
			builder.AddContent(55, c.LastName);
			builder.CloseElement();
			builder.CloseElement();
			builder.CloseElement();

			builder.OpenElement(57, "td");
			builder.AddAttribute(58, "class", "small");
			builder.AddContent(59, c.Title ?? "—");
			builder.CloseElement();

			builder.OpenElement(61, "td");
			builder.AddAttribute(62, "class", "small");
			// The company link and name appear only for a non-empty OrgCode; OrgName is added only
			// if it is also non-empty.
			if (!string.IsNullOrEmpty(c.OrgCode))
			{
				builder.OpenElement(63, "a");
				builder.AddAttribute(64, "href", "companies?orgCode=" + c.OrgCode);
				builder.AddContent(65, c.OrgCode);
				builder.CloseElement();
				if (!string.IsNullOrEmpty(c.OrgName))
				{
					builder.OpenElement(66, "span");
					builder.AddAttribute(67, "class", "text-muted ms-1");
					builder.AddContent(68, c.OrgName);
					builder.CloseElement();
				}
			}
			else
			{
				builder.AddMarkupContent(69, "<span class=\"text-muted\">—</span>");
			}
			builder.CloseElement();

			builder.OpenElement(71, "td");
			builder.AddAttribute(72, "class", "small");
			builder.AddContent(73, c.Email ?? "—");
			builder.CloseElement();

			builder.OpenElement(75, "td");
			builder.AddAttribute(76, "class", "small");
			// Only a null value falls through, so a mobile of "" renders blank rather than showing
			// the office number.
			builder.AddContent(77, c.MobilePhone ?? c.OfficePhone ?? "—");
			builder.CloseElement();

			builder.OpenElement(79, "td");
			// Only an exact "DecisionMaker" status gets the Decision Maker badge; every other
			// status, including null, shows as Contact.
			if (c.ContactStatus == "DecisionMaker")
				builder.AddMarkupContent(80, "<span class=\"badge bg-warning text-dark\">Decision Maker</span>");
			else
				builder.AddMarkupContent(81, "<span class=\"badge bg-secondary\">Contact</span>");
			builder.CloseElement();

			builder.CloseElement();
		}
		// Placed inside tbody after the loop, so it renders only when no row did.
		if (Filtered.Count == 0)
			builder.AddMarkupContent(82, "<tr><td colspan=\"6\" class=\"text-center text-muted py-4\">No contacts.</td></tr>");
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}

	protected override async Task OnInitializedAsync()
	{
		All = await CrmApi.GetContactsAsync();
		ApplyFilter();
	}

	/// <summary>
	/// Builds the query lazily from All and materializes it once at the end.
	/// </summary>
	private void ApplyFilter()
	{
		IEnumerable<Contact> query = All;

		// An empty role means no role filter; otherwise ContactStatus must equal it exactly, with
		// case counting.
		if (!string.IsNullOrEmpty(FilterRole))
			query = query.Where(c => c.ContactStatus == FilterRole);

		// A blank or whitespace-only search applies no text filter. Otherwise the trimmed text is
		// matched case-insensitively as a substring of any of five fields, with nulls treated as
		// empty. For example, " acme " becomes "acme" and matches an OrgName "ACME Corp".
		if (!string.IsNullOrWhiteSpace(SearchText))
		{
			var q = SearchText.Trim();
			query = query.Where(c =>
				(c.FirstName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
				(c.LastName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
				(c.Email ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
				(c.OrgCode ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) ||
				(c.OrgName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase));
		}

		// Sorted by LastName, then FirstName, using the default string ordering; the result is a
		// new list, so the list being rendered is never changed in place.
		Filtered = query.OrderBy(c => c.LastName).ThenBy(c => c.FirstName).ToList();
	}
}

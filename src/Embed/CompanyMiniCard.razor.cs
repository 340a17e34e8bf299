/*
 * Renders a compact card for one CRM company, fetched through the injected ICrmApiClient by the Id
 * parameter. OnParametersSetAsync loads the company and its contacts into private fields and sets
 * the loading and error flags. BuildRenderTree reads those fields and renders exactly one of four
 * states: loading, error, not found or the full card. The render tree is written by hand with
 * fixed sequence numbers, and every element carries the Scope attribute so the isolated stylesheet
 * applies to it. An optional CrmDeepLinkBaseUrl adds a link to the company's page in the CRM.
 */
using TELTATRO.CRM.Core.Model;
using TELTATRO.CRM.UI.Components.Api;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.CRM.UI.Components.Embed;

public class CompanyMiniCard : ComponentBase
{
    // Scope attribute matching the component's isolated stylesheet
    private const string Scope = "b-0mnf54hk76";

    /// <summary>
    /// When Id changes, OnParametersSetAsync runs again and fetches the company anew.
    /// </summary>
    [Parameter, EditorRequired] public Guid Id { get; set; }
    [Parameter] public string? CrmDeepLinkBaseUrl { get; set; }
    /// <summary>
    /// Filled by dependency injection before the lifecycle methods run; the null! initializer only
    /// silences the nullable warning.
    /// </summary>
    [Inject] private ICrmApiClient CrmApi { get; set; } = null!;

    private OrganizationAccount? _company;
    /// <summary>
    /// Starts empty and is replaced by an empty list when the lookup returns nothing, so the render
    /// code can read Count without a null check.
    /// </summary>
    private List<Contact> _contacts = new();
    /// <summary>
    /// Starts true so the first render, before any fetch completes, shows the skeleton.
    /// </summary>
    private bool _loading = true;
    private string? _error;

    protected override async Task OnParametersSetAsync()
    {
        // Reset before awaiting because ComponentBase renders once when the awaited call yields,
        // so the skeleton shows during the fetch and any earlier error is cleared.
        _loading = true;
        _error = null;
        try
        {
            var details = await CrmApi.GetCompanyAsync(Id);
            // A null result from the API leaves _company null, which BuildRenderTree shows as "not
            // found" rather than as an error.
            _company = details?.Company;
            _contacts = details?.Contacts ?? new();
        }
        catch (Exception ex)
        {
            // Only the message is kept; _company and _contacts keep what the previous load left,
            // but the error branch is checked before them, so they are not shown.
            _error = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the card leaves the skeleton once the call
            // ends; ComponentBase re-renders after this method completes.
            _loading = false;
        }
    }

    /// <summary>
    /// Each builder call carries a constant sequence number tied to its place in the code, which
    /// Blazor's diffing uses to match frames between renders, so the numbers must stay fixed and
    /// increase down the source; the contact loop reuses the same numbers on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "crm-mini-card");
        // The name-only overload adds the attribute with value true, which renders as a bare
        // attribute.
        builder.AddAttribute(2, Scope);

        // The branches run in the order loading, error, missing, loaded, and only one of them
        // renders inside the outer div.
        if (_loading)
        {
            builder.AddMarkupContent(3, "<div class=\"crm-mini-card__skeleton\" b-0mnf54hk76>Loading CRM company…</div>");
        }
        else if (_error is not null)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "crm-mini-card__error");
            builder.AddAttribute(6, Scope);
            builder.AddContent(7, "CRM lookup failed: ");
            builder.AddContent(8, _error);
            builder.CloseElement();
        }
        else if (_company is null)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "crm-mini-card__missing");
            builder.AddAttribute(11, Scope);
            builder.AddContent(12, "Company ");
            builder.AddContent(13, Id);
            builder.AddContent(14, " not found in CRM.");
            builder.CloseElement();
        }
        else
        {
            var company = _company;

            // Header: code and name
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "crm-mini-card__head");
            builder.AddAttribute(17, Scope);
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "crm-mini-card__code");
            builder.AddAttribute(20, Scope);
            builder.AddContent(21, company.OrgCode);
            builder.CloseElement();
            // Adds literal whitespace text between the header spans.
            builder.AddMarkupContent(22, "\n            ");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "crm-mini-card__name");
            builder.AddAttribute(25, Scope);
            // A null name renders as empty text, leaving only the code visible.
            builder.AddContent(26, company.OrgName ?? "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n        ");

            // Industry, location and status
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "crm-mini-card__meta");
            builder.AddAttribute(30, Scope);
            if (!string.IsNullOrWhiteSpace(company.IndustryVertical))
            {
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, Scope);
                builder.AddContent(33, company.IndustryVertical);
                builder.CloseElement();
            }
            // The span shows when either part is present, joined by one space; with City null and
            // State "TX" it renders " TX" with a leading space.
            if (!string.IsNullOrWhiteSpace(company.City) || !string.IsNullOrWhiteSpace(company.State))
            {
                builder.OpenElement(34, "span");
                builder.AddAttribute(35, Scope);
                builder.AddContent(36, company.City ?? "");
                builder.AddContent(37, " ");
                builder.AddContent(38, company.State ?? "");
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(company.AccountStatus))
            {
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, Scope);
                builder.AddContent(41, company.AccountStatus);
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(company.OrgWebsite))
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "crm-mini-card__line");
                builder.AddAttribute(44, Scope);
                builder.OpenElement(45, "a");
                // Only an absolute http or https address becomes an href; any other value, such as
                // a relative path or another scheme, is still shown as text inside an anchor that
                // has no href.
                if (IsWebAddress(company.OrgWebsite))
                    builder.AddAttribute(46, "href", company.OrgWebsite);
                builder.AddAttribute(47, "target", "_blank");
                builder.AddAttribute(48, "rel", "noopener");
                builder.AddAttribute(49, Scope);
                builder.AddContent(50, company.OrgWebsite);
                builder.CloseElement();
                builder.CloseElement();
            }

            // First five contacts
            if (_contacts.Count > 0)
            {
                // The label shows the full count while the list is capped by Take(5): with 8
                // contacts it reads "Contacts (8)" and lists the first five in the order the API
                // returned them.
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "crm-mini-card__contacts");
                builder.AddAttribute(53, Scope);
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "crm-mini-card__sublabel");
                builder.AddAttribute(56, Scope);
                builder.AddContent(57, "Contacts (");
                builder.AddContent(58, _contacts.Count);
                builder.AddContent(59, ")");
                builder.CloseElement();
                builder.AddMarkupContent(60, "\n                ");
                builder.OpenElement(61, "ul");
                builder.AddAttribute(62, Scope);
                foreach (var contact in _contacts.Take(5))
                {
                    builder.OpenElement(63, "li");
                    builder.AddAttribute(64, Scope);
                    builder.OpenElement(65, "strong");
                    builder.AddAttribute(66, Scope);
                    // First and last name are joined by a space even when one of them is empty.
                    builder.AddContent(67, contact.FirstName);
                    builder.AddContent(68, " ");
                    builder.AddContent(69, contact.LastName);
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(contact.Title))
                    {
                        builder.OpenElement(70, "span");
                        builder.AddAttribute(71, Scope);
                        // The separator is inserted as markup; the title itself goes through
                        // AddContent and is encoded as text.
                        builder.AddMarkupContent(72, " — ");
                        builder.AddContent(73, contact.Title);
                        builder.CloseElement();
                    }
                    if (!string.IsNullOrWhiteSpace(contact.Email))
                    {
                        builder.OpenElement(74, "span");
                        builder.AddAttribute(75, "class", "crm-mini-card__dim");
                        builder.AddAttribute(76, Scope);
                        builder.AddMarkupContent(77, " · ");
                        builder.AddContent(78, contact.Email);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(CrmDeepLinkBaseUrl))
            {
                // Trailing slashes are trimmed so the base URL can be given with or without one.
                var link = $"{CrmDeepLinkBaseUrl.TrimEnd('/')}/company/{company._id}";
                // TrimEnd removes every trailing slash, not just one, so the link always has a
                // single slash before "company/" and ends with the company's _id.
                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "crm-mini-card__cta");
                builder.AddAttribute(81, Scope);
                builder.OpenElement(82, "a");
                builder.AddAttribute(83, "href", link);
                builder.AddAttribute(84, "target", "_blank");
                builder.AddAttribute(85, "rel", "noopener");
                builder.AddAttribute(86, Scope);
                builder.AddMarkupContent(87, "\n                    Open in CRM →\n                ");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Uri.TryCreate with UriKind.Absolute fails for relative or malformed input before the scheme
    /// test; Uri stores the scheme in lowercase, so the comparison with the lowercase constants
    /// matches any casing of http or https.
    /// </summary>
    private static bool IsWebAddress(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}

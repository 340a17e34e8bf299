/*
 * Renders a compact card for one CRM opportunity, looked up by the Id parameter through the
 * injected ICrmApiClient, plus a line for the company it belongs to. OnParametersSetAsync makes
 * two calls in order: first the opportunity, then, only when it exists, the company by the
 * opportunity's CompanyAggregateID. BuildRenderTree reads the stored results and shows loading,
 * error, not found or the full card, in that order of precedence. The optional CrmDeepLinkBaseUrl
 * adds a link to the opportunity's page in the CRM.
 */
using TELTATRO.CRM.Core.Model;
using TELTATRO.CRM.UI.Components.Api;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.CRM.UI.Components.Embed;

public class OpportunityMiniCard : ComponentBase
{
    [Parameter, EditorRequired] public Guid Id { get; set; }
    [Parameter] public string? CrmDeepLinkBaseUrl { get; set; }
    [Inject] private ICrmApiClient CrmApi { get; set; } = null!;

    private OpportunityRecord? _opp;
    private CompanyDetails? _companyDetails;
    /// <summary>
    /// Starts true so the first render, before the fetch finishes, shows the skeleton.
    /// </summary>
    private bool _loading = true;
    private string? _error;

    protected override async Task OnParametersSetAsync()
    {
        // Reset before the first await so the render that happens when the call yields shows the
        // skeleton and drops any earlier error.
        _loading = true;
        _error = null;
        try
        {
            _opp = await CrmApi.GetOpportunityAsync(Id);
            // The company lookup needs the opportunity's CompanyAggregateID, so the calls run one
            // after the other; when no opportunity is found _companyDetails keeps its earlier
            // value, but the missing branch renders before it is ever read.
            if (_opp is not null)
                _companyDetails = await CrmApi.GetCompanyAsync(_opp.CompanyAggregateID);
        }
        catch (Exception ex)
        {
            // An exception from either call lands here, so a failed company lookup shows the error
            // state even though the opportunity itself loaded.
            _error = ex.Message;
        }
        finally
        {
            // Runs whether the calls succeeded or threw, so the skeleton is always replaced once
            // loading ends.
            _loading = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "crm-mini-card");

        // Same precedence as the company card: loading, then error, then missing, then the full
        // card.
        if (_loading)
        {
            builder.AddMarkupContent(2, "<div class=\"crm-mini-card__skeleton\">Loading CRM opportunity…</div>");
        }
        else if (_error is not null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "crm-mini-card__error");
            builder.AddContent(5, "CRM lookup failed: ");
            builder.AddContent(6, _error);
            builder.CloseElement();
        }
        else if (_opp is null)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "crm-mini-card__missing");
            builder.AddContent(9, "Opportunity ");
            builder.AddContent(10, Id);
            builder.AddContent(11, " not found in CRM.");
            builder.CloseElement();
        }
        else
        {
            var opp = _opp;

            // Header: stage and name
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "crm-mini-card__head");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "crm-mini-card__code");
            // A null stage is shown as "New".
            builder.AddContent(16, opp.Stage ?? "New");
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n            ");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "crm-mini-card__name");
            builder.AddContent(20, opp.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n        ");

            // Scores, recommendation and source
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "crm-mini-card__meta");
            // Scores appear only when they have a value; a score of 0 still has one and renders as
            // "WS: 0".
            if (opp.WorkstreamScore.HasValue)
            {
                builder.OpenElement(24, "span");
                builder.AddContent(25, "WS: ");
                builder.AddContent(26, opp.WorkstreamScore);
                builder.CloseElement();
            }
            if (opp.B380Score.HasValue)
            {
                builder.OpenElement(27, "span");
                builder.AddContent(28, "TELTATRO: ");
                builder.AddContent(29, opp.B380Score);
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(opp.Recommendation))
            {
                builder.OpenElement(30, "span");
                builder.AddContent(31, opp.Recommendation);
                builder.CloseElement();
            }
            if (!string.IsNullOrWhiteSpace(opp.Source))
            {
                builder.OpenElement(32, "span");
                builder.AddContent(33, "via ");
                builder.AddContent(34, opp.Source);
                builder.CloseElement();
            }
            builder.CloseElement();

            // The company line is skipped when the second call returned null or details without a
            // company; the rest of the card still renders.
            var company = _companyDetails?.Company;
            if (company is not null)
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "crm-mini-card__line");
                builder.OpenElement(37, "span");
                builder.AddAttribute(38, "class", "crm-mini-card__dim");
                builder.AddContent(39, company.OrgCode);
                // Adds the dash separator after the company code as raw markup.
                builder.AddMarkupContent(40, " —");
                builder.CloseElement();
                builder.AddMarkupContent(41, "\n                ");
                builder.OpenElement(42, "span");
                builder.AddContent(43, company.OrgName ?? "");
                builder.CloseElement();
                builder.CloseElement();
            }

            // Whitespace-only descriptions are skipped along with null and empty ones.
            if (!string.IsNullOrWhiteSpace(opp.Description))
            {
                builder.OpenElement(44, "div");
                builder.AddAttribute(45, "class", "crm-mini-card__line crm-mini-card__dim");
                builder.AddContent(46, opp.Description);
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(CrmDeepLinkBaseUrl))
            {
                // Every trailing slash is trimmed from the base, then "opportunity/" and the
                // record's _id are appended.
                var link = $"{CrmDeepLinkBaseUrl.TrimEnd('/')}/opportunity/{opp._id}";
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "crm-mini-card__cta");
                builder.OpenElement(49, "a");
                builder.AddAttribute(50, "href", link);
                builder.AddAttribute(51, "target", "_blank");
                builder.AddAttribute(52, "rel", "noopener");
                builder.AddMarkupContent(53, "\n                    Open in CRM →\n                ");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }
}

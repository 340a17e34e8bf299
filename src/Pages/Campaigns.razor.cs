/*
 * Blazor page at /campaigns that lists the active campaigns of tenant "ARM", filters them by type,
 * creates new ones and archives existing ones. BuildRenderTree draws the page by hand from
 * component state. Load rebuilds Items from the tenant repository and runs at start, after each
 * filter change, and after every create or archive, so the table always comes from a fresh read.
 * The create form's inputs write into the New_* fields through onchange binders. Both type selects
 * take their options from CampaignTypes through RenderTypeOptions.
 */
namespace TELTATRO.CRM.UI.Components.Pages;

using TELTATRO.CRM.Core.Model;
using TELTATRO.Data.Core.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

[Route("/campaigns")]
public class Campaigns: ComponentBase
{
    /// <summary>
    /// Gives out one repository per tenant. Every data method asks it for the "ARM" repository each
    /// time instead of keeping one.
    /// </summary>
    [Inject] private IEntityRepositoryCache<Campaign, Guid> CampaignRepoCache { get; set; } = default!;

    /// <summary>
    /// Load replaces this list in full. It starts empty, so a render before the first load finishes
    /// shows the "No campaigns yet." row.
    /// </summary>
    private List<Campaign> Items = new();
    /// <summary>
    /// Null hides the alert. Create and archive set it, and only the alert's close button clears
    /// it, so it stays shown across later loads.
    /// </summary>
    private string? StatusMessage;
    private bool ShowCreate;
    /// <summary>
    /// An empty string means no type filter. It matches the empty value of the "All Types" option.
    /// </summary>
    private string FilterType = "";
    /// <summary>
    /// Backing state for the create form. New_Type starts at the first CampaignTypes value, so the
    /// select opens on a valid choice. After a create, the text fields reset but New_Type keeps the
    /// last chosen type.
    /// </summary>
    private string New_Code = "", New_Name = "", New_Type = "LeeResearch", New_Desc = "";

    /// <summary>
    /// Value is the string stored in Campaign.CampaignType and compared by the filter. Label is
    /// only shown to the user.
    /// </summary>
    private static readonly (string Value, string Label)[] CampaignTypes =
    {
        ("LeeResearch",  "Lee Research"),
        ("ColdOutreach", "Cold Outreach"),
        ("WarmNetwork",  "Warm Network"),
        ("ExpoFollowUp", "Expo Follow-up"),
        ("Referral",     "Referral"),
        ("Manual",       "Manual"),
    };

    /// <summary>
    /// Sequence numbers are fixed constants per call site so Blazor can diff renders. The row loop
    /// reuses 88–114 on every pass, which is allowed because each pass closes its elements before
    /// the next opens.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "TELTATRO CRM — Campaigns")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container-fluid px-4 py-3");

        // Header with the toggle for the create form
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex justify-content-between align-items-center mb-4");
        builder.AddMarkupContent(7, "<h4 class=\"mb-0\">Campaigns</h4>");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "btn btn-sm btn-success");
        // The EventCallback re-renders the component after the handler, so flipping ShowCreate is
        // enough to show or hide the form.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ShowCreate = !ShowCreate; }));
        builder.AddContent(11, "+ New Campaign");
        builder.CloseElement();
        builder.CloseElement();

        if (StatusMessage != null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "alert alert-success alert-dismissible");
            builder.AddContent(14, StatusMessage);
            builder.AddContent(15, " ");
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            builder.AddAttribute(18, "class", "btn-close");
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { StatusMessage = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (ShowCreate)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "b3-card border-success mb-4");
            builder.AddMarkupContent(22, "<div class=\"card-header bg-success text-white fw-semibold\">New Campaign</div>");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "b3-card__body");
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "row g-3");

            // Code
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "col-md-2");
            builder.AddMarkupContent(29, "<label class=\"form-label small fw-semibold\">Code</label>");
            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "type", "text");
            builder.AddAttribute(32, "class", "form-control form-control-sm text-uppercase");
            builder.AddAttribute(33, "placeholder", "2026.2-CL-BR");
            // The value attribute, the onchange binder and SetUpdatesAttributeName together do
            // what @bind does. A null from the binder becomes "", so the blank checks in
            // CreateCampaign see an empty string.
            builder.AddAttribute(34, "value", BindConverter.FormatValue(New_Code));
            builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => { New_Code = v ?? ""; }, New_Code));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // Name
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "col-md-3");
            builder.AddMarkupContent(38, "<label class=\"form-label small fw-semibold\">Name</label>");
            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "type", "text");
            builder.AddAttribute(41, "class", "form-control form-control-sm");
            builder.AddAttribute(42, "placeholder", "2026 Q2 Cold LinkedIn - Book Readers");
            builder.AddAttribute(43, "value", BindConverter.FormatValue(New_Name));
            builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => { New_Name = v ?? ""; }, New_Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // Type
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "col-md-2");
            builder.AddMarkupContent(47, "<label class=\"form-label small fw-semibold\">Type</label>");
            builder.OpenElement(48, "select");
            builder.AddAttribute(49, "class", "form-select form-select-sm");
            builder.AddAttribute(50, "value", BindConverter.FormatValue(New_Type));
            builder.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => { New_Type = v ?? ""; }, New_Type));
            builder.SetUpdatesAttributeName("value");
            // The options go inside a region, so their own sequence numbers do not clash with this
            // tree's numbering.
            RenderTypeOptions(builder, 52);
            builder.CloseElement();
            builder.CloseElement();

            // Description
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "col-md-3");
            builder.AddMarkupContent(55, "<label class=\"form-label small fw-semibold\">Description</label>");
            builder.OpenElement(56, "input");
            builder.AddAttribute(57, "type", "text");
            builder.AddAttribute(58, "class", "form-control form-control-sm");
            builder.AddAttribute(59, "placeholder", "Optional description");
            builder.AddAttribute(60, "value", BindConverter.FormatValue(New_Desc));
            builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => { New_Desc = v ?? ""; }, New_Desc));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // Create button
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "col-md-2 d-flex align-items-end");
            builder.OpenElement(64, "button");
            builder.AddAttribute(65, "class", "btn btn-sm btn-success w-100");
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateCampaign));
            builder.AddContent(67, "Create");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Type filter
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "row g-2 mb-3");
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "col-auto");
        builder.OpenElement(72, "select");
        builder.AddAttribute(73, "class", "form-select form-select-sm");
        builder.AddAttribute(74, "value", BindConverter.FormatValue(FilterType));
        // After setting FilterType, the handler reloads from the repository rather than filtering
        // Items in place. Items already holds only the previously chosen type, so an in-place
        // filter could not widen the selection again.
        builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, new Func<string?, Task>(async v =>
        {
            FilterType = v ?? "";
            await Load();
        }), FilterType));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(76, "option");
        builder.AddAttribute(77, "value", "");
        builder.AddContent(78, "All Types");
        builder.CloseElement();
        RenderTypeOptions(builder, 79);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Campaign table
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "b3-card");
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "b3-card__body p-0");
        builder.OpenElement(84, "table");
        builder.AddAttribute(85, "class", "table table-sm table-hover mb-0");
        builder.AddMarkupContent(86, "<thead class=\"table-light\"><tr><th>Code</th><th>Name</th><th>Type</th><th>Description</th><th>Created</th><th></th></tr></thead>");
        builder.OpenElement(87, "tbody");
        // Rows carry no key, so Blazor matches them by position when the list changes.
        foreach (var c in Items)
        {
            builder.OpenElement(88, "tr");

            builder.OpenElement(89, "td");
            builder.OpenElement(90, "strong");
            builder.AddAttribute(91, "class", "font-monospace");
            builder.AddContent(92, c.Code);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(93, "td");
            builder.AddContent(94, c.Name);
            builder.CloseElement();

            builder.OpenElement(95, "td");
            builder.OpenElement(96, "span");
            // The type text is mapped to a Bootstrap background class; for example "ColdOutreach"
            // gives "badge bg-info text-dark".
            builder.AddAttribute(97, "class", "badge " + TypeBadge(c.CampaignType));
            builder.AddContent(98, c.CampaignType ?? "—");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(99, "td");
            builder.AddAttribute(100, "class", "small text-muted");
            builder.AddContent(101, c.Description ?? "—");
            builder.CloseElement();

            builder.OpenElement(102, "td");
            builder.AddAttribute(103, "class", "small text-muted");
            builder.AddContent(104, c.DateCreated.ToString("MMM d, yyyy"));
            builder.CloseElement();

            builder.OpenElement(105, "td");
            builder.AddAttribute(106, "class", "text-end");
            builder.OpenElement(107, "a");
            // A relative link with the stored code appended, such as "leads/2026.2-CL-BR".
            builder.AddAttribute(108, "href", "leads/" + c.Code);
            builder.AddAttribute(109, "class", "btn btn-sm btn-outline-primary b3-btn--compact me-1");
            builder.AddContent(110, "View Leads");
            builder.CloseElement();
            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "class", "btn btn-sm btn-outline-danger b3-btn--compact");
            // Each pass of the foreach gets a fresh c, so every Archive button captures its own
            // row's id.
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ArchiveItem(c._id)));
            builder.AddContent(114, "Archive");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        // Shown both when no campaign is active and when the type filter matches none of them.
        if (!Items.Any())
            builder.AddMarkupContent(115, "<tr><td colspan=\"6\" class=\"text-center text-muted py-4\">No campaigns yet.</td></tr>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// OpenRegion starts a new sequence space, so the loop's 0–2 stay separate from the caller's
    /// numbers. The sequence argument only places the region in the outer tree, which is why the
    /// two call sites pass 52 and 79.
    /// </summary>
    private static void RenderTypeOptions(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        foreach (var (value, label) in CampaignTypes)
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", value);
            builder.AddContent(2, label);
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    protected override async Task OnInitializedAsync() => await Load();

    /// <summary>
    /// Loads every campaign, then filters in memory. For example, with three campaigns where one is
    /// archived and FilterType is "Referral", only the active Referral ones remain.
    /// </summary>
    private async Task Load()
    {
        var repo = await CampaignRepoCache.GetRepositoryForTenant("ARM");
        var all  = await repo.GetAll();
        // Archived campaigns are hidden here, never deleted; IsActive is the only thing that
        // separates them.
        var filtered = all.Where(c => c.IsActive);
        if (!string.IsNullOrEmpty(FilterType))
            filtered = filtered.Where(c => c.CampaignType == FilterType);
        // Newest first by creation time.
        Items = filtered.OrderByDescending(c => c.DateCreated).ToList();
    }

    private async Task CreateCampaign()
    {
        // Code and Name are both required. A blank one returns without saving and without setting
        // any message.
        if (string.IsNullOrWhiteSpace(New_Code) || string.IsNullOrWhiteSpace(New_Name)) return;
        var repo = await CampaignRepoCache.GetRepositoryForTenant("ARM");
        var c = new Campaign
        {
            _id           = Guid.NewGuid(),
            Code          = New_Code.Trim().ToUpperInvariant(),
            Name          = New_Name,
            CampaignType  = New_Type,
            Description   = string.IsNullOrWhiteSpace(New_Desc) ? null : New_Desc,
            IsActive      = true,
            DateCreated   = DateTime.UtcNow,
            DateUpdated   = DateTime.UtcNow,
        };
        await repo.Create(c);
        // The form closes and its text fields clear only after Create returns. The final Load
        // applies the current FilterType, so a new campaign of a different type does not appear
        // until the filter allows it.
        StatusMessage = $"Campaign '{New_Code}' created"; ShowCreate = false;
        New_Code = ""; New_Name = ""; New_Desc = "";
        await Load();
    }

    /// <summary>
    /// Archiving is a soft delete: the campaign is re-read by id, marked inactive with a new
    /// DateUpdated, and saved. If the id is not found, it returns without a message or reload.
    /// </summary>
    private async Task ArchiveItem(Guid id)
    {
        var repo = await CampaignRepoCache.GetRepositoryForTenant("ARM");
        var c = await repo.GetByID(id);
        if (c is null) return;
        c.IsActive = false; c.DateUpdated = DateTime.UtcNow;
        await repo.Update(c);
        StatusMessage = "Campaign archived";
        await Load();
    }

    /// <summary>
    /// Unknown and null types fall through to bg-secondary, so Referral, Manual and untyped
    /// campaigns all share the same gray badge.
    /// </summary>
    private string TypeBadge(string? t) => t switch
    {
        "LeeResearch"  => "bg-primary",
        "ColdOutreach" => "bg-info text-dark",
        "WarmNetwork"  => "bg-success",
        "ExpoFollowUp" => "bg-warning text-dark",
        "Referral"     => "bg-secondary",
        _              => "bg-secondary"
    };
}

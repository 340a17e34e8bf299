/*
 * Shows the 20 newest system log entries at the logs route, filtered by job and status through two
 * drop-downs. The render code reads filter fields that the drop-down handlers write, then calls
 * Load. Load rebuilds the entry list and the page re-renders from it. The Refresh button and first
 * initialization also call Load, so the same filters apply on every reload.
 */
using TELTATRO.CRM.Core.Model;
using TELTATRO.Data.Core.Repositories;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.CRM.UI.Components.Pages;

[Route("/logs")]
public class Logs : ComponentBase
{
    /// <summary>
    /// Load asks this cache for a repository on each call rather than keeping one, so each refresh
    /// goes back through the cache.
    /// </summary>
    [Inject] private IEntityRepositoryCache<SystemLog, Guid> LogRepoCache { get; set; } = default!;

    /// <summary>
    /// Load replaces this list whole, already sorted newest first and cut to at most 20 entries;
    /// rendering only reads it.
    /// </summary>
    private List<SystemLog> LogEntries = new();
    /// <summary>
    /// An empty string means no job filter; it matches the value of the "All Jobs" option.
    /// </summary>
    private string FilterJob = "";
    private string FilterStatus = "";

    /// <summary>
    /// The tree is built by hand, so each sequence number must stay fixed for its position in the
    /// code for the renderer's diffing to match frames; gaps between numbers are harmless.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "TELTATRO CRM — System Log")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "container-fluid px-4 py-3");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "d-flex justify-content-between align-items-center mb-4");
        builder.AddMarkupContent(8, "<h4 class=\"mb-0\">System Log</h4>\n        ");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn btn-sm btn-outline-secondary");
        // After the callback's task completes the component re-renders, showing whatever Load put
        // in the list.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        builder.AddContent(12, "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "d-flex gap-2 mb-3");

        builder.OpenElement(16, "select");
        builder.AddAttribute(17, "class", "form-select form-select-sm");
        builder.AddAttribute(18, "style", "width:auto; min-width:150px;");
        builder.AddAttribute(19, "value", BindConverter.FormatValue(FilterJob));
        // The binder assigns the chosen value to FilterJob before awaiting Load, so the reload
        // already uses the new filter.
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            FilterJob = value;
            await Load();
        }, FilterJob));
        // Marks value as the attribute this onchange updates, completing the two-way binding on
        // the select.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(21, "option");
        // Choosing this option gives an empty value, which Load treats as no job filter.
        builder.AddAttribute(22, "value");
        builder.AddContent(23, "All Jobs");
        builder.CloseElement();
        builder.OpenElement(25, "option");
        // The option values must match stored JobName strings exactly, since Load filters with
        // plain equality.
        builder.AddAttribute(26, "value", "next_actions");
        builder.AddContent(27, "Next Actions");
        builder.CloseElement();
        builder.OpenElement(29, "option");
        builder.AddAttribute(30, "value", "daily_digest");
        builder.AddContent(31, "Daily Digest");
        builder.CloseElement();
        builder.OpenElement(33, "option");
        builder.AddAttribute(34, "value", "follow_up_check");
        builder.AddContent(35, "Follow-up Check");
        builder.CloseElement();
        builder.OpenElement(37, "option");
        builder.AddAttribute(38, "value", "daily_research_sweep");
        builder.AddContent(39, "Research Sweep");
        builder.CloseElement();
        builder.OpenElement(41, "option");
        builder.AddAttribute(42, "value", "stale_lead_reeval");
        builder.AddContent(43, "Stale Reeval");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(45, "select");
        builder.AddAttribute(46, "class", "form-select form-select-sm");
        builder.AddAttribute(47, "style", "width:auto; min-width:100px;");
        builder.AddAttribute(48, "value", BindConverter.FormatValue(FilterStatus));
        builder.AddAttribute(49, "onchange", EventCallback.Factory.CreateBinder(this, async (string value) =>
        {
            FilterStatus = value;
            await Load();
        }, FilterStatus));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(50, "option");
        // As with the job filter, the empty option clears the status filter, and "success" and
        // "error" are matched exactly against Status.
        builder.AddAttribute(51, "value");
        builder.AddContent(52, "All");
        builder.CloseElement();
        builder.OpenElement(54, "option");
        builder.AddAttribute(55, "value", "success");
        builder.AddContent(56, "Success");
        builder.CloseElement();
        builder.OpenElement(58, "option");
        builder.AddAttribute(59, "value", "error");
        builder.AddContent(60, "Error");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(62, "span");
        builder.AddAttribute(63, "class", "align-self-center small text-muted");
        // The count is taken after filtering and the 20-entry cap, so it never shows more than 20.
        builder.AddContent(64, LogEntries.Count);
        builder.AddContent(65, " entries");
        builder.CloseElement();
        builder.CloseElement();

        foreach (var entry in LogEntries)
        {
            builder.OpenElement(66, "div");
            // Only an exact "error" status gets the red left border; any other status gets none.
            builder.AddAttribute(67, "class", "b3-card mb-2 " + (entry.Status == "error" ? "border-start border-3 border-danger" : ""));
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "b3-card__body py-2");

            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "d-flex justify-content-between align-items-center mb-1");
            builder.OpenElement(72, "div");
            builder.OpenElement(73, "span");
            // The badge is green only for "success"; any other status, including an unexpected
            // one, shows red.
            builder.AddAttribute(74, "class", "badge " + (entry.Status == "success" ? "bg-success" : "bg-danger") + " me-2");
            builder.AddContent(75, entry.Status);
            builder.CloseElement();
            builder.AddMarkupContent(76, "\n                        ");
            builder.OpenElement(77, "strong");
            builder.AddAttribute(78, "class", "small");
            builder.AddContent(79, entry.JobName);
            builder.CloseElement();
            // The duration line is left out when no duration was recorded.
            if (entry.DurationMs.HasValue)
            {
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "small text-muted ms-2");
                builder.AddContent(82, entry.DurationMs);
                builder.AddContent(83, " ms");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(85, "span");
            builder.AddAttribute(86, "class", "small text-muted");
            // The timestamp is formatted with the current culture's month and AM/PM designators.
            builder.AddContent(87, entry.CreatedAt.ToString("MMM d, h:mm:ss tt"));
            builder.CloseElement();
            builder.CloseElement();

            // Null or whitespace-only summaries are skipped; long output wraps and scrolls inside
            // a block capped at 200 pixels high.
            if (!string.IsNullOrWhiteSpace(entry.OutputSummary))
            {
                builder.OpenElement(88, "pre");
                builder.AddAttribute(89, "class", "bg-light rounded p-2 mb-0 small");
                builder.AddAttribute(90, "style", "max-height:200px; overflow:auto; white-space:pre-wrap;");
                builder.AddContent(91, entry.OutputSummary);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        // This message also appears when the filters exclude every entry, not only when no logs
        // exist.
        if (!LogEntries.Any())
        {
            builder.AddMarkupContent(92, "<div class=\"text-center text-muted py-5\">No logs yet. Trigger a job from the Dashboard to generate logs.</div>");
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await Load();

    private async Task Load()
    {
        // The tenant key is fixed, so every load reads the same tenant's logs whatever the user.
        var repo = await LogRepoCache.GetRepositoryForTenant("ARM");
        // All logs are fetched and sorted in memory before any filter applies, so cost grows with
        // the full log size.
        var all = (await repo.GetAll()).OrderByDescending(l => l.CreatedAt);
        // Each filter is skipped when empty, and the two are chained, so both must match when both
        // are set.
        var filtered = string.IsNullOrEmpty(FilterJob) ? all : all.Where(l => l.JobName == FilterJob);
        filtered = string.IsNullOrEmpty(FilterStatus) ? filtered : filtered.Where(l => l.Status == FilterStatus);
        // Taking 20 after sorting and filtering yields the newest 20 matching entries, not matches
        // from the newest 20 overall.
        LogEntries = filtered.Take(20).ToList();
    }
}

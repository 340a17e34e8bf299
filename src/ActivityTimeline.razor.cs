/*
 * Renders a vertical activity timeline: on each parameter change it fetches every activity event
 * for a fixed tenant, narrows the list to one opportunity or company, sorts newest first and caps
 * it at Limit, storing the result in Events. BuildRenderTree only reads Events, drawing each entry
 * with a coloured dot, timestamp, author badge, summary and optional detail. Until the first load
 * completes, Events is empty and the empty-state message shows.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TELTATRO.CRM.Core.Model;
using TELTATRO.Data.Core.Repositories;

namespace TELTATRO.CRM.UI.Components
{
    public class ActivityTimeline : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // When there are no events, a single paragraph replaces the bordered container.
            if (Events.Any())
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "border-start border-2 border-primary ps-3 ms-2");
                // Inside the loop each call keeps the same sequence number on every iteration, so
                // Blazor's diff can match repeated frames by position within the loop.
                foreach (var e in Events)
                {
                    __builder.OpenElement(2, "div");
                    __builder.AddAttribute(3, "class", "mb-2 position-relative");
                    __builder.OpenElement(4, "div");
                    // The dot sits at a negative left offset so it lands on the container's left
                    // border line.
                    __builder.AddAttribute(5, "class", "position-absolute");
                    __builder.AddAttribute(6, "style", "left:-22px; top:2px;");
                    __builder.OpenElement(7, "span");
                    __builder.AddAttribute(8, "class", "d-inline-block rounded-circle " + IconBg(e.EventType));
                    __builder.AddAttribute(9, "style", "width:12px; height:12px;");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(10, "\n                ");
                    __builder.OpenElement(11, "div");
                    __builder.AddAttribute(12, "class", "small");
                    __builder.OpenElement(13, "span");
                    __builder.AddAttribute(14, "class", "text-muted");
                    // Uses the current culture, e.g. "Mar 5, 2:07 PM".
                    __builder.AddContent(15, e.DateCreated.ToString("MMM d, h:mm tt"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(16, "\n                    ");
                    __builder.OpenElement(17, "span");
                    __builder.AddAttribute(18, "class", "ms-1 badge bg-light text-dark border");
                    __builder.AddAttribute(19, "style", "font-size:10px;");
                    __builder.AddContent(20, e.CreatedBy);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(21, "\n                ");
                    __builder.OpenElement(22, "div");
                    __builder.AddAttribute(23, "class", "small fw-semibold");
                    __builder.AddContent(24, e.Summary);
                    __builder.CloseElement();
                    // The detail row is left out entirely when Detail is null or empty.
                    if (!string.IsNullOrEmpty(e.Detail))
                    {
                        __builder.OpenElement(25, "div");
                        __builder.AddAttribute(26, "class", "small text-muted");
                        __builder.AddContent(27, e.Detail);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else
            {
                __builder.AddMarkupContent(28, "<p class=\"text-muted small mb-0\">No activity yet.</p>");
            }
        }

        #region Parameters
        /// <summary>
        /// Passed to Take: 20 keeps the newest twenty; zero or a negative value yields an empty
        /// list.
        /// </summary>
        [Parameter] public int Limit { get; set; } = 20;
        [Parameter] public Guid? OpportunityID { get; set; }
        [Parameter] public Guid? CompanyID { get; set; }
        #endregion Parameters

        #region Fields
        /// <summary>
        /// Starts empty and is replaced wholesale after each load rather than mutated.
        /// </summary>
        private List<ActivityEvent> Events = new();
        #endregion Fields

        #region Injected services
        [Inject] private IEntityRepositoryCache<ActivityEvent, Guid> ActivityRepoCache { get; set; } = default!;
        #endregion Injected services

        protected override async Task OnParametersSetAsync()
        {
            // The tenant key is a hard-coded string, so both parameters only filter within that
            // tenant.
            var repo = await ActivityRepoCache.GetRepositoryForTenant("ARM");
            // Loads all events before filtering in memory, so the cost grows with the tenant's
            // total event count.
            var all = await repo.GetAll();
            IEnumerable<ActivityEvent> events = all;
            // OpportunityID wins when both IDs are set; with neither set, every event is kept.
            if (OpportunityID.HasValue)
                events = events.Where(e => e.OpportunityAggregateID == OpportunityID.Value);
            else if (CompanyID.HasValue)
                events = events.Where(e => e.CompanyAggregateID == CompanyID.Value);
            // Sorting happens before Take so the limit keeps the most recent events, not the first
            // ones loaded.
            Events = events.OrderByDescending(e => e.DateCreated).Take(Limit).ToList();
        }

        /// <summary>
        /// Maps an event type to a background class for the dot; unrecognised types, including
        /// null, fall through to bg-secondary.
        /// </summary>
        private string IconBg(string eventType) => eventType switch
        {
            "CompanyCreated" or "OpportunityCreated" => "bg-success",
            "SequenceAssigned" or "SequenceAdvanced" => "bg-primary",
            "SequenceCompleted" => "bg-success",
            "SequencePaused" or "SequenceCancelled" => "bg-secondary",
            "ActionQueued" => "bg-warning",
            "ActionApproved" => "bg-success",
            "ActionRejected" => "bg-danger",
            "StageChanged" or "OpportunityRequalified" => "bg-info",
            "OpportunityDisqualified" => "bg-dark",
            "ScoresUpdated" => "bg-info",
            _ => "bg-secondary"
        };
    }
}

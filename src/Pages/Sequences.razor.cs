/*
 * A Blazor page at /sequences that lists the active sequence instances of tenant "ARM", each with
 * its opportunity and that opportunity's company, and lets the user advance, pause, resume or
 * cancel a sequence from a dropdown per row. Load reads sequences, non-archived opportunities and
 * accounts from per-tenant repositories and builds two lookup dictionaries. BuildRenderTree joins
 * each sequence to its opportunity and company through those dictionaries. A dropdown change goes
 * to HandleChangeTo, which sends a command through the message dispatcher and then calls Load
 * again so the table shows the new state. StatusMessage and ErrorMessage are shared between the
 * handlers and the rendering, and appear as dismissible alerts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.CRM.Core.Model;
using TELTATRO.CRM.Core.Domain.Journey.Commands;
using TELTATRO.CRM.Core.Domain.Journey.Model.JourneyParts;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.Data.Core.Repositories;

namespace TELTATRO.CRM.UI.Components.Pages;

[Route("/sequences")]
public class Sequences : ComponentBase
{
    /// <summary>
    /// Every command from this page is sent through this dispatcher with the tenant name "ARM".
    /// </summary>
    [Inject] private IMessageDispatcher MessageDispatcher { get; set; }
    /// <summary>
    /// Each cache hands out a repository for a tenant name; Load asks all three caches for "ARM".
    /// </summary>
    [Inject] private IEntityRepositoryCache<OrganizationAccount, Guid> AccountRepoCache { get; set; }
    [Inject] private IEntityRepositoryCache<OpportunityRecord, Guid> OppRepoCache { get; set; }
    [Inject] private IEntityRepositoryCache<SequenceInstance, Guid> SequenceRepoCache { get; set; }

    /// <summary>
    /// Holds only sequences with IsActive set, ordered by DateCreated; Load replaces the whole list
    /// rather than editing it.
    /// </summary>
    private List<SequenceInstance> SequenceList = new();
    /// <summary>
    /// Keyed by opportunity _id with archived opportunities left out, so a sequence whose
    /// opportunity is archived or absent renders with a shortened id and "?" as company.
    /// </summary>
    private Dictionary<Guid, OpportunityRecord> OppLookup = new();
    /// <summary>
    /// Keyed by account _id and matched against an opportunity's CompanyAggregateID.
    /// </summary>
    private Dictionary<Guid, OrganizationAccount> CompanyLookup = new();
    /// <summary>
    /// Null means no success alert; set after a command succeeds and cleared only by the alert's
    /// close button, not by Load or a later error.
    /// </summary>
    private string StatusMessage;
    /// <summary>
    /// Cleared at the start of each dropdown action and set to the exception message when the
    /// action fails.
    /// </summary>
    private string ErrorMessage;

    /// <summary>
    /// Sequence numbers are fixed per source position, so the same numbers repeat on every loop
    /// pass, which is what Blazor's diffing expects of hand-written render trees.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "TELTATRO CRM — Sequences")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "container-fluid px-4 py-3");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "d-flex justify-content-between align-items-center mb-4");
        builder.AddMarkupContent(8, "<h4 class=\"mb-0\">Sequence Monitor</h4>\n        ");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn btn-sm btn-outline-secondary");
        // Refresh calls Load directly; the component re-renders after the event callback
        // completes, so the reloaded lists appear.
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        builder.AddContent(12, "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        if (StatusMessage != null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert alert-success alert-dismissible");
            builder.AddContent(15, StatusMessage);
            builder.AddContent(16, " ");
            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "class", "btn-close");
            // Clearing the field inside an event callback triggers a re-render, which drops the
            // alert because the null check above then fails.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { StatusMessage = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (ErrorMessage != null)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "alert alert-danger alert-dismissible");
            builder.AddContent(23, ErrorMessage);
            builder.AddContent(24, " ");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "btn-close");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ErrorMessage = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.AddMarkupContent(29, "<div class=\"alert alert-info mb-4\"><i class=\"bi bi-info-circle me-1\"></i> Use the <a href=\"opportunities\">Opportunities</a> page to assign sequences to deals.\n    </div>\n\n    ");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "b3-card");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "b3-card__body p-0");
        builder.OpenElement(34, "table");
        builder.AddAttribute(35, "class", "table table-sm table-hover mb-0");
        builder.AddMarkupContent(36, "<thead class=\"table-light\"><tr><th>Company</th>\n                        <th>Opportunity</th>\n                        <th>Sequence</th>\n                        <th>Step</th>\n                        <th>Status</th>\n                        <th>Change To</th></tr></thead>\n                ");
        builder.OpenElement(37, "tbody");

        foreach (var seq in SequenceList)
        {
            // GetValueOrDefault yields null for an unknown id, and the company is looked up only
            // when an opportunity was found.
            var opp = OppLookup.GetValueOrDefault(seq.OpportunityAggregateID);
            var company = opp != null ? CompanyLookup.GetValueOrDefault(opp.CompanyAggregateID) : null;

            builder.OpenElement(38, "tr");
            // Keys each row by its sequence object so Blazor matches rows by identity instead of
            // position when the list changes.
            builder.SetKey(seq);

            builder.OpenElement(39, "td");
            builder.OpenElement(40, "strong");
            builder.AddContent(41, company?.OrgCode ?? "?");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n                            ");

            builder.OpenElement(43, "td");
            // Falls back to the first 8 characters of the Guid's 36-character default format, for
            // example "3f2504e0" from "3f2504e0-4d89-11d3-9a0c-0305e82c3301".
            builder.AddContent(44, opp?.Name ?? seq.OpportunityAggregateID.ToString().Substring(0, 8));
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                            ");

            builder.OpenElement(46, "td");
            builder.AddContent(47, seq.TemplateName ?? "—");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n                            ");

            builder.OpenElement(49, "td");
            // Renders as current over total, for example "2 / 5".
            builder.AddContent(50, seq.CurrentStep);
            builder.AddContent(51, " / ");
            builder.AddContent(52, seq.TotalSteps);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n                            ");

            builder.OpenElement(54, "td");
            builder.OpenElement(55, "span");
            // StepBadge picks the Bootstrap colour class for the status text shown in the badge.
            builder.AddAttribute(56, "class", "badge " + StepBadge(seq.StepStatus));
            builder.AddContent(57, seq.StepStatus);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n                            ");

            builder.OpenElement(59, "td");
            builder.OpenElement(60, "select");
            builder.AddAttribute(61, "class", "form-select form-select-sm");
            builder.AddAttribute(62, "style", "width:160px;");
            // Each foreach pass has its own seq variable, so every select's handler acts on the
            // sequence of its own row.
            builder.AddAttribute(63, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (Func<ChangeEventArgs, Task>)(e => HandleChangeTo(seq, e))));

            builder.OpenElement(64, "option");
            // The placeholder's empty value makes HandleChangeTo return without doing anything.
            builder.AddAttribute(65, "value");
            builder.AddContent(66, "Change To...");
            builder.CloseElement();

            // Active, unpaused sequences get the four advance triggers plus pause and cancel;
            // paused ones get only resume and cancel; any other row offers only the placeholder.
            if (seq.IsActive && seq.StepStatus != "Paused")
            {
                builder.OpenElement(67, "option");
                builder.AddAttribute(68, "value", "reply");
                builder.AddContent(69, "Reply Received");
                builder.CloseElement();
                builder.AddMarkupContent(70, "\n                                        ");
                builder.OpenElement(71, "option");
                builder.AddAttribute(72, "value", "poc");
                builder.AddContent(73, "PoC Complete");
                builder.CloseElement();
                builder.AddMarkupContent(74, "\n                                        ");
                builder.OpenElement(75, "option");
                builder.AddAttribute(76, "value", "demo");
                builder.AddContent(77, "Demo Held");
                builder.CloseElement();
                builder.AddMarkupContent(78, "\n                                        ");
                builder.OpenElement(79, "option");
                builder.AddAttribute(80, "value", "proposal");
                builder.AddContent(81, "Proposal Sent");
                builder.CloseElement();
                builder.AddMarkupContent(82, "\n                                        ");
                builder.OpenElement(83, "option");
                // The separator is disabled and has no value, so it cannot be chosen.
                builder.AddAttribute(84, "disabled");
                builder.AddMarkupContent(85, "──────────");
                builder.CloseElement();
                builder.AddMarkupContent(86, "\n                                        ");
                builder.OpenElement(87, "option");
                builder.AddAttribute(88, "value", "pause");
                builder.AddContent(89, "Pause");
                builder.CloseElement();
                builder.AddMarkupContent(90, "\n                                        ");
                builder.OpenElement(91, "option");
                builder.AddAttribute(92, "value", "cancel");
                builder.AddContent(93, "Cancel");
                builder.CloseElement();
            }
            else if (seq.StepStatus == "Paused")
            {
                builder.OpenElement(94, "option");
                builder.AddAttribute(95, "value", "resume");
                builder.AddContent(96, "Resume");
                builder.CloseElement();
                builder.AddMarkupContent(97, "\n                                        ");
                builder.OpenElement(98, "option");
                builder.AddAttribute(99, "value", "cancel");
                builder.AddContent(100, "Cancel");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The placeholder row appears only when the loop above produced no rows.
        if (!SequenceList.Any())
        {
            builder.AddMarkupContent(101, "<tr><td colspan=\"6\" class=\"text-center text-muted py-4\">No active sequences.</td></tr>");
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Loads the data before the first full render finishes; until then the empty lists show the
    /// no-sequences row.
    /// </summary>
    protected override async Task OnInitializedAsync() { await Load(); }

    /// <summary>
    /// Runs the three repository reads one after another; a null result from GetAll becomes an
    /// empty collection, and ToDictionary throws ArgumentException if two records share an _id.
    /// </summary>
    private async Task Load()
    {
        var seqRepo = await SequenceRepoCache.GetRepositoryForTenant("ARM");
        SequenceList = (await seqRepo.GetAll())?.Where(s => s.IsActive).OrderBy(s => s.DateCreated).ToList() ?? new();

        var oppRepo = await OppRepoCache.GetRepositoryForTenant("ARM");
        var opps = (await oppRepo.GetAll())?.Where(o => !o.IsArchived).ToList() ?? new();
        OppLookup = opps.ToDictionary(o => o._id);

        var accounts = await AccountRepoCache.GetRepositoryForTenant("ARM");
        CompanyLookup = (await accounts.GetAll())?.ToDictionary(a => a._id) ?? new();
    }

    /// <summary>
    /// Reads the chosen option value and maps it to a command; an unknown value matches no case and
    /// does nothing, while any exception from sending or reloading is caught and shown as
    /// ErrorMessage.
    /// </summary>
    private async Task HandleChangeTo(SequenceInstance seq, ChangeEventArgs e)
    {
        var action = e.Value?.ToString();
        if (string.IsNullOrEmpty(action)) return;
        ErrorMessage = null;
        try
        {
            switch (action)
            {
                case "reply": await Advance(seq._id, SequenceAdvanceTrigger.ProspectReply); break;
                case "poc": await Advance(seq._id, SequenceAdvanceTrigger.PocComplete); break;
                case "demo": await Advance(seq._id, SequenceAdvanceTrigger.DemoComplete); break;
                case "proposal": await Advance(seq._id, SequenceAdvanceTrigger.ProposalSent); break;
                case "pause":
                    // Each command gets a fresh Guid as its ID, targets the sequence's _id as
                    // aggregate, and is followed by a reload so the row reflects the paused state.
                    await MessageDispatcher.SendCommand(new PauseSequence { ID = Guid.NewGuid(), AggregateID = seq._id, CreatedBy = "sample.user" }, "ARM", default, true);
                    StatusMessage = "Sequence paused"; await Load();
                    break;
                case "resume":
                    await MessageDispatcher.SendCommand(new ResumeSequence { ID = Guid.NewGuid(), AggregateID = seq._id, CreatedBy = "sample.user" }, "ARM", default, true);
                    StatusMessage = "Sequence resumed"; await Load();
                    break;
                case "cancel":
                    // Cancel carries a fixed reason text; it is offered both for active and for
                    // paused sequences.
                    await MessageDispatcher.SendCommand(new CancelSequence { ID = Guid.NewGuid(), AggregateID = seq._id, CreatedBy = "sample.user", Reason = "Cancelled from sequences page" }, "ARM", default, true);
                    StatusMessage = "Sequence cancelled"; await Load();
                    break;
            }
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    /// <summary>
    /// Shared by the four advance options; the status message includes the trigger name, for
    /// example "Sequence advanced (PocComplete)", and Load then refreshes the table.
    /// </summary>
    private async Task Advance(Guid id, SequenceAdvanceTrigger trigger)
    {
        await MessageDispatcher.SendCommand(new AdvanceSequence { ID = Guid.NewGuid(), AggregateID = id, CreatedBy = "sample.user", Trigger = trigger }, "ARM", default, true);
        StatusMessage = $"Sequence advanced ({trigger})";
        await Load();
    }

    /// <summary>
    /// Maps a step status string to Bootstrap background classes; null or any unlisted status falls
    /// back to bg-secondary, the same colour as Paused.
    /// </summary>
    private string StepBadge(string s) => s switch
    {
        "PendingDraft" => "bg-primary", "WaitingForReply" => "bg-warning text-dark",
        "WaitingForManual" => "bg-info", "FollowUpDue" => "bg-danger",
        "Paused" => "bg-secondary", "Completed" => "bg-success", _ => "bg-secondary"
    };
}

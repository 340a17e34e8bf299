using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.Data.Core.Repositories;
using TELTATRO.CRM.Core.Domain.Journey.Commands;
using TELTATRO.CRM.Core.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.CRM.UI.Components.Pages;

[Route("/sequences")]
public class Sequences : Microsoft.AspNetCore.Components.ComponentBase
{
    [Microsoft.AspNetCore.Components.Inject]
    private IMessageDispatcher MessageDispatcher { get; set; } = null!;
    [Microsoft.AspNetCore.Components.Inject]
    private IEntityRepositoryCache<OrganizationAccount, Guid> AccountRepoCache { get; set; } = null!;
    [Microsoft.AspNetCore.Components.Inject]
    private IEntityRepositoryCache<OpportunityRecord, Guid> OppRepoCache { get; set; } = null!;
    [Microsoft.AspNetCore.Components.Inject]
    private IEntityRepositoryCache<SequenceInstance, Guid> SequenceRepoCache { get; set; } = null!;

    private List<SequenceInstance> SequenceList = new();
    private Dictionary<Guid, OpportunityRecord> OppLookup = new();
    private Dictionary<Guid, OrganizationAccount> CompanyLookup = new();
    private string? StatusMessage;
    private string? ErrorMessage;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddMarkupContent(2, "TELTATRO CRM — Sequences")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "container-fluid px-4 py-3");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "d-flex justify-content-between align-items-center mb-4");
        builder.AddMarkupContent(8, "<h4 class=\"mb-0\">Sequence Monitor</h4>\n        ");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn btn-sm btn-outline-secondary");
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
            // Clearing the field is enough to hide the alert, because the event callback
            // re-renders the component.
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
            // These sequence numbers differ from those in the branch above, so Blazor's diff
            // treats the two option sets as distinct content.
            var opp = OppLookup.GetValueOrDefault(seq.OpportunityAggregateID);
            // The company is reached only through the opportunity, so a row whose opportunity is
            // archived or missing shows "?" even if the account exists.
            var company = opp != null ? CompanyLookup.GetValueOrDefault(opp.CompanyAggregateID) : null;

            builder.OpenElement(38, "tr");

            builder.OpenElement(39, "td");
            builder.OpenElement(40, "strong");
            builder.AddContent(41, company?.OrgCode ?? "?");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n                            ");

            builder.OpenElement(43, "td");
            // Guid.ToString() always yields 36 characters, so taking the first 8 cannot throw.
            // This fallback shows when the opportunity is archived or missing, because OppLookup
            // holds only non-archived records.
            builder.AddContent(44, opp?.Name ?? seq.OpportunityAggregateID.ToString().Substring(0, 8));
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                            ");

            builder.OpenElement(46, "td");
            builder.AddContent(47, seq.TemplateName ?? "—");
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n                            ");

            builder.OpenElement(49, "td");
            // This renders the position as "current / total", for example "2 / 5".
            builder.AddContent(50, seq.CurrentStep);
            builder.AddContent(51, " / ");
            builder.AddContent(52, seq.TotalSteps);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n                            ");

            builder.OpenElement(54, "td");
            builder.OpenElement(55, "span");
            builder.AddAttribute(56, "class", "badge " + StepBadge(seq.StepStatus));
            builder.AddContent(57, seq.StepStatus);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n                            ");

            builder.OpenElement(59, "td");
            builder.OpenElement(60, "select");
            builder.AddAttribute(61, "class", "form-select form-select-sm");
            builder.AddAttribute(62, "style", "width:160px;");
            // Each foreach iteration has its own seq variable, so every row's handler acts on that
            // row's sequence.
            builder.AddAttribute(63, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => HandleChangeTo(seq, e)));

            builder.OpenElement(64, "option");
            // The placeholder has an empty value, which HandleChangeTo ignores, so it never sends
            // a command.
            builder.AddAttribute(65, "value");
            builder.AddContent(66, "Change To...");
            builder.CloseElement();

            // Active, unpaused rows get the advance, pause and cancel options. Paused rows get
            // only resume and cancel. Any other row shows just the placeholder, so it offers no
            // action.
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
                // The separator carries no value and is disabled, so it cannot be chosen and never
                // reaches HandleChangeTo.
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

        if (!SequenceList.Any())
        {
            // This row is emitted only when the list is empty. Its colspan of 6 matches the six
            // header columns.
            builder.AddMarkupContent(101, "<tr><td colspan=\"6\" class=\"text-center text-muted py-4\">No active sequences.</td></tr>");
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync() => await Load();

    private async Task Load()
    {
        var sequences = await (await SequenceRepoCache.GetRepositoryForTenant("ARM")).GetAll();
        // A null result from the repository becomes an empty list, which renders the "No active
        // sequences." row. Oldest sequences are listed first.
        SequenceList = sequences?.Where(s => s.IsActive).OrderBy(s => s.DateCreated).ToList() ?? new();

        var opps = await (await OppRepoCache.GetRepositoryForTenant("ARM")).GetAll();
        var actives = opps?.Where(o => !o.IsArchived).ToList() ?? new();
        // ToDictionary throws ArgumentException if two opportunities share an _id. That exception
        // would abort the whole load.
        OppLookup = actives.ToDictionary(o => o._id);

        var accounts = await (await AccountRepoCache.GetRepositoryForTenant("ARM")).GetAll();
        // The same duplicate-key rule applies to accounts. A null result becomes an empty lookup,
        // so every company cell shows "?".
        CompanyLookup = accounts?.ToDictionary(a => a._id) ?? new();
    }

    private async Task HandleChangeTo(SequenceInstance seq, Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        var val = e.Value?.ToString();
        if (string.IsNullOrEmpty(val)) return;
        // Only the error is cleared here. The previous status message stays until a successful
        // action replaces it.
        ErrorMessage = null;
        try
        {
            // Any exception from sending a command or reloading lands in ErrorMessage. When that
            // happens, StatusMessage is not set and the list is not reloaded.
            switch (val)
            {
                case "reply":
                    await Advance(seq._id, TELTATRO.CRM.Core.Domain.Journey.Model.JourneyParts.SequenceAdvanceTrigger.Reply);
                    break;
                case "poc":
                    await Advance(seq._id, TELTATRO.CRM.Core.Domain.Journey.Model.JourneyParts.SequenceAdvanceTrigger.PoCComplete);
                    break;
                case "demo":
                    await Advance(seq._id, TELTATRO.CRM.Core.Domain.Journey.Model.JourneyParts.SequenceAdvanceTrigger.DemoHeld);
                    break;
                case "proposal":
                    await Advance(seq._id, TELTATRO.CRM.Core.Domain.Journey.Model.JourneyParts.SequenceAdvanceTrigger.ProposalSent);
                    break;
                case "pause":
                    // Each command gets a fresh ID and targets the row's aggregate, with the same
                    // fixed tenant and creator used in Advance.
                    await MessageDispatcher.SendCommand(new TELTATRO.CRM.Core.Domain.Journey.Commands.PauseSequence
                    {
                        ID = Guid.NewGuid(),
                        AggregateID = seq._id,
                        CreatedBy = "sam"
                    }, "ARM", CancellationToken.None, true);
                    StatusMessage = "Sequence paused";
                    // The reload runs only after SendCommand returns, so the table shows the state
                    // after the command. A cancelled sequence that is no longer IsActive drops out
                    // of the list.
                    await Load();
                    break;
                case "resume":
                    await MessageDispatcher.SendCommand(new TELTATRO.CRM.Core.Domain.Journey.Commands.ResumeSequence
                    {
                        ID = Guid.NewGuid(),
                        AggregateID = seq._id,
                        CreatedBy = "sam"
                    }, "ARM", CancellationToken.None, true);
                    StatusMessage = "Sequence resumed";
                    await Load();
                    break;
                case "cancel":
                    await MessageDispatcher.SendCommand(new TELTATRO.CRM.Core.Domain.Journey.Commands.CancelSequence
                    {
                        ID = Guid.NewGuid(),
                        AggregateID = seq._id,
                        CreatedBy = "sam",
                        Reason = "Cancelled from sequences page"
                    }, "ARM", CancellationToken.None, true);
                    StatusMessage = "Sequence cancelled";
                    await Load();
                    break;
            }
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
    }

    private async Task Advance(Guid id, TELTATRO.CRM.Core.Domain.Journey.Model.JourneyParts.SequenceAdvanceTrigger trigger)
    {
        var cmd = new TELTATRO.CRM.Core.Domain.Journey.Commands.AdvanceSequence
        {
            ID = Guid.NewGuid(),
            AggregateID = id,
            Trigger = trigger,
            CreatedBy = "sam"
        };
        // The status message and reload come after the send, so a failed send leaves both
        // untouched.
        await MessageDispatcher.SendCommand(cmd, "ARM", CancellationToken.None, true);
        // The trigger is rendered by its enum name, for example "Sequence advanced (DemoHeld)".
        StatusMessage = $"Sequence advanced ({trigger})";
        await Load();
    }

    /// <summary>
    /// Unknown statuses and null fall through to "_", sharing the grey badge used for Paused.
    /// </summary>
    private string StepBadge(string s) => s switch
    {
        "PendingDraft" => "bg-primary",
        "WaitingForReply" => "bg-warning text-dark",
        "WaitingForManual" => "bg-info",
        "FollowUpDue" => "bg-danger",
        "Paused" => "bg-secondary",
        "Completed" => "bg-success",
        _ => "bg-secondary"
    };
}

/*
 * Renders the Blazor page at /voice, built by hand with RenderTreeBuilder, for viewing and editing
 * one voice profile that is looked up by a fixed owner name. On init it loads the profile and
 * counts its pending refinements. Four tabs then show the Markdown content, editable pattern and
 * rule lists, refinements and a change log; the last two are fetched from the repository each time
 * their tab is clicked. Pattern and rule lists are parsed from JSON strings on the profile into
 * private item objects, edited in place, and serialized back on save. Each successful profile
 * write is followed by a re-read, so the version and content on screen match storage. Applying a
 * refinement appends a marked section to the content, which the content view later finds and
 * highlights.
 */
using TELTATRO.CRM.Infrastructure.DataAccess;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;

namespace TELTATRO.CRM.UI.Components.Pages;

/// <summary>
/// The Route attribute registers this component at /voice; its whole UI is emitted from
/// BuildRenderTree below rather than from markup.
/// </summary>
[Route("/voice")]
public class VoiceProfiles : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Source of the profile, its refinements and its change log; every load and save on this page
    /// goes through it.
    /// </summary>
    [Inject] private VoiceProfileRepository VoiceRepo { get; set; } = default!;

    /// <summary>
    /// Stays true until OnInitializedAsync finishes, so the first render shows a spinner instead of
    /// the "no profile" card that a null _profile would otherwise produce.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Last copy read from the repository; null means no profile exists for the fixed owner.
    /// Content, Version and the three JSON list strings are all read from here.
    /// </summary>
    private VoiceProfileRecord? _profile;
    /// <summary>
    /// Shown as a dismissable alert while not null; _statusIsError picks red or green styling.
    /// </summary>
    private string? _statusMessage;
    private bool _statusIsError;
    /// <summary>
    /// Switches the Profile tab between the rendered view and the textarea; _editContent holds the
    /// textarea text, kept apart from _profile.Content until SaveContent succeeds.
    /// </summary>
    private bool _editing;
    private string _editContent = "";
    /// <summary>
    /// One of profile, patterns, refinements or changelog; BuildRenderTree compares against these
    /// exact strings, so any other value shows no tab body.
    /// </summary>
    private string _activeTab = "profile";
    /// <summary>
    /// Set across awaited saves to disable the Save buttons and show a spinner; cleared after
    /// either success or a caught failure.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Set by any add, move, remove or field change in the pattern lists and cleared only by
    /// LoadPatternLists; while set, the hint text is replaced by the Save and Revert buttons.
    /// </summary>
    private bool _patternsModified;

    // Editable pattern/rule lists
    private List<CorePatternItem> _corePatterns = new();
    /// <summary>
    /// Working copies parsed from the profile's JSON strings; the rows edit these objects directly,
    /// and they reach storage only through SavePatterns.
    /// </summary>
    private List<RuleItem> _antiPatterns = new();
    private List<RuleItem> _styleRules = new();

    // Refinements + change log
    private List<VoiceRefinementRecord> _refinements = new();
    /// <summary>
    /// Filled only when the Refinements or Change Log tab is clicked, so both stay empty until
    /// then; _refinements is also reloaded after each resolve.
    /// </summary>
    private List<VoiceChangeLogEntry> _changeLog = new();
    /// <summary>
    /// Badge count on the Refinements tab. It is set at init from a Pending-only query and
    /// recomputed after each resolve, not when the tab loads the full list.
    /// </summary>
    private int _pendingRefinementCount;

    /// <summary>
    /// Sequence numbers are fixed per source position, which the renderer's diffing relies on. The
    /// helper methods wrap their output in OpenRegion so they can restart numbering at 0 without
    /// colliding with the numbers used here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "TELTATRO CRM — Voice Profile")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "container-fluid px-4 py-3");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "d-flex justify-content-between align-items-center mb-4");
        builder.AddMarkupContent(7, "<h4 class=\"mb-0\"><span class=\"oi oi-microphone me-2\"></span>Voice Profile</h4>");
        if (_profile is not null)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "text-muted small");
            // UpdatedAt is printed with a UTC suffix as it is stored, with no time-zone
            // conversion.
            builder.AddContent(10, $"Version {_profile.Version} · Updated {_profile.UpdatedAt.ToString("MMM d, yyyy h:mm tt")} UTC");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_statusMessage is not null)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "alert " + (_statusIsError ? "alert-danger" : "alert-success") + " alert-dismissible");
            builder.AddContent(13, _statusMessage);
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "type", "button");
            builder.AddAttribute(16, "class", "btn-close");
            // Closing only clears the message; the next SetStatus call shows a new one.
            builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _statusMessage = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }

        // Three states: a spinner while loading, a create card when no profile came back, and the
        // tabs otherwise.
        if (_loading)
        {
            builder.AddMarkupContent(18, "<p class=\"text-muted\"><span class=\"spinner-border spinner-border-sm me-1\"></span> Loading voice profile...</p>");
        }
        else if (_profile is null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "b3-card mb-4");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "b3-card__body text-center py-5");
            builder.AddMarkupContent(23, "<p class=\"text-muted mb-3\">No voice profile exists yet.</p>");
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "btn btn-primary");
            // CreateProfile creates and reloads the record, so the next render takes the tabs
            // branch.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateProfile));
            builder.AddMarkupContent(27, "<span class=\"oi oi-plus me-1\"></span> Create Morgan's Voice Profile");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(28, "ul");
            builder.AddAttribute(29, "class", "nav nav-tabs mb-3");
            RenderTab(builder, 30, "profile", "<span class=\"oi oi-pencil me-1\"></span> Profile",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _activeTab = "profile"; }), 0);
            RenderTab(builder, 31, "patterns", "<span class=\"oi oi-list me-1\"></span> Patterns &amp; Rules",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => { _activeTab = "patterns"; }), 0);
            // Only this tab passes a nonzero badge count, and RenderTab hides the badge at zero.
            // The Refinements and Change Log tabs use async handlers that fetch data before their
            // list renders.
            RenderTab(builder, 32, "refinements", "<span class=\"oi oi-lightbulb me-1\"></span> Pending Refinements",
                EventCallback.Factory.Create<MouseEventArgs>(this, ActivateRefinementsTab), _pendingRefinementCount);
            RenderTab(builder, 33, "changelog", "<span class=\"oi oi-clock me-1\"></span> Change Log",
                EventCallback.Factory.Create<MouseEventArgs>(this, ActivateChangeLogTab), 0);
            builder.CloseElement();

            // Each body sits in its own region so its internal sequence numbers start fresh; only
            // the body matching _activeTab is emitted.
            if (_activeTab == "profile")
            {
                builder.OpenRegion(34);
                RenderProfileTab(builder);
                builder.CloseRegion();
            }
            if (_activeTab == "patterns")
            {
                builder.OpenRegion(35);
                RenderPatternsTab(builder);
                builder.CloseRegion();
            }
            if (_activeTab == "refinements")
            {
                builder.OpenRegion(36);
                RenderRefinementsTab(builder);
                builder.CloseRegion();
            }
            if (_activeTab == "changelog")
            {
                builder.OpenRegion(37);
                RenderChangeLogTab(builder);
                builder.CloseRegion();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Emits one nav item inside a region keyed by sequence, so the four calls can share the 0 to 8
    /// numbering below. The button gets the active class when tab equals _activeTab. labelMarkup is
    /// inserted as raw markup, while badgeCount is added as text and shown only when above zero.
    /// </summary>
    private void RenderTab(RenderTreeBuilder builder, int sequence, string tab, string labelMarkup, EventCallback<MouseEventArgs> onClick, int badgeCount)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "nav-item");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "nav-link " + (_activeTab == tab ? "active" : ""));
        builder.AddAttribute(4, "onclick", onClick);
        builder.AddMarkupContent(5, labelMarkup);
        if (badgeCount > 0)
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "badge bg-warning text-dark ms-1");
            builder.AddContent(8, badgeCount);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Relies on _profile being non-null, which BuildRenderTree ensures before calling it. In edit
    /// mode it shows Save and Cancel over a textarea bound to _editContent. Otherwise it shows Edit
    /// over the content as split by RenderContentBlocks, with refined blocks highlighted.
    /// </summary>
    private void RenderProfileTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "b3-card mb-4");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "b3-card__body border-bottom d-flex justify-content-between align-items-center");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "fw-semibold");
        builder.AddContent(6, $"{_profile!.OwnerName}'s Content Voice");
        builder.CloseElement();
        builder.OpenElement(7, "div");
        if (_editing)
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "btn btn-sm btn-success me-1");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveContent));
            // Disabled while SaveContent is awaiting, which stops a second click from starting a
            // parallel save.
            builder.AddAttribute(11, "disabled", _saving);
            if (_saving)
                builder.AddMarkupContent(12, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            builder.AddContent(13, "Save");
            builder.CloseElement();
            builder.OpenElement(14, "button");
            builder.AddAttribute(15, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.AddContent(17, "Cancel");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "btn btn-sm btn-outline-primary");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartEdit));
            builder.AddMarkupContent(21, "<span class=\"oi oi-pencil me-1\"></span> Edit");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "b3-card__body");
        if (_editing)
        {
            builder.OpenElement(24, "textarea");
            builder.AddAttribute(25, "class", "form-control font-monospace b3-text-md");
            builder.AddAttribute(26, "rows", "30");
            builder.AddAttribute(27, "style", "line-height: 1.5;");
            // The value, the onchange binder and SetUpdatesAttributeName together reproduce what
            // @bind generates: the textarea writes to _editContent on change, and the renderer
            // knows the browser has already updated value.
            builder.AddAttribute(28, "value", BindConverter.FormatValue(_editContent));
            builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, value => _editContent = value ?? "", _editContent));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(30, "<div class=\"small text-muted mt-2\">Markdown format. This is the primary voice document that all content generation uses.</div>");
        }
        else
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "voice-content b3-text-md");
            builder.AddAttribute(33, "style", "line-height: 1.6; max-height: 70vh; overflow-y: auto;");
            // Each block is rendered as text with pre-wrap so its newlines show; the Markdown is
            // not converted to HTML here.
            foreach (var block in RenderContentBlocks(_profile.Content))
            {
                if (block.IsRefined)
                {
                    builder.OpenElement(34, "div");
                    builder.AddAttribute(35, "class", "px-2 py-1 mb-1 rounded");
                    builder.AddAttribute(36, "style", "background: linear-gradient(90deg, #d4edda 0%, transparent 100%); border-left: 3px solid #28a745;");
                    builder.OpenElement(37, "span");
                    builder.AddAttribute(38, "style", "white-space: pre-wrap;");
                    builder.AddContent(39, block.Text);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(40, "div");
                    builder.AddAttribute(41, "style", "white-space: pre-wrap;");
                    builder.AddContent(42, block.Text);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "b3-card__body border-top small text-muted");
        builder.AddContent(45, "Last analyzed: ");
        // A null LastAnalyzedAt shows "Never".
        builder.AddContent(46, _profile.LastAnalyzedAt?.ToString("MMM d, yyyy h:mm tt") ?? "Never");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Rows write straight into the CorePatternItem and RuleItem objects held in the working lists.
    /// Each change sets _patternsModified, which replaces the hint with "Save All Changes" and
    /// "Revert". Core patterns are rendered inline here; the anti-pattern and style-rule cards
    /// share RenderRuleCard.
    /// </summary>
    private void RenderPatternsTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-content-end mb-3 gap-2");
        if (_patternsModified)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "class", "btn btn-sm btn-success");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePatterns));
            builder.AddAttribute(5, "disabled", _saving);
            if (_saving)
                builder.AddMarkupContent(6, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            builder.AddContent(7, "Save All Changes");
            builder.CloseElement();
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RevertPatterns));
            builder.AddContent(11, "Revert");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(12, "<span class=\"text-muted small align-self-center\">Click any field to edit inline</span>");
        }
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "b3-card mb-3");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "b3-card__body border-bottom d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(17, "<span class=\"fw-semibold text-success\"><span class=\"oi oi-check me-1\"></span> Core Patterns (DO this)</span>");
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "class", "btn btn-sm btn-outline-success b3-btn--compact");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCorePattern));
        builder.AddContent(21, "+ Add");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "b3-card__body p-0");
        for (int i = 0; i < _corePatterns.Count; i++)
        {
            // idx is copied per iteration so each row's closures capture their own index rather
            // than the loop variable's final value.
            var idx = i;
            var pattern = _corePatterns[idx];
            builder.OpenElement(24, "div");
            // Rows at odd indexes get a light background for striping.
            builder.AddAttribute(25, "class", "d-flex border-bottom px-3 py-2 " + (idx % 2 == 0 ? "" : "bg-light"));
            // The reorder arrows swap this row with its neighbour in _corePatterns; true adds
            // tooltips to them.
            RenderMoveButtons(builder, 26, _corePatterns, idx, true);

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "flex-grow-1");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "d-flex gap-2 mb-1");
            builder.OpenElement(31, "input");
            builder.AddAttribute(32, "type", "text");
            builder.AddAttribute(33, "class", "form-control form-control-sm font-monospace b3-text-sm");
            builder.AddAttribute(34, "style", "max-width:160px;");
            builder.AddAttribute(35, "value", pattern.Id);
            // onchange fires when the input loses focus after a change, not on each keystroke; a
            // null value becomes an empty string.
            builder.AddAttribute(36, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                pattern.Id = e.Value?.ToString() ?? string.Empty;
                MarkPatternsModified();
            }));
            builder.AddAttribute(37, "placeholder", "id");
            builder.CloseElement();
            builder.OpenElement(38, "input");
            builder.AddAttribute(39, "type", "text");
            builder.AddAttribute(40, "class", "form-control form-control-sm fw-semibold b3-text-md");
            builder.AddAttribute(41, "value", pattern.Name);
            builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                pattern.Name = e.Value?.ToString() ?? string.Empty;
                MarkPatternsModified();
            }));
            builder.AddAttribute(43, "placeholder", "Pattern name");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(44, "textarea");
            builder.AddAttribute(45, "class", "form-control form-control-sm b3-text-sm");
            builder.AddAttribute(46, "rows", "2");
            builder.AddAttribute(47, "style", "resize:vertical;");
            builder.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                pattern.Description = e.Value?.ToString() ?? string.Empty;
                MarkPatternsModified();
            }));
            // The description is given as the textarea's child content, and edits come back
            // through the onchange handler above.
            builder.AddContent(49, pattern.Description);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "class", "btn btn-link btn-sm text-danger ms-2 align-self-start p-0 b3-text-base");
            // Removal changes the list inside the click handler; the next render rebuilds every
            // row from the shortened list.
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _corePatterns.RemoveAt(idx);
                MarkPatternsModified();
            }));
            builder.AddAttribute(53, "title", "Remove");
            builder.AddAttribute(54, "style", "line-height:1;");
            builder.AddContent(55, "×");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "row g-3");
        // Both rule cards share one layout; the add action and the list are passed in, so each
        // card adds to and edits only its own list.
        RenderRuleCard(builder, 58,
            "<span class=\"fw-semibold text-danger\"><span class=\"oi oi-ban me-1\"></span> Anti-Patterns (NEVER)</span>",
            "btn btn-sm btn-outline-danger b3-btn--compact", AddAntiPattern, _antiPatterns);
        RenderRuleCard(builder, 59,
            "<span class=\"fw-semibold\"><span class=\"oi oi-brush me-1\"></span> Style Rules</span>",
            "btn btn-sm btn-outline-primary b3-btn--compact", AddStyleRule, _styleRules);
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a half-width card with a header, an add button wired to the given action, and one
    /// row per RuleItem with reorder arrows, an id input, a rule textarea and a remove button. It
    /// runs inside a region at sequence, so the two cards reuse the same internal numbers.
    /// </summary>
    private void RenderRuleCard(RenderTreeBuilder builder, int sequence, string titleMarkup, string addButtonClass, Action add, List<RuleItem> items)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-md-6");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "b3-card h-100");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "b3-card__body border-bottom d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(6, titleMarkup);
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", addButtonClass);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, add));
        builder.AddContent(10, "+ Add");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "b3-card__body p-0");
        for (int i = 0; i < items.Count; i++)
        {
            var idx = i;
            var item = items[idx];
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "d-flex border-bottom px-3 py-2 " + (idx % 2 == 0 ? "" : "bg-light"));
            // false leaves the reorder arrows without title tooltips, unlike the core pattern
            // rows.
            RenderMoveButtons(builder, 15, items, idx, false);

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "flex-grow-1");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "d-flex gap-2 mb-1");
            builder.OpenElement(20, "input");
            builder.AddAttribute(21, "type", "text");
            builder.AddAttribute(22, "class", "form-control form-control-sm font-monospace b3-text-sm");
            builder.AddAttribute(23, "style", "max-width:140px;");
            builder.AddAttribute(24, "value", item.Id);
            builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                item.Id = e.Value?.ToString() ?? string.Empty;
                MarkPatternsModified();
            }));
            builder.AddAttribute(26, "placeholder", "id");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(27, "textarea");
            builder.AddAttribute(28, "class", "form-control form-control-sm b3-text-sm");
            builder.AddAttribute(29, "rows", "2");
            builder.AddAttribute(30, "style", "resize:vertical;");
            builder.AddAttribute(31, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                item.Rule = e.Value?.ToString() ?? string.Empty;
                MarkPatternsModified();
            }));
            builder.AddContent(32, item.Rule);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "btn btn-link btn-sm text-danger ms-2 align-self-start p-0 b3-text-base");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // items is the same list object as _antiPatterns or _styleRules, so removal
                // changes that field's list directly.
                items.RemoveAt(idx);
                MarkPatternsModified();
            }));
            builder.AddAttribute(36, "style", "line-height:1;");
            builder.AddContent(37, "×");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Generic over the item type so core patterns and rules can share it. Up is disabled on the
    /// first row and down on the last: for a list of three, idx 0 disables up and idx 2 disables
    /// down. MoveItem repeats the bounds check anyway.
    /// </summary>
    private void RenderMoveButtons<T>(RenderTreeBuilder builder, int sequence, List<T> list, int idx, bool withTitles)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex flex-column me-2 justify-content-center");
        builder.AddAttribute(2, "style", "min-width: 28px;");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "class", "btn btn-link btn-sm p-0 text-muted b3-text-sm");
        builder.AddAttribute(5, "disabled", idx == 0);
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { MoveItem(list, idx, -1); }));
        if (withTitles)
            builder.AddAttribute(7, "title", "Move up");
        builder.AddContent(8, "▲");
        builder.CloseElement();

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn btn-link btn-sm p-0 text-muted b3-text-sm");
        builder.AddAttribute(11, "disabled", idx == list.Count - 1);
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { MoveItem(list, idx, 1); }));
        if (withTitles)
            builder.AddAttribute(13, "title", "Move down");
        builder.AddContent(14, "▼");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Lists every refinement fetched by ActivateRefinementsTab, whatever its status. Only Pending
    /// items get Apply and Dismiss buttons; the others show a status badge instead.
    /// </summary>
    private void RenderRefinementsTab(RenderTreeBuilder builder)
    {
        if (!_refinements.Any())
        {
            builder.AddMarkupContent(0, "<div class=\"text-center text-muted py-5\">No pending refinements. The system will propose changes as it learns from your emails and corrections.</div>");
            return;
        }

        foreach (var r in _refinements)
        {
            // Applied cards get a green border, Dismissed and Expired cards are faded, and any
            // other status keeps the default card.
            var cardState = r.Status == "Applied" ? "border-success"
                : r.Status is "Dismissed" or "Expired" ? "opacity-50" : "";
            // Confidence bands: 0.7 and above is green, 0.4 up to 0.7 is yellow, and below 0.4 is
            // grey; for example, 0.55 is yellow. The P0 format prints the value as a whole
            // percentage.
            var confidenceBadge = r.Confidence >= 0.7 ? "bg-success"
                : r.Confidence >= 0.4 ? "bg-warning text-dark" : "bg-secondary";

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "b3-card mb-2 " + cardState);
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "b3-card__body py-2");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "d-flex justify-content-between align-items-start");
            builder.OpenElement(7, "div");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "badge " + confidenceBadge + " me-2");
            builder.AddContent(10, r.Confidence.ToString("P0") + " confidence");
            builder.CloseElement();
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "badge bg-info text-dark me-2");
            builder.AddContent(13, r.Source);
            builder.CloseElement();
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "small text-muted");
            builder.AddContent(16, r.CreatedAt.ToString("MMM d, yyyy"));
            builder.CloseElement();
            builder.CloseElement();

            if (r.Status == "Pending")
            {
                builder.OpenElement(17, "div");
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "class", "btn btn-sm btn-outline-success b3-btn--compact");
                // The lambda captures r, so the click resolves this card's Id even though the loop
                // has moved on.
                builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResolveRefinement(r.Id, true)));
                builder.AddContent(21, "Apply");
                builder.CloseElement();
                builder.OpenElement(22, "button");
                builder.AddAttribute(23, "class", "btn btn-sm btn-outline-secondary b3-btn--compact ms-1");
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResolveRefinement(r.Id, false)));
                builder.AddContent(25, "Dismiss");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Applied is green, Expired is a faint dark badge, and anything else, such as
                // Dismissed, is grey.
                var statusBadge = r.Status == "Applied" ? "bg-success"
                    : r.Status == "Expired" ? "bg-dark bg-opacity-25" : "bg-secondary";
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "badge " + statusBadge);
                builder.AddContent(28, r.Status);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "mt-2 small fw-semibold");
            builder.AddContent(31, r.ProposedChange);
            builder.CloseElement();
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "mt-1 small text-muted");
            builder.AddAttribute(34, "style", "white-space: pre-wrap;");
            builder.AddContent(35, r.Evidence);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Shows each entry fetched by ActivateChangeLogTab as a card with type, status and source
    /// badges, an optional confidence, the creation date and the resolved time. The summary and a
    /// collapsible detail block follow when they are non-empty.
    /// </summary>
    private void RenderChangeLogTab(RenderTreeBuilder builder)
    {
        if (!_changeLog.Any())
        {
            builder.AddMarkupContent(0, "<div class=\"text-center text-muted py-5\">No activity yet. Changes from refinements, draft corrections, and auto-learning will appear here.</div>");
            return;
        }

        foreach (var entry in _changeLog)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "b3-card mb-2");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "b3-card__body py-2");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "d-flex justify-content-between align-items-start");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "d-flex align-items-center gap-2 flex-wrap");
            // Only EntryType "refinement" gets the refinement badge; every other type is labelled
            // as a draft edit.
            if (entry.EntryType == "refinement")
                builder.AddMarkupContent(9, "<span class=\"b3-badge bg-info text-dark\"><span class=\"oi oi-lightbulb\" style=\"font-size:8px;\"></span> refinement</span>");
            else
                builder.AddMarkupContent(10, "<span class=\"b3-badge bg-purple text-white\" style=\"background:#6f42c1;\"><span class=\"oi oi-pencil\" style=\"font-size:8px;\"></span> draft edit</span>");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "b3-badge " + ChangeLogStatusBadge(entry.Status));
            builder.AddContent(13, entry.Status);
            builder.CloseElement();
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "b3-badge bg-light text-muted border");
            builder.AddContent(16, FormatSource(entry.Source));
            builder.CloseElement();
            // Confidence is nullable here; the percentage appears only when it has a value.
            if (entry.Confidence.HasValue)
            {
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "small text-muted");
                builder.AddContent(19, entry.Confidence.Value.ToString("P0"));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "text-end");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "small text-muted text-nowrap");
            builder.AddContent(24, entry.CreatedAt.ToString("MMM d, yyyy"));
            builder.CloseElement();
            if (entry.ResolvedAt.HasValue)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "small text-muted text-nowrap");
                builder.AddAttribute(27, "style", "font-size:10px;");
                // The resolved time is shown without a year, unlike the creation date above.
                builder.AddContent(28, "resolved " + entry.ResolvedAt.Value.ToString("MMM d h:mm tt"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrEmpty(entry.Summary))
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "mt-2 small fw-semibold");
                builder.AddAttribute(31, "style", "white-space: pre-wrap;");
                builder.AddContent(32, entry.Summary);
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(entry.Detail))
            {
                // A details element keeps long detail text collapsed until clicked, and the inner
                // box scrolls once it passes 200px.
                builder.OpenElement(33, "details");
                builder.AddAttribute(34, "class", "mt-1");
                builder.AddMarkupContent(35, "<summary class=\"small text-muted\" style=\"cursor:pointer;\">Show detail</summary>");
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "small text-muted mt-1 p-2 bg-light rounded");
                builder.AddAttribute(38, "style", "white-space: pre-wrap; max-height: 200px; overflow-y: auto;");
                builder.AddContent(39, entry.Detail);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Looks up the profile by a fixed owner name. Only when one is found does it count Pending
    /// refinements for the tab badge and parse the pattern lists; the full refinement list and the
    /// change log wait for their tabs. _loading is cleared last, so the page leaves the spinner
    /// state whether or not a profile was found.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _profile = await VoiceRepo.GetByOwnerAsync("Morgan");
        if (_profile is not null)
        {
            var refinements = await VoiceRepo.GetRefinementsAsync(_profile.Id, "Pending");
            _pendingRefinementCount = refinements.Count;
            LoadPatternLists();
        }
        _loading = false;
    }

    /// <summary>
    /// Rebuilds all three working lists from the JSON on _profile, discarding any unsaved edits,
    /// and clears _patternsModified. It is called after load, create, pattern save and revert, so
    /// the lists restart from the stored strings each time.
    /// </summary>
    private void LoadPatternLists()
    {
        _corePatterns = ParseJsonList(_profile?.CorePatterns, json =>
        {
            // Each array element is read by lowercase property name. A missing property or a JSON
            // null gives an empty string, and extra properties are ignored.
            var doc = JsonSerializer.Deserialize<JsonElement>(json);
            var list = new List<CorePatternItem>();
            foreach (var item in doc.EnumerateArray())
            {
                list.Add(new CorePatternItem
                {
                    Id = item.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                    Name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                    Description = item.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
                });
            }
            return list;
        });
        _antiPatterns = ParseRuleList(_profile?.AntiPatterns);
        _styleRules = ParseRuleList(_profile?.StyleRules);
        _patternsModified = false;
    }

    /// <summary>
    /// Null, empty or whitespace JSON gives an empty list. Any exception from the parser, such as
    /// malformed JSON or a top-level value that is not an array, is caught and also gives an empty
    /// list, so unreadable stored data shows as no items.
    /// </summary>
    private List<T> ParseJsonList<T>(string? json, Func<string, List<T>> parser)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<T>();
        try { return parser(json); } catch { return new List<T>(); }
    }

    /// <summary>
    /// Handles input the same way as ParseJsonList, but written out for RuleItem: elements are read
    /// by id and rule, and blank input or any parse error returns an empty list.
    /// </summary>
    private List<RuleItem> ParseRuleList(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<RuleItem>();
        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(json);
            var list = new List<RuleItem>();
            foreach (var item in doc.EnumerateArray())
            {
                list.Add(new RuleItem
                {
                    Id = item.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                    Rule = item.TryGetProperty("rule", out var r) ? r.GetString() ?? "" : "",
                });
            }
            return list;
        }
        catch { return new List<RuleItem>(); }
    }

    /// <summary>
    /// Writes anonymous objects with the lowercase names id, name and description, matching what
    /// LoadPatternLists reads, so saved JSON parses back into the same items. The output is
    /// indented.
    /// </summary>
    private string SerializeCorePatterns()
    {
        return JsonSerializer.Serialize(_corePatterns.Select(p => new { id = p.Id, name = p.Name, description = p.Description }), new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Rule lists use id and rule, the names that ParseRuleList expects.
    /// </summary>
    private string SerializeRuleList(List<RuleItem> items)
    {
        return JsonSerializer.Serialize(items.Select(r => new { id = r.Id, rule = r.Rule }), new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The new id comes from the current count, not from existing ids. With two items it is
    /// pattern_3; after removing pattern_1 from two items, adding gives pattern_2 next to the
    /// existing pattern_2, since ids are not checked for uniqueness.
    /// </summary>
    private void AddCorePattern()
    {
        _corePatterns.Add(new CorePatternItem { Id = $"pattern_{_corePatterns.Count + 1}" });
        _patternsModified = true;
    }

    /// <summary>
    /// Uses the same count-based id scheme, with the prefix anti_.
    /// </summary>
    private void AddAntiPattern()
    {
        _antiPatterns.Add(new RuleItem { Id = $"anti_{_antiPatterns.Count + 1}" });
        _patternsModified = true;
    }

    /// <summary>
    /// Uses the same count-based id scheme, with the prefix style_.
    /// </summary>
    private void AddStyleRule()
    {
        _styleRules.Add(new RuleItem { Id = $"style_{_styleRules.Count + 1}" });
        _patternsModified = true;
    }

    /// <summary>
    /// Swaps the item at idx with its neighbour in direction, -1 for up and 1 for down. An
    /// out-of-range target returns without marking changes: in a three-item list, idx 2 with
    /// direction 1 gives newIdx 3, which is rejected.
    /// </summary>
    private void MoveItem<T>(List<T> list, int idx, int direction)
    {
        var newIdx = idx + direction;
        if (newIdx < 0 || newIdx >= list.Count) return;
        var temp = list[idx];
        list[idx] = list[newIdx];
        list[newIdx] = temp;
        _patternsModified = true;
    }

    /// <summary>
    /// Shared by the field and remove handlers, which call it after changing an item or list.
    /// </summary>
    private void MarkPatternsModified() => _patternsModified = true;

    /// <summary>
    /// Throws away unsaved list edits by reading the stored profile and parsing its JSON again;
    /// after a failed save the profile object still holds the edits.
    /// </summary>
    private async Task RevertPatterns()
    {
        _profile = await VoiceRepo.GetByIdAsync(_profile!.Id);
        LoadPatternLists();
    }

    /// <summary>
    /// Creates a record for the fixed owner with starter Markdown, then reads it back by the
    /// returned id so _profile holds the stored record rather than the object passed in, and parses
    /// its pattern lists.
    /// </summary>
    private async Task CreateProfile()
    {
        var id = await VoiceRepo.CreateAsync(new VoiceProfileRecord
        {
            OwnerName = "Morgan",
            Content = "# Morgan's Content Voice\n\nEdit this document to define your writing voice. The system will learn from your emails and draft corrections to refine it over time."
        });
        _profile = await VoiceRepo.GetByIdAsync(id);
        LoadPatternLists();
        SetStatus("Voice profile created. Paste your voice fingerprint content or let the system learn from your emails.", false);
    }

    private void StartEdit()
    {
        // Copies the stored content into the edit buffer each time, so text from a cancelled edit
        // is not carried over.
        _editContent = _profile!.Content;
        _editing = true;
    }

    /// <summary>
    /// Leaves _editContent and _profile untouched; nothing is saved.
    /// </summary>
    private void CancelEdit() => _editing = false;

    /// <summary>
    /// Sends the edited text with the version read earlier, then re-reads the profile so the header
    /// and the status message show the new version. On success edit mode ends; on an exception the
    /// message is shown and the textarea keeps its text.
    /// </summary>
    private async Task SaveContent()
    {
        _saving = true;
        try
        {
            await VoiceRepo.UpdateContentAsync(_profile!.Id, _editContent, _profile!.Version);
            _profile = await VoiceRepo.GetByIdAsync(_profile.Id);
            _editing = false;
            SetStatus($"Voice profile updated to version {_profile.Version}.", false);
        }
        catch (Exception ex)
        {
            SetStatus($"Save failed: {ex.Message}", true);
        }
        _saving = false;
    }

    /// <summary>
    /// Serializes the three working lists onto _profile and writes the whole record, then re-reads
    /// it and reparses the lists, which clears _patternsModified. On failure the working lists and
    /// the modified flag stay as they were.
    /// </summary>
    private async Task SavePatterns()
    {
        _saving = true;
        try
        {
            _profile!.CorePatterns = SerializeCorePatterns();
            _profile.AntiPatterns = SerializeRuleList(_antiPatterns);
            _profile.StyleRules = SerializeRuleList(_styleRules);
            await VoiceRepo.UpdateAsync(_profile);
            _profile = await VoiceRepo.GetByIdAsync(_profile.Id);
            LoadPatternLists();
            SetStatus("Patterns and rules saved.", false);
        }
        catch (Exception ex)
        {
            SetStatus($"Save failed: {ex.Message}", true);
        }
        _saving = false;
    }

    /// <summary>
    /// Fetches refinements with no status filter, so Applied, Dismissed and Expired items appear
    /// alongside Pending ones. The tab is switched before the await, so it shows its previous list
    /// until the fetch completes.
    /// </summary>
    private async Task ActivateRefinementsTab()
    {
        _activeTab = "refinements";
        if (_profile is not null)
            _refinements = await VoiceRepo.GetRefinementsAsync(_profile.Id);
    }

    /// <summary>
    /// Reloads the change log on every click of its tab.
    /// </summary>
    private async Task ActivateChangeLogTab()
    {
        _activeTab = "changelog";
        if (_profile is not null)
            _changeLog = await VoiceRepo.GetChangeLogAsync(_profile.Id);
    }

    /// <summary>
    /// Maps known statuses to badge classes. Dismissed and Expired look the same, and unknown
    /// statuses fall back to a light outlined badge.
    /// </summary>
    private static string ChangeLogStatusBadge(string status)
    {
        return status switch
        {
            "Applied" => "bg-success",
            "Pending" => "bg-warning text-dark",
            "Expired" => "bg-secondary",
            "Dismissed" => "bg-secondary",
            "Processed" => "bg-info text-dark",
            _ => "bg-light text-muted border"
        };
    }

    /// <summary>
    /// Turns known source codes into readable labels and shows any other value unchanged.
    /// </summary>
    private static string FormatSource(string source)
    {
        return source switch
        {
            "sent_email" => "sent emails",
            "correction" => "corrections",
            "draft_edit" => "your edit",
            _ => source
        };
    }

    /// <summary>
    /// On apply, the proposal is first appended to the profile content. Either choice then sets the
    /// refinement's status, reloads the list and recounts pending items for the badge. If the id is
    /// not in the loaded list, apply skips the content change but still marks the refinement
    /// Applied. Any exception shows a "Save failed" message.
    /// </summary>
    private async Task ResolveRefinement(int id, bool apply)
    {
        try
        {
            if (apply)
            {
                // Merge the proposed change into the voice profile content
                var refinement = _refinements.FirstOrDefault(r => r.Id == id);
                if (refinement is not null)
                {
                    // The appended text is a REFINED marker comment with the current UTC date,
                    // followed by a bold Learned label and the proposal; RenderContentBlocks looks
                    // for that marker line to highlight the section.
                    var now = DateTime.UtcNow;
                    var marker = $"{now:yyyy-MM-dd}";
                    var addition = $"\n\n<!-- REFINED: {marker} -->\n**[Learned {marker}]** {refinement.ProposedChange}";
                    var newContent = _profile!.Content + addition;
                    // Writes with the version from the current _profile and re-reads it, so a
                    // later apply in the same session starts from the updated content and version.
                    await VoiceRepo.UpdateContentAsync(_profile.Id, newContent, _profile.Version);
                    _profile = await VoiceRepo.GetByIdAsync(_profile.Id);
                }
            }

            // The status write comes after the content write, so if the content update throws, the
            // refinement keeps its old status.
            await VoiceRepo.UpdateRefinementStatusAsync(id, apply ? "Applied" : "Dismissed");
            _refinements = await VoiceRepo.GetRefinementsAsync(_profile!.Id);
            // Counted from the freshly loaded list, which keeps the badge in line with what the
            // tab shows.
            _pendingRefinementCount = _refinements.Count(r => r.Status == "Pending");
            SetStatus(apply ? "Refinement applied and merged into profile." : "Refinement dismissed.", false);
        }
        catch (Exception ex)
        {
            SetStatus($"Save failed: {ex.Message}", true);
        }
    }

    /// <summary>
    /// Each call replaces the previous message.
    /// </summary>
    private void SetStatus(string msg, bool isError)
    {
        _statusMessage = msg;
        _statusIsError = isError;
    }

    /// <summary>
    /// Splits content on newlines into blocks. A refined block starts at each line that is a
    /// REFINED comment and ends at the next blank line; the marker line itself is dropped. For
    /// example, the lines "Intro", "", "&lt;!-- REFINED: x --&gt;", "Learned X" give a plain block
    /// "Intro" and a refined block "Learned X". Null or empty content gives no blocks.
    /// </summary>
    private static List<ContentBlock> RenderContentBlocks(string content)
    {
        var blocks = new List<ContentBlock>();
        if (string.IsNullOrEmpty(content)) return blocks;

        var lines = content.Split('\n');
        var current = new System.Text.StringBuilder();
        bool inRefined = false;

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            // Leading whitespace is ignored for the marker test, and TrimEnd before EndsWith lets
            // a trailing carriage return from CRLF text still match.
            var trimmed = line.TrimStart();

            // Detect start of a refined block
            if (trimmed.StartsWith("<!-- REFINED:") && trimmed.TrimEnd().EndsWith("-->"))
            {
                // Save previous content
                if (current.Length > 0)
                {
                    blocks.Add(new ContentBlock { Text = current.ToString().TrimEnd('\n'), IsRefined = inRefined });
                    current.Clear();
                }
                // A marker found inside a refined section first closes the text gathered so far as
                // a refined block, then starts a new one.
                inRefined = true;
                continue; // Skip the HTML comment itself
            }

            // If we're in a refined section and hit a blank line, that ends the block
            if (inRefined && string.IsNullOrWhiteSpace(line) && current.Length > 0)
            {
                blocks.Add(new ContentBlock { Text = current.ToString().TrimEnd('\n'), IsRefined = true });
                current.Clear();
                inRefined = false;
            }

            // A newline goes before every line except the first of a block, so appending an empty
            // line to an empty builder leaves it empty. This drops blank lines at the start of any
            // block, including the blank line that closes a refined section.
            if (current.Length > 0) current.Append('\n');
            current.Append(line);
        }

        // Whatever remains is flushed in the current mode, so a refined section with no closing
        // blank line runs to the end of the content.
        if (current.Length > 0)
            blocks.Add(new ContentBlock { Text = current.ToString().TrimEnd('\n'), IsRefined = inRefined });

        return blocks;
    }

    /// <summary>
    /// One displayed chunk of profile content; IsRefined selects the highlighted style in
    /// RenderProfileTab.
    /// </summary>
    private class ContentBlock
    {
        public string Text { get; set; } = "";
        public bool IsRefined { get; set; }
    }

    /// <summary>
    /// Editable form of one entry in the CorePatterns JSON; all properties start as empty strings.
    /// </summary>
    private class CorePatternItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
    }

    /// <summary>
    /// Editable form of one entry in the AntiPatterns or StyleRules JSON.
    /// </summary>
    private class RuleItem
    {
        public string Id { get; set; } = "";
        public string Rule { get; set; } = "";
    }
}

/*
 * Rewrites pasted text in a chosen voice profile and lets the user edit the result and ask a coach
 * chat about their changes. All working state sits in one session object, which is bound to two
 * textareas and saved to the browser through a session store on blur, after a rewrite, and when
 * the chat is opened or edits are undone. When the profile differs from the session's,
 * OnParametersSet starts a new session and marks that voice for restoring. OnAfterRenderAsync then
 * loads that voice's stored session once and redraws. The store is created in OnInitialized and
 * disposed with the component.
 */
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.CRM.Infrastructure.Voice;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace TELTATRO.CRM.UI.Components.Voice;

public class VoiceRewriteForm : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The voice to rewrite in. Nothing here changes it; the page owns the picker.
    /// </summary>
    [Parameter, EditorRequired] public VoiceProfileRecord Profile { get; set; } = null!;

    /// <summary>
    /// Handed on to the coach chat, which raises it when it proposes a profile update.
    /// </summary>
    [Parameter] public EventCallback<string> OnProposeUpdate { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private VoiceRewriteRunner RewriteRunner { get; set; } = null!;
    [Inject] private VoiceProfileRepository VoiceRepo { get; set; } = null!;

    /// <summary>
    /// Built from the JS runtime in OnInitialized; until then it is unset, so nothing may touch it
    /// earlier.
    /// </summary>
    VoiceRewriteSessionStore _store = null!;
    /// <summary>
    /// The only working state: input text, original, rewrite, edit, reported patterns and coach
    /// chat. It is replaced wholesale on a profile change, a restore or a reset, so nothing may
    /// keep a reference to the old one.
    /// </summary>
    VoiceRewriteSession _session = new();
    /// <summary>
    /// Pending restore: set when the voice changes and consumed by the next OnAfterRenderAsync;
    /// null means nothing is waiting to load.
    /// </summary>
    int? _restoreProfileID;

    /// <summary>
    /// True while a rewrite request runs; it disables the input, the rewrite button and the reset
    /// button, so the sent text cannot change mid-request.
    /// </summary>
    bool _rewriting;
    bool _confirmingReset;
    string? _error;
    /// <summary>
    /// Shows "Copied" until the next rewrite or reset clears it.
    /// </summary>
    bool _copied;

    /// <summary>
    /// Line endings are unified and outer whitespace trimmed before comparing, so a rewrite "a\nb"
    /// and an edit "a\r\nb  " count as unedited and the compare button stays disabled.
    /// </summary>
    bool IsEdited => _session.Edit != null && Normalize(_session.Edit) != Normalize(_session.AIRewrite);

    /// <summary>
    /// The patterns the rewrite reported, in their order, resolved against the profile.
    /// </summary>
    List<VoicePatternChip> RewriteChips => _session.Applied
        .Select(use => new { use, hit = VoicePatternCatalog.Resolve(Profile, use.List, use.ID) })
        .Where(x => x.hit != null)
        .Select(x => new VoicePatternChip { Ref = x.hit!, Note = x.use.Note }).ToList();

    /// <summary>
    /// Reported patterns with no match in the profile.
    /// </summary>
    int UnmatchedCount => _session.Applied.Count - RewriteChips.Count;

    /// <summary>
    /// Always draws the input card and any error, then the result card only when the session holds
    /// a rewrite. Each call site keeps a fixed sequence number, including inside branches, so the
    /// renderer can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Input card
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "b3-card mb-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "b3-card__body");
        builder.AddMarkupContent(4, "<label class=\"form-label small fw-semibold\" for=\"rewrite-input\">Text to rewrite</label>\n        ");

        builder.OpenElement(5, "textarea");
        builder.AddAttribute(6, "id", "rewrite-input");
        builder.AddAttribute(7, "class", "form-control b3-text-md");
        builder.AddAttribute(8, "rows", "8");
        // Saving on blur rather than on each keystroke keeps typed text in the store without a
        // browser write per character.
        builder.AddAttribute(9, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, SaveSession));
        builder.AddAttribute(10, "disabled", _rewriting);
        builder.AddAttribute(11, "placeholder", "Paste an email, a post, a paragraph...");
        builder.AddAttribute(12, "value", BindConverter.FormatValue(_session.Text));
        // The binder writes each input event straight into the session; SetUpdatesAttributeName
        // tells the renderer the browser changes this value itself.
        builder.AddAttribute(13, "oninput", EventCallback.Factory.CreateBinder(this, value => _session.Text = value, _session.Text));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "d-flex flex-wrap align-items-center gap-2 mt-2");

        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "btn btn-primary btn-sm");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Rewrite));
        // Whitespace-only text counts as empty, so no request is sent for it.
        builder.AddAttribute(20, "disabled", _rewriting || string.IsNullOrWhiteSpace(_session.Text));
        if (_rewriting)
            builder.AddMarkupContent(21, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        builder.AddContent(22, " Rewrite as ");
        builder.AddContent(23, Profile.OwnerName);
        builder.CloseElement();

        // Reset takes two clicks: the first sets the confirming flag, and this branch swaps in the
        // confirm and cancel buttons.
        if (_confirmingReset)
        {
            builder.AddMarkupContent(24, "<span class=\"small\">Clear the text, the rewrite and the chat?</span>\n                ");
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "btn btn-sm btn-danger");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
            builder.AddContent(28, "Yes, reset");
            builder.CloseElement();
            builder.AddMarkupContent(29, "\n                ");
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "class", "btn btn-sm btn-link text-muted");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmingReset = false));
            builder.AddContent(33, "Cancel");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _confirmingReset = true));
            builder.AddAttribute(37, "disabled", _rewriting || _session.IsEmpty);
            builder.AddMarkupContent(38, "<span class=\"oi oi-action-undo me-1\"></span> Reset\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n                ");
            builder.AddMarkupContent(40, "<span class=\"small text-muted\">Switch voices with the picker at the top of the page.</span>");
        }
        builder.CloseElement();

        // Shown only for a non-empty session that has been saved at least once, since an unsaved
        // session has no expiry to report; the time is printed in UTC.
        if (!_session.IsEmpty && _session.SavedAtUTC != default)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "small text-muted mt-2");
            builder.AddMarkupContent(43, "<span class=\"oi oi-hard-drive me-1\" style=\"font-size:9px;\"></span>\n                Kept on this computer if you leave the page, until ");
            builder.AddContent(44, _session.ExpiresAtUTC.ToString("MMM d, h:mm tt"));
            builder.AddMarkupContent(45, " UTC.\n            ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (_error != null)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "alert alert-danger");
            builder.AddContent(48, _error);
            builder.CloseElement();
        }

        // Without a rewrite there is nothing for the result card, the patterns or the chat to
        // show.
        if (!_session.HasRewrite) return;

        // Result card
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "b3-card mb-3");

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "b3-card__body border-bottom d-flex flex-wrap justify-content-between align-items-center gap-2");
        builder.OpenElement(53, "span");
        builder.AddAttribute(54, "class", "fw-semibold");
        builder.AddContent(55, "In ");
        builder.AddContent(56, Profile.OwnerName);
        builder.AddContent(57, "'s voice");
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n            ");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "d-flex align-items-center gap-2");
        if (_copied)
            builder.AddMarkupContent(61, "<span class=\"small text-success\">Copied</span>");
        builder.OpenElement(62, "button");
        builder.AddAttribute(63, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Copy));
        builder.AddMarkupContent(65, "<span class=\"oi oi-clipboard me-1\"></span> Copy\n                ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n        ");

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "b3-card__body");
        builder.OpenElement(69, "textarea");
        builder.AddAttribute(70, "class", "form-control b3-text-md");
        builder.AddAttribute(71, "rows", "10");
        // Blur saves the user's edit of the rewrite the same way as the input box.
        builder.AddAttribute(72, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, SaveSession));
        builder.AddAttribute(73, "aria-label", "Rewritten text");
        builder.AddAttribute(74, "value", BindConverter.FormatValue(_session.Edit));
        builder.AddAttribute(75, "oninput", EventCallback.Factory.CreateBinder(this, value => _session.Edit = value, _session.Edit));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(76, "\n            ");

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "d-flex flex-wrap align-items-center gap-2 mt-2");
        builder.OpenElement(79, "button");
        builder.AddAttribute(80, "class", "btn btn-sm btn-outline-primary");
        builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCoach));
        // Comparing needs an edit that really differs; after a chat exists the label reads
        // "Compare again" and a click starts a new one.
        builder.AddAttribute(82, "disabled", !IsEdited);
        builder.AddAttribute(83, "title", IsEdited ? "Ask the voice coach what your changes say about your voice" : "Edit the rewrite above first");
        builder.AddMarkupContent(84, "<span class=\"oi oi-chat me-1\"></span> ");
        builder.AddContent(85, _session.Coach != null ? "Compare again" : "Compare with my edit");
        builder.CloseElement();
        if (IsEdited)
        {
            builder.OpenElement(86, "button");
            builder.AddAttribute(87, "class", "btn btn-sm btn-link text-muted");
            builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UndoEdits));
            builder.AddContent(89, "Undo my edits");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(90, "<span class=\"small text-muted\">Make it sound right, then compare to see what you changed and why.</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(91, "\n        ");

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "b3-card__body border-top");
        builder.AddMarkupContent(94, "<div class=\"small fw-semibold mb-1\">Patterns applied</div>");
        // The chips are resolved against the current profile on each access, so a pattern the
        // profile no longer has drops out here and is counted as unmatched instead.
        if (RewriteChips.Count > 0)
        {
            builder.OpenComponent<VoicePatternChips>(95);
            builder.AddComponentParameter(96, "Chips", RewriteChips);
            builder.AddComponentParameter(97, "OwnerName", Profile.OwnerName);
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(98, "<div class=\"small text-muted\">The rewriter didn't report any patterns for this rewrite.</div>");
        }
        // With five reported patterns of which three resolve, three chips show and this line reads
        // "2 reported patterns didn't match anything in the profile and aren't shown."
        if (UnmatchedCount > 0)
        {
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "small text-muted mt-1");
            builder.AddContent(101, UnmatchedCount);
            builder.AddContent(102, " reported pattern");
            builder.AddContent(103, UnmatchedCount == 1 ? "" : "s");
            builder.AddContent(104, " didn't match anything in the profile and ");
            builder.AddContent(105, UnmatchedCount == 1 ? "isn't" : "aren't");
            builder.AddContent(106, " shown.");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (_session.Coach != null)
        {
            builder.OpenComponent<VoiceCoachChat>(107);
            builder.AddComponentParameter(108, "Profile", Profile);
            builder.AddComponentParameter(109, "Original", _session.Original);
            builder.AddComponentParameter(110, "AIRewrite", _session.AIRewrite);
            builder.AddComponentParameter(111, "UserEdit", _session.Edit ?? "");
            builder.AddComponentParameter(112, "Applied", _session.Applied);
            builder.AddComponentParameter(113, "Session", _session.Coach);
            // Changes inside the chat are saved through the same store, so the conversation
            // survives leaving the page.
            builder.AddComponentParameter(114, "OnSessionChanged", EventCallback.Factory.Create(this, SaveSession));
            builder.AddComponentParameter(115, "OnProposeUpdate", OnProposeUpdate);
            // Keying on the chat session object means a new one, from OpenCoach or a new rewrite,
            // replaces the child component and its state instead of reusing it.
            builder.SetKey(_session.Coach);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// One store per component instance, built on this component's JS runtime.
    /// </summary>
    protected override void OnInitialized() => _store = new(JS);

    protected override void OnParametersSet()
    {
        if (_session.ProfileID == Profile.Id) return; // the picker re-sends the same voice on a plain re-render
        // A rewrite for a different voice might not even be readable in this one.
        _session = new VoiceRewriteSession { ProfileID = Profile.Id, Text = _session.Text };
        // A pending reset question and an error belonged to the previous voice and would mislead
        // here.
        _confirmingReset = false;
        _error = null;
        // Only the input text carries over; if the store holds a session for this voice, the
        // restore replaces it, text included.
        _restoreProfileID = Profile.Id;
    }

    /// <summary>
    /// Loading waits until after render because JS calls are unavailable while prerendering; on
    /// other renders the early return makes this a no-op.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_restoreProfileID is not int id) return;
        _restoreProfileID = null; // exactly once, even across a thrown restore
        // A malformed one becomes null and gets cleared.
        var restored = await _store.Load(id);
        // On null, saving writes the fresh session, with any carried-over text, over the stored
        // entry for this voice.
        if (restored is null)
        {
            await SaveSession(); // wipes the bad one
            return;
        }
        // The restored session replaces the current one entirely; a redraw must be requested
        // because nothing else re-renders after this handler.
        _session = restored;
        StateHasChanged(); // against the textarea SSR drew
    }

    /// <summary>
    /// Fetches the latest profile, sends the current text to the runner and, on success, fills the
    /// session with the rewrite and saves it. Errors are shown in the alert and leave the previous
    /// rewrite in place.
    /// </summary>
    private async Task Rewrite()
    {
        // One in flight at a time: without this they stack two turns into one session.
        _rewriting = true;
        _error = null;
        _copied = false;
        // A parked question belongs to the rewrite it was asked about.
        _confirmingReset = false;
        try
        {
            // Off the page: it may have been edited since this screen loaded. Nothing
            // is written from this read.
            var profile = await VoiceRepo.GetByIdAsync(Profile.Id);
            // Returning here still runs the finally block, so the spinner and disabled controls
            // clear.
            if (profile is null)
            {
                _error = "That voice profile no longer exists.";
                return;
            }

            // The input box is disabled while this runs, so the text sent equals the text stored
            // as the original below.
            var reply = await RewriteRunner.Rewrite(profile, _session.Text);
            // A voice picked meanwhile has a session of its own, which this reply doesn't belong in.
            if (_session.ProfileID != profile.Id) return;
            // A failed rewrite changes no session fields, so a previous rewrite and chat stay on
            // screen.
            if (reply.Error != null)
            {
                _error = reply.Error;
                return;
            }

            // Keeping the text as sent lets the chat compare against what was actually rewritten,
            // even if the input is changed later.
            _session.Original = _session.Text;
            _session.AIRewrite = reply.Rewrite;
            // The edit starts equal to the rewrite, so the compare button stays disabled until the
            // user changes something.
            _session.Edit = reply.Rewrite;
            _session.Applied = reply.Applied;
            // The old chat was about the previous rewrite, so it goes.
            _session.Coach = null;
            await SaveSession();
        }
        finally
        {
            // Clears the busy flag on success, early return or exception alike.
            _rewriting = false;
        }
    }

    /// <summary>
    /// Compare my edit: starts a fresh coach chat about it.
    /// </summary>
    private async Task OpenCoach()
    {
        // A new session object also gives the chat component a new key, so the previous
        // conversation is discarded.
        _session.Coach = new VoiceCoachSession();
        await SaveSession();
    }

    private async Task UndoEdits()
    {
        // Restoring the rewrite makes IsEdited false again, which disables compare; an open chat
        // is left as it is.
        _session.Edit = _session.AIRewrite;
        await SaveSession();
    }

    /// <summary>
    /// The reset button only asks; clearing happens here, once they're sure. Wipes
    /// the stored copy with it, or the text and the rewrite come back.
    /// </summary>
    private async Task Reset()
    {
        // Also closes the confirmation prompt, so the button row returns to the plain reset
        // button.
        _confirmingReset = false;
        _error = null;
        _copied = false;
        // Keep the voice; everything else goes.
        _session = new VoiceRewriteSession { ProfileID = Profile.Id };
        // Clearing by profile id removes this voice's stored copy; without it the next restore
        // would bring the old text back.
        await _store.Clear(Profile.Id);
    }

    /// <summary>
    /// Keeps the session in the browser, so it survives leaving the page.
    /// </summary>
    private Task SaveSession() => _store.Save(_session);

    /// <summary>
    /// Used only by IsEdited, so line-ending and trimming differences never count as an edit.
    /// </summary>
    static string Normalize(string text) => text.ReplaceLineEndings("\n").Trim();

    private async Task Copy()
    {
        try
        {
            // Copies the user's edit rather than the AI rewrite; a missing edit copies an empty
            // string.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", _session.Edit ?? "");
            _copied = true;
        }
        catch (JSException)
        {
            // No https, no clipboard: name the way out, keep the text.
            _error = "Your browser blocked copying. Select the text and copy it by hand.";
        }
    }

    /// <summary>
    /// The store is the only resource this component owns, so disposing it is all the cleanup
    /// needed.
    /// </summary>
    public ValueTask DisposeAsync() => _store.DisposeAsync();
}

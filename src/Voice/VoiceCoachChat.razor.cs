using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.CRM.Infrastructure.Voice;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.CRM.UI.Components.Voice;

/// <summary>
/// A conversation with the voice coach about the user's edit of an AI rewrite. The
/// transcript, model and feedback live in the session, so the page can persist them.
/// </summary>
public partial class VoiceCoachChat : ComponentBase
{
    [Parameter, EditorRequired] public VoiceProfileRecord Profile { get; set; }
    [Parameter, EditorRequired] public string Original { get; set; } = "";
    [Parameter, EditorRequired] public string AIRewrite { get; set; } = "";
    [Parameter, EditorRequired] public string UserEdit { get; set; } = "";
    [Parameter] public List<VoicePatternUse> Applied { get; set; } = new();

    /// <summary>Turns, model and feedback of the conversation.</summary>
    [Parameter, EditorRequired] public VoiceCoachSession Session { get; set; } = new();

    /// <summary>Invoked after every turn, so the page can persist the session.</summary>
    [Parameter] public EventCallback OnSessionChanged { get; set; }

    /// <summary>
    /// Invoked when the user promotes a suggested profile update into **Submit Update**.
    /// The argument is the coach's proposal text.
    /// </summary>
    [Parameter] public EventCallback<string> OnProposeUpdate { get; set; }

    /// <summary>
    /// The coach's pattern feedback as chips, patterns undone by the edit first.
    /// Patterns deleted since then simply do not appear.
    /// </summary>
    private List<VoicePatternChip> FeedbackChips =>
        Session.PatternFeedback
            .Select(f => (f, Ref: VoicePatternCatalog.Resolve(Profile, f.List, f.ID)))
            .Where(x => x.Ref != null)
            .OrderBy(x => x.f.Verdict == "not_working" ? 0 : 1)
            .Select(x => new VoicePatternChip { Ref = x.Ref, Note = x.f.Note, Verdict = x.f.Verdict })
            .ToList();

    private string _message = "";
    private bool _sending;
    private string _error;

    /// <summary>
    /// Only a fresh session gets the opening request.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // A session carried over from before already has its transcript.
        if (Session.Turns.Count == 0)
            await SendTurn("Compare my edit with your rewrite.");
    }

    private async Task SendMessage()
    {
        // The box is cleared before the await, so it empties while the coach is working.
        var message = _message;
        _message = "";

        await SendTurn(message);
    }

    private async Task SendTurn(string message)
    {
        _sending = true;
        _error = null;
        // The user's turn is added before the call, so it stays in the transcript even when the
        // reply fails. It is stored trimmed but sent as typed.
        Session.Turns.Add(new VoiceCoachTurn { FromUser = true, Text = message.Trim() });

        try
        {
            var context = new VoiceCoachContext
            {
                Profile = Profile, Original = Original, AIRewrite = AIRewrite,
                UserEdit = UserEdit, Applied = Applied
            };

            // Passing the stored ConversationID continues the same conversation. The default token
            // means the call is not cancelled from here.
            var reply = await CoachRunner.Send(context, message, Session.ConversationID, default);
            if (reply.Error != null)
            {
                _error = reply.Error;
                // The finally block still runs, so the spinner stops and the page persists the
                // user turn.
                return;
            }

            // Only once it worked -- a failed turn keeps the conversation and model it had.
            Session.ConversationID = reply.ConversationID;
            Session.Model = reply.Model;
            Session.Turns.Add(new VoiceCoachTurn { FromUser = false, Text = reply.Text });
            // Feedback and proposals are replaced only when the reply carries them. Otherwise the
            // earlier ones stay.
            if (reply.HasFeedback)
            {
                Session.PatternFeedback = reply.PatternFeedback;
                Session.ProposedUpdates = reply.ProposedUpdates;
            }
        }
        finally
        {
            _sending = false;
            await OnSessionChanged.InvokeAsync();
        }
    }

    private async Task ProposeUpdate(string proposal)
    {
        // No duplicates are kept, but a repeat click still hands the proposal to the page again.
        if (!Session.SentUpdates.Contains(proposal))
            Session.SentUpdates.Add(proposal);

        // Persisted before the page acts on the proposal.
        await OnSessionChanged.InvokeAsync();
        await OnProposeUpdate.InvokeAsync(proposal);
    }
}

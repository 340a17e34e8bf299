using Microsoft.AspNetCore.Components;

using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.CRM.Infrastructure.Voice;

namespace TELTATRO.CRM.UI.Components.Voice;

/// <summary>
/// The form for a voice-profile AMENDMENT: text to be applied to a profile that
/// already exists.
///
/// REVIEW-THEN-APPLY. The text is checked against the whole profile before it is
/// saved. If the check finds a conflict, nothing is applied, and a second click
/// applies it anyway.
/// </summary>
public partial class VoiceProfileUpdateForm : ComponentBase
{
    private string _update = "";

    /// <summary>The text that was checked, kept so applying does not need a second
    /// check and does not pick up edits made after the check.</summary>
    private string _reviewedUpdate = "";

    private bool _checking;
    private bool _applying;

    /// <summary>Set when the check finds a conflict, so the user can choose.</summary>
    private VoiceUpdateReview? _review;

    private List<VoiceProfileEdit> _appliedEdits = [];

    private string? _message;
    private string _messageClass = "alert-info";

    /// <summary>The AI model that runs the check, shown as a badge beside the heading
    /// so the outcome can be attributed. When it is empty no badge is shown at all.</summary>
    private string? _model;

    /// <summary>
    /// The single gate every control disables on: the textarea and the buttons. It is
    /// check OR apply, so nothing can be changed while either is still running.
    /// </summary>
    private bool Busy => _checking || _applying;

    [Parameter, EditorRequired] public required VoiceProfileRecord Profile { get; set; }

    /// <summary>
    /// Fired after a successful apply, with the profile's new version.
    /// </summary>
    [Parameter] public EventCallback<int> OnApplied { get; set; }

    [Inject] private VoiceProfileAmendmentCommands AmendmentCommands { get; set; } = null!;
    [Inject] private VoiceUpdateReviewRunner ReviewRunner { get; set; } = null!;

    protected override async Task OnInitializedAsync() =>
        _model = await ReviewRunner.AgentModel();

    private async Task CheckAndApply()
    {
        _checking = true;
        // Clears the previous outcome so old conflicts or results do not show while the new check
        // runs.
        _review = null;
        _appliedEdits = [];
        _message = null;

        // The trimmed text is what gets both checked and saved, so the two always match even if
        // the box is edited after the check.
        _reviewedUpdate = _update.Trim();

        try
        {
            var review = await ReviewRunner.Review(Profile, _reviewedUpdate);

            // The model that answered, whatever the outcome. It is what ran the
            // check, so a conflict or a block is as much "this is what said it" as a
            // saved edit is.
            if (!string.IsNullOrEmpty(review.Model)) _model = review.Model;

            // An error takes precedence over any verdict, and the conflict card is only shown when
            // Error is null.
            if (review.Error is not null)
            {
                ShowMessage(review.Error, "alert-danger");
                return;
            }

            if (review.Verdict == VoiceUpdateVerdict.Blocked)
            {
                ShowMessage($"Not applied. {review.Summary}", "alert-warning");
                return;
            }

            if (review.Verdict == VoiceUpdateVerdict.Conflict)
            {
                // The review is kept so "Apply anyway" saves these exact edits without running the
                // check again.
                _review = review;
                return;
            }

            // Clean: apply straight away. The check already saw the whole profile.
            _checking = false;
            await Apply(review);
        }
        finally
        {
            // Needed for the early returns above. After a clean apply it is already false.
            _checking = false;
        }
    }

    private async Task Apply(VoiceUpdateReview review)
    {
        // Keep this on so the buttons stay disabled while the save runs. _checking is
        // already false by then.
        _applying = true;

        try
        {
            var result = await AmendmentCommands.Apply(Profile.Id, _reviewedUpdate, review);
            // _review is left as it was, so after a failed "Apply anyway" the conflict card stays
            // up and the user can try again.
            if (result.Error is not null)
            {
                ShowMessage(result.Error, "alert-danger");
                return;
            }

            _review = null;
            _update = "";
            _appliedEdits = review.Edits;
            ShowMessage(
                $"Added to {Profile.OwnerName}'s voice profile (now version {result.NewVersion}). " +
                review.Summary,
                "alert-success");

            await OnApplied.InvokeAsync(result.NewVersion);
        }
        catch (Exception ex)
        {
            ShowMessage($"Saving the update failed: {ex.Message}", "alert-danger");
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// Sets the box from outside, for the voice coach, ready to check and apply. Returns
    /// false while a check or an apply is in flight, so a fill never lands on top of work
    /// that is still going through.
    /// </summary>
    public bool Prefill(string update)
    {
        if (Busy)
            return false;

        _update = update;
        // Without this, a still-visible "Apply anyway" would save the earlier checked text rather
        // than the prefilled one.
        _review = null;
        _appliedEdits = [];
        ShowMessage("Filled in from the voice coach. Change the wording if you like, then press Check and apply.", "alert-info");
        // Prefill is called from outside rather than from a UI event, so Blazor will not re-render
        // on its own.
        StateHasChanged();
        return true;
    }

    private void Revise()
    {
        // _update is left as it is, so the user revises the same text.
        _review = null;
        _message = null;
    }

    private void ShowMessage(string message, string cssClass)
    {
        _message = message;
        _messageClass = cssClass;
    }
}

using TELTATRO.CRM.Infrastructure.Voice;
using Microsoft.JSInterop;

namespace TELTATRO.CRM.UI.Components.Voice;

/// <summary>
/// Keeps a rewrite in progress in the browser, keyed by profile, so that leaving the
/// voice card and coming back does not lose the user's selections and edits. The
/// in-memory state goes with the component; the browser copy survives it.
/// </summary>
public sealed class VoiceRewriteSessionStore : IAsyncDisposable
{
    private readonly IJSRuntime _js;
    /// <summary>
    /// Imported on first use and reused. If the import fails the field stays null, so the next call
    /// tries again.
    /// </summary>
    private IJSObjectReference _module;

    /// <summary>The content last read from or written to the browser, so state that has
    /// not changed is not rewritten -- and triggers no calls.</summary>
    private string _lastSavedContent;

    public VoiceRewriteSessionStore(IJSRuntime js)
    {
        _js = js;
    }

    /// <summary>
    /// One storage entry per profile, e.g. profile 42 is kept under "ourcrm.voice.rewrite.42".
    /// </summary>
    public static string KeyFor(int profileID)
    {
        return $"ourcrm.voice.rewrite.{profileID}";
    }

    public async Task<VoiceRewriteSession> Load(int profileID)
    {
        // A failed interop call yields null here, which reads as "nothing stored", so Clear is not
        // attempted.
        var json = await Invoke<string>("loadItem", KeyFor(profileID));
        var session = VoiceRewriteSession.FromJson(json, profileID, DateTime.UtcNow);
        if (session == null)
        {
            // Unusable for this profile. Only worth removing when something was
            // actually stored.
            if (json != null)
                await Clear(profileID);
            return null;
        }

        // Remember what was restored, so an unchanged session is not written back.
        _lastSavedContent = Content(session);
        return session;
    }

    public async Task Save(VoiceRewriteSession session)
    {
        // An empty session removes the stored copy instead of saving a blank one.
        if (session.IsEmpty)
        {
            await Clear(session.ProfileID);
            return;
        }

        // The moment comes off for the comparison and back on for storage: otherwise
        // every call would look like a change.
        var content = Content(session);
        if (content == _lastSavedContent)
            return;

        // Stamped only after the comparison, so the new time never counts as a change.
        session.SavedAtUTC = DateTime.UtcNow;
        if (await Invoke<bool>("saveItem", KeyFor(session.ProfileID), session.ToJson()))
            _lastSavedContent = content;
    }

    public async Task Clear(int profileID)
    {
        // Forgetting the last content means the next non-empty Save always writes.
        _lastSavedContent = null;
        await Invoke<bool>("removeItem", KeyFor(profileID));
    }

    // The serialized session without its save timestamp.
    private static string Content(VoiceRewriteSession session)
    {
        var stamp = session.SavedAtUTC;
        // Set aside only for serialization and restored right after, so the caller's session keeps
        // its timestamp.
        session.SavedAtUTC = default;
        var content = session.ToJson();
        session.SavedAtUTC = stamp;

        return content;
    }

    // Fails softly when the browser storage or the JS interop is unavailable. A save
    // that does not happen simply is not restorable later; it must not break the page.
    private async Task<T> Invoke<T>(string name, params object[] args)
    {
        try
        {
            _module ??= await _js.InvokeAsync<IJSObjectReference>("import", ModulePath);
            return await _module.InvokeAsync<T>(name, args);
        }
        catch (Exception e) when (e is JSException or JSDisconnectedException or InvalidOperationException or TaskCanceledException)
        {
            // A soft failure gives null for the string load and false for the bool calls.
            return default;
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_module != null)
                await _module.DisposeAsync();
        }
        catch (Exception e) when (e is JSDisconnectedException or JSException or ObjectDisposedException)
        {
        }

        _module = null;
    }

    /// <summary>
    /// Note the path: this component is served from a Razor class library project, so we must
    /// go through the _content/ path binding; a page-relative path would only work from the host
    /// app's root and would fail everywhere else.
    /// </summary>
    private const string ModulePath = "./_content/TELTATRO.CRM.UI.Components/voiceProfile.js";
}

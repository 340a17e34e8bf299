using System.Text.Json;
using System.Text.Json.Serialization;

namespace TELTATRO.CRM.Infrastructure.Voice;

/// <summary>
/// A rewrite in progress for one profile: the text, the agent's rewrite, the user's edit of it
/// and the coach chat about that edit. The browser keeps it for a week after its last save.
/// </summary>
public class VoiceRewriteSession
{
    public static readonly TimeSpan KeptFor = TimeSpan.FromDays(7);

    public int ProfileID { get; set; }
    public string Text { get; set; } = "";
    /// <summary>
    /// The text as it was sent for the rewrite.
    /// </summary>
    public string Original { get; set; } = "";
    public string AIRewrite { get; set; } = "";
    /// <summary>
    /// The user's version of the rewrite; null before any rewrite.
    /// </summary>
    public string? Edit { get; set; }
    public List<VoicePatternUse> Applied { get; set; } = new();
    public VoiceCoachSession? Coach { get; set; }
    public DateTime SavedAtUTC { get; set; }

    [JsonIgnore] public DateTime ExpiresAtUTC => SavedAtUTC + KeptFor;
    [JsonIgnore] public bool HasRewrite => !string.IsNullOrEmpty(AIRewrite);
    /// <summary>
    /// Nothing typed and nothing rewritten: nothing worth keeping.
    /// </summary>
    [JsonIgnore] public bool IsEmpty => string.IsNullOrWhiteSpace(Text) && !HasRewrite;

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Null when nothing is stored, when it is not a session, or when it belongs to another profile
    /// or has expired.
    /// </summary>
    public static VoiceRewriteSession? FromJson(string? json, int profileID, DateTime utcNow)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        VoiceRewriteSession? session;
        try { session = JsonSerializer.Deserialize<VoiceRewriteSession>(json); }
        catch (JsonException) { return null; }
        return session == null || session.ProfileID != profileID || utcNow >= session.ExpiresAtUTC ? null : session;
    }
}

/// <summary>
/// A conversation with the voice coach about one edit.
/// </summary>
public class VoiceCoachSession
{
    public string? ConversationID { get; set; }
    public string? Model { get; set; }
    public List<VoiceCoachTurn> Turns { get; set; } = new();
    public List<VoicePatternFeedback> PatternFeedback { get; set; } = new();
    public List<string> ProposedUpdates { get; set; } = new();
    /// <summary>
    /// The proposals already handed to Submit Update.
    /// </summary>
    public List<string> SentUpdates { get; set; } = new();
}

public class VoiceCoachTurn
{
    public bool FromUser { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>
/// The coach's word on one pattern: "working" when the edit kept it, "not_working" when it undid it.
/// </summary>
public class VoicePatternFeedback
{
    public string List { get; set; } = "";
    public string ID { get; set; } = "";
    public string Note { get; set; } = "";
    public string Verdict { get; set; } = "";
}

/// <summary>
/// What the coach is shown with each message.
/// </summary>
public class VoiceCoachContext
{
    public DataAccess.VoiceProfileRecord Profile { get; set; } = null!;
    public string Original { get; set; } = "";
    public string AIRewrite { get; set; } = "";
    public string UserEdit { get; set; } = "";
    public List<VoicePatternUse> Applied { get; set; } = new();
}

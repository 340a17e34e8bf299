using System.Net.Http.Json;
using System.Text.Json;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Voice;

public class VoiceRewriteResult
{
    public string? Error { get; set; }
    public string Rewrite { get; set; } = "";
    public List<VoicePatternUse> Applied { get; set; } = new();
}

public class VoiceCoachReply
{
    public string? Error { get; set; }
    public string? ConversationID { get; set; }
    public string? Model { get; set; }
    /// <summary>Markdown.</summary>
    public string Text { get; set; } = "";
    /// <summary>Whether the reply carries pattern feedback and proposals (possibly none).</summary>
    public bool HasFeedback { get; set; }
    public List<VoicePatternFeedback> PatternFeedback { get; set; } = new();
    public List<string> ProposedUpdates { get; set; } = new();
}

/// <summary>
/// What the runners share: the agents service (a typed HttpClient whose base address the host
/// sets) and the profile as they send it.
/// </summary>
public abstract class VoiceAgentRunner
{
    protected readonly HttpClient Http;

    protected VoiceAgentRunner(HttpClient http) => Http = http;

    protected static object ProfileBody(VoiceProfileRecord p) => new
    {
        p.OwnerName, p.Content, p.Version,
        CorePatterns = VoicePatternCatalog.Items(p.CorePatterns),
        AntiPatterns = VoicePatternCatalog.Items(p.AntiPatterns),
        StyleRules = VoicePatternCatalog.Items(p.StyleRules),
    };

    /// <summary>
    /// Posts the request and reads the reply; a failure comes back as its message.
    /// </summary>
    protected async Task<(T? Reply, string? Error)> Post<T>(string path, object body, CancellationToken ct = default)
    {
        try
        {
            using var resp = await Http.PostAsJsonAsync(path, body, ct);
            if (!resp.IsSuccessStatusCode)
                return (default, $"The voice agent answered HTTP {(int)resp.StatusCode}: {await resp.Content.ReadAsStringAsync(ct)}");
            return (await resp.Content.ReadFromJsonAsync<T>(JsonSerializerOptions.Web, ct), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or NotSupportedException)
        {
            return (default, "The voice agent could not be reached: " + ex.Message);
        }
    }
}

public class VoiceRewriteRunner : VoiceAgentRunner
{
    public VoiceRewriteRunner(HttpClient http) : base(http) { }

    /// <summary>
    /// The text rewritten in the profile's voice, with the patterns the agent says it applied.
    /// </summary>
    public async Task<VoiceRewriteResult> Rewrite(VoiceProfileRecord profile, string text)
    {
        var (reply, error) = await Post<VoiceRewriteResult>("agents/voice/rewrite", new { Profile = ProfileBody(profile), Text = text });
        return error != null ? new VoiceRewriteResult { Error = error } : reply!;
    }
}

public class VoiceCoachRunner : VoiceAgentRunner
{
    public VoiceCoachRunner(HttpClient http) : base(http) { }

    /// <summary>
    /// One turn of the coach conversation; a null conversation id starts a new one.
    /// </summary>
    public async Task<VoiceCoachReply> Send(VoiceCoachContext context, string message, string? conversationID, CancellationToken ct)
    {
        var (reply, error) = await Post<VoiceCoachReply>("agents/voice/coach", new
        {
            ConversationID = conversationID, Message = message, Profile = ProfileBody(context.Profile),
            context.Original, context.AIRewrite, context.UserEdit, context.Applied,
        }, ct);
        return error != null ? new VoiceCoachReply { Error = error } : reply!;
    }
}

public class VoiceUpdateReviewRunner : VoiceAgentRunner
{
    public VoiceUpdateReviewRunner(HttpClient http) : base(http) { }

    /// <summary>
    /// The model the agents service runs, or null when it cannot be asked.
    /// </summary>
    public async Task<string?> AgentModel()
    {
        try { return (await Http.GetFromJsonAsync<JsonElement>("agents/model")).GetProperty("model").GetString(); }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or KeyNotFoundException) { return null; }
    }

    /// <summary>
    /// Checks the update against the whole profile and proposes the edits that place it.
    /// </summary>
    public async Task<VoiceUpdateReview> Review(VoiceProfileRecord profile, string update)
    {
        var (reply, error) = await Post<VoiceUpdateReview>("agents/voice/review", new { Profile = ProfileBody(profile), Update = update });
        return error != null ? new VoiceUpdateReview { Error = error } : reply!;
    }
}

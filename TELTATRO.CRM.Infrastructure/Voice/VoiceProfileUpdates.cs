using System.Text.Json;
using System.Text.Json.Nodes;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Voice;

[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<VoiceUpdateVerdict>))]
public enum VoiceUpdateVerdict
{
    /// <summary>Nothing in the profile stands against the update.</summary>
    Clean,
    /// <summary>The update contradicts what the profile says; it may still be applied.</summary>
    Conflict,
    /// <summary>The update must not be applied.</summary>
    Blocked,
}

/// <summary>
/// One change to a profile. Document ops: replace (Anchor by Text), insert_after (Text after the
/// line holding Anchor), append (Text at the end). List ops on corePatterns, antiPatterns or
/// styleRules: add_rule, update_rule, remove_rule (by ID).
/// </summary>
public class VoiceProfileEdit
{
    public string Op { get; set; } = "";
    public string? List { get; set; }
    public string ID { get; set; } = "";
    public string? Anchor { get; set; }
    public string? Text { get; set; }
}

public class VoiceUpdateConflict
{
    /// <summary>The profile's words that the update contradicts.</summary>
    public string ExistingText { get; set; } = "";
    public string Reason { get; set; } = "";
}

/// <summary>
/// The agent's check of an update against the whole profile, with the edits that place it.
/// </summary>
public class VoiceUpdateReview
{
    public string? Model { get; set; }
    /// <summary>Set when the check could not be made; it then carries no verdict.</summary>
    public string? Error { get; set; }
    public VoiceUpdateVerdict Verdict { get; set; }
    public string Summary { get; set; } = "";
    public List<VoiceUpdateConflict> Conflicts { get; set; } = new();
    public List<VoiceProfileEdit> Edits { get; set; } = new();
}

public class VoiceAmendmentResult
{
    public string? Error { get; set; }
    public int NewVersion { get; set; }
}

/// <summary>
/// Applies a reviewed update to a profile, all its edits or none.
/// </summary>
public class VoiceProfileAmendmentCommands
{
    private readonly VoiceProfileRepository _repo;

    public VoiceProfileAmendmentCommands(VoiceProfileRepository repo) => _repo = repo;

    /// <summary>
    /// Applies the review's edits and saves them if the profile has not moved on meanwhile; the
    /// update is then logged with source "manual".
    /// </summary>
    public async Task<VoiceAmendmentResult> Apply(int profileId, string update, VoiceUpdateReview review)
    {
        var profile = await _repo.GetByIdAsync(profileId);
        if (profile == null) return new VoiceAmendmentResult { Error = "That voice profile no longer exists." };
        foreach (var edit in review.Edits)
        {
            var error = ApplyEdit(profile, edit);
            if (error != null) return new VoiceAmendmentResult { Error = "Not applied: " + error };
        }
        if (!await _repo.UpdateAsync(profile))
            return new VoiceAmendmentResult { Error = "Not applied: the profile changed since the check. Check the update again." };
        await _repo.LogUpdateAsync(profileId, "manual", review.Summary, update);
        return new VoiceAmendmentResult { NewVersion = profile.Version + 1 };
    }

    /// <summary>
    /// Changes the profile in memory; returns why an edit cannot be made, else null.
    /// </summary>
    public static string? ApplyEdit(VoiceProfileRecord profile, VoiceProfileEdit edit)
    {
        var text = edit.Text ?? "";
        switch (edit.Op)
        {
            case "append":
                profile.Content = profile.Content.TrimEnd() + "\n\n" + text;
                return null;
            case "replace":
            case "insert_after":
            {
                var at = string.IsNullOrEmpty(edit.Anchor) ? -1 : profile.Content.IndexOf(edit.Anchor, StringComparison.Ordinal);
                if (at < 0) return $"the profile no longer contains \"{edit.Anchor}\".";
                if (edit.Op == "replace")
                {
                    profile.Content = profile.Content[..at] + text + profile.Content[(at + edit.Anchor!.Length)..];
                    return null;
                }
                var lineEnd = profile.Content.IndexOf('\n', at + edit.Anchor!.Length);
                if (lineEnd < 0) lineEnd = profile.Content.Length;
                profile.Content = profile.Content[..lineEnd] + "\n" + text + profile.Content[lineEnd..];
                return null;
            }
            case "add_rule":
            case "update_rule":
            case "remove_rule":
                return EditList(profile, edit, text);
            default:
                return $"unknown edit \"{edit.Op}\".";
        }
    }

    private static string? EditList(VoiceProfileRecord profile, VoiceProfileEdit edit, string text)
    {
        var list = edit.List ?? "";
        if (!VoicePatternCatalog.RuleLists.Contains(list)) return $"unknown list \"{list}\".";
        var json = list switch { "corePatterns" => profile.CorePatterns, "antiPatterns" => profile.AntiPatterns, _ => profile.StyleRules };
        var items = string.IsNullOrWhiteSpace(json) ? new JsonArray() : JsonNode.Parse(json)!.AsArray();
        var existing = items.FirstOrDefault(i => (string?)i?["id"] == edit.ID);
        var field = list == "corePatterns" ? "description" : "rule";
        switch (edit.Op)
        {
            case "add_rule":
                if (existing != null) return $"{list} already has \"{edit.ID}\".";
                items.Add(list == "corePatterns"
                    ? new JsonObject { ["id"] = edit.ID, ["name"] = edit.ID, ["description"] = text }
                    : new JsonObject { ["id"] = edit.ID, ["rule"] = text });
                break;
            case "update_rule":
                if (existing == null) return $"{list} has no \"{edit.ID}\".";
                existing[field] = text;
                break;
            default:
                if (existing == null) return $"{list} has no \"{edit.ID}\".";
                items.Remove(existing);
                break;
        }
        var saved = items.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        if (list == "corePatterns") profile.CorePatterns = saved;
        else if (list == "antiPatterns") profile.AntiPatterns = saved;
        else profile.StyleRules = saved;
        return null;
    }
}

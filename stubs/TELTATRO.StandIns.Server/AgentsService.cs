// Stand-in for the agents (AI model) service: no model runs here. Each reply is worked out from
// what it is sent, the same for the same input. The README names the inputs that reach each branch.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TELTATRO.StandIns.Server;

public static partial class AgentsService
{
    public const string Model = "standin/voice-agent-1-0-20261201";

    private record Item(string? Id, string? Name, string? Description, string? Rule)
    {
        public string Text => Rule ?? Description ?? "";
    }
    private record Profile(string OwnerName, string Content, List<Item> CorePatterns, List<Item> AntiPatterns, List<Item> StyleRules);
    private record Use(string List, string ID, string Note);
    private record RewriteRequest(Profile Profile, string Text);
    private record CoachRequest(string? ConversationID, string Message, Profile Profile, string Original, string AIRewrite, string UserEdit, List<Use> Applied);
    private record ReviewRequest(Profile Profile, string Update);

    public static void Map(WebApplication app)
    {
        app.MapGet("/agents/model", () => new { model = Model });
        app.MapPost("/agents/voice/rewrite", (RewriteRequest r) => Rewrite(r.Profile, r.Text));
        app.MapPost("/agents/voice/coach", (CoachRequest r) => Coach(r));
        app.MapPost("/agents/voice/review", (ReviewRequest r) => Review(r.Profile, r.Update.Trim()));
    }

    /// <summary>
    /// Drops every quoted phrase of an anti-pattern, tidies each sentence, and reports the first
    /// core pattern and style rule, the first section, and a "postscript" pattern when the text has a P.S.
    /// </summary>
    private static object Rewrite(Profile p, string text)
    {
        var applied = new List<Use>();
        foreach (var anti in p.AntiPatterns)
            foreach (var phrase in Quoted(anti.Text).Where(q => text.Contains(q, StringComparison.OrdinalIgnoreCase)))
            {
                text = Regex.Replace(text, Regex.Escape(phrase) + @"[\s,.!]*", "", RegexOptions.IgnoreCase);
                applied.Add(new Use("antiPatterns", anti.Id ?? "", $"Removed \"{phrase}\""));
            }
        var paragraphs = Regex.Split(text.Trim(), @"\n\s*\n").Select(para =>
            string.Join(" ", Regex.Split(Regex.Replace(para, @"\s+", " ").Trim(), @"(?<=[.!?])\s+")
                .Where(s => s != "").Select(s => char.ToUpperInvariant(s[0]) + s[1..])));
        var rewrite = string.Join("\n\n", paragraphs.Where(x => x != ""));
        var sentences = Regex.Matches(rewrite, @"[.!?](\s|$)").Count;
        if (p.CorePatterns.FirstOrDefault() is { } core) applied.Add(new Use("corePatterns", core.Id ?? "", $"{sentences} sentences, one idea each"));
        if (p.StyleRules.FirstOrDefault() is { } style) applied.Add(new Use("styleRules", style.Id ?? "", "Applied to every sentence"));
        var heading = p.Content.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => Regex.IsMatch(l, @"^#{1,6}\s+\S"));
        if (heading != null) applied.Add(new Use("section", heading.TrimStart('#').Trim(), "Follows this section"));
        if (text.Contains("P.S.", StringComparison.OrdinalIgnoreCase)) applied.Add(new Use("corePatterns", "postscript", "Kept the P.S."));
        return new { rewrite, applied, model = Model };
    }

    /// <summary>
    /// A first message compares the edit with the rewrite word by word; a later one is only noted.
    /// The first applied pattern is "not_working" when the edit is longer than the rewrite.
    /// </summary>
    private static object Coach(CoachRequest r)
    {
        if (r.ConversationID != null)
            return new { conversationID = r.ConversationID, model = Model, text = $"Noted: \"{r.Message.Trim()}\". I'll keep that in mind for the next rewrite.", hasFeedback = false };

        var rewriteWords = Words(r.AIRewrite);
        var editWords = Words(r.UserEdit);
        var added = editWords.Except(rewriteWords).Distinct().ToList();
        var removed = rewriteWords.Except(editWords).Distinct().ToList();
        var longer = editWords.Count > rewriteWords.Count;
        var text = new StringBuilder("**What your edit changed**\n\n");
        text.Append($"- Added: {(added.Count == 0 ? "nothing" : "*" + string.Join(", ", added) + "*")}\n");
        text.Append($"- Removed: {(removed.Count == 0 ? "nothing" : "*" + string.Join(", ", removed) + "*")}\n\n");
        text.Append($"Your edit has {editWords.Count} words; the rewrite had {rewriteWords.Count}.");
        var feedback = r.Applied.Select((u, i) => new
        {
            list = u.List, id = u.ID,
            note = i == 0 && longer ? "Your edit added words back" : "Your edit kept this",
            verdict = i == 0 && longer ? "not_working" : "working",
        });
        var proposals = new List<string>();
        if (added.Count > 0) proposals.Add($"Always keep words like \"{string.Join(", ", added.Take(3))}\": they are part of my voice.");
        if (removed.Count > 0) proposals.Add($"Never use \"{removed[0]}\".");
        var id = "conv-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(r.Profile.OwnerName + "\n" + r.AIRewrite + "\n" + r.UserEdit)))[..12].ToLowerInvariant();
        return new { conversationID = id, model = Model, text = text.ToString(), hasFeedback = true, patternFeedback = feedback, proposedUpdates = proposals };
    }

    /// <summary>
    /// Blocked when it asks to delete the profile; a conflict when it says "always" where a rule
    /// says "never" (or the other way round) about two or more of the same words; else clean.
    /// The edit: "Never …"/"Avoid …" adds an anti-pattern, "Always …" a style rule,
    /// Replace "a" with "b" rewords, "Under Heading: text" adds to that section, anything else is
    /// appended.
    /// </summary>
    private static object Review(Profile p, string update)
    {
        if (update.Contains("delete the profile", StringComparison.OrdinalIgnoreCase))
            return new { model = Model, verdict = "Blocked", summary = "The update asks to throw the profile away rather than amend it." };

        var updateSaysNever = SaysNever(update);
        var conflicts = p.AntiPatterns.Concat(p.StyleRules).Concat(p.CorePatterns)
            .Where(rule => SaysNever(rule.Text) != updateSaysNever && Significant(rule.Text).Intersect(Significant(update)).Count() >= 2)
            .Select(rule => new { existingText = rule.Text, reason = $"The profile says the opposite of \"{update}\"." })
            .ToList();

        object edit;
        string summary;
        Match m;
        if ((m = ReplaceRegex().Match(update)).Success)
            (edit, summary) = (new { op = "replace", anchor = m.Groups[1].Value, text = m.Groups[2].Value }, $"Rewords \"{m.Groups[1].Value}\".");
        else if ((m = UnderRegex().Match(update)).Success && p.Content.Split('\n').FirstOrDefault(l => Regex.IsMatch(l.Trim(), @"^#{1,6}\s+" + Regex.Escape(m.Groups[1].Value.Trim()) + "$", RegexOptions.IgnoreCase)) is { } heading)
            (edit, summary) = (new { op = "insert_after", anchor = heading.Trim(), text = m.Groups[2].Value.Trim() }, $"Adds to the section {m.Groups[1].Value.Trim()}.");
        else if (updateSaysNever)
            (edit, summary) = (new { op = "add_rule", list = "antiPatterns", id = NextID("anti", p.AntiPatterns), text = update }, "Adds an anti-pattern.");
        else if (update.StartsWith("Always", StringComparison.OrdinalIgnoreCase))
            (edit, summary) = (new { op = "add_rule", list = "styleRules", id = NextID("style", p.StyleRules), text = update }, "Adds a style rule.");
        else
            (edit, summary) = (new { op = "append", text = update }, "Adds it at the end of the document.");

        if (conflicts.Count > 0)
            summary = $"It contradicts {conflicts.Count} rule{(conflicts.Count == 1 ? "" : "s")} of the profile. {summary}";
        return new { model = Model, verdict = conflicts.Count > 0 ? "Conflict" : "Clean", summary, conflicts, edits = new[] { edit } };
    }

    private static bool SaysNever(string text) => NeverRegex().IsMatch(text);

    private static string NextID(string prefix, List<Item> items)
    {
        var n = items.Count + 1;
        while (items.Any(i => i.Id == $"{prefix}_{n}")) n++;
        return $"{prefix}_{n}";
    }

    private static IEnumerable<string> Quoted(string text) => QuotedRegex().Matches(text).Select(m => m.Groups[1].Value).Where(q => q.Trim() != "");

    private static List<string> Words(string text) => WordRegex().Matches(text.ToLowerInvariant()).Select(m => m.Value).ToList();

    private static readonly HashSet<string> Plain = new() { "always", "never", "avoid", "don't", "with", "that", "this", "your", "from", "them", "they", "have", "will", "into", "about" };

    private static IEnumerable<string> Significant(string text) => Words(text).Where(w => w.Length >= 4 && !Plain.Contains(w)).Distinct();

    [GeneratedRegex(@"\b(never|avoid|don't|do not)\b", RegexOptions.IgnoreCase)]
    private static partial Regex NeverRegex();
    [GeneratedRegex("[\"“]([^\"”]+)[\"”]")]
    private static partial Regex QuotedRegex();
    [GeneratedRegex(@"[\p{L}\p{N}']+")]
    private static partial Regex WordRegex();
    [GeneratedRegex("^Replace \"(.+?)\" with \"(.+?)\"", RegexOptions.IgnoreCase)]
    private static partial Regex ReplaceRegex();
    [GeneratedRegex(@"^Under ([^:]+):\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex UnderRegex();
}

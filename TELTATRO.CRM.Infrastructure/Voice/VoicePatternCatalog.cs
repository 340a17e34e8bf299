using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Voice;

/// <summary>
/// A pattern, rule or section of a profile, as a chip shows it and links to it.
/// </summary>
public class VoicePatternRef
{
    /// <summary>
    /// corePatterns, antiPatterns, styleRules or section.
    /// </summary>
    public string List { get; set; } = "";
    /// <summary>
    /// The id of the row or block that shows it on the voice page.
    /// </summary>
    public string ElementID { get; set; } = "";
    public string Label { get; set; } = "";
    public string FullText { get; set; } = "";
}

/// <summary>
/// A pattern the agent says it used, with what it did there.
/// </summary>
public class VoicePatternUse
{
    public string List { get; set; } = "";
    public string ID { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>
/// Finds a profile's patterns, rules and sections, and names the page elements that show them.
/// </summary>
public static partial class VoicePatternCatalog
{
    public const string Section = "section";
    public static readonly string[] RuleLists = { "corePatterns", "antiPatterns", "styleRules" };
    private const string RulePrefix = "voice-rule-";
    private const string SectionPrefix = "voice-section-";

    /// <summary>
    /// The id of a rule's row on the Patterns tab, e.g. "voice-rule-styleRules-style_2".
    /// </summary>
    public static string RuleElementID(string list, string id) => $"{RulePrefix}{list}-{id}";

    /// <summary>
    /// The id of a document section's block, from its heading line; the second "## Tone" of a
    /// document is "voice-section-tone-2".
    /// </summary>
    public static string SectionElementID(string headingLine, int occurrence)
        => SectionPrefix + Slug(HeadingText(headingLine)) + (occurrence > 1 ? $"-{occurrence}" : "");

    public static bool IsSectionElementID(string s) => s.StartsWith(SectionPrefix, StringComparison.Ordinal);

    public static bool IsRuleElementID(string s) => s.StartsWith(RulePrefix, StringComparison.Ordinal);

    /// <summary>
    /// A markdown heading: one to six '#', a space, then text.
    /// </summary>
    public static bool IsHeadingLine(string trimmedLine) => HeadingRegex().IsMatch(trimmedLine);

    /// <summary>
    /// The pattern, rule or section the profile holds under that list and id; a section is named
    /// by its heading text. Null when the profile has none.
    /// </summary>
    public static VoicePatternRef? Resolve(VoiceProfileRecord profile, string list, string id)
    {
        if (list == Section) return ResolveSection(profile.Content, id);
        var json = list switch
        {
            "corePatterns" => profile.CorePatterns,
            "antiPatterns" => profile.AntiPatterns,
            "styleRules" => profile.StyleRules,
            _ => null,
        };
        var item = Items(json).FirstOrDefault(i => Text(i, "id") == id);
        if (item.ValueKind != JsonValueKind.Object) return null;
        if (list == "corePatterns")
        {
            var name = Text(item, "name");
            return new VoicePatternRef
            {
                List = list, ElementID = RuleElementID(list, id), Label = name == "" ? id : name,
                FullText = $"{name}: {Text(item, "description")}",
            };
        }
        var rule = Text(item, "rule");
        return new VoicePatternRef { List = list, ElementID = RuleElementID(list, id), Label = rule.Length > 40 ? rule[..40] + "…" : rule, FullText = rule };
    }

    /// <summary>
    /// The items of a list's JSON array; none when it is empty or not an array.
    /// </summary>
    public static List<JsonElement> Items(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new();
        try
        {
            var root = JsonSerializer.Deserialize<JsonElement>(json);
            return root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToList() : new();
        }
        catch (JsonException) { return new(); }
    }

    private static VoicePatternRef? ResolveSection(string content, string heading)
    {
        var lines = content.Split('\n');
        var counts = new Dictionary<string, int>();
        for (var i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].TrimEnd('\r').Trim();
            if (!IsHeadingLine(trimmed)) continue;
            counts[trimmed] = counts.GetValueOrDefault(trimmed) + 1;
            if (!string.Equals(HeadingText(trimmed), heading.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            var body = lines.Skip(i).TakeWhile((l, n) => n == 0 || !IsHeadingLine(l.Trim()));
            return new VoicePatternRef
            {
                List = Section, ElementID = SectionElementID(trimmed, counts[trimmed]), Label = HeadingText(trimmed),
                FullText = string.Join('\n', body).Trim(),
            };
        }
        return null;
    }

    private static string HeadingText(string headingLine) => headingLine.Trim().TrimStart('#').Trim();

    /// <summary>
    /// A string field of a list item; "" when it has none.
    /// </summary>
    internal static string Text(JsonElement item, string name)
        => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private static string Slug(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text.ToLowerInvariant())
            sb.Append(char.IsLetterOrDigit(c) ? c : '-');
        var slug = DashesRegex().Replace(sb.ToString(), "-").Trim('-');
        return slug == "" ? "section" : slug;
    }

    [GeneratedRegex(@"^#{1,6}\s+\S")]
    private static partial Regex HeadingRegex();

    [GeneratedRegex("-{2,}")]
    private static partial Regex DashesRegex();
}

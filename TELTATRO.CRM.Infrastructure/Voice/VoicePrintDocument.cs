/*
 * Renders a voice profile as one markdown document: a heading with the owner and version, the
 * trimmed profile text, then one section for each of the three JSON lists. It also derives a
 * matching download name, so the exported file and its heading stay in step.
 */
using System.Text;
using TELTATRO.CRM.Infrastructure.DataAccess;

namespace TELTATRO.CRM.Infrastructure.Voice;

/// <summary>
/// The whole voice as one markdown file, to paste into other chats.
/// </summary>
public static class VoicePrintDocument
{
    public static string Build(VoiceProfileRecord profile)
    {
        var sb = new StringBuilder();
        sb.Append($"# {profile.OwnerName}'s voice print (version {profile.Version})\n\n");
        sb.Append(profile.Content.Trim()).Append("\n\n");
        sb.Append("## Core patterns (do this)\n\n");
        // Core patterns show both their name and their description; the two rule sections below
        // show only each item's rule text.
        foreach (var p in VoicePatternCatalog.Items(profile.CorePatterns))
            sb.Append($"- **{VoicePatternCatalog.Text(p, "name")}**: {VoicePatternCatalog.Text(p, "description")}\n");
        AppendRules(sb, "Anti-patterns (never do this)", profile.AntiPatterns);
        AppendRules(sb, "Style rules", profile.StyleRules);
        return sb.ToString();
    }

    /// <summary>
    /// E.g. "jordan-voice-print-v7.md".
    /// </summary>
    public static string FileName(VoiceProfileRecord profile)
    {
        // Each character that isn't a letter or digit becomes a dash, runs are not collapsed, and
        // only the outer dashes are trimmed, so "Ana  M." gives "ana--m".
        var name = new string(profile.OwnerName.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        // A name with no letters or digits trims to "", so it falls back to
        // "voice-voice-print-v3.md".
        return $"{(name == "" ? "voice" : name)}-voice-print-v{profile.Version}.md";
    }

    private static void AppendRules(StringBuilder sb, string title, string? json)
    {
        sb.Append($"\n## {title}\n\n");
        foreach (var r in VoicePatternCatalog.Items(json))
            sb.Append($"- {VoicePatternCatalog.Text(r, "rule")}\n");
    }
}

using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.CRM.Infrastructure.Voice;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.CRM.UI.Components.Voice;

/// <summary>
/// Shared chip renderer for clickable voice-pattern references. Each chip opens the
/// pattern on the voice profile page in a new tab; a chip with a verdict is tinted by
/// it, a chip without one stays untinted.
/// </summary>
public partial class VoicePatternChips : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<VoicePatternChip> Chips { get; set; } = Array.Empty<VoicePatternChip>();
    [Parameter, EditorRequired] public string OwnerName { get; set; } = "";

    /// <summary>
    /// Both values are escaped, so a name with spaces or "&amp;" cannot break the query.
    /// </summary>
    private string Href(VoicePatternChip chip) =>
        $"voice?owner={Uri.EscapeDataString(OwnerName)}&focus={Uri.EscapeDataString(chip.Ref.ElementID)}";

    /// <summary>
    /// A null or unrecognized verdict gets the neutral outline.
    /// </summary>
    private static string ChipClass(VoicePatternChip chip) => chip.Verdict switch
    {
        "working" => "btn-outline-success",
        "not_working" => "btn-outline-danger",
        _ => "btn-outline-secondary"
    };

    private static string IconClass(VoicePatternChip chip)
    {
        // A verdict beats the pattern kind: a pattern the edit undid must not wear the
        // good-pattern star just because of its profile list.
        if (chip.Verdict == "working") return "oi-check";
        if (chip.Verdict == "not_working") return "oi-x";

        // "corePatterns" and any unrecognized list get the star.
        return chip.Ref.List switch
        {
            "antiPatterns" => "oi-ban",
            "styleRules" => "oi-brush",
            "section" => "oi-document",
            _ => "oi-star"
        };
    }

    private static string Tooltip(VoicePatternChip chip)
    {
        // Any other list, including "section", reads as a profile section.
        string kind = chip.Ref.List switch
        {
            "corePatterns" => "Core pattern",
            "antiPatterns" => "Anti-pattern",
            "styleRules" => "Style rule",
            _ => "Profile section"
        };

        string title = $"{kind}: {chip.Ref.FullText}";
        // The note line is added only when it has visible text.
        if (!string.IsNullOrWhiteSpace(chip.Note))
            title += $"\n\nHere: {chip.Note}";

        return title + "\n\nOpens in a new tab.";
    }
}

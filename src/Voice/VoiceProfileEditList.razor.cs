/*
 * Maps each profile edit to a readable label: fixed phrases for text edits, and for rule edits a
 * phrase naming the rule kind and its ID.
 */
using TELTATRO.CRM.Infrastructure.DataAccess;
using TELTATRO.CRM.Infrastructure.Voice;
using Microsoft.AspNetCore.Components;

namespace TELTATRO.CRM.UI.Components.Voice;

/// <summary>
/// Lists profile edits in readable form: the kind of change, the text it refers to,
/// and the new text.
/// </summary>
public partial class VoiceProfileEditList : ComponentBase
{
    [Parameter, EditorRequired] public IReadOnlyList<VoiceProfileEdit> Edits { get; set; } = Array.Empty<VoiceProfileEdit>();

    /// <summary>
    /// An unknown Op shows as its raw text. For example, Op "remove_rule" with List "styleRules"
    /// and ID "r2" gives "Removed style rule: r2".
    /// </summary>
    private static string Describe(VoiceProfileEdit edit) => edit.Op switch
    {
        "replace" => "Reworded in the profile",
        "insert_after" => "Added to the profile after",
        "append" => "Added at the end of the profile",
        "add_rule" => $"New {ListLabel(edit.List)}: {edit.ID}",
        "update_rule" => $"Changed {ListLabel(edit.List)}: {edit.ID}",
        "remove_rule" => $"Removed {ListLabel(edit.List)}: {edit.ID}",
        _ => edit.Op
    };

    /// <summary>
    /// Lower-casing makes the match case-insensitive. A null or unrecognized list falls back to
    /// "rule".
    /// </summary>
    private static string ListLabel(string list) => list?.ToLowerInvariant() switch
    {
        "corepatterns" => "core pattern",
        "antipatterns" => "anti-pattern",
        "stylerules" => "style rule",
        _ => "rule"
    };
}

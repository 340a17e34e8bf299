/*
 * Data holder for a voice pattern chip: verdict, pattern reference and note, the latter two
 * starting non-null.
 */
using TELTATRO.CRM.Infrastructure.Voice;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace TELTATRO.CRM.UI.Components.Voice;

public class VoicePatternChip
{
    public string Verdict { get; set; }
    public VoicePatternRef Ref { get; set; } = new();
    public string Note { get; set; } = "";
}

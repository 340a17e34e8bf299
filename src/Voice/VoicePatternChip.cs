using TELTATRO.CRM.Infrastructure.Voice;
using TELTATRO.CRM.UI.Components.Account;
using TELTATRO.CRUD.UI.Components.Base;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using NS.UI.Components.Indicators;
using NS.UI.DataAccess.Services;

namespace TELTATRO.CRM.UI.Components.Voice;

/// <summary>
/// Ref and Note start non-null, so a new chip can be read without null checks.
/// </summary>
public class VoicePatternChip
{
    public string Verdict { get; set; }
    public VoicePatternRef Ref { get; set; } = new();
    public string Note { get; set; } = "";
}

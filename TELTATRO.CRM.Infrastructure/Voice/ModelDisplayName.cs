using System.Globalization;
using System.Text.RegularExpressions;

namespace TELTATRO.CRM.Infrastructure.Voice;

/// <summary>
/// A short name for an AI model id, for a badge.
/// </summary>
public static partial class ModelDisplayName
{
    /// <summary>
    /// Drops the provider ("vendor/") and a trailing date, joins version digits and capitalizes the
    /// words: "vendor/voice-coach-2-1-20261201" reads "Voice Coach 2.1". Empty stays empty.
    /// </summary>
    public static string For(string? model)
    {
        if (string.IsNullOrWhiteSpace(model)) return "";
        var name = model.Trim();
        name = name[(name.LastIndexOf('/') + 1)..];
        name = DateSuffix().Replace(name, "");
        name = VersionDigits().Replace(name, "$1.$2");
        var words = name.Split(new[] { '-', '_', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.IsLetter(w[0]) ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(w) : w);
        var result = string.Join(' ', words);
        return result == "" ? model : result;
    }

    [GeneratedRegex(@"[-_]\d{8}$")]
    private static partial Regex DateSuffix();

    [GeneratedRegex(@"(?<=^|[-_])(\d+)[-_](\d+)(?=$|[-_])")]
    private static partial Regex VersionDigits();
}

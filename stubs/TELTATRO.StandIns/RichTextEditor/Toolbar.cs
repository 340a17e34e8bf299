// Stand-in for Syncfusion.Blazor's rich text editor toolbar (a paid library, not to be had): the
// toolbar's items as data; the plain editor draws no toolbar.
using Microsoft.AspNetCore.Components;

namespace Syncfusion.Blazor.RichTextEditor;

public class RichTextEditorToolbarSettings : ComponentBase
{
    [Parameter] public List<ToolbarItemModel> Items { get; set; } = new();
}

public class ToolbarItemModel
{
    public ToolbarCommand Command { get; set; }
    public string? Tooltip { get; set; }
}

public enum ToolbarCommand
{
    Bold, Italic, Underline, FontSize, FontColor, BackgroundColor, BulletFormatList, NumberFormatList,
    Separator, CreateLink, Image, CreateTable, ClearFormat, SourceCode,
}

// Stand-in for TELTATRO.Agents.Client (the maker's agents library, not to be had): renders the
// coach's markdown replies to HTML by handing on to Markdig, with raw HTML in the text escaped.
using Markdig;

namespace TELTATRO.Agents.Client;

public interface IChatMarkdownRenderer
{
    string ToHtml(string markdown);
}

public class ChatMarkdownRenderer : IChatMarkdownRenderer
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().DisableHtml().Build();

    public string ToHtml(string markdown) => Markdown.ToHtml(markdown ?? "", Pipeline);
}

// Stand-in for CommunityToolkit.WinUI.UI.Controls.MarkdownTextBlock (the Windows Community
// Toolkit's Markdown control), which is not served to this project. It keeps the same namespace,
// class name and Text property, and renders the Markdown through Markdig into WinUI text
// elements: paragraphs, headings, emphasis, lists, quotes, code and links.
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Block = Markdig.Syntax.Block;
using Inline = Markdig.Syntax.Inlines.Inline;

namespace CommunityToolkit.WinUI.UI.Controls;

public sealed class MarkdownTextBlock : ContentControl
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text),
        typeof(string),
        typeof(MarkdownTextBlock),
        new PropertyMetadata(string.Empty, (d, _) => ((MarkdownTextBlock)d).Render()));

    /// <summary>
    /// Only autolinks are enabled, so in this stub table syntax comes out as plain paragraph text;
    /// the toolkit control renders tables.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAutoLinks().Build();
    private static readonly FontFamily CodeFont = new("Consolas");
    private readonly RichTextBlock _text = new() { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };

    public MarkdownTextBlock()
    {
        Content = _text;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private void Render()
    {
        _text.Blocks.Clear();
        foreach (var block in Markdown.Parse(Text ?? string.Empty, Pipeline))
        {
            AddBlock(block, 0, null);
        }
    }

    /// <summary>
    /// Adds one Markdown block; indent grows with list and quote nesting, and prefix is the bullet
    /// or number put before a list item's first paragraph.
    /// </summary>
    private void AddBlock(Block block, double indent, string? prefix)
    {
        switch (block)
        {
            case HeadingBlock heading:
                var title = NewParagraph(indent);
                title.FontWeight = FontWeights.SemiBold;
                title.FontSize = Math.Max(14, 28 - (heading.Level * 3));
                AddInlines(title.Inlines, heading.Inline);
                _text.Blocks.Add(title);
                break;
            case CodeBlock code:
                var codeParagraph = NewParagraph(indent + 12);
                codeParagraph.FontFamily = CodeFont;
                codeParagraph.Inlines.Add(new Run { Text = code.Lines.ToString() });
                _text.Blocks.Add(codeParagraph);
                break;
            case LeafBlock leaf:
                var paragraph = NewParagraph(indent);
                if (prefix != null)
                {
                    paragraph.Inlines.Add(new Run { Text = prefix });
                }

                AddInlines(paragraph.Inlines, leaf.Inline);
                _text.Blocks.Add(paragraph);
                break;
            case ListBlock list:
                var number = int.TryParse(list.OrderedStart, out var start) ? start : 1;
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var marker = list.IsOrdered ? $"{number++}. " : "• ";
                    foreach (var child in item)
                    {
                        AddBlock(child, indent + 16, marker);
                        marker = null;
                    }
                }

                break;
            case ContainerBlock container:
                // Quotes and other containers are indented and rendered block by block.
                foreach (var child in container)
                {
                    AddBlock(child, indent + (container is QuoteBlock ? 16 : 0), null);
                }

                break;
        }
    }

    private static Paragraph NewParagraph(double indent) => new() { Margin = new Thickness(indent, 0, 0, 8) };

    private static void AddInlines(InlineCollection target, ContainerInline? inlines)
    {
        for (var inline = inlines?.FirstChild; inline != null; inline = inline.NextSibling)
        {
            target.Add(ToTextElement(inline));
        }
    }

    private static Microsoft.UI.Xaml.Documents.Inline ToTextElement(Inline inline)
    {
        switch (inline)
        {
            case LiteralInline literal:
                return new Run { Text = literal.Content.ToString() };
            case CodeInline code:
                return new Run { Text = code.Content, FontFamily = CodeFont };
            case LineBreakInline lineBreak:
                return lineBreak.IsHard ? new LineBreak() : new Run { Text = " " };
            case AutolinkInline autolink:
                return NewHyperlink(autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url, autolink.Url);
            // An image link becomes a hyperlink that shows its alt text in this stub, whereas the
            // toolkit control shows the image.
            case LinkInline link:
                var hyperlink = NewHyperlink(link.GetDynamicUrl?.Invoke() ?? link.Url, null);
                AddInlines(hyperlink.Inlines, link);
                return hyperlink;
            case EmphasisInline emphasis:
                Span span = emphasis.DelimiterCount >= 2 ? new Bold() : new Italic();
                AddInlines(span.Inlines, emphasis);
                return span;
            case ContainerInline container:
                var group = new Span();
                AddInlines(group.Inlines, container);
                return group;
            case HtmlInline html:
                return new Run { Text = html.Tag };
            case HtmlEntityInline entity:
                return new Run { Text = entity.Transcoded.ToString() };
            default:
                return new Run { Text = inline.ToString() };
        }
    }

    /// <summary>
    /// A link whose address is not absolute is shown as plain link text that goes nowhere.
    /// </summary>
    private static Hyperlink NewHyperlink(string? url, string? text)
    {
        var hyperlink = new Hyperlink();
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // In this stub a click navigates through NavigateUri; the toolkit control raises its
            // LinkClicked event instead and leaves opening the link to the handler.
            hyperlink.NavigateUri = uri;
        }

        if (text != null)
        {
            hyperlink.Inlines.Add(new Run { Text = text });
        }

        return hyperlink;
    }
}

// Stand-in for the HTMLConverter library, which no package registry serves: only the member that
// StreamOverlay's AboutDialog uses. It converts the common HTML elements (paragraphs and divs,
// headings, bold, italic, underline, links, line breaks and lists) into WPF flow content XAML; the
// HTML is parsed by the served package HtmlAgilityPack.
using System;
using System.Linq;
using System.Xml.Linq;
using HtmlAgilityPack;

namespace HTMLConverter
{
    public static class HtmlToXamlConverter
    {
        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        private static readonly string[] BlockElements = { "html", "body", "div", "p", "h1", "h2", "h3", "h4", "h5", "h6", "ul", "ol", "section", "article", "header", "footer", "blockquote" };

        private static readonly string[] SkippedElements = { "head", "title", "script", "style" };

        /// <summary>
        /// Converts HTML into the XAML of a FlowDocument, or of a Section when asFlowDocument is
        /// false.
        /// </summary>
        public static string ConvertHtmlToXaml(string htmlString, bool asFlowDocument)
        {
            HtmlDocument html = new HtmlDocument();
            html.LoadHtml(htmlString);
            XElement root = new XElement(Xaml + (asFlowDocument ? "FlowDocument" : "Section"));
            AddBlocks(root, html.DocumentNode);
            return root.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Adds the children of node as blocks; consecutive inline content shares one paragraph.
        /// </summary>
        private static void AddBlocks(XElement container, HtmlNode node)
        {
            XElement paragraph = null;
            foreach (HtmlNode child in node.ChildNodes)
            {
                if (BlockElements.Contains(child.Name))
                {
                    paragraph = null;
                    container.Add(ConvertBlock(child));
                }
                else if (paragraph != null || !(child is HtmlTextNode) || !string.IsNullOrWhiteSpace(child.InnerText))
                {
                    XElement inline = ConvertInline(child);
                    if (inline == null)
                    {
                        continue;
                    }
                    if (paragraph == null)
                    {
                        paragraph = new XElement(Xaml + "Paragraph");
                        container.Add(paragraph);
                    }
                    paragraph.Add(inline);
                }
            }
        }

        private static XElement ConvertBlock(HtmlNode node)
        {
            XElement block;
            switch (node.Name)
            {
                case "ul":
                case "ol":
                    block = new XElement(Xaml + "List", new XAttribute("MarkerStyle", node.Name == "ol" ? "Decimal" : "Disc"));
                    foreach (HtmlNode item in node.ChildNodes.Where(n => n.Name == "li"))
                    {
                        XElement listItem = new XElement(Xaml + "ListItem");
                        AddBlocks(listItem, item);
                        block.Add(listItem);
                    }
                    return block;
                case "p":
                    block = new XElement(Xaml + "Paragraph");
                    AddInlines(block, node);
                    return block;
                case "h1":
                case "h2":
                case "h3":
                case "h4":
                case "h5":
                case "h6":
                    // h1 is twice the size of the dialog's 12 point text, each lower level 2 points less.
                    int level = node.Name[1] - '0';
                    block = new XElement(Xaml + "Paragraph", new XAttribute("FontWeight", "Bold"), new XAttribute("FontSize", 24 - (level - 1) * 2));
                    AddInlines(block, node);
                    return block;
                default:
                    block = new XElement(Xaml + "Section");
                    AddBlocks(block, node);
                    return block;
            }
        }

        private static void AddInlines(XElement container, HtmlNode node)
        {
            foreach (HtmlNode child in node.ChildNodes)
            {
                container.Add(ConvertInline(child));
            }
        }

        /// <summary>
        /// Converts an inline node; null for comments and skipped elements. A block element found
        /// among inlines keeps its text as a Span.
        /// </summary>
        private static XElement ConvertInline(HtmlNode node)
        {
            if (node is HtmlTextNode)
            {
                return new XElement(Xaml + "Run", HtmlEntity.DeEntitize(node.InnerText));
            }
            if (node.NodeType != HtmlNodeType.Element || SkippedElements.Contains(node.Name))
            {
                return null;
            }
            XElement inline;
            switch (node.Name)
            {
                case "br":
                    return new XElement(Xaml + "LineBreak");
                case "b":
                case "strong":
                    inline = new XElement(Xaml + "Bold");
                    break;
                case "i":
                case "em":
                    inline = new XElement(Xaml + "Italic");
                    break;
                case "u":
                    inline = new XElement(Xaml + "Underline");
                    break;
                case "a":
                    inline = new XElement(Xaml + "Hyperlink");
                    string href = HtmlEntity.DeEntitize(node.GetAttributeValue("href", null));
                    if (href != null && Uri.IsWellFormedUriString(href, UriKind.RelativeOrAbsolute))
                    {
                        inline.Add(new XAttribute("NavigateUri", href));
                    }
                    break;
                default:
                    inline = new XElement(Xaml + "Span");
                    break;
            }
            AddInlines(inline, node);
            return inline;
        }
    }
}

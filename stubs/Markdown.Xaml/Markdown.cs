// Stand-in for the Markdown.Xaml library, which no package registry serves: only the members that
// StreamOverlay's AboutDialog uses. The Markdown itself is turned into a FlowDocument by the served
// package Markdig.Wpf.
using System.Windows;
using System.Windows.Documents;

namespace Markdown.Xaml
{
    public class Markdown
    {
        /// <summary>
        /// Style given to every document that Transform makes.
        /// </summary>
        public Style DocumentStyle { get; set; }

        public FlowDocument Transform(string text)
        {
            FlowDocument document = Markdig.Wpf.Markdown.ToFlowDocument(text);
            document.Style = this.DocumentStyle;
            return document;
        }
    }
}

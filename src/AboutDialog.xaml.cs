using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using HTMLConverter;
using LibStreamOverlay.Plugins;
using LibStreamOverlay.PluginInterface;

namespace StreamOverlay
{
    public partial class AboutDialog : Window
    {
        public LibStreamOverlay.Plugins.Plugin Plugin { get; set; }

        public AboutDialog(LibStreamOverlay.Plugins.Plugin plug)
        {
            // Plugin and DataContext are set before InitializeComponent so XAML bindings against
            // Plugin resolve when the markup loads.
            Plugin = plug;
            DataContext = this;
            InitializeComponent();
            // Description Page
            FlowDocument doc = new FlowDocument();
            //Description
            if (!String.IsNullOrEmpty(Plugin.PluginAttribute.Description))
            {
                Paragraph description = new Paragraph();
                Run descrun = new Run() { Text = Plugin.PluginAttribute.Description };
                description.Inlines.Add(descrun);
                doc.Blocks.Add(description);
            }
            //Authors
            if (Plugin.Authors.Any())
            {
                Paragraph authors = new Paragraph();
                bool first = true;
                foreach (AuthorAttribute a in Plugin.Authors)
                {
                    // All authors share one paragraph; the first starts with "By " and each later
                    // one starts on a new line with "and ".
                    Run authorsrun = new Run() { Text = first ? "By " : "\nand " };
                    authors.Inlines.Add(authorsrun);
                    first = false;
                    // namefound tracks whether this author already has output, so the "-  "
                    // separator lines go only between an author's items, never before the first.
                    bool namefound = false;
                    if (!string.IsNullOrEmpty(a.Name))
                    {
                        authorsrun = new Run() { Text = a.Name };
                        authors.Inlines.Add(authorsrun);
                        namefound = true;
                    }
                    if (!string.IsNullOrEmpty(a.Email))
                    {
                        if (namefound)
                        {
                            authorsrun = new Run() { Text = "\n-  " };
                            authors.Inlines.Add(authorsrun);
                        }
                        // NavigateUri is built from the raw address, so an Email value that is not
                        // a valid URI makes the Uri constructor throw and the dialog fails to open.
                        Hyperlink href = new Hyperlink(new Run() { Text = a.Email }) { NavigateUri = new Uri("mailto:" + a.Email) };
                        // The handler hands the link's URI to the shell and marks the event
                        // handled.
                        href.RequestNavigate += (_, e) =>
                        {
                            Process.Start(e.Uri.AbsoluteUri);
                            e.Handled = true;
                        };
                        authors.Inlines.Add(href);
                        // Set so a following webpage link gets a separator even when the author
                        // has no name.
                        namefound = true;
                    }
                    if (!string.IsNullOrEmpty(a.Webpage))
                    {
                        if (namefound)
                        {
                            authorsrun = new Run() { Text = "\n-  " };
                            authors.Inlines.Add(authorsrun);
                        }
                        // UriBuilder accepts a bare host such as "example.org" and supplies the
                        // http scheme, so Webpage values need not include one.
                        Hyperlink href = new Hyperlink(new Run() { Text = a.Webpage }) { NavigateUri = new UriBuilder(a.Webpage).Uri };
                        href.RequestNavigate += (_, e) =>
                        {
                            Process.Start(e.Uri.AbsoluteUri);
                            e.Handled = true;
                        };
                        authors.Inlines.Add(href);
                    }
                }
                doc.Blocks.Add(authors);
            }
            // Copyright
            FileVersionInfo verinfo = FileVersionInfo.GetVersionInfo(Plugin.Assembly.Location);
            if (!String.IsNullOrEmpty(verinfo.LegalCopyright))
            {
                Paragraph copyright = new Paragraph();
                Run copyrightrun = new Run() { Text = verinfo.LegalCopyright };
                copyright.Inlines.Add(copyrightrun);
                doc.Blocks.Add(copyright);
            }
            // A zero Thickness removes the FlowDocument's default page padding so only the viewer
            // margin spaces the text.
            doc.Style = Resources["DocumentStyle"] as Style;
            doc.PagePadding = new Thickness();
            Description.Content = new FlowDocumentScrollViewer { Document = doc, Margin = new Thickness(5, 20, 5, 15), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            if (Plugin.InfoPages != null)
            {
                foreach (InfoAttribute info in Plugin.InfoPages)
                {
                    TabItem page = new TabItem() { Header = info.Name };
                    page.Background = null;
                    page.BorderBrush = null;
                    FlowDocument doc2 = null;
                    InfoAttribute.FileType type = info.Type;
                    // For Auto, the text after the last dot in Source decides: "notes.MD" gives
                    // "md" and Markdown, "page.htm" gives HTML, and a name without a dot such as
                    // "README" is taken whole and falls to Plaintext.
                    if (type == InfoAttribute.FileType.Auto)
                        switch (info.Source.Split('.').Last().ToLower())
                        {
                            case "md":
                                type = InfoAttribute.FileType.Markdown;
                                break;
                            case "htm":
                            case "html":
                                type = InfoAttribute.FileType.HTML;
                                break;
                            default:
                                type = InfoAttribute.FileType.Plaintext;
                                break;
                        }
                    // A null result means the resource could not be read; the error goes to the
                    // front of the shared log so entries read newest first, and continue skips
                    // adding a tab for this page.
                    string source = Plugin.GetResource(info);
                    if (source == null)
                    {
                        MainWindow.LogEntries.Insert(0, new LogEntry {
                            DateTime = DateTime.Now,
                            Level = LogLevel.Error,
                            Message = $"Failed to load info page {info.Name}",
                            Plugin = Plugin.PluginAttribute
                        });
                        continue;
                    }
                    switch (type)
                    {
                        case InfoAttribute.FileType.Plaintext:
                            doc2 = new FlowDocument();
                            // Splitting on '\n' and trimming also strips the '\r' of CRLF text;
                            // blank lines are dropped and every other line becomes its own
                            // paragraph, so "a\r\n\r\nb" yields two paragraphs.
                            foreach (string txt in source.Split('\n'))
                            {
                                if (!String.IsNullOrWhiteSpace(txt))
                                {
                                    Paragraph par = new Paragraph();
                                    Run txtrun = new Run(txt.Trim());
                                    par.Inlines.Add(txtrun);
                                    doc2.Blocks.Add(par);
                                }
                            }
                            break;
                        case InfoAttribute.FileType.Markdown:
                            // The Markdown converter is a shared instance declared in the window's
                            // resources.
                            doc2 = (Resources["Markdown"] as Markdown.Xaml.Markdown).Transform(source);
                            break;
                        case InfoAttribute.FileType.HTML:
                            // HTML is first converted to a XAML string, which is then parsed into
                            // the FlowDocument shown in the tab.
                            doc2 = XamlReader.Parse(HtmlToXamlConverter.ConvertHtmlToXaml(source, true)) as FlowDocument;
                            break;
                    }
                    page.Content = new FlowDocumentScrollViewer { Document = doc2, Margin = new Thickness(5, 20, 5, 15), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                    infoPages.Items.Add(page);
                }
            }
        }
        private void button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

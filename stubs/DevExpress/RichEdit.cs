// Stand-in for DevExpress RichEdit (not served here): RTF to HTML through the RtfPipe package, mail merge of
// MERGEFIELDs with the first record of the data source, and HTML to plain text and RTF.
using System.Collections;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DevExpress.XtraRichEdit.API.Native;
using DevExpress.XtraRichEdit.Export;
using DevExpress.XtraRichEdit.Export.Html;

namespace DevExpress.XtraRichEdit
{
    public enum DocumentFormat
    {
        Rtf,
        Html
    }

    public class BeforeExportEventArgs(DocumentFormat documentFormat, object options) : EventArgs
    {
        public DocumentFormat DocumentFormat { get; } = documentFormat;
        public object Options { get; } = options;
    }

    public class RichEditDocumentServer : IDisposable
    {
        private static readonly Regex MergeField = new(@"MERGEFIELD\s+""?(?<name>[\w.]+)", RegexOptions.Compiled);
        private string? _html;
        private string _rtf = "";

        static RichEditDocumentServer() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public Document Document { get; } = new();

        public event EventHandler<BeforeExportEventArgs>? BeforeExport;

        public string RtfText
        {
            get => _rtf;
            set { _rtf = value; _html = null; }
        }

        public string HtmlText
        {
            get => _html ?? (string.IsNullOrEmpty(_rtf) ? "" : RtfPipe.Rtf.ToHtml(_rtf));
            // Setting HTML stores only its plain text in the RTF, so bold, links, tables and other
            // formatting are lost, whereas DevExpress imports the HTML formatting; the getter
            // still returns the HTML exactly as it was set.
            set
            {
                _html = value;
                _rtf = @"{\rtf1\ansi\deff0 " + Escape(PlainText(value)) + "}";
            }
        }

        public string Text => PlainText(HtmlText);

        public void LoadDocument(byte[] document) => RtfText = Encoding.Latin1.GetString(document);

        /// <summary>Fills each MERGEFIELD's result with the member of that name of the first record and writes the document.</summary>
        public void MailMerge(MailMergeOptions options, Stream output, DocumentFormat format)
        {
            // Only the first record is merged in this stub, whereas DevExpress mail merge repeats
            // the document for each record of the data source.
            var record = (options.DataSource as IEnumerable)?.Cast<object>().FirstOrDefault();
            var merged = new StringBuilder();
            int position = 0;
            foreach (Match field in MergeField.Matches(_rtf))
            {
                int result = _rtf.IndexOf(@"\fldrslt", field.Index, StringComparison.Ordinal);
                if (field.Index < position || result < 0) continue;
                int start = result + @"\fldrslt".Length, end = start;
                for (int depth = 1; end < _rtf.Length; end++)
                {
                    if (_rtf[end] == '\\') end++;
                    else if (_rtf[end] == '{') depth++;
                    else if (_rtf[end] == '}' && --depth == 0) break;
                }
                var value = field.Groups["name"].Value.Split('.').Aggregate(record, (o, name) => o?.GetType().GetProperty(name)?.GetValue(o));
                merged.Append(_rtf, position, start - position).Append(' ').Append(Escape(Convert.ToString(value, CultureInfo.CurrentCulture) ?? ""));
                position = end;
            }
            merged.Append(_rtf, position, _rtf.Length - position);

            string text = merged.ToString();
            if (format == DocumentFormat.Html)
            {
                // Of these options, only ExportRootTag is read here; UseHtml5, EmbedImages and the
                // other settings a BeforeExport handler changes have no effect, unlike in
                // DevExpress.
                var exporterOptions = new HtmlDocumentExporterOptions();
                BeforeExport?.Invoke(this, new BeforeExportEventArgs(format, exporterOptions));
                text = RtfPipe.Rtf.ToHtml(text);
                text = exporterOptions.ExportRootTag == ExportRootTag.Body ? $"<body>{text}</body>" : $"<html><body>{text}</body></html>";
            }
            using var writer = new StreamWriter(output, new UTF8Encoding(false), leaveOpen: true);
            writer.Write(text);
        }

        private static string PlainText(string html)
        {
            var text = Regex.Replace(html, @"<(script|style)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</(p|div|li|tr|h\d)>", Environment.NewLine, RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "")).Trim();
        }

        private static string Escape(string text)
        {
            var rtf = new StringBuilder();
            foreach (var c in text.Replace("\r\n", "\n"))
                rtf.Append(c switch
                {
                    '\\' or '{' or '}' => "\\" + c,
                    '\n' => @"\par ",
                    > (char)127 => $@"\u{(short)c}?",
                    _ => c.ToString()
                });
            return rtf.ToString();
        }

        public void Dispose()
        {
        }
    }
}

namespace DevExpress.XtraRichEdit.API.Native
{
    public class Document
    {
        public MailMergeOptions CreateMailMergeOptions() => new();
    }

    public class MailMergeOptions
    {
        public object? DataSource { get; set; }
    }
}

namespace DevExpress.XtraRichEdit.Export
{
    public class HtmlDocumentExporterOptions
    {
        public bool UseHtml5 { get; set; }
        public bool KeepExternalImageSize { get; set; }
        public bool EmbedImages { get; set; }
        public CssPropertiesExportType CssPropertiesExportType { get; set; }
        public ExportRootTag ExportRootTag { get; set; }
    }
}

namespace DevExpress.XtraRichEdit.Export.Html
{
    public enum CssPropertiesExportType
    {
        Style,
        Inline
    }

    public enum ExportRootTag
    {
        Html,
        Body
    }
}

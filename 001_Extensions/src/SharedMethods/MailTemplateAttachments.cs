/*
 * Replaces the ##Anlagen## placeholder in a mail body with a heading and a list of attachment
 * names, each followed by a type label and a readable size where these can be derived. The entry
 * point turns a file-name-to-bytes dictionary into AttachmentItem values, detects whether the body
 * looks like HTML, and hands off to either the line-based plain-text replacement or the
 * HtmlAgilityPack-based replacement. In HTML the list becomes a new ul element inserted after the
 * placeholder's block container, taking that container's and the text parent's style and class
 * attributes. Both paths use the same type-label and size helpers, so one attachment gets the same
 * metadata in either format.
 */
namespace TalleLix.Jobs {
        using HtmlAgilityPack;
        using System;
        using System.Collections.Generic;
        using System.Globalization;
        using System.IO;
        using System.Linq;
        using System.Text.RegularExpressions;

        /// <summary>
        /// Dynamische ##Anlagen##-Liste mit optionaler Formatierungserhaltung.
        /// Unterstützt Plain-Text-Vorlagen und HTML-Vorlagen (inkl. HTML-Parsing,
        /// Block-Ancestor-Ersetzung, Inline-Style- & Class-Übernahme).
        /// </summary>
        public static class MailTemplateAttachments {
            // Erkennt eine ganze Zeile mit ##Anlagen## im Plain-Text (inkl. evtl. umgebender Spaces/Tabs)
            private static readonly Regex AnlagenLinePlain =
                new Regex(@"^[ \t]*##Anlagen##[ \t]*\r?$",
                          RegexOptions.Multiline | RegexOptions.CultureInvariant | RegexOptions.Compiled);

            /// <summary>
            /// Ersetzt im Plain-Text oder im HTML-Body den Platzhalter ##Anlagen## durch
            /// die Liste aller Attachments (anhand des Dictionary-Keys). Formatierung (Styles/Classes) bleibt erhalten.
            /// </summary>
            /// <param name="template">Inhalt (Text oder HTML).</param>
            /// <param name="attachmentsDict">Die Attachments (Dateiname -> Inhalt).</param>
            /// <param name="heading">Überschrift, Standard "Anlagen".</param>
            /// <param name="culture">Zahlenformat (Standard: de-DE).</param>
            public static string ReplaceAnlagenPlaceholderAuto(
                string template,
                IDictionary<string, byte[]> attachmentsDict,
                string heading = "Anlagen",
                System.IFormatProvider culture = null) {

                // Each key is reduced to its file-name part and each value's byte length becomes
                // the size, so a null value gives no size; the URL is always null here, so neither
                // path will render links; a null dictionary yields an empty sequence.
                IEnumerable<AttachmentItem> attachments =
                    attachmentsDict?.Select(kvp =>
                        new AttachmentItem(
                            System.IO.Path.GetFileName(kvp.Key ?? string.Empty), // nur der Key
                            null,
                            kvp.Value?.LongLength // Größe aus dem Value
                        )
                    ) ?? Array.Empty<AttachmentItem>();

                // A body without one of the listed tag names is treated as plain text, even if it
                // contains other markup.
                return IsProbablyHtml(template)
                    ? ReplaceAnlagenPlaceholderPreserveFormatting(template, attachments, heading, culture)
                    : ReplaceAnlagenPlaceholderPlain(template, attachments, heading, culture);
            }


            /// <summary>
            /// Plain-Text-Version der Ersetzung mit zeilenbasierter Formatierung.
            /// </summary>
            private static string ReplaceAnlagenPlaceholderPlain(
                string text,
                IEnumerable<AttachmentItem> attachments,
                string heading,
                IFormatProvider culture) {
                // With de-DE the decimal separator is a comma, so sizes read like "1,5 KB".
                culture ??= System.Globalization.CultureInfo.GetCultureInfo("de-DE");

                // defensiv: nie null
                var list = attachments?.ToList() ?? new List<AttachmentItem>();

                // Ohne Attachments: Zeile komplett entfernen
                if (list.Count == 0) {
                    // In Multiline mode $ matches before the \n, so the line's text and any \r go
                    // but the line break itself stays.
                    text = AnlagenLinePlain.Replace(text, string.Empty); // ganze Zeile weg
                    // Catches placeholders that share a line with other text and so were not
                    // matched by the whole-line pattern.
                    return text.Replace("##Anlagen##", string.Empty, StringComparison.Ordinal); // Fallback
                }

                var block = BuildPlainTextAnlagenList(list, heading, culture);

                // The placeholder is embedded in other text, so the multi-line block is spliced in
                // at that spot.
                if (!AnlagenLinePlain.IsMatch(text)) {
                    return text.Replace("##Anlagen##", block, StringComparison.Ordinal);
                }

                // The whole matching line, including a trailing \r, is swapped for the block plus
                // a newline.
                return AnlagenLinePlain.Replace(text, block + Environment.NewLine);
            }

            /// <summary>
            /// Erstellt die Plain-Text-Liste der Attachments mit Links, falls verfügbar.
            /// </summary>
            private static string BuildPlainTextAnlagenList(IList<AttachmentItem> items, string heading, IFormatProvider culture) {
                var lines = new List<string> { heading + ":" };
                foreach (var a in items) {
                    string type = InferTypeLabel(a);
                    string size = a.SizeBytes.HasValue ? FormatSize(a.SizeBytes.Value, culture) : null;
                    // Example: "Vertrag.pdf" with 1536 bytes gives type "PDF" and size "1,5 KB",
                    // so meta is " (PDF, 1,5 KB)"; with neither part it is empty.
                    string meta = type is null && size is null
                        ? ""
                        : type is null
                            ? $" ({size})"
                            : size is null
                                ? $" ({type})"
                                : $" ({type}, {size})";

                    // Plain-Text kennt keine href -> nur Text (optional: URL in spitzen Klammern)
                    var urlSuffix = a.Url is string u && !string.IsNullOrWhiteSpace(u) ? " <" + u + ">" : "";

                    // Produces e.g. "    • Vertrag.pdf (PDF, 1,5 KB)".
                    lines.Add("    • " + a.DisplayName + meta + urlSuffix);
                }
                return string.Join(Environment.NewLine, lines);
            }

            /// <summary>
            /// Combines existing and new class tokens as a case-insensitive set, so a class
            /// differing only in case is kept once.
            /// </summary>
            private static void MergeClasses(HtmlNode to, params string[] classSpecs) {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // bestehende Classes vorhanden?
                var existing = to.GetAttributeValue("class", null);
                if (!string.IsNullOrWhiteSpace(existing))
                    foreach (var c in existing.Split(' ', StringSplitOptions.RemoveEmptyEntries)) set.Add(c);

                // neue einmischen (token weise splitten!)
                foreach (var spec in classSpecs) {
                    if (string.IsNullOrWhiteSpace(spec)) continue;
                    foreach (var c in spec.Split(' ', StringSplitOptions.RemoveEmptyEntries)) set.Add(c);
                }

                // The attribute is only written when at least one token exists, so an element
                // without classes stays without a class attribute.
                if (set.Count > 0)
                    to.SetAttributeValue("class", string.Join(" ", set));
            }

            /// <summary>
            /// The style is overwritten, not merged, so when this is called twice on one target the
            /// later source's style wins; classes, in contrast, accumulate.
            /// </summary>
            private static void CopyInlineFormattingAndClasses(HtmlNode from, HtmlNode to) {
                var style = from.GetAttributeValue("style", null);
                if (!string.IsNullOrWhiteSpace(style))
                    to.SetAttributeValue("style", style);

                var cls = from.GetAttributeValue("class", null);
                if (!string.IsNullOrWhiteSpace(cls))
                    MergeClasses(to, cls);
            }


            /// <summary>
            /// HTML-optimierte Ersetzung: kopiert Styles und Klassen aus dem Ursprung in die Liste.
            /// </summary>
            public static string ReplaceAnlagenPlaceholderPreserveFormatting(
                string html,
                IEnumerable<AttachmentItem> attachments,
                string heading = "Anlagen",
                IFormatProvider culture = null) {
                culture ??= CultureInfo.GetCultureInfo("de-DE");
                // Without the placeholder the input is returned unchanged and never re-serialized
                // by the parser.
                if (string.IsNullOrEmpty(html) || !html.Contains("##Anlagen##", StringComparison.Ordinal))
                    return html;

                // These options let the parser close open tags and repair nesting, so the returned
                // markup may differ from the input beyond the replacement.
                var doc = new HtmlDocument { OptionAutoCloseOnEnd = true, OptionFixNestedTags = true };
                doc.LoadHtml(html);

                // Textknoten mit dem Platzhalter finden
                var textNodes = doc.DocumentNode.SelectNodes("//text()[contains(., '##Anlagen##')]");
                // SelectNodes returns null rather than an empty collection when nothing matches.
                if (textNodes == null) return html;

                // defensiv
                var items = attachments?.ToList() ?? new List<AttachmentItem>();

                // The matches are copied to a list first because the loop inserts and removes
                // nodes in the same tree.
                foreach (var textNode in textNodes.ToList()) {
                    var textParent = textNode.ParentNode;
                    // Prefers the nearest block element from the text's parent upward; failing
                    // that, uses the parent when it sits at least two levels below the document
                    // root, otherwise the text node itself.
                    var container = FindBlockAncestor(textParent) ?? (textParent.ParentNode?.ParentNode != null ? textParent.ParentNode : textNode);

                    // With no attachments only the placeholder is removed, and then the parent and
                    // container are dropped if they end up empty.
                    if (items.Count == 0) {
                        // Platzhalter entfernen
                        textNode.InnerHtml = textNode.InnerHtml.Replace("##Anlagen##", "");
                        CleanIfEmpty(textParent);
                        CleanIfEmpty(container);
                        continue;
                    }

                    // Überschrift direkt in dem TextNode
                    textNode.InnerHtml = textNode.InnerHtml.Replace("##Anlagen##", heading + ":");

                    var ul = doc.CreateElement("ul");
                    // Stil + Klassen übernehmen
                    CopyInlineFormattingAndClasses(container, ul);
                    CopyInlineFormattingAndClasses(textParent, ul);

                    foreach (var item in items) {
                        var li = doc.CreateElement("li");
                        // Each item takes the text parent's style and classes so entries look like
                        // the placeholder's text.
                        CopyInlineFormattingAndClasses(textParent, li);

                        // A link is only created when a URL is present; otherwise the name is
                        // plain text.
                        if (!string.IsNullOrWhiteSpace(item.Url)) {
                            var a = doc.CreateElement("a");
                            a.SetAttributeValue("href", item.Url);
                            a.AppendChild(doc.CreateTextNode(item.DisplayName));
                            li.AppendChild(a);
                        }
                        else {
                            li.AppendChild(doc.CreateTextNode(item.DisplayName));
                        }

                        // BuildMeta already includes the leading space, so name and meta need no
                        // separator here.
                        var extra = BuildMeta(item, culture);
                        if (!string.IsNullOrEmpty(extra)) {
                            li.AppendChild(doc.CreateTextNode(extra));
                        }

                        ul.AppendChild(li);
                    }
                    // Block einfügen
                    container.ParentNode.InsertAfter(ul, container);
                }

                // The whole document is serialized, so every placeholder occurrence has been
                // handled at this point.
                return doc.DocumentNode.OuterHtml;
            }

            // ===== Helfer =====

            /// <summary>
            /// Einfache HTML-Detection.
            /// </summary>
            private static bool IsProbablyHtml(string s) {
                // Empty or whitespace-only input counts as plain text.
                if (string.IsNullOrWhiteSpace(s)) return false;
                return Regex.IsMatch(
                    s,
                    @"<\s*(html|body|head|div|p|span|table|tr|td|ul|ol|li|h[1-6]|br|img)\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            /// <summary>
            /// Finde den ersten Block-Vorfahr (p/div/li/td/....)
            /// </summary>
            private static HtmlNode FindBlockAncestor(HtmlNode node) {
                // Body is in the set, so for content inside body the search normally ends there at
                // the latest.
                var blocks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                "p","div","li","td","th","section","article","header","footer","body"
            };
                var cur = node;
                // The walk stops at the first non-element node, such as the document root, and
                // then yields null.
                while (cur != null && cur.NodeType == HtmlNodeType.Element) {
                    if (blocks.Contains(cur.Name)) return cur;
                    cur = cur.ParentNode;
                }
                return null;
            }

            /// <summary>
            /// Kopiert die Inline-Formatierung (style) von FROM nach TO.
            /// </summary>
            private static void CopyInlineFormatting(HtmlNode from, HtmlNode to) {
                // Copies only the style attribute, replacing any style the target already has.
                var style = from.GetAttributeValue("style", null);
                if (!string.IsNullOrWhiteSpace(style))
                    to.SetAttributeValue("style", style);
            }

            /// <summary>
            /// Entfernt den Node, wenn er nach Entity-Dekodierung leer ist (ohne Text, nur Tags).
            /// </summary>
            private static void CleanIfEmpty(HtmlNode node) {
                if (node == null) return;
                // Example: a paragraph holding only "&nbsp;" decodes to a non-breaking space,
                // which Trim removes, so it counts as empty.
                var text = HtmlEntity.DeEntitize(node.InnerText ?? string.Empty).Trim();
                if (text.Length == 0) {
                    // Nur direkt enthaltene Bilder verhindern das Entfernen
                    if (!node.ChildNodes.Any(n => n.Name.Equals("img", StringComparison.OrdinalIgnoreCase)))
                        node.Remove();
                }
            }
            /// <summary>
            /// Baut die Meta-Information für eine Anlage (Format: "(Typ, Größe)" oder ein Teil davon).
            /// </summary>
            private static string BuildMeta(AttachmentItem a, IFormatProvider culture) {
                var type = InferTypeLabel(a);
                var size = a.SizeBytes.HasValue ? FormatSize(a.SizeBytes.Value, culture) : null;
                // Mirrors the meta logic of the plain-text list but returns null instead of an
                // empty string when there is nothing to show.
                if (type is null && size is null) return null;
                if (type is null) return " (" + size + ")";
                if (size is null) return " (" + type + ")";
                return " (" + type + ", " + size + ")";
            }

            /// <summary>
            /// Abgeleiteter Typlabel (PDF, Word, Excel, etc.)
            /// </summary>
            private static string InferTypeLabel(AttachmentItem a) {
                // The extension comes from the display name, falling back to the URL, and is
                // lower-cased so "REPORT.PDF" still maps to "PDF".
                var name = a.DisplayName ?? a.Url ?? "";
                var ext = Path.GetExtension(name)?.ToLowerInvariant();
                // Data formats reuse their extension in upper case, e.g. ".csv" gives "CSV";
                // unknown extensions give null and no type is shown.
                return ext switch {
                    ".pdf" => "PDF",
                    ".doc" or ".docx" => "Word",
                    ".xls" or ".xlsx" => "Excel",
                    ".ppt" or ".pptx" => "PowerPoint",
                    ".jpg" or ".png" or ".gif" or ".jpeg" or ".webp" => "Bild",
                    ".zip" or ".rar" or ".7z" => "Archiv",
                    ".xml" or ".csv" or ".txt" or ".json" => ext?.Trim('.').ToUpperInvariant(),
                    _ => null
                };
            }

            /// <summary>
            /// Lesbare Größe in verschiedenen Einheiten.
            /// </summary>
            private static string FormatSize(long bytes, IFormatProvider culture) {
                string[] unit = { "Bytes", "KB", "MB", "GB", "TB" };
                double size = bytes;
                int u = 0;
                // Divides by 1024 until the value is under 1024 or TB is reached; 5 000 000 bytes
                // becomes 4882.81 KB, then 4.77 MB.
                while (size >= 1024 && u < unit.Length - 1) { size /= 1024; u++; }
                // "0.##" prints at most two decimals and drops trailing zeros, so 2048 bytes is "2
                // KB" and 1023 bytes is "1023 Bytes".
                return string.Format(culture, "{0:0.##} {1}", size, unit[u]);
            }

        }
}

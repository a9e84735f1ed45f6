// The PDF writer of the local conversions to PDF: plain text in an embedded TrueType font (PDFsharp's
// Segoe WP, which covers Latin, Greek and Cyrillic) on A4 pages, wrapped at the margins and paged
// (PdfPig's PdfDocumentBuilder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PdfSharp.WPFonts;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.TrueType;
using UglyToad.PdfPig.Fonts.TrueType.Parser;
using UglyToad.PdfPig.Fonts.TrueType.Tables.CMapSubTables;
using UglyToad.PdfPig.Writer;

namespace pdfconverter.Services
{
    internal static class PdfTextWriter
    {
        private const double FontSize = 11;
        private const double LineHeight = 15;
        private const double Margin = 56;
        private const int CharactersPerFont = 255; // the most PdfPig writes in one simple TrueType font
        private static readonly byte[] FontData = FontDataHelper.SegoeWP;
        private static readonly ICMapSubTable Glyphs = TrueTypeFontParser.Parse(new TrueTypeDataBytes(FontData)).WindowsUnicodeCMap;

        /// <summary>Writes each section from the top of a new page.</summary>
        public static void Write(string outputFile, IEnumerable<string> sections)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddTrueTypeFont(FontData);
            var fontCharacters = new HashSet<char>();
            var widths = new Dictionary<char, double>();
            PdfPageBuilder page = null;

            double Width(char c)
            {
                if (!widths.TryGetValue(c, out var width))
                {
                    var letter = page.MeasureText(c.ToString(), FontSize, new PdfPoint(0, 0), font)[0];
                    widths[c] = width = letter.EndBaseLine.X - letter.StartBaseLine.X;
                }

                return width;
            }

            foreach (var section in sections.DefaultIfEmpty(""))
            {
                page = builder.AddPage(PageSize.A4);
                var top = page.PageSize.Height - Margin - FontSize;
                var y = top;
                foreach (var paragraph in Regex.Split(section.TrimEnd(), "\r\n|[\n\r\v\f\a]"))
                {
                    foreach (var line in Wrap(Showable(paragraph), Width, page.PageSize.Width - 2 * Margin))
                    {
                        if (y < Margin)
                        {
                            page = builder.AddPage(PageSize.A4);
                            y = top;
                        }

                        fontCharacters.UnionWith(line);
                        if (fontCharacters.Count > CharactersPerFont)
                        {
                            font = builder.AddTrueTypeFont(FontData);
                            fontCharacters = new HashSet<char>(line);
                        }

                        if (line.Length > 0) page.AddText(line, FontSize, new PdfPoint(Margin, y), font);
                        y -= LineHeight;
                    }
                }
            }

            File.WriteAllBytes(outputFile, builder.Build());
        }

        /// <summary>
        /// The text with only characters the font has: tabs made spaces, control characters dropped
        /// and any character the font lacks (CJK, for instance) written as '?'.
        /// </summary>
        private static string Showable(string text)
        {
            return new string(text.Normalize().Replace("\t", "    ").Where(c => c >= ' ')
                .Select(c => Glyphs.CharacterCodeToGlyphIndex(c) > 0 ? c : '?').ToArray());
        }

        /// <summary>Breaks <paramref name="text"/> at spaces, or within a word longer than a line.</summary>
        private static IEnumerable<string> Wrap(string text, Func<char, double> width, double lineWidth)
        {
            var start = 0;
            var lastSpace = -1;
            var used = 0.0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == ' ') lastSpace = i;
                used += width(text[i]);
                if (used <= lineWidth || i == start) continue;

                var end = lastSpace > start ? lastSpace : i;
                yield return text.Substring(start, end - start);
                start = lastSpace > start ? lastSpace + 1 : i;
                i = start - 1;
                lastSpace = -1;
                used = 0;
            }

            yield return text.Substring(start);
        }
    }
}

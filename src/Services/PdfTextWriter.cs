// The PDF writer of the local conversions to PDF: plain text in Helvetica on A4 pages, wrapped
// at the margins and paged (PdfPig's PdfDocumentBuilder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace pdfconverter.Services
{
    internal static class PdfTextWriter
    {
        private const double FontSize = 11;
        private const double LineHeight = 15;
        private const double Margin = 56;
        private const string ExtraCharacters = "\u00A1\u00A2\u00A3\u00A4\u00A5\u00A7\u00A8\u00AA\u00AB\u00AF\u00B4\u00B6\u00B7\u00B8\u00BA\u00BB\u00BF\u00C6\u00F8";
        private const string Substituted = "\u00A0\u2018\u2019\u201A\u201C\u201D\u201E\u2010\u2013\u2014\u2212\u2022";
        private const string Substitutes = " '''\"\"\"----\u00B7";

        /// <summary>Writes each section from the top of a new page.</summary>
        public static void Write(string outputFile, IEnumerable<string> sections)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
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

                        if (line.Length > 0) page.AddText(line, FontSize, new PdfPoint(Margin, y), font);
                        y -= LineHeight;
                    }
                }
            }

            File.WriteAllBytes(outputFile, builder.Build());
        }

        /// <summary>
        /// The text with only characters the font shows as themselves: PdfPig writes the
        /// Standard 14 fonts in StandardEncoding, which holds ASCII and <see cref="ExtraCharacters"/>
        /// but no accented letters. Accents are dropped, quotes and dashes made plain, tabs made
        /// spaces, control characters dropped and any other character written as '?'.
        /// </summary>
        private static string Showable(string text)
        {
            var plain = Regex.Replace(text.Normalize(NormalizationForm.FormD), @"\p{Mn}", "")
                .Replace("\t", "    ").Replace("\u2026", "...");
            return new string(plain.Where(c => c >= ' ').Select(c =>
            {
                if (c < 127 || ExtraCharacters.IndexOf(c) >= 0) return c;
                var substitute = Substituted.IndexOf(c);
                return substitute >= 0 ? Substitutes[substitute] : '?';
            }).ToArray());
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

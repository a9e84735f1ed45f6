using System;
using System.Collections.Generic;
using System.Linq;
using pdfconverter.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace pdfconverter.Services
{
    /// <summary>A line of a page's text, split into cells at wide gaps, each with its first letter's baseline start.</summary>
    public sealed class PdfTextLine
    {
        public PdfTextLine(List<Word> words)
        {
            words = words.OrderBy(w => w.BoundingBox.Left).ToList();
            FontSize = Math.Max(words[0].Letters[0].PointSize, 1);
            for (var i = 0; i < words.Count; i++)
            {
                if (i > 0 && words[i].BoundingBox.Left - words[i - 1].BoundingBox.Right <= FontSize)
                    Cells[Cells.Count - 1] = (Cells[Cells.Count - 1].Start, Cells[Cells.Count - 1].Text + " " + words[i].Text);
                else Cells.Add((words[i].Letters[0].StartBaseLine, words[i].Text));
            }

            Text = string.Join(" ", Cells.Select(c => c.Text));
        }

        public List<(PdfPoint Start, string Text)> Cells { get; } = new List<(PdfPoint, string)>();
        public string Text { get; }
        public double FontSize { get; }
    }

    /// <summary>A page's size in points, its text lines from top to bottom and, when asked, its images.</summary>
    public sealed class PdfPageText
    {
        public PdfPageText(Page page, bool withImages)
        {
            Number = page.Number;
            Width = page.Width;
            Height = page.Height;
            List<Word> line = null;
            var baseline = 0.0;
            foreach (var word in page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text))
                         .OrderByDescending(w => w.Letters[0].StartBaseLine.Y))
            {
                var y = word.Letters[0].StartBaseLine.Y;
                if (line == null || baseline - y > Math.Max(word.BoundingBox.Height, 1) / 2)
                {
                    if (line != null) Lines.Add(new PdfTextLine(line));
                    line = new List<Word>();
                    baseline = y;
                }

                line.Add(word);
            }

            if (line != null) Lines.Add(new PdfTextLine(line));
            if (!withImages) return;
            foreach (var image in page.GetImages())
                Images.Add((image.BoundingBox, image.TryGetPng(out var png) ? png : image.RawMemory.ToArray()));
        }

        public int Number { get; }
        public double Width { get; }
        public double Height { get; }
        public List<PdfTextLine> Lines { get; } = new List<PdfTextLine>();

        /// <summary>Each image's place in points and its PNG, or its stored bytes (as JPEG) when it gives no PNG.</summary>
        public List<(PdfRectangle Bounds, byte[] Data)> Images { get; } = new List<(PdfRectangle, byte[])>();
    }

    /// <summary>Reads pages PageFrom..PageTo of a PDF with PdfPig.</summary>
    public static class PdfTextReader
    {
        /// <summary>
        /// The pages PageFrom..PageTo (1-based) of item.convertFile opened with item.PassWord;
        /// all pages when the range is 0 or out of range.
        /// </summary>
        public static List<PdfPageText> Read(ConvertFileItem item, bool withImages)
        {
            using (var document = PdfDocument.Open(item.convertFile, new ParsingOptions { Password = item.PassWord ?? string.Empty }))
            {
                int from = item.PageFrom, to = item.PageTo, count = document.NumberOfPages;
                if (from < 1 || to > count || from > to)
                {
                    from = 1;
                    to = count;
                }

                var pages = new List<PdfPageText>();
                for (var number = from; number <= to; number++)
                    pages.Add(new PdfPageText(document.GetPage(number), withImages));
                return pages;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace pdfconverter.Utils
{
    /// <summary>One source's pages for a merge: 0-based, <see cref="To"/> -1 meaning the last page.</summary>
    public class PdfiumPdfRange
    {
        public PdfiumPdfRange(string file, int from, int to, string password)
        {
            File = file;
            From = from;
            To = to;
            Password = password;
        }

        public string File { get; }
        public int From { get; }
        public int To { get; }
        public string Password { get; }
    }

    public class PdfSplitResult
    {
        public bool Success { get; set; }
    }

    /// <summary>Merges and splits PDFs with PDFsharp.</summary>
    public static class PdfiumNetHelper
    {
        /// <summary>Writes each range's pages, in order, into <paramref name="outputFile"/>; false when a range is out of its file.</summary>
        public static Task<bool> MergeAsync(List<PdfiumPdfRange> ranges, string outputFile)
        {
            return Task.Run(() =>
            {
                using (var output = new PdfDocument())
                {
                    foreach (var range in ranges)
                    {
                        using (var source = Open(range.File, range.Password))
                        {
                            var to = range.To < 0 ? source.PageCount - 1 : range.To;
                            if (range.From < 0 || range.From > to || to >= source.PageCount) return false;
                            for (var i = range.From; i <= to; i++) output.AddPage(source.Pages[i]);
                        }
                    }

                    output.Save(outputFile);
                    return true;
                }
            });
        }

        /// <summary>Writes a file for each comma part of <paramref name="rangeText"/> (1-based pages, e.g. "1-3,5").</summary>
        public static Task<PdfSplitResult> SplitByRangeAsync(string file, string password, string outputFolder, string rangeText,
            IProgress<double> progress, CancellationToken cancellationToken)
        {
            return SplitAsync(file, password, outputFolder,
                pageCount => PageRangeHelper.TryParsePageRange(rangeText, out var groups, out var max) && max < pageCount ? groups : null,
                progress, cancellationToken);
        }

        /// <summary>Writes a file for every <paramref name="maxPageCount"/> pages.</summary>
        public static Task<PdfSplitResult> SplitByMaxPageCountAsync(string file, string password, string outputFolder, int maxPageCount,
            IProgress<double> progress, CancellationToken cancellationToken)
        {
            return SplitAsync(file, password, outputFolder,
                pageCount => maxPageCount <= 0
                    ? null
                    : Enumerable.Range(0, (pageCount + maxPageCount - 1) / maxPageCount)
                        .Select(n => Enumerable.Range(n * maxPageCount, Math.Min(maxPageCount, pageCount - n * maxPageCount)).ToArray())
                        .ToArray(),
                progress, cancellationToken);
        }

        /// <summary>Writes one file for each group of 0-based page indexes that <paramref name="groupsOf"/> gives for the page count (null: fail).</summary>
        private static Task<PdfSplitResult> SplitAsync(string file, string password, string outputFolder,
            Func<int, int[][]> groupsOf, IProgress<double> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                using (var source = Open(file, password))
                {
                    var groups = groupsOf(source.PageCount);
                    if (groups == null || groups.Length == 0) return new PdfSplitResult();

                    var baseName = Path.GetFileNameWithoutExtension(file);
                    for (var n = 0; n < groups.Length; n++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var pages = groups[n];
                        var name = $"{baseName}_{pages[0] + 1}";
                        if (pages.Length > 1) name += $"-{pages[pages.Length - 1] + 1}";

                        using (var output = new PdfDocument())
                        {
                            foreach (var i in pages) output.AddPage(source.Pages[i]);
                            output.Save(UniquePath(outputFolder, name));
                        }

                        progress?.Report((n + 1.0) / groups.Length);
                    }

                    return new PdfSplitResult { Success = true };
                }
            }, cancellationToken);
        }

        /// <summary>Opens a PDF for page import; a protected file with no or a wrong password throws.</summary>
        private static PdfDocument Open(string file, string password)
        {
            return PdfReader.Open(file, password, PdfDocumentOpenMode.Import);
        }

        private static string UniquePath(string folder, string name)
        {
            var path = Path.Combine(folder, name + ".pdf");
            for (var i = 1; File.Exists(path); i++) path = Path.Combine(folder, $"{name} ({i}).pdf");
            return path;
        }
    }

    public static class PageRangeHelper
    {
        // Up to 6 digits a page, so that a mistyped huge range cannot fill memory.
        private static readonly Regex PartPattern = new Regex(@"^\s*([0-9]{1,6})\s*(?:-\s*([0-9]{1,6})\s*)?$");

        /// <summary>
        /// Parses 1-based pages such as "1-3,5" into one group of 0-based page indexes per comma part;
        /// <paramref name="max"/> is the largest index. False for anything else, page 0 or a backward range.
        /// </summary>
        public static bool TryParsePageRange(string text, out int[][] pageIndexes, out int max)
        {
            pageIndexes = null;
            max = -1;
            if (text == null) return false;

            var parts = text.Split(',');
            var groups = new int[parts.Length][];
            for (var i = 0; i < parts.Length; i++)
            {
                var match = PartPattern.Match(parts[i]);
                if (!match.Success) return false;

                var from = int.Parse(match.Groups[1].Value);
                var to = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : from;
                if (from < 1 || to < from) return false;

                groups[i] = Enumerable.Range(from - 1, to - from + 1).ToArray();
                max = Math.Max(max, to - 1);
            }

            pageIndexes = groups;
            return true;
        }
    }
}

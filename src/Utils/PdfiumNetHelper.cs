using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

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

    public static class PdfiumNetHelper
    {
        public static Task<bool> MergeAsync(List<PdfiumPdfRange> ranges, string outputFile) => throw new NotImplementedException();

        public static Task<PdfSplitResult> SplitByRangeAsync(string file, string password, string outputFolder, string rangeText,
            IProgress<double> progress, CancellationToken cancellationToken) => throw new NotImplementedException();

        public static Task<PdfSplitResult> SplitByMaxPageCountAsync(string file, string password, string outputFolder, int maxPageCount,
            IProgress<double> progress, CancellationToken cancellationToken) => throw new NotImplementedException();
    }

    public static class PageRangeHelper
    {
        public static bool TryParsePageRange2(string text, out int[][] pageIndexes, out int max) => throw new NotImplementedException();
    }
}

/*
 * Tests merging and splitting through PdfiumNetHelper, page-range parsing through PageRangeHelper,
 * and loading a file into a ConvertFileItem. Sources come from TestFiles with one known text per
 * page, so PageTexts shows which pages landed where and PageCounts shows how many went into each
 * output file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using pdfconverter.Models;
using pdfconverter.Utils;
using UglyToad.PdfPig;
using Xunit;

namespace pdfconverter.Tests
{
    public class MergeSplitTests
    {
        private static string[] PageTexts(string path)
        {
            using (var document = PdfDocument.Open(path))
            {
                return document.GetPages().Select(p => p.Text).ToArray();
            }
        }

        private static int[] PageCounts(string folder)
        {
            // Files are sorted by path so the counts come back in a fixed order.
            return Directory.GetFiles(folder).OrderBy(f => f).Select(f => PageTexts(f).Length).ToArray();
        }

        [Fact]
        public async Task MergeWritesTheRangesInOrder()
        {
            using (var files = new TestFiles())
            {
                var a = files.MakePdf("a.pdf", "A1", "A2", "A3");
                var b = files.Encrypt(files.MakePdf("b.pdf", "B1", "B2"), "secret");
                var output = files.PathOf("merged.pdf");

                // List order decides output order. The b range from 0 to -1 comes out as the whole
                // file, and a's range from 1 to 2 as its second and third pages, so indexes are
                // zero-based and inclusive.
                var ranges = new List<PdfiumPdfRange>
                {
                    new PdfiumPdfRange(b, 0, -1, "secret"),
                    new PdfiumPdfRange(a, 1, 2, null)
                };

                Assert.True(await PdfiumNetHelper.MergeAsync(ranges, output));
                Assert.Equal(new[] { "B1", "B2", "A2", "A3" }, PageTexts(output));
            }
        }

        [Fact]
        public async Task SplitByRangeWritesAFilePerPartWithoutOverwriting()
        {
            using (var files = new TestFiles())
            {
                var source = files.MakePdf("s.pdf", "1", "2", "3", "4");
                var folder = Directory.CreateDirectory(files.PathOf("out")).FullName;

                // "1-3,4" makes two files, of 3 pages and 1 page.
                Assert.True((await PdfiumNetHelper.SplitByRangeAsync(source, null, folder, "1-3,4", null, CancellationToken.None)).Success);
                Assert.Equal(new[] { 3, 1 }, PageCounts(folder));

                // A second split into the same folder adds a file and leaves the earlier two,
                // three files in all.
                Assert.True((await PdfiumNetHelper.SplitByRangeAsync(source, null, folder, "1-3", null, CancellationToken.None)).Success);
                Assert.Equal(new[] { 3, 3, 1 }, PageCounts(folder));

                // Page 5 does not exist in the four-page source, so the split reports failure.
                Assert.False((await PdfiumNetHelper.SplitByRangeAsync(source, null, folder, "2-5", null, CancellationToken.None)).Success);
            }
        }

        [Fact]
        public async Task SplitByMaxPageCountWritesAFileEveryNPages()
        {
            using (var files = new TestFiles())
            {
                var source = files.MakePdf("s.pdf", "1", "2", "3", "4", "5");
                var folder = Directory.CreateDirectory(files.PathOf("out")).FullName;

                // Five pages at no more than two per file gives 2, 2 and then the 1 page left
                // over.
                Assert.True((await PdfiumNetHelper.SplitByMaxPageCountAsync(source, null, folder, 2, null, CancellationToken.None)).Success);
                Assert.Equal(new[] { 2, 2, 1 }, PageCounts(folder));
            }
        }

        /// <summary>
        /// Each comma part becomes one group of zero-based indexes. Spaces around numbers and the
        /// dash are allowed, and a range may start and end on the same page.
        /// </summary>
        [Theory]
        [InlineData("1-3,5", "0 1 2|4")]
        [InlineData(" 2 - 3 , 7 ", "1 2|6")]
        [InlineData("4-4", "3")]
        public void RangeParserGivesZeroBasedGroups(string text, string expected)
        {
            Assert.True(PageRangeHelper.TryParsePageRange(text, out var groups, out _));
            Assert.Equal(expected, string.Join("|", groups.Select(g => string.Join(" ", g))));
        }

        /// <summary>
        /// Letters, page 0, an open end, a reversed range, an empty part and empty text are all
        /// refused.
        /// </summary>
        [Theory]
        [InlineData("a")]
        [InlineData("0")]
        [InlineData("5-")]
        [InlineData("3-1")]
        [InlineData("1,,2")]
        [InlineData("")]
        public void RangeParserRefusesOtherText(string text)
        {
            Assert.False(PageRangeHelper.TryParsePageRange(text, out _, out _));
        }

        [Theory]
        [InlineData("good", null, true)]
        [InlineData("damaged", null, false)]
        [InlineData("protected", "secret", true)]
        public void ParseFileReadsPagesOrFails(string kind, string password, bool loads)
        {
            using (var files = new TestFiles())
            {
                var path = files.MakePdf("f.pdf", "1", "2", "3");
                // Keeping only the first 200 bytes leaves a file that cannot be read.
                if (kind == "damaged") File.WriteAllBytes(path, File.ReadAllBytes(path).Take(200).ToArray());
                if (kind == "protected") path = files.Encrypt(path, "secret");

                var item = new ConvertFileItem(path, "f.pdf");
                var statuses = new List<FileCovertStatus>();
                // Records every ConvertStatus change in order, so the test can require exactly
                // Loading followed by one end state.
                item.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(ConvertFileItem.ConvertStatus)) statuses.Add(item.ConvertStatus);
                };

                item.parseFile(password);

                var end = loads ? FileCovertStatus.ConvertLoaded : FileCovertStatus.ConvertLoadedFailed;
                Assert.Equal(new[] { FileCovertStatus.ConvertLoading, end }, statuses.ToArray());
                Assert.Equal(loads, item.FileSelected);
                if (loads)
                {
                    // A loaded file gets its page count and a range covering all its pages, 1 to
                    // 3.
                    Assert.Equal(new[] { 3, 1, 3 }, new[] { item.PageCount, item.PageFrom, item.PageTo });
                    Assert.Equal(password, item.PassWord);
                }
            }
        }
    }
}

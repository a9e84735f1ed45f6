/*
 * Writes a list of PdfPageText pages into a new Word, Excel or PowerPoint package on the caller's
 * stream, using each page's lines, each line's cells, text and font size, and the first page's
 * width and height. Each writer builds its parts in memory, and the package is completed when its
 * using block ends. The PowerPoint writer builds by hand the few parts a presentation needs: a
 * layout, a master, a theme and one slide a page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace pdfconverter.Services
{
    /// <summary>Writes a PDF's text as .docx, .xlsx or .pptx with DocumentFormat.OpenXml.</summary>
    public static class OpenXmlWriters
    {
        /// <summary>
        /// Namespace declarations placed in every raw slide, layout and master XML string so that
        /// the a:, r: and p: prefixes resolve.
        /// </summary>
        private const string Namespaces = "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" " +
            "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" " +
            "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";

        /// <summary>
        /// The group shape properties that open each shape tree; the tree's root takes shape id 1,
        /// so the text box below takes id 2.
        /// </summary>
        private const string EmptyTree = "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>";

        /// <summary>A paragraph a line, a page break between pages.</summary>
        public static void WriteDocx(List<PdfPageText> pages, Stream stream)
        {
            using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
            {
                var body = new W.Body();
                foreach (var page in pages)
                {
                    // A page-break paragraph goes in only once the body has content, so no break
                    // leads the document; a first page with no lines adds nothing, so the next
                    // page gets no break either.
                    if (body.HasChildren) body.Append(new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page })));
                    body.Append(page.Lines.Select(line => new W.Paragraph(new W.Run(
                        new W.Text(line.Text) { Space = SpaceProcessingModeValues.Preserve }))));
                }

                document.AddMainDocumentPart().Document = new W.Document(body);
            }
        }

        /// <summary>A row a line, a cell a stretch of text between wide gaps; one sheet, or a sheet a page.</summary>
        public static void WriteXlsx(List<PdfPageText> pages, Stream stream, bool singleSheet)
        {
            using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                var sheets = new S.Sheets();
                workbookPart.Workbook = new S.Workbook(sheets);
                // With singleSheet all the pages form one group; otherwise each page is its own
                // group and sheet.
                var groups = singleSheet ? new List<List<PdfPageText>> { pages } : pages.Select(p => new List<PdfPageText> { p }).ToList();
                foreach (var group in groups)
                {
                    // Row numbers restart at 1 in each group and run across the group's pages, and
                    // the column letter comes from the cell's place in its line, so the third cell
                    // of the fifth line is C5.
                    var rows = group.SelectMany(p => p.Lines).Select((line, r) => new S.Row(line.Cells.Select((cell, c) => new S.Cell
                    {
                        CellReference = ColumnName(c) + (r + 1),
                        DataType = S.CellValues.InlineString,
                        InlineString = new S.InlineString(new S.Text(cell.Text))
                    })) { RowIndex = (uint)r + 1 });
                    var sheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    sheetPart.Worksheet = new S.Worksheet(new S.SheetData(rows));
                    // SheetId is read before the new sheet is appended, so the sheets get ids 1,
                    // 2, 3 in order.
                    sheets.Append(new S.Sheet
                    {
                        Id = workbookPart.GetIdOfPart(sheetPart),
                        SheetId = (uint)sheets.ChildElements.Count + 1,
                        Name = singleSheet ? "Sheet1" : "Page " + group[0].Number
                    });
                }
            }
        }

        /// <summary>A slide a page, the size of the first page, holding that page's text.</summary>
        public static void WritePptx(List<PdfPageText> pages, Stream stream)
        {
            using (var document = PresentationDocument.Create(stream, PresentationDocumentType.Presentation))
            {
                var presentationPart = document.AddPresentationPart();
                // The ids are fixed as rId1 and rId2 because the master's XML refers to its layout
                // as rId1 and the presentation refers to its master as rId1.
                var masterPart = presentationPart.AddNewPart<SlideMasterPart>("rId1");
                var layoutPart = masterPart.AddNewPart<SlideLayoutPart>("rId1");
                layoutPart.SlideLayout = new P.SlideLayout($"<p:sldLayout {Namespaces}><p:cSld><p:spTree>{EmptyTree}</p:spTree></p:cSld>" +
                    "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
                // The layout also links back to its master, and the presentation part links the
                // same theme.
                layoutPart.AddPart(masterPart);
                var themePart = masterPart.AddNewPart<ThemePart>("rId2");
                themePart.Theme = new A.Theme(ThemeXml());
                presentationPart.AddPart(themePart);
                masterPart.SlideMaster = new P.SlideMaster($"<p:sldMaster {Namespaces}><p:cSld><p:spTree>{EmptyTree}</p:spTree></p:cSld>" +
                    "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" " +
                    "accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>" +
                    "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>");

                // Points become EMUs at 12700 each, held between 914400 and 51206400 (1 and 56
                // inches): an A4 width of 595.28 gives 7560056. An empty page list throws at
                // pages[0].
                var cx = (int)Math.Min(Math.Max(pages[0].Width * 12700, 914400), 51206400);
                var cy = (int)Math.Min(Math.Max(pages[0].Height * 12700, 914400), 51206400);
                var slideIds = new P.SlideIdList();
                foreach (var page in pages)
                {
                    var slidePart = presentationPart.AddNewPart<SlidePart>();
                    slidePart.AddPart(layoutPart);
                    // Each slide holds one text box covering the whole slide; its text body starts
                    // empty and gets the page's lines below.
                    var slide = new P.Slide($"<p:sld {Namespaces}><p:cSld><p:spTree>{EmptyTree}<p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"Text\"/>" +
                        "<p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr><p:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/>" +
                        $"<a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr>" +
                        "<p:txBody><a:bodyPr wrap=\"square\"/><a:lstStyle/></p:txBody></p:sp></p:spTree></p:cSld>" +
                        "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
                    var body = slide.Descendants<P.TextBody>().First();
                    // The font size in points becomes hundredths of a point, so 12 gives 1200.
                    body.Append(page.Lines.Select(line => new A.Paragraph(new A.Run(
                        new A.RunProperties { Language = "en-US", FontSize = (int)(line.FontSize * 100) }, new A.Text(line.Text)))));
                    // A text body needs at least one paragraph, so an empty page gets a blank one.
                    if (page.Lines.Count == 0) body.Append(new A.Paragraph());
                    slidePart.Slide = slide;
                    // Slide ids start at 256 and count up with each appended slide.
                    slideIds.Append(new P.SlideId { Id = (uint)(256 + slideIds.ChildElements.Count), RelationshipId = presentationPart.GetIdOfPart(slidePart) });
                }

                // The master id 2147483648 and the layout id 2147483649 lie in the range these ids
                // must use; the notes size is a fixed 7.5 by 10 inches.
                presentationPart.Presentation = new P.Presentation(
                    new P.SlideMasterIdList(new P.SlideMasterId { Id = 2147483648, RelationshipId = "rId1" }),
                    slideIds,
                    new P.SlideSize { Cx = cx, Cy = cy },
                    new P.NotesSize { Cx = 6858000, Cy = 9144000 });
            }
        }

        /// <summary>
        /// Turns a zero-based column index into letters: 0 gives A, 25 gives Z, 26 gives AA
        /// (ColumnName(0) then A), and 27 gives AB.
        /// </summary>
        private static string ColumnName(int index) =>
            (index < 26 ? string.Empty : ColumnName(index / 26 - 1)) + (char)('A' + index % 26);

        /// <summary>The plainest theme a slide master needs: Office colours, Calibri, solid fills.</summary>
        private static string ThemeXml()
        {
            // Pairs of colour slot name and RGB hex, read two at a time below.
            var colors = "dk1 000000 lt1 FFFFFF dk2 1F497D lt2 EEECE1 accent1 4F81BD accent2 C0504D accent3 9BBB59 accent4 8064A2 accent5 4BACC6 accent6 F79646 hlink 0000FF folHlink 800080".Split(' ');
            var scheme = string.Concat(Enumerable.Range(0, colors.Length / 2)
                .Select(i => $"<a:{colors[2 * i]}><a:srgbClr val=\"{colors[2 * i + 1]}\"/></a:{colors[2 * i]}>"));
            const string font = "<a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/>";
            const string fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
            // Each style list is filled with three copies of the same entry.
            string Three(string s) => s + s + s;
            return "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" name=\"Office\"><a:themeElements>" +
                $"<a:clrScheme name=\"Office\">{scheme}</a:clrScheme>" +
                $"<a:fontScheme name=\"Office\"><a:majorFont>{font}</a:majorFont><a:minorFont>{font}</a:minorFont></a:fontScheme>" +
                $"<a:fmtScheme name=\"Office\"><a:fillStyleLst>{Three(fill)}</a:fillStyleLst><a:lnStyleLst>{Three($"<a:ln>{fill}</a:ln>")}</a:lnStyleLst>" +
                $"<a:effectStyleLst>{Three("<a:effectStyle><a:effectLst/></a:effectStyle>")}</a:effectStyleLst>" +
                $"<a:bgFillStyleLst>{Three(fill)}</a:bgFillStyleLst></a:fmtScheme></a:themeElements></a:theme>";
        }
    }
}

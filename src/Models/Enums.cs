/*
 * Enumerations of a work queue's states, a file's conversion states and the PDF page size, margin
 * and zoom choices, with two immutable classes that each pair a display name with a page size or
 * margin value.
 */
using System.ComponentModel;

namespace pdfconverter.Models
{
    public enum WorkQueenState
    {
        Init,
        Working,
        Succ,
        Fail
    }

    public enum FileCovertStatus
    {
        ConvertInit,
        ConvertLoading,
        ConvertLoaded,
        ConvertLoadedFailed,
        ConvertUnsupport,
        ConvertCoverting,
        ConvertSucc,
        ConvertFail
    }

    public enum PDFPageSize
    {
        MatchSource,
        A4_Portrait,
        A4_Landscape,
        A3_Portrait,
        A3_Landscape
    }

    public enum ContentMargin
    {
        NoMargin,
        SmallMargin,
        BigMargin
    }

    public enum PageZoomLevel
    {
        /// <summary>
        /// Each member's value is its percentage, so a cast to int gives the zoom times 100
        /// (Zoom150 gives 150), and the Description attribute holds the matching label.
        /// </summary>
        [Description("50%")] Zoom50 = 50,
        [Description("75%")] Zoom75 = 75,
        [Description("100%")] Zoom100 = 100,
        [Description("150%")] Zoom150 = 150,
        [Description("200%")] Zoom200 = 200
    }

    public class PageSizeItem
    {
        public PageSizeItem(string name, PDFPageSize value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public PDFPageSize Value { get; }
    }

    public class PageMarginItem
    {
        public PageMarginItem(string name, ContentMargin value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public ContentMargin Value { get; }
    }
}

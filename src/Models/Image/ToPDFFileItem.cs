/*
 * Records one file of an image to PDF conversion: its path and conversion type are fixed at
 * construction, and its success or failure status can be set later; the status model gathers these
 * items as a plain collection.
 */
using System.Collections.ObjectModel;

namespace pdfconverter.Models.Image
{
    public enum ConvToPDFType
    {
        askTypeImageToPDF
    }

    public enum ToPDFItemStatus
    {
        Succ,
        Fail
    }

    public class ToPDFFileItem
    {
        public ToPDFFileItem(string filePath, ConvToPDFType type)
        {
            FilePath = filePath;
            Type = type;
        }

        public string FilePath { get; }
        public ConvToPDFType Type { get; }
        public ToPDFItemStatus Status { get; set; }
    }

    /// <summary>The outputs and failures of one image to PDF run.</summary>
    public class ImageToPDFStatusModel : Collection<ToPDFFileItem>
    {
    }
}

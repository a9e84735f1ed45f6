using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using pdfconverter.Models;
using pdfconverter.Properties;

namespace pdfconverter.Converters
{
    /// <summary>
    ///     True when the value's text is one of the '|'-separated texts in the parameter ("True"
    ///     when there is none), inverted by Invert; gives Visibility or bool as the target asks.
    ///     Back, a checked radio button gives its parameter.
    /// </summary>
    public class EqualsConverter : IValueConverter
    {
        public bool Invert { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var texts = ((parameter as string) ?? "True").Split('|');
            var match = value != null && texts.Contains(value.ToString()) != Invert;
            if (targetType == typeof(Visibility))
                return match ? Visibility.Visible : Visibility.Collapsed;
            return match;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true
                ? System.Convert.ChangeType(parameter, targetType, CultureInfo.InvariantCulture)
                : Binding.DoNothing;
        }
    }

    /// <summary>
    ///     Gives the Resources text of a ConvertType, FileCovertStatus or WorkQueenState.
    /// </summary>
    public class TextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value switch
            {
                ConvertType.PDFToWord => Resources.PDFtoWordText,
                ConvertType.PDFToExcel => Resources.PDFtoExcelText,
                ConvertType.PDFToPPT => Resources.PDFtoPPTText,
                ConvertType.PDFToImage => Resources.PDFtoImageText,
                ConvertType.PDFToPNG => Resources.PDFtoPngText,
                ConvertType.PDFToJPEG => Resources.PDFtoJpegText,
                ConvertType.PDFToText => Resources.PDFtoTextText,
                ConvertType.PDFToHTML => Resources.PDFtoWebText,
                ConvertType.PDFToXML => Resources.PDFtoXMLText,
                ConvertType.PDFToRTF => Resources.PDFtoRTFText,
                ConvertType.WordToPDF => Resources.WinListHeaderWordToPDFText,
                ConvertType.ExcelToPDF => Resources.WinListHeaderExcelToPDFText,
                ConvertType.PPTToPDF => Resources.WinListHeaderPPTToPDFText,
                ConvertType.RTFToPDF => Resources.WinListHeaderRTFToPDFText,
                ConvertType.TXTToPDF => Resources.WinListHeaderTXTToPDFText,
                ConvertType.ImageToPDF => Resources.WinListHeaderImageToPDFText,
                ConvertType.MergePDF => Resources.WinMergeSplitLeftMergeTile,
                ConvertType.SplitPDF => Resources.WinMergeSplitLeftSplitTile,
                ConvertType.CompressPDF => Resources.CompressPDFText,
                FileCovertStatus.ConvertInit => Resources.FileCovertStatusInit,
                FileCovertStatus.ConvertLoading => Resources.FileConvertStatusLoading,
                FileCovertStatus.ConvertLoaded => Resources.FileCovertStatusLoaded,
                FileCovertStatus.ConvertLoadedFailed => Resources.WinConvertLoadedFailed,
                FileCovertStatus.ConvertUnsupport => Resources.FileCovertStatusUnsupported,
                FileCovertStatus.ConvertCoverting => Resources.FileConvertStatusConverting,
                FileCovertStatus.ConvertSucc => Resources.FileConvertStatusConvertSucc,
                FileCovertStatus.ConvertFail => Resources.FileConvertStatusConvertFail,
                WorkQueenState.Working => Resources.FileConvertStatusConverting,
                WorkQueenState.Succ => Resources.FileConvertStatusConvertSucc,
                WorkQueenState.Fail => Resources.FileConvertStatusConvertFail,
                _ => string.Empty
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

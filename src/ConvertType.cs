namespace pdfconverter
{
    public enum ConvertType
    {
        PDFToWord,
        PDFToExcel,
        PDFToPPT,
        PDFToImage,
        PDFToPNG,
        PDFToJPEG,
        PDFToText,
        PDFToHTML,
        PDFToXML,
        PDFToRTF,
        WordToPDF,
        ExcelToPDF,
        PPTToPDF,
        RTFToPDF,
        TXTToPDF,
        ImageToPDF,
        MergePDF,
        SplitPDF,
        CompressPDF
    }

    public enum OutputFormat
    {
        Docx,
        Doc,
        Xlsx,
        Xls,
        Pptx,
        Ppt,
        Png,
        Jpeg,
        Text,
        Html,
        Xml,
        Rtf
    }
}

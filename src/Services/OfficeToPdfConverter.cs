using System;

namespace pdfconverter.Services
{
    /// <summary>The local conversion of Word, Excel, PowerPoint, RTF and text files into PDF.</summary>
    public static class OfficeToPdfConverter
    {
        public static bool WordToPdf(string inputFile, string outputFile, string password) => throw new NotImplementedException();

        public static bool ExcelToPdf(string inputFile, string outputFile, string password) => throw new NotImplementedException();

        public static bool PptToPdf(string inputFile, string outputFile, string password) => throw new NotImplementedException();

        public static bool RtfToPdf(string inputFile, string outputFile) => throw new NotImplementedException();

        public static bool TxtToPdf(string inputFile, string outputFile) => throw new NotImplementedException();
    }
}

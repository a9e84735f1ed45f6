using System;
using System.Windows;

namespace pdfconverter.Utils
{
    public static class ConToPDFUtils
    {
        public static bool? CheckAccess(string path) => throw new NotImplementedException();

        public static bool CheckWordPassword(string path, out string password, Window owner) => throw new NotImplementedException();

        public static bool CheckExcelPassword(string path, out string password, Window owner) => throw new NotImplementedException();

        public static bool CheckPPTPassword(string path, out string password, Window owner) => throw new NotImplementedException();
    }
}

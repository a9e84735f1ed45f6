using System;
using System.Collections.Generic;
using System.Windows;

namespace pdfconverter.Views
{
    public class FeedbackWindow : Window
    {
        public List<string> flist = new List<string>();
        public string source;

        public void HideFaq() => throw new NotImplementedException();

        public void showAttachmentCB(bool show) => throw new NotImplementedException();
    }
}

// Stand-in for Syncfusion.Pdf's page, compression and progress types (Syncfusion's PDF library is
// not served here): only the members CompressPDFUtils calls, done with PDFsharp.
using System;
using System.Collections.Generic;
using System.Drawing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using Syncfusion.Pdf.Exporting;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf
{
    public class PdfPageBase
    {
        private readonly PdfPage _page;
        private PdfImageInfo[] _images;

        internal PdfPageBase(PdfPage page) => _page = page;

        /// <summary>
        /// The image XObjects the page's content draws, in drawing order, each with the box its
        /// placement covers in points.
        /// </summary>
        public PdfImageInfo[] ImagesInfo => _images ?? (_images = ReadImages());

        /// <summary>Puts <paramref name="image"/> as a JPEG in place of the XObject of image <paramref name="index"/>.</summary>
        public void ReplaceImage(int index, PdfBitmap image)
        {
            var xObject = ImagesInfo[index].XObject;
            xObject.Stream.Value = image.ToJpeg();
            xObject.Elements.SetName("/Filter", "/DCTDecode");
            xObject.Elements.SetInteger("/Width", image.Image.Width);
            xObject.Elements.SetInteger("/Height", image.Image.Height);
            xObject.Elements.SetName("/ColorSpace", "/DeviceRGB");
            xObject.Elements.SetInteger("/BitsPerComponent", 8);
            xObject.Elements.Remove("/DecodeParms");
            xObject.Elements.Remove("/Decode");
            // A colour-key mask names values of the old samples; an /SMask image keeps working.
            if (xObject.Elements["/Mask"] is PdfArray)
            {
                xObject.Elements.Remove("/Mask");
            }
        }

        private PdfImageInfo[] ReadImages()
        {
            var images = new List<PdfImageInfo>();
            var xObjects = _page.Resources.Elements.GetDictionary("/XObject");
            var saved = new Stack<XMatrix>();
            var ctm = XMatrix.Identity;
            foreach (var item in ContentReader.ReadContent(_page))
            {
                if (!(item is COperator op))
                {
                    continue;
                }

                switch (op.OpCode.OpCodeName)
                {
                    case OpCodeName.q:
                        saved.Push(ctm);
                        break;
                    case OpCodeName.Q:
                        if (saved.Count > 0)
                        {
                            ctm = saved.Pop();
                        }
                        break;
                    case OpCodeName.cm:
                        var o = op.Operands;
                        ctm = new XMatrix(Number(o[0]), Number(o[1]), Number(o[2]), Number(o[3]), Number(o[4]), Number(o[5])) * ctm;
                        break;
                    case OpCodeName.Do:
                        var xObject = xObjects?.Elements.GetDictionary(((CName)op.Operands[0]).Name);
                        if (xObject?.Elements.GetName("/Subtype") == "/Image")
                        {
                            images.Add(new PdfImageInfo(xObject, Bounds(ctm)));
                        }
                        break;
                }
            }

            return images.ToArray();
        }

        /// <summary>The box that the unit square, where an image is drawn, covers under <paramref name="ctm"/>.</summary>
        private static RectangleF Bounds(XMatrix ctm)
        {
            var corners = new[] { new XPoint(0, 0), new XPoint(1, 0), new XPoint(0, 1), new XPoint(1, 1) };
            ctm.Transform(corners);
            double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
            foreach (var p in corners)
            {
                left = Math.Min(left, p.X);
                right = Math.Max(right, p.X);
                top = Math.Min(top, p.Y);
                bottom = Math.Max(bottom, p.Y);
            }

            return new RectangleF((float)left, (float)top, (float)(right - left), (float)(bottom - top));
        }

        private static double Number(CObject operand) => operand is CInteger i ? i.Value : ((CReal)operand).Value;
    }

    /// <summary>
    /// This stub has only four levels, while Syncfusion's enum also has BelowNormal and
    /// AboveNormal.
    /// </summary>
    public enum PdfCompressionLevel { None, BestSpeed, Normal, Best }

    public class PdfCompressionOptions
    {
        public bool OptimizePageContents { get; set; }
        public bool RemoveMetadata { get; set; }
        public bool OptimizeFont { get; set; }
        public bool CompressImages { get; set; }
    }

    public class PdfFileStructure
    {
        public bool IncrementalUpdate { get; set; } = true;
    }

    public class ProgressEventArgs : EventArgs
    {
        public float Progress { get; set; }
    }
}

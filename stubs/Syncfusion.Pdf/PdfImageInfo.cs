// Stand-in for Syncfusion.Pdf.Exporting.PdfImageInfo (Syncfusion's PDF library is not served
// here): only the members CompressPDFUtils calls, done with PDFsharp.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PdfSharp.Pdf;

namespace Syncfusion.Pdf.Exporting
{
    public class PdfImageInfo
    {
        private Image _image;

        internal PdfImageInfo(PdfDictionary xObject, RectangleF bounds)
        {
            XObject = xObject;
            Bounds = bounds;
        }

        /// <summary>The box the image is placed in, in points.</summary>
        public RectangleF Bounds { get; }

        /// <summary>
        /// The image's pixels, read on first use: 8-bit gray or RGB samples or a JPEG, under any
        /// chain of ASCIIHex, ASCII85, LZW and Flate filters (DCT only as the last). Any other form throws.
        /// </summary>
        public Image Image => _image ?? (_image = Decode(XObject));

        internal PdfDictionary XObject { get; }

        private static readonly string[] Unfilters = { "/ASCIIHexDecode", "/ASCII85Decode", "/LZWDecode", "/FlateDecode" };

        private static Image Decode(PdfDictionary xObject)
        {
            var filter = xObject.Elements["/Filter"];
            var filters = (filter as PdfArray)?.Elements.Select(f => f.ToString()).ToArray() ?? (filter == null ? new string[0] : new[] { filter.ToString() });
            bool jpeg = filters.LastOrDefault() == "/DCTDecode";
            if (filters.Take(filters.Length - (jpeg ? 1 : 0)).Any(f => !Unfilters.Contains(f)))
            {
                throw new NotSupportedException("Image filters not supported: " + filter);
            }

            // PDFsharp undoes the filters in order; its DCTDecode leaves the JPEG as it is.
            var samples = xObject.Stream.UnfilteredValue;
            if (jpeg)
            {
                return Image.FromStream(new MemoryStream(samples));
            }

            int width = xObject.Elements.GetInteger("/Width");
            int height = xObject.Elements.GetInteger("/Height");
            int components = Components(xObject.Elements["/ColorSpace"]);
            if (xObject.Elements.GetInteger("/BitsPerComponent") != 8 || (components != 1 && components != 3))
            {
                throw new NotSupportedException("Image form not supported.");
            }

            if (samples.Length < width * height * components)
            {
                throw new InvalidDataException("Image data is short.");
            }

            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            var row = new byte[width * 3];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int source = (y * width + x) * components;
                    row[x * 3] = samples[source + components - 1];
                    row[x * 3 + 1] = samples[source + components / 2];
                    row[x * 3 + 2] = samples[source];
                }

                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }

            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>Colour components of DeviceGray, DeviceRGB or an ICCBased space; 0 for any other.</summary>
        private static int Components(PdfItem colorSpace)
        {
            if (colorSpace is PdfSharp.Pdf.Advanced.PdfReference reference)
            {
                colorSpace = reference.Value;
            }

            if (colorSpace is PdfName name)
            {
                return name.Value == "/DeviceGray" ? 1 : name.Value == "/DeviceRGB" ? 3 : 0;
            }

            var array = colorSpace as PdfArray;
            return array != null && array.Elements.GetName(0) == "/ICCBased" ? array.Elements.GetDictionary(1).Elements.GetInteger("/N") : 0;
        }
    }
}

// A plain stand-in for a Word 97-2003 (.doc) and PowerPoint 97-2003 (.ppt) reader: it takes
// only the text of the document stream of the compound file (OpenMcdf), without formatting.
// It also tells when a Word or PowerPoint file is encrypted; it cannot decrypt one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using OpenMcdf;

namespace pdfconverter.Services
{
    internal static class CompoundFileText
    {
        private const ulong Signature = 0xE11AB1A1E011CFD0;

        /// <summary>
        /// True for an OOXML package kept encrypted in a compound file, a .doc whose FIB sets
        /// fEncrypted and a .ppt whose Current User stream has the encrypted header token.
        /// </summary>
        public static bool IsEncrypted(string path)
        {
            try
            {
                using (var stream = OfficeToPdfConverter.OpenShared(path))
                using (var root = Open(stream))
                {
                    if (root == null) return false;
                    if (root.ContainsEntry("EncryptedPackage")) return true;
                    if (root.ContainsEntry("WordDocument"))
                        return (BitConverter.ToUInt16(ReadStream(root, "WordDocument"), 0x0A) & 0x0100) != 0;
                    return root.ContainsEntry("Current User")
                        && BitConverter.ToUInt32(ReadStream(root, "Current User"), 12) == 0xF3D1C4DF;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The compound file in <paramref name="stream"/>, or null when it is not one.</summary>
        public static RootStorage Open(Stream stream)
        {
            var head = new byte[8];
            var isCompound = stream.Read(head, 0, 8) == 8 && BitConverter.ToUInt64(head, 0) == Signature;
            stream.Position = 0;
            return isCompound ? RootStorage.Open(stream) : null;
        }

        /// <summary>The main text of a .doc, through the piece table of its FIB's Clx.</summary>
        public static string ReadDoc(RootStorage root)
        {
            var word = ReadStream(root, "WordDocument");
            var flags = BitConverter.ToUInt16(word, 0x0A);
            var table = ReadStream(root, (flags & 0x0200) != 0 ? "1Table" : "0Table");
            var textLength = BitConverter.ToInt32(word, 0x4C);
            var position = BitConverter.ToInt32(word, 0x1A2);
            while (table[position] == 1) position += 3 + BitConverter.ToUInt16(table, position + 1);
            var pieces = (BitConverter.ToInt32(table, position + 1) - 4) / 12;
            position += 5;

            var text = new StringBuilder();
            for (var i = 0; i < pieces && text.Length < textLength; i++)
            {
                var count = BitConverter.ToInt32(table, position + i * 4 + 4) - BitConverter.ToInt32(table, position + i * 4);
                var offset = BitConverter.ToInt32(table, position + (pieces + 1) * 4 + i * 8 + 2);
                text.Append((offset & 0x40000000) != 0
                    ? Encoding.GetEncoding(1252).GetString(word, (offset & ~0x40000000) / 2, count)
                    : Encoding.Unicode.GetString(word, offset, count * 2));
            }

            var main = text.ToString(0, Math.Min(textLength, text.Length));
            return Regex.Replace(main, "\u0013[^\u0014\u0015]*\u0014?", "");
        }

        /// <summary>
        /// The slides' texts of a .ppt: the slide list's texts, split at each SlidePersistAtom,
        /// with the text boxes of the n-th Slide container added to the n-th slide.
        /// </summary>
        public static IList<string> ReadPpt(RootStorage root)
        {
            var slides = new List<StringBuilder>();
            var listed = 0;
            var drawn = 0;

            StringBuilder Slide(ref int index)
            {
                while (slides.Count <= index) slides.Add(new StringBuilder());
                return slides[index++];
            }

            void Walk(byte[] data, int position, int end, StringBuilder target)
            {
                while (position + 8 <= end)
                {
                    var version = data[position] & 0x0F;
                    var instance = BitConverter.ToUInt16(data, position) >> 4;
                    var type = BitConverter.ToUInt16(data, position + 2);
                    var start = position + 8;
                    var length = (int)Math.Min(BitConverter.ToUInt32(data, position + 4), (uint)(end - start));
                    position = start + length;
                    if (version == 0x0F && type == 0x03EE) Walk(data, start, position, Slide(ref drawn));
                    else if (version == 0x0F && type == 0x0FF0) Walk(data, start, instance == 0 ? position : start, null);
                    else if (version == 0x0F) Walk(data, start, position, target);
                    else if (type == 0x03F3) target = Slide(ref listed);
                    else if (type == 0x0FA0) target?.AppendLine(Encoding.Unicode.GetString(data, start, length));
                    else if (type == 0x0FA8) target?.AppendLine(Encoding.GetEncoding(28591).GetString(data, start, length));
                }
            }

            var document = ReadStream(root, "PowerPoint Document");
            Walk(document, 0, document.Length, null);
            return slides.ConvertAll(slide => slide.ToString());
        }

        private static byte[] ReadStream(RootStorage root, string name)
        {
            using (var stream = root.OpenStream(name))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}

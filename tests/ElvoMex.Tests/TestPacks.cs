/*
 * Builds a temp directory of small PDF files from page specs, splitting the pages in order into
 * packs of packSize. Each pack is one PDF with one page per spec: its MediaBox is the given size
 * in points, and its content fills the whole box with the given RGB colour. Pdf writes the
 * objects, then a cross-reference table with each object's byte offset and a trailer that points
 * at the catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ElvoMex.Tests
{
    // writes a book as MuPdfEngine reads it: plain PDF packs named <dir><book id, 10 digits>_<pack no>.alrinia
    public static class TestPacks
    {
        public static string MakeBook(string bookId, int packSize, params (int width, int height, int r, int g, int b)[] pages)
        {
            string dir = Path.Combine(Path.GetTempPath(), "alrinia-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            // Gives ceil(pages / packSize) packs: 5 pages in packs of 2 give packs 0, 1 and 2,
            // holding 2, 2 and 1 pages.
            for (int pack = 0; pack * packSize < pages.Length; pack++)
            {
                var packPages = new List<(int, int, int, int, int)>();
                for (int i = pack * packSize; i < Math.Min(pages.Length, (pack + 1) * packSize); i++)
                {
                    packPages.Add(pages[i]);
                }
                // Book "42", pack 1 gives 0000000042_1.alrinia.
                File.WriteAllBytes(dir + bookId.PadLeft(10, '0') + "_" + pack + ".alrinia", Pdf(packPages));
            }
            return dir;
        }

        // one page a colour: a filled rectangle over the whole MediaBox
        private static byte[] Pdf(List<(int width, int height, int r, int g, int b)> pages)
        {
            var objects = new List<string>();
            var kids = new StringBuilder();
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            // Object 2, the page tree, is written after the loop, once all its kids are known; the
            // catalog and every page already refer to it as 2 0 R.
            objects.Add(null);
            foreach (var p in pages)
            {
                // Colours are scaled to 0–1 with up to three decimals, so 128 becomes 0.502; the
                // invariant culture keeps '.' as the decimal point in every locale.
                string content = string.Format(CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.###} rg 0 0 {3} {4} re f",
                    p.r / 255.0, p.g / 255.0, p.b / 255.0, p.width, p.height);
                // Object numbers are list index + 1; the first page is object 3 and its content
                // stream object 4.
                int pageObj = objects.Count + 1;
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {p.width} {p.height}] /Contents {pageObj + 1} 0 R >>");
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
                kids.Append(pageObj).Append(" 0 R ");
            }
            objects[1] = $"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>";

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // Only ASCII text goes in, so a character count equals the byte offset.
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            // Entry 0 is the free head; each entry, like the ones below, is exactly 20 bytes.
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            }
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}

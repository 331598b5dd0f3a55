/*
 * Checks HZK's dot-matrix output against the font files read by hand. It verifies the tagged byte
 * layout, that each font differs, and that results stay the same when converted on several
 * threads. It also checks that DrawStringImage puts a glyph's first black pixel where the file
 * says.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JALMENO.LCDTag;
using Xunit;

namespace JALMENO.LCDTag.Tests
{
    public class HZKTests
    {
        // “可” is 0xBF 0xC9 in GB2312
        static byte[] Glyph(string file)
        {
            byte[] glyph = new byte[72];
            using (FileStream fs = File.OpenRead(file))
            {
                // Files start at row 0xB0 with 94 glyphs a row: (15 × 94 + 40) × 72 = 104400 is
                // the offset of “可”.
                fs.Seek(((0xBF - 0xB0) * 94 + (0xC9 - 0xA1)) * 72, SeekOrigin.Begin);
                fs.Read(glyph, 0, 72);
            }
            return glyph;
        }

        [Fact]
        public void TextToImage_AsciiIsTaggedByteAndHanziIsRegroupedGlyph()
        {
            // An ASCII character becomes tag 2 followed by its own byte.
            Assert.Equal(new byte[] { 2, (byte)'A' }, HZK.TextToImage("A", HZKFont.SongTi).ToArray());

            byte[] image = HZK.TextToImage("可", HZKFont.SongTi).ToArray();
            byte[] glyph = Glyph("Hzk24s");
            byte[] expected = new byte[73];
            expected[0] = 1;
            // Each glyph column i holds 3 bytes, top to bottom, so the image is three 24-byte
            // bands: the third byte of every column (rows 16–23) first, then the middle band, then
            // the top band.
            for (int i = 0; i < 24; i++)
            {
                expected[1 + i] = glyph[i * 3 + 2];
                expected[25 + i] = glyph[i * 3 + 1];
                expected[49 + i] = glyph[i * 3];
            }
            Assert.Equal(expected, image);
            // Keeps a blank glyph, where every byte is zero, from passing the comparison
            // trivially.
            Assert.Contains(image.Skip(1), b => b != 0);
        }

        [Fact]
        public void TextToImage_EachFontReadsItsOwnFile()
        {
            byte[] song = HZK.TextToImage("可", HZKFont.SongTi).ToArray();
            byte[] hei = HZK.TextToImage("可", HZKFont.HeiTi).ToArray();
            byte[] kai = HZK.TextToImage("可", HZKFont.KaiTi).ToArray();
            Assert.NotEqual(song, hei);
            Assert.NotEqual(song, kai);
            Assert.NotEqual(hei, kai);
        }

        [Fact]
        public void TextToImage_ConvertsOnManyThreadsAtOnce()
        {
            // 36 characters, converted 16 times on each of 4 long-running tasks; a failed Assert
            // faults its task, and WaitAll rethrows it.
            string name = string.Concat(Enumerable.Repeat("可口可乐", 9));
            byte[] expected = HZK.TextToImage(name, HZKFont.SongTi).ToArray();
            Task[] threads = Enumerable.Range(0, 4).Select(t => Task.Factory.StartNew(() =>
            {
                for (int i = 0; i < 16; i++)
                {
                    Assert.Equal(expected, HZK.TextToImage(name, HZKFont.SongTi).ToArray());
                }
            }, TaskCreationOptions.LongRunning)).ToArray();
            Task.WaitAll(threads);
        }

        [Fact]
        public void DrawStringImage_SavesUnderBaseFolderWithGlyphDrawn()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "draw-test.bmp");
            // Delete does not throw when the file is absent, and removing it keeps an old bitmap
            // from passing.
            File.Delete(file);
            // 36 characters, the longest name a label takes, reach past 800 pixels
            HZK.DrawStringImage(HZK.TextToImage(string.Concat(Enumerable.Repeat("可", 36)), HZKFont.HeiTi), "draw-test.bmp");

            byte[] glyph = Glyph("Hzk24h");
            // The first set bit in file order: n / 8 is the byte and 0x80 >> n % 8 the bit; with
            // 24 bits a column, bit n is column n / 24 and row n % 24.
            int bit = Enumerable.Range(0, 72 * 8).First(n => (glyph[n / 8] & (0x80 >> (n % 8))) != 0);
            int x = bit / 24, y = bit % 24;
            using (Bitmap bmp = new Bitmap(file))
            {
                // Characters are drawn 26 pixels apart after a 1-pixel margin, so the 36th starts
                // at 1 + 35 × 26 = 911.
                Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(1 + x, 1 + y).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(1 + 35 * 26 + x, 1 + y).ToArgb());
            }
        }
    }
}

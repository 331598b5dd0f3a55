// Makes the 24x24 dot-matrix font files Hzk24s (Song), Hzk24h (Hei) and Hzk24k (Kai) that
// HZK.TextToImage reads, from Debian's free fonts drawn by System.Drawing under Mono.
// Each file holds GB2312 rows 0xB0-0xF7, 94 glyphs a row, 72 bytes a glyph: 24 columns left to
// right, 3 bytes a column top to bottom, bit 7 the top pixel. Places with no character stay blank.
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Text;

class MakeHzk
{
    static void Main(string[] args)
    {
        string dir = args.Length > 0 ? args[0] : ".";
        Make("AR PL UMing CN", Path.Combine(dir, "Hzk24s"));
        Make("WenQuanYi Zen Hei", Path.Combine(dir, "Hzk24h"));
        Make("AR PL UKai CN", Path.Combine(dir, "Hzk24k"));
    }

    static void Make(string family, string file)
    {
        Encoding gb = Encoding.GetEncoding(936);
        Bitmap bmp = new Bitmap(48, 48);
        Graphics g = Graphics.FromImage(bmp);
        g.TextRenderingHint = TextRenderingHint.SingleBitPerPixelGridFit;
        Font font = new Font(family, 24, GraphicsUnit.Pixel);
        // 以“国”的笔画范围为准，把字居中到24x24
        Draw(g, font, "国");
        int x0 = 48, y0 = 48, x1 = 0, y1 = 0;
        for (int x = 0; x < 48; x++)
        {
            for (int y = 0; y < 48; y++)
            {
                if (bmp.GetPixel(x, y).R < 128)
                {
                    x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                }
            }
        }
        int left = x0 - (24 - (x1 - x0 + 1)) / 2, top = y0 - (24 - (y1 - y0 + 1)) / 2;
        using (FileStream fs = new FileStream(file, FileMode.Create))
        {
            for (int h = 0xB0; h <= 0xF7; h++)
            {
                for (int l = 0xA1; l <= 0xFE; l++)
                {
                    byte[] code = { (byte)h, (byte)l };
                    string s = gb.GetString(code);
                    byte[] back = gb.GetBytes(s);
                    byte[] glyph = new byte[72];
                    // 只画能原样编码回来的字符，空位留白
                    if (s.Length == 1 && (s[0] < 0xE000 || s[0] > 0xF8FF) && back.Length == 2 && back[0] == h && back[1] == l)
                    {
                        Draw(g, font, s);
                        for (int x = 0; x < 24; x++)
                        {
                            for (int y = 0; y < 24; y++)
                            {
                                if (bmp.GetPixel(left + x, top + y).R < 128)
                                {
                                    glyph[x * 3 + y / 8] |= (byte)(0x80 >> (y % 8));
                                }
                            }
                        }
                    }
                    fs.Write(glyph, 0, 72);
                }
            }
        }
        Console.WriteLine(file + " " + new FileInfo(file).Length);
    }

    static void Draw(Graphics g, Font font, string s)
    {
        g.Clear(Color.White);
        g.DrawString(s, font, Brushes.Black, 12, 12);
    }
}

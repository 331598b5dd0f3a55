/*
 * Turns text into 24x24 dot-matrix glyph data and back into a preview image. TextToImage encodes
 * the text with the system default code page and walks the bytes. A byte with its high bit set
 * starts a two-byte character, and GetHZ reads its 72-byte glyph from the font file that
 * GetHzkFile picks; any other byte is copied as it is. The resulting stream holds records of
 * marker 1 plus 72 glyph bytes, or marker 2 plus one character byte, and is left positioned at its
 * end. DrawStringImage parses the same records to render a bitmap.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using log4net;
using System.Reflection;

namespace JALMENO.LCDTag
{
    public class HZK
    {
        static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// 将文本转换为点阵数据MemoryStream
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static MemoryStream TextToImage(string str, HZKFont font)
        {
            return TextToImage(Encoding.Default.GetBytes(str), font);
        }

        /// <summary>
        /// 将文本转换为点阵数据MemoryStream
        /// </summary>
        /// <param name="srcByte"></param>
        /// <returns></returns>
        public static MemoryStream TextToImage(byte[] srcByte, HZKFont font)
        {
            FileStream aFile = null;
            try
            {
           
                MemoryStream hzkStream = new MemoryStream();//记录输出后的字节
                string hzkFile = GetHzkFile(font);
                // The font file name is relative, so it resolves against the current working
                // directory.
                if (!new FileInfo(hzkFile).Exists)
                {
                    throw new Exception("未找到字体文件" + hzkFile);
                }

                aFile = new FileStream(hzkFile, FileMode.Open, FileAccess.Read, FileShare.Read);

                for (int ii = 0; ii < srcByte.Length; ii++)
                {
                    if ((srcByte[ii] & (0x80)) != 0)
                    {
                        // A lead byte at the very end of the array has no second byte and is dropped.
                        if (ii + 1 < srcByte.Length)
                            GetHZ(srcByte, aFile, hzkStream, ii);
                        ii++;
                    }
                    else
                    {
                        // Record for a single-byte character: marker 2, then the byte itself.
                        hzkStream.WriteByte(2);
                        hzkStream.WriteByte(srcByte[ii]);
                    }
                }
                // The finally block closes the file again, which matters on the throwing paths;
                // any error from that second close is discarded.
                aFile.Close();
                return hzkStream;
            }
            finally
            {
                try
                {
                    if (aFile != null)
                        aFile.Close();
                }
                catch (Exception e2)
                {
                }
            }

        }

        /// <summary>
        /// 读取点阵内容重写排序后输出
        /// </summary>
        /// <param name="srcByte">源字符串</param>
        /// <param name="aFile">font文件</param>
        /// <param name="hzkStream">要输出到的流</param>
        /// <param name="ii">下标值</param>
        private static void GetHZ(byte[] srcByte, FileStream aFile, MemoryStream hzkStream, int ii)
        {
            // 计算汉字在24*24字体库中的位置
            byte ih, il;
            long ir;

            // Glyphs are stored 94 per lead-byte row, 72 bytes each, so the offset is (94 * (lead
            // - 0xB0) + (trail - 0xA1)) * 72. For example, lead 0xB1 with trail 0xA2 gives (94 +
            // 1) * 72 = 6840.
            ih = (byte)(srcByte[ii] - 0xB0);
            il = (byte)(srcByte[ii + 1] - 0xA0);
            ir = ((94 * ih + (il - 1)) * 72);

            byte[] recBytes = new byte[72];
            byte[] tmpBytes = new byte[72];



            // 读取字库
            aFile.Seek(ir, SeekOrigin.Begin);//从指定位置读取
            // The read count is ignored, and any bytes past the end of the file stay zero in
            // recBytes.
            aFile.Read(recBytes, 0, 72);




            // The record is 24 groups of 3 bytes, one group per pixel column, running from the top
            // band to the bottom band as DrawStringImage draws them. The output regroups them band
            // by band with the bottom band first: tmpBytes[0..23] hold each column's third byte,
            // [24..47] the second and [48..71] the first.
            for (int i = 0; i < 24; i++)
            {
                tmpBytes[i] = recBytes[i * 3 + 2];
            }
            for (int i = 0; i < 24; i++)
            {
                tmpBytes[i + 24] = recBytes[i * 3 + 1];
            }
            for (int i = 0; i < 24; i++)
            {
                tmpBytes[i + 48] = recBytes[i * 3];
            }



            // Record for a double-byte character: marker 1, then the 72 regrouped bytes.
            hzkStream.WriteByte(1);
            hzkStream.Write(tmpBytes, 0, 72);

        }


        /// <summary>
        /// 将MemoryStream输出的合适的点阵数据，重新生成一张图片
        /// </summary>
        /// <param name="ms"></param>
        /// <param name="bmpFile"></param>
        public static void DrawStringImage(MemoryStream ms, string bmpFile)
        {

            // The canvas is at least 800 pixels wide and widens so that every character, 26 pixels
            // each, fits.
            int count = 0;
            // This first pass only counts records: it skips 1 byte after marker 2 and 72 bytes
            // after any other marker. For example, 40 records give a width of 40 * 26 + 2 = 1042.
            for (ms.Seek(0, SeekOrigin.Begin); ms.Position < ms.Length; count++)
            {
                ms.Seek(ms.ReadByte() == 2 ? 1 : 72, SeekOrigin.Current);
            }
            Bitmap mybitmap = new Bitmap(Math.Max(800, count * 26 + 2), 50); // 初始化Bitmap对象，设定它的长和宽
            Graphics g = Graphics.FromImage(mybitmap); // 初始化Graphics对象
            Font font = new Font("宋体", 12);
            Brush fBlack = Brushes.Black;

            int x = 1;
            int y = 1;

            byte[] tmpBytes = new byte[72];
            byte[] resultBytes = new byte[72];
            ms.Seek(0, SeekOrigin.Begin);//找到文件首位

            long pos = ms.Length;

            while (ms.Position < pos)
            {
                if (ms.ReadByte() == 2)
                {
                    int val = ms.ReadByte();
                    string str = new string(new char[] { (char)val });
                    g.DrawString(str, font, fBlack, x, y);
                }
                else
                {
                    // Undoes the regrouping that GetHZ applied, restoring 24 columns of 3 bytes
                    // each.
                    ms.Read(tmpBytes, 0, 72);

                    //这里重新对数据进行整理，整理成生成图片所使用的数据
                    for (int i = 0; i < 24; i++)
                    {
                        resultBytes[i * 3 + 2] = tmpBytes[i];
                    }
                    for (int i = 0; i < 24; i++)
                    {
                        resultBytes[i * 3 + 1] = tmpBytes[i + 24];
                    }

                    for (int i = 0; i < 24; i++)
                    {
                        resultBytes[i * 3] = tmpBytes[i + 48];
                    }


                    //按照数据输出图片
                    for (int i = 0; i < 3 * 24; i++)
                    {
                        // Byte i belongs to column i / 3 and to band i % 3, and each band lies 8
                        // pixels further below y; within a byte the most significant bit is the
                        // top pixel. For i = 7 this gives column 2, band 1, covering rows y + 8 to
                        // y + 15.
                        int i3 = i % 3;
                        int i24 = i / 3;
                        int bits = resultBytes[i];
                        int mask = 128;

                        for (int j = 0; j < 8; j++)
                        {
                            if ((bits & mask) > 0)
                            {
                                Color c = Color.Black;//使用黑色画点
                                mybitmap.SetPixel(x + i24, y + (i3 * 8) + j, c);
                            }
                            mask = mask / 2;
                        }
                    }
                }
                // Every record, text or glyph, moves the pen 26 pixels: 24 glyph columns plus a
                // 2-pixel gap.
                x += 26;
            }
            //保存图片
            string file = System.AppDomain.CurrentDomain.BaseDirectory;
            // The bitmap is saved under the application base directory, then opened through its
            // file association.
            file += "/" + bmpFile;
            mybitmap.Save(file);
            font.Dispose();
            g.Dispose();
            mybitmap.Dispose();

            //运行图片文件
            try
            {
                System.Diagnostics.Process.Start(file);
            }
            catch (Exception e)
            {
                // A failure to open the image is logged and not rethrown; the saved file remains.
                log.Error("打开图片出错" + file, e);
            }
        }


        /// <summary>
        /// 运行指定命令，返回其标准输出。
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string RunCmd(String cmd, String args = "")
        {
            // Any failure, including a command that cannot be started, is logged, and the method
            // returns whatever output was collected (an empty string if the process never
            // started).
            String output = "";
            try
            {
                var process = new System.Diagnostics.Process();
                process.StartInfo.FileName = cmd;
                process.StartInfo.Arguments = args;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process.Start();
                // Standard output is read to its end before WaitForExit, so a child that fills the
                // pipe cannot block waiting for a reader while this thread waits for it to exit.
                output = process.StandardOutput.ReadToEnd();
                Console.WriteLine(output);
                process.WaitForExit();
                process.Close();
            }
            catch (Exception e)
            {
                log.Error("运行命令出错" + cmd + " " + args, e);
            }

            return output;
        }

        private static string GetHzkFile(HZKFont font)
        {
            string r;
            // Any value other than the three named fonts falls back to the HeiTi file.
            if (font == HZKFont.HeiTi)
                r = "Hzk24h";
            else if (font == HZKFont.KaiTi)
                r = "Hzk24k";
            else if (font == HZKFont.SongTi)
                r = "Hzk24s";
            else
                r = "Hzk24h";
            return r;
        }
    }
}

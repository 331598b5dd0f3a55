/*
 * Computes a 16-bit CRC over a byte array, or over the system default encoding of a string, using
 * a 16-entry table that consumes four bits per step. The high nibble of each byte is processed
 * before its low nibble. The result is returned with its two bytes swapped.
 */
using System.Text;

namespace JALMENO.LCDTag
{
    public class CRC16
    {
        public static ushort Generage(string TextPtr)
        {
            return Generage(Encoding.Default.GetBytes(TextPtr));
        }
        /// <summary>
        /// 生成CRC16校验码
        /// </summary>
        /// <param name="szData"></param>
        /// <returns></returns>
        public static ushort Generage(byte[] szData)
        {
            ushort[] fCrcTable;
            int usLen;
            ushort pusCrc;
            int i;
            byte[] s;

            //计算CRC
            fCrcTable = new ushort[]{
		                0x0000,0x8005,0x800F,0x000A,0x801B,0x001E,0x0014,0x8011,
		                0x8033,0x0036,0x003C,0x8039,0x0028,0x802D,0x8027,0x0022
		};
            usLen = szData.Length;
            pusCrc = 0x0000;

            // An empty array leaves the CRC at 0.
            for (i = 0; usLen-- > 0; i++)
            {
                byte ucTableIndex;
                ucTableIndex = (byte)((pusCrc >> 8) >> 4);
                pusCrc <<= 4;
                pusCrc ^= fCrcTable[(ucTableIndex ^ (szData[i] >> 4))];
                ucTableIndex = (byte)((pusCrc >> 8) >> 4);
                pusCrc <<= 4;
                pusCrc ^= fCrcTable[(ucTableIndex ^ (szData[i] & 15))];
            }
            // The bytes are swapped: a CRC of 0x1234 is returned as 0x3412. ToPacket writes code /
            // 256 first, so it sends 0x34 and then 0x12.
            s = new byte[] { 0, (byte)(pusCrc >> 8) };
            s[0] = (byte)(pusCrc & 0xff);

            return (ushort)(s[0] * 256 + s[1]);
        }      
    }
}

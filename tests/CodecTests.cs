/*
 * Checks the codec helpers directly, with no port. It covers the CRC16 check value and the byte
 * layout of quantity and name frames. It also covers the hex dump text and RunCmd's output,
 * including when the program is missing.
 */
using System.Text;
using JALMENO.LCDTag;
using Xunit;

namespace JALMENO.LCDTag.Tests
{
    public class CodecTests
    {
        [Fact]
        public void CRC16_CheckValueIsByteSwappedUmts()
        {
            Assert.Equal(0xE8FE, CRC16.Generage("123456789"));
            Assert.Equal(0xE8FE, CRC16.Generage(Encoding.ASCII.GetBytes("123456789")));
            // Both overloads give the same value for the same ASCII text, and empty input gives 0.
            Assert.Equal(0, CRC16.Generage(new byte[0]));
        }

        [Fact]
        public void ToPacket_QuantityFrameAsUpdateQuantityBuildsIt()
        {
            LCDTagPacket packet = new LCDTagPacket { ControlAddr = 1, LCDAddr = 2, FunID = 0x01, OperationType = 0x03, Code = 12, Status = 5 };
            byte[] frame = packet.ToPacket().ToArray();

            byte[] body = { 0x06, 1, 2, 0x01, 0x03, 12, 5 };
            ushort crc = CRC16.Generage(body);
            // Layout: 0x7E, a length of 6 counting the bytes from ControlAddr to Status, those six
            // bytes, then the CRC of the length byte through Status, high byte first; 10 bytes in
            // all, the length plus 4.
            Assert.Equal(new byte[] { 0x7E, 0x06, 1, 2, 0x01, 0x03, 12, 5, (byte)(crc >> 8), (byte)crc }, frame);
        }

        [Fact]
        public void ToPacket_NameFrameCarriesNoCodeOrStatus()
        {
            LCDTagPacket packet = new LCDTagPacket { IsProductName = true, ControlAddr = 1, FunID = 0xF0, OperationType = 4, Code = 9, Status = 9 };
            packet.Data.Write(new byte[20], 0, 20);
            byte[] frame = packet.ToPacket().ToArray();

            // Length 0x18 = 24 counts ControlAddr, LCDAddr, FunID and OperationType plus the 20
            // data bytes; adding the start byte, the length byte and 2 CRC bytes gives 28, so Code
            // and Status (both 9) are left out and frame[6] is the first data byte, 0.
            Assert.Equal(28, frame.Length);
            Assert.Equal(0x18, frame[1]);
            Assert.Equal(new byte[] { 1, 0, 0xF0, 4, 0 }, new[] { frame[2], frame[3], frame[4], frame[5], frame[6] });
        }

        [Fact]
        public void ByteArrayToHexString_PrefixesCount()
        {
            // The count in 【】 comes first, then lowercase hex pairs separated by spaces.
            Assert.Equal("【2】 7e 06", LCDTagAPI.ByteArrayToHexString(new byte[] { 0x7E, 0x06 }));
        }

        [Fact]
        public void RunCmd_ReturnsOutputOrEmptyWhenProgramMissing()
        {
            // Stdout is returned as is, trailing newline included; a program that cannot start
            // gives "" instead of an exception.
            Assert.Equal("hello\n", HZK.RunCmd("echo", "hello"));
            Assert.Equal("", HZK.RunCmd("no-such-program-here", ""));
        }
    }
}

/*
 * Runs every label operation against one in-process stub, shared by all tests in the class. xUnit
 * builds a new LabelTests for each test, so each test gets its own LCDTagAPI, and Dispose closes
 * that API's ports. The state checks read the stub right after each call returns.
 */
using System;
using System.IO.Ports;
using System.Linq;
using JALMENO.LCDTag.Stubs;
using Xunit;

namespace JALMENO.LCDTag.Tests
{
    public class LabelStubFixture
    {
        /// <summary>
        /// Only pick controller 1, with LCDs 0–2, answers; any other pick address gets no reply.
        /// </summary>
        public readonly LabelStub Stub = new LabelStub(1);

        public LabelStubFixture()
        {
            Stub.Start();
        }
    }

    /// <summary>
    /// Every operation through LCDTagAPI's port-name overloads against the label stand-in.
    /// </summary>
    public class LabelTests : IClassFixture<LabelStubFixture>, IDisposable
    {
        readonly LabelStub stub;
        readonly string port;
        readonly LCDTagAPI api = new LCDTagAPI();

        public LabelTests(LabelStubFixture fixture)
        {
            stub = fixture.Stub;
            port = stub.PortName;
        }

        public void Dispose()
        {
            api.CloseAllPort();
        }

        [Fact]
        public void LightModeAndQuantity_ReachTheLabel()
        {
            api.OpenLight(port, 1, 1);
            // This relies on the call waiting for the reply, which the stub writes only after
            // updating its state.
            Assert.True(stub[1, 1].Light);
            api.CloseLight(port, 1, 1);
            Assert.False(stub[1, 1].Light);

            api.SetModeWork(port, 1, 1);
            Assert.Equal("work", stub[1, 1].Mode);
            api.SetModeAddr(port, 1, 1);
            Assert.Equal("addr", stub[1, 1].Mode);

            api.UpdateQuantity(port, 1, 1, 12, 5);
            Assert.Equal(12, stub[1, 1].Pieces);
            Assert.Equal(5, stub[1, 1].Bars);
        }

        [Fact]
        public void UpdateName_SendsDotMatrixOfTheName()
        {
            api.UpdateName(port, 1, 2, "可口可乐（500ml）");

            // The expected image uses half-width parentheses while the name sent uses full-width
            // ones. There are 4 Hanzi × 73 + 7 ASCII × 2 = 306 bytes, which fill 16 frames of 20
            // bytes, 320 in all, with zeros after the image.
            byte[] image = HZK.TextToImage("可口可乐(500ml)", HZKFont.SongTi).ToArray();
            byte[] name = stub[1, 2].Name;
            Assert.Equal(16 * 20, name.Length);
            Assert.Equal(image, name.Take(image.Length));
            Assert.All(name.Skip(image.Length), b => Assert.Equal(0, b));
        }

        [Fact]
        public void BroadCast_DoesNotWaitForReply()
        {
            api.IsBroadCast = true;
            // Address 9 never answers, so this returns only because broadcast skips waiting;
            // without it the same call throws.
            api.OpenLight(port, 9, 0);
            api.IsBroadCast = false;
            Assert.Throws<LCDTagException>(() => api.OpenLight(port, 9, 0));
        }

        [Fact]
        public void CloseAllPort_NextCallReopens()
        {
            api.OpenLight(port, 1, 0);
            api.CloseAllPort();
            // After CloseAllPort, a call by name opens the port again.
            api.CloseLight(port, 1, 0);
            Assert.False(stub[1, 0].Light);
        }

        [Fact]
        public void PortErrors()
        {
            // A SerialPort that was never opened is refused before sending; a path with no device
            // fails at opening.
            LCDTagException e = Assert.Throws<LCDTagException>(() => api.OpenLight(new SerialPort(port), 1, 0));
            Assert.Equal("串口未打开，不能发送数据包！", e.Message);
            e = Assert.Throws<LCDTagException>(() => api.OpenLight("/dev/no-such-port", 1, 0));
            Assert.Equal("打开串口失败", e.Message);
        }

        [Fact]
        public void ArgumentErrors()
        {
            Assert.Contains("标签液晶地址(3)", Assert.Throws<LCDTagException>(() => api.UpdateQuantity(port, 1, 3, 1, 1)).Message);
            Assert.Contains("'件'(100)", Assert.Throws<LCDTagException>(() => api.UpdateQuantity(port, 1, 0, 100, 1)).Message);
            Assert.Equal("名称不能为空！", Assert.Throws<LCDTagException>(() => api.UpdateName(port, 1, 0, "")).Message);
            // 37 Hanzi are 74 GB2312 bytes, over the 72 bytes the message names.
            Assert.Contains("72字节", Assert.Throws<LCDTagException>(() => api.UpdateName(port, 1, 0, new string('可', 37))).Message);
            // 22 Hanzi render to 22 × 73 = 1606 bytes, 81 data frames of 20 bytes, and the message
            // reports 82 frames.
            Assert.Contains("实际82帧", Assert.Throws<LCDTagException>(() => api.UpdateName(port, 1, 0, new string('可', 22))).Message);
        }
    }
}

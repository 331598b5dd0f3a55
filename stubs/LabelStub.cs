// Stand-in for the labels: there is no serial port or label on a test machine. It opens a
// pseudo-terminal, prints its port name (the slave's path) as its first line, and plays on it the
// pick controllers whose addresses are its arguments (default 1), each with LCDs 0 to 2: it answers
// every frame whose CRC16 matches and whose pick address is its own, keeps each LCD's state and
// prints one line per command. The tests start the same class in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace JALMENO.LCDTag.Stubs
{
    public class LabelStub
    {
        /// <summary>
        /// 一块液晶的状态
        /// </summary>
        public class Lcd
        {
            public bool Light;
            public string Mode;
            public int Pieces;
            public int Bars;
            /// <summary>
            /// 名称帧收到的点阵数据，结束帧到达时完整
            /// </summary>
            public byte[] Name;
            internal MemoryStream NameFrames = new MemoryStream();
        }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        private readonly int master;
        private readonly Dictionary<string, Lcd> lcds = new Dictionary<string, Lcd>();

        public string PortName { get; private set; }

        public LabelStub(params int[] picks)
        {
            master = posix_openpt(2 | 0x100);//O_RDWR | O_NOCTTY
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            {
                throw new IOException("打开伪终端失败");
            }
            PortName = Marshal.PtrToStringAnsi(ptsname(master));
            foreach (int pick in picks)
            {
                for (int lcd = 0; lcd <= 2; lcd++)
                {
                    lcds[pick + "/" + lcd] = new Lcd();
                }
            }
        }

        public Lcd this[int pick, int lcd]
        {
            get { return lcds[pick + "/" + lcd]; }
        }

        public void Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 读帧、应答，直到进程结束
        /// </summary>
        public void Run()
        {
            List<byte> rx = new List<byte>();
            byte[] buf = new byte[256];
            while (true)
            {
                int n = (int)read(master, buf, (IntPtr)buf.Length);
                if (n <= 0)
                {
                    // 另一端无人打开时read立即失败
                    Thread.Sleep(20);
                    continue;
                }
                rx.AddRange(buf.Take(n));
                while (rx.Count > 0)
                {
                    if (rx[0] != 0x7E)
                    {
                        rx.RemoveAt(0);
                        continue;
                    }
                    if (rx.Count < 2 || rx.Count < rx[1] + 4)
                    {
                        break;
                    }
                    byte[] frame = rx.Take(rx[1] + 4).ToArray();
                    ushort crc = CRC16.Generage(frame.Skip(1).Take(frame[1] + 1).ToArray());
                    if (frame[1] < 6 || crc != frame[frame.Length - 2] * 256 + frame[frame.Length - 1])
                    {
                        rx.RemoveAt(0);
                        continue;
                    }
                    rx.RemoveRange(0, frame.Length);
                    Answer(frame);
                }
            }
        }

        private void Answer(byte[] frame)
        {
            Lcd lcd;
            string addr = frame[2] + "/" + frame[3];
            if (!lcds.TryGetValue(addr, out lcd))
            {
                return;
            }
            byte funId = frame[4], op = frame[5], code = frame[6], status = frame[7];
            if (funId == LCDTagPacket.FUNID_UPDATE_NAME_F0)
            {
                if (op == 0x55)
                {
                    lcd.Name = lcd.NameFrames.ToArray();
                    Console.WriteLine(addr + " name " + (lcd.Name.Length / 20 + 1) + " frames");
                    // 只画到补齐的0之前：汉字标记1后跟72字节，符号标记2后跟1字节
                    int length = 0;
                    while (length < lcd.Name.Length && (lcd.Name[length] == 1 || lcd.Name[length] == 2))
                    {
                        length += lcd.Name[length] == 1 ? 73 : 2;
                    }
                    HZK.DrawStringImage(new MemoryStream(lcd.Name, 0, Math.Min(length, lcd.Name.Length)), "label-" + frame[2] + "-" + frame[3] + ".bmp");
                }
                else
                {
                    lcd.NameFrames.SetLength(op * 20);
                    lcd.NameFrames.Position = op * 20;
                    lcd.NameFrames.Write(frame, 6, 20);
                }
            }
            else if (funId == LCDTagPacket.FUNID_UPDATE_QUANTITY_01)
            {
                lcd.Pieces = code;
                lcd.Bars = status;
                Console.WriteLine(addr + " quantity " + code + " pieces " + status + " bars");
            }
            else if (op == LCDTagPacket.OPERATIONTYPE_LIGHT_02)
            {
                lcd.Light = status == LCDTagPacket.Status_LIGHT_ON_55;
                Console.WriteLine(addr + " light " + (lcd.Light ? "on" : "off"));
            }
            else
            {
                lcd.Mode = status == LCDTagPacket.Status_SETMODE_WORK_05 ? "work" : "addr";
                Console.WriteLine(addr + " mode " + lcd.Mode);
            }

            byte[] reply = new LCDTagPacket
            {
                ControlAddr = frame[2],
                LCDAddr = frame[3],
                FunID = funId == LCDTagPacket.FUNID_UPDATE_NAME_F0 ? (byte)0xFA : (byte)(funId | 0x80),
                OperationType = op,
                Code = code,
                Status = status
            }.ToPacket().ToArray();
            write(master, reply, (IntPtr)reply.Length);
        }

        static void Main(string[] args)
        {
            LabelStub stub = new LabelStub(args.Length > 0 ? args.Select(int.Parse).ToArray() : new[] { 1 });
            Console.WriteLine(stub.PortName);
            stub.Run();
        }
    }
}

/*
 * Drives LCD pick-to-light tags over serial ports. Each public operation has two overloads: one
 * takes a port name and goes through OpenPort, which reuses or opens a cached SerialPort, and the
 * other takes an open SerialPort. An operation validates its arguments, builds an LCDTagPacket,
 * clears stale input and writes the frame; unless IsBroadCast is set, it then waits for a 10-byte
 * reply through RecvMessage and checks the start byte, length, function byte and operation type.
 * Product names are first rendered to glyph records by HZK, then split into 20-byte frames that
 * are sent one at a time with retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Threading;
using log4net;
using System.Reflection;

namespace JALMENO.LCDTag
{
    /// <summary>
    /// 液晶标签API
    /// </summary>
    public class LCDTagAPI
    {
        /// <summary>
        /// 多个端口的时候，发送广播数据包
        /// </summary>
        public Boolean IsBroadCast { get; set; }

        /// <summary>
        /// Font file used when names are rendered to glyphs; the constructor sets it to SongTi.
        /// </summary>
        public HZKFont Font { get; set; }

        static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public LCDTagAPI()
        {
            Font = HZKFont.SongTi;
        }

        /// <summary>
        /// Closes the cached ports when the object is collected.
        /// </summary>
        ~LCDTagAPI()
        {
            CloseAllPort();
        }

        /// <summary>
        /// 关闭所有端口
        /// </summary>
        public void CloseAllPort()
        {
            try
            {
                // Each port is closed separately and its errors are ignored, so one failure does
                // not stop the rest. The ports stay in the dictionary, so OpenPort can reopen them
                // later.
                foreach (var item in all.Values)
                {
                    try
                    {
                        item.Close();
                    }
                    catch (Exception e)
                    {
                    }
                }
            }
            catch (Exception e)
            {
            }

        }

        /// <summary>
        /// Ports cached by name, with at most one SerialPort per name, kept for the life of this
        /// object.
        /// </summary>
        private Dictionary<string, SerialPort> all = new Dictionary<string, SerialPort>();
        private SerialPort OpenPort(string portName)
        {
            try
            {
                SerialPort port;
                if (all.ContainsKey(portName))
                {
                    port = all[portName];
                    if (!port.IsOpen)
                    {
                        port.Open();
                    }
                }
                else
                {
                    // A new port uses SerialPort's default settings apart from its name.
                    port = new SerialPort();
                    port.PortName = portName;
                    port.Open();
                    all[portName] = port;
                }
                return port;
            }
            catch (Exception e)
            {
                // Any failure of the lookup or of Open becomes an LCDTagException, without the
                // original exception attached.
                throw new LCDTagException("打开串口失败");
            }
        }
        /// <summary>
        /// 亮灯
        /// </summary>
        /// <param name="portName">端口号</param>
        /// <param name="pickAddr">捡货器地址</param>
        /// <param name="lcdAddr">液晶地址</param>
        public void OpenLight(string portName, int pickAddr, int lcdAddr)
        {
            SerialPort port = OpenPort(portName);
            OpenLight(port, pickAddr, lcdAddr);
        }
        /// <summary>
        /// 亮灯
        /// </summary>
        /// <param name="port">端口</param>
        /// <param name="pickAddr">捡货器地址</param>
        /// <param name="lcdAddr">液晶地址</param>
        public void OpenLight(SerialPort port, int pickAddr, int lcdAddr)
        {
            Light(port, pickAddr, lcdAddr, true);
        }

        /// <summary>
        /// 关灯
        /// </summary>
        public void CloseLight(string portName, int pickAddr, int lcdAddr)
        {
            SerialPort port = OpenPort(portName);
            CloseLight(port, pickAddr, lcdAddr);
        }

        /// <summary>
        /// 关灯
        /// </summary>
        public void CloseLight(SerialPort port,int pickAddr, int lcdAddr)
        {
            Light(port, pickAddr, lcdAddr, false);
        }

        /// <summary>
        /// 更新品名
        /// </summary>
        public void UpdateName(string portName, int pickAddr, int lcdAddr, string productName)
        {
            SerialPort port = OpenPort(portName);
            UpdateName(port, pickAddr, lcdAddr, productName);
        }
        /// <summary>
        /// 更新品名
        /// </summary>
        public void UpdateName(SerialPort port, int pickAddr, int lcdAddr, string productName)
        {
            CheckAddr(pickAddr, lcdAddr);
            if (String.IsNullOrEmpty(productName))
            {
                throw new LCDTagException("名称不能为空！");
            }

         

            // Full-width parentheses are replaced by ASCII ones, so they are sent as 2-byte text
            // records.
            if(productName.IndexOf("（")>=0)
            {
                productName = productName.Replace("（", "(");
            }
            if (productName.IndexOf("）") >= 0)
            {
                productName = productName.Replace("）", ")");
            }

            byte[] bytes = Encoding.Default.GetBytes(productName);
            // This limit counts encoded bytes, not characters. A tighter limit follows in
            // GetUpdateNamePacket, where the frame count must stay below 80.
            if (bytes.Length > 72)
            {
                throw new LCDTagException("名称长度不能大于72字节！");
            }
            log.Info("更新品牌名称 串口" + port.PortName + ",地址=" + pickAddr + "," + lcdAddr + "==>" + productName);
            try
            {
                DateTime t1 = DateTime.Now;
                MemoryStream hzkStream = HZK.TextToImage(bytes, Font);//将 产品名称转换为点阵
                DateTime t2 = DateTime.Now;
                log.Debug("生成点阵用时 "+(int)(t2-t1).TotalMilliseconds+ "ms for " + productName);
                List<LCDTagPacket> packets = GetUpdateNamePacket(pickAddr, lcdAddr, hzkStream);
                int no = 0;
                // Frames go out strictly in order and are numbered from 1 for the log. Unless
                // broadcasting, each one must be acknowledged before the next is sent.
                foreach (var item in packets)
                {
                    UpdateNamePacket(port, item, ++no, packets.Count);
                }
            }
            catch (Exception e)
            {
                // Every failure after validation, including an LCDTagException from a frame, is
                // wrapped again with the port, addresses and name. Validation errors above are
                // thrown as they are.
                if (log.IsDebugEnabled)
                {
                    log.Debug("", e);
                }
                throw new LCDTagException("更新品牌名称失败 串口" + port.PortName + ",地址=" + pickAddr + "," + lcdAddr + "==>" + productName + " exception " + e.Message, e);
            }
        }

        private void UpdateNamePacket(SerialPort port, LCDTagPacket packet, int no, int size)
        {
            string str_no = no.ToString() + "/" + size.ToString();
            // Each try clears stale input and resends the full frame, rebuilding it with ToPacket.
            int repeat = 3;
            for (int ii = 1; ii <= repeat; ii++)
            {
                ClearInputBuffer(port);
                MemoryStream txPacket = packet.ToPacket();

                log.Debug("更新名称" + port.PortName + " " + str_no + " " + ByteArrayToHexString(txPacket.ToArray()));
                port.Write(txPacket.ToArray(), 0, (int)txPacket.Length);

                // In broadcast mode the frame is sent once and no reply is awaited.
                if (IsBroadCast)
                {
                    break;
                }
                try
                {
                    // An accepted reply is a frame with a 6-byte payload whose function byte is
                    // 0xFA and whose operation type echoes the frame index.
                    byte[] rec = RecvMessage(port);

                    //校验接收数据
                    if (rec[0] == 0x7E && rec[1] == 0x06
                        && rec[4] == 0xFA && rec[5] == packet.OperationType)
                    {
                        break;
                    }

                }
                catch (Exception e)
                {
                    // Timeouts and read errors on the first two tries are ignored so that the loop
                    // retries; on the third try they are rethrown, wrapped.
                    if (ii == repeat)
                    {
                        throw new LCDTagException("更新名称(" + str_no + ")操作失败...", e);
                    }
                }

                // Reached only when a reply did not match; on the last try this fails, and
                // otherwise the loop resends.
                if (ii == repeat)
                {
                    throw new LCDTagException("更新名称(" + str_no + ")操作失败，错误的响应码！！！");
                }
            }
            
        }

        /// <summary>
        /// 获取更新名称的数据包
        /// </summary>
        /// <param name="pickAddr">拣货器地址</param>
        /// <param name="lcdAddr">液晶地址</param>
        /// <param name="hzkStream">象素流 编码 1：汉字，2：符号</param>
        /// <returns></returns>
        private List<LCDTagPacket> GetUpdateNamePacket(int pickAddr, int lcdAddr, MemoryStream hzkStream)
        {
            List<LCDTagPacket> result = new List<LCDTagPacket>();
            hzkStream.Seek(0, SeekOrigin.Begin);
            int l = (int)hzkStream.Length;
            // Each frame carries 20 stream bytes, rounded up, so 45 bytes give 3 frames. The last
            // frame's unused bytes stay zero because each buffer is freshly allocated.
            int max = l / 20;
            if ((l % 20) > 0)
            {
                max++;
            }

            for (int i = 0; i < max; i++)
            {
                byte[] buf = new byte[20];

                hzkStream.Read(buf, 0, 20);

                LCDTagPacket packet = new LCDTagPacket();
                packet.IsProductName = true;
                packet.ControlAddr = (byte)pickAddr;
                packet.LCDAddr = (byte)lcdAddr;
                packet.FunID = LCDTagPacket.FUNID_UPDATE_NAME_F0;
                // OperationType carries the zero-based frame index; the frame-count limit below
                // keeps it within a byte.
                packet.OperationType = (byte)i;
                packet.Data.Write(buf, 0, 20);

                result.Add(packet);
            }


            {
                // 结束帧
                LCDTagPacket packet = new LCDTagPacket();
                // The end frame leaves IsProductName false, so Code and Status are sent. Its 4
                // header bytes + 2 + 18 zero bytes give the same 24-byte payload as a data frame.
                byte[] buf = new byte[20];

                packet.ControlAddr = (byte)pickAddr;
                packet.LCDAddr = (byte)lcdAddr;
                packet.FunID = LCDTagPacket.FUNID_UPDATE_NAME_F0;
                packet.OperationType = 0x55;
                packet.Code = 0x55;
                packet.Status = 0xAA;
                packet.Data.Write(buf, 0, 18);

                result.Add(packet);
            }
            // At most 79 frames are allowed: 78 data frames plus the end frame, which means a
            // glyph stream of up to 1560 bytes. Twenty-one double-byte characters give 21 * 73 =
            // 1533 bytes and 77 data frames, which passes; twenty-two give 1606 bytes and 81 data
            // frames, which fails.
            if (result.Count >= 80)
            {
                throw new LCDTagException("名称对应的数据包超出范围（最大78帧，实际" + result.Count + "帧）。");
            }
            return result;
        }

        private void CheckAddr(int pickAddr, int lcdAddr)
        {
            // Both bounds are inclusive: pick addresses run from 0 to 255, which fits the one-byte
            // ControlAddr, and LCD addresses from 0 to 2.
            if (pickAddr > 255 || pickAddr < 0)
            {
                throw new LCDTagException("标签地址(" + pickAddr + ")错误，必须在此范围内[0,255]！");
            }
            if (lcdAddr > 2 || lcdAddr < 0)
            {
                throw new LCDTagException("标签液晶地址(" + lcdAddr + ")错误，必须在此范围内[0,2]！");
            }
        }

        /// <summary>
        /// 更新品牌数量
        /// </summary>
        public void UpdateQuantity(string portName, int pickAddr, int lcdAddr, int pieceQuantity, int barQuantity)
        {
            SerialPort port = OpenPort(portName);
            UpdateQuantity(port, pickAddr, lcdAddr, pieceQuantity, barQuantity);
        }
        /// <summary>
        /// 更新品牌数量
        /// </summary>
        public void UpdateQuantity(SerialPort port, int pickAddr, int lcdAddr, int pieceQuantity, int barQuantity)
        {
            CheckAddr(pickAddr, lcdAddr);
            // Each quantity must be between 0 and 99 and travels as a single byte, pieces in Code
            // and bars in Status.
            if (pieceQuantity > 99 || pieceQuantity < 0)
            {
                throw new LCDTagException("数量'件'(" + pieceQuantity + ")错误，必须在此范围内[0,99]！");
            }
            if (barQuantity > 99 || barQuantity < 0)
            {
                throw new LCDTagException("数量'条'(" + barQuantity + ")错误，必须在此范围内[0,99]！");
            }

            LCDTagPacket packet = new LCDTagPacket();
            packet.FunID = LCDTagPacket.FUNID_UPDATE_QUANTITY_01;
            packet.ControlAddr = (byte)pickAddr;
            packet.LCDAddr = (byte)lcdAddr;
            packet.OperationType = LCDTagPacket.OPERATIONTYPE_UPDATE_QUANTITY_03;
            packet.Code = (byte)pieceQuantity;
            packet.Status = (byte)barQuantity;

            ClearInputBuffer(port);
            MemoryStream txPacket = packet.ToPacket();

            log.Info("更新数量 串口" + port.PortName + ",地址=" + pickAddr + "," + lcdAddr + "==>" + pieceQuantity + "件" + barQuantity + "条");
            if (log.IsDebugEnabled)
            {
                log.Debug(ByteArrayToHexString(txPacket.ToArray()));
            }
            port.Write(txPacket.ToArray(), 0, Convert.ToInt32(txPacket.Length));
            if (!IsBroadCast)
            {
                // The reply must be a 10-byte frame with length 6 at index 1, function 0x81 at
                // index 4 and the echoed operation type at index 5. Index 4 is where FunID sits in
                // the layout ToPacket builds.
                byte[] rec = RecvMessage(port);

                //校验接收数据
                if (rec[0] != 0x7e || rec[1] != 0x06
                    || rec[4] != 0x81 || rec[5] != packet.OperationType)
                {
                    throw new LCDTagException("更新数量操作失败，错误的响应码！！！");
                }
            }
        }



        /// <summary>
        /// Polls every 50 ms, first until the output buffer is empty and then until at least 10
        /// bytes have arrived. With the defaults, the send wait fails after 61 polls (about 3 s)
        /// and the receive wait after 41 polls (about 2 s).
        /// </summary>
        private byte[] RecvMessage(SerialPort port,int sleepTime=40,int writeSleepTime=60)
        {
            int retryCount = 0;
            while (port.BytesToWrite > 0)
            {
                if (retryCount > writeSleepTime)
                {
                    throw new LCDTagException("发送超时！！！");
                }
                Thread.Sleep(50);
                retryCount++;
            }
            retryCount = 0;
            while (port.BytesToRead < 10)
            {
                if (retryCount > sleepTime)
                {//未接收到应答反馈信息
                    throw new LCDTagException("未接收到标签的应答反馈信息(" + port.BytesToRead + "/10)！！！");
                }
                Thread.Sleep(50);
                retryCount++;
            }
            // Only 10 bytes are requested; anything beyond them stays in the buffer until the next
            // ClearInputBuffer.
            byte[] bytes = new byte[10];
            port.Read(bytes, 0, 10);
            return bytes;
        }



        /// <summary>
        /// 点灯、关灯
        /// </summary>
        /// <param name="port"></param>
        /// <param name="pickAddr"></param>
        /// <param name="lcdAddr"></param>
        /// <param name="isOpen"></param>
        private void Light(SerialPort port, int pickAddr, int lcdAddr, Boolean isOpen)
        {
            
            // This path needs a port that is already open; the name-based overloads open it
            // through OpenPort.
            if (!port.IsOpen)
            {
                throw new LCDTagException("串口未打开，不能发送数据包！");
            }

            LCDTagPacket packet = new LCDTagPacket();
            packet.FunID = LCDTagPacket.FUNID_LIGHT_03;
            packet.Code = 0x00;
            // Addresses are not range-checked here; the byte cast keeps only the low 8 bits, so
            // 256 becomes 0.
            packet.ControlAddr = (byte)pickAddr;
            packet.LCDAddr = (byte)lcdAddr;
            // Light and mode packets share FunID 0x03 and differ by OperationType, which is 0x02
            // here and 0x00 in SetMode. Status 0x55 turns the backlight on and 0xAA turns it off.
            packet.OperationType = LCDTagPacket.OPERATIONTYPE_LIGHT_02;
            if (isOpen)
            {
                packet.Status = LCDTagPacket.Status_LIGHT_ON_55;
            }
            else
            {
                packet.Status = LCDTagPacket.Status_LIGHT_OFF_aa;
            }


            // Stale bytes are cleared before sending, so an earlier unread reply is not taken as
            // the answer to this frame.
            ClearInputBuffer(port);
            MemoryStream txPacket = packet.ToPacket();

            log.Info((isOpen ?"亮灯":"灭灯") + " 串口" + port.PortName + ",地址=" + pickAddr + "," + lcdAddr);
            if (log.IsDebugEnabled)
            {
                log.Debug(ByteArrayToHexString(txPacket.ToArray()));
            }
            port.Write(txPacket.ToArray(), 0, (int)txPacket.Length);
            if (!IsBroadCast)
            {
                byte[] rec = RecvMessage(port);
                if (rec[4] != 0x83 || rec[5] != packet.OperationType || rec[0] != 0x7E || rec[1] != 0x06)
                {
                    string emsg = "背光操作失败，错误的响应码！！！";
                    log.Info(emsg);
                    if (log.IsDebugEnabled)
                    {
                        log.Debug(emsg + ByteArrayToHexString(rec));
                    }
                    
                    throw new LCDTagException(emsg);
                }
            }
        }


        /// <summary>
        /// 设置工作模式
        /// </summary>
        public void SetModeWork(string portName, int pickAddr, int lcdAddr)
        {
            SerialPort port = OpenPort(portName);
            SetModeWork(port, pickAddr, lcdAddr);
        }
        /// <summary>
        /// 设置工作模式
        /// </summary>
        public void SetModeWork(SerialPort port, int pickAddr, int lcdAddr)
        {
            SetMode(port, pickAddr, lcdAddr, true);
        }

        /// <summary>
        /// 设置地址模式
        /// </summary>
        public void SetModeAddr(string portName, int pickAddr, int lcdAddr)
        {
            SerialPort port = OpenPort(portName);
            SetModeAddr(port, pickAddr, lcdAddr);
        }
        /// <summary>
        /// 设置地址模式
        /// </summary>
        public void SetModeAddr(SerialPort port, int pickAddr, int lcdAddr)
        {
            SetMode(port, pickAddr, lcdAddr, false);
        }


        /// <summary>
        /// 设置工作模式
        /// </summary>
        /// <param name="port"></param>
        /// <param name="pickAddr"></param>
        /// <param name="lcdAddr"></param>
        /// <param name="isWork">true工作模式，否则地址模式</param>
        private void SetMode(SerialPort port, int pickAddr, int lcdAddr, Boolean isWork)
        {
            if (!port.IsOpen)
            {
                throw new LCDTagException("串口未打开，不能发送数据包！");
            }

            LCDTagPacket packet = new LCDTagPacket();
            packet.FunID = LCDTagPacket.FUNID_SETMODE_03;
            packet.Code = 0x00;
            packet.ControlAddr = (byte)pickAddr;
            packet.LCDAddr = (byte)lcdAddr;
            packet.OperationType = LCDTagPacket.OPERATIONTYPE_SETMODE_00;//操作类型 设置模式

            // Status selects the mode: 0x05 for work, 0x03 for address.
            if (isWork)
            {
                packet.Status = LCDTagPacket.Status_SETMODE_WORK_05;//工作模式
            }
            else
            {
                packet.Status = LCDTagPacket.Status_SETMODE_ADDR_03;//地址模式
            }
            

            ClearInputBuffer(port);
            MemoryStream txPacket = packet.ToPacket();

            log.Info("工作模式 " + (isWork?"工作":"地址") + " 串口" + port.PortName + ",地址=" + pickAddr + "," + lcdAddr);
            if (log.IsDebugEnabled)
            {
                log.Debug(ByteArrayToHexString(txPacket.ToArray()));
            }
            port.Write(txPacket.ToArray(), 0, (int)txPacket.Length);
            if (!IsBroadCast)
            {
                byte[] rec = RecvMessage(port);

                //校验接收数据
                if (rec[0] != 0x7e || rec[1] != 0x06
                    || rec[4] != 0x83 || rec[5] != packet.OperationType)
                {
                    throw new LCDTagException("工作模式操作失败，错误的响应码！！！");
                }
            }
        }



        /// <summary>
        /// 清空读缓存
        /// </summary>
        /// <param name="port"></param>
        private void ClearInputBuffer(SerialPort port)
        {
            // Loops because more bytes can arrive while ReadExisting runs.
            while (port.BytesToRead > 0)
            {
                port.ReadExisting();
            }
        }

        /// <summary>
        /// 字节流转换为十六进制字符串
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ByteArrayToHexString(byte[] bytes)
        {
            // The output looks like "【2】 7e 0a": the length in brackets, then each byte as two
            // lowercase hex digits after a space.
            StringBuilder builder = new StringBuilder();
             builder.Append("【"+bytes.Length+"】");
            for (int i = 0; i < bytes.Length; i++)
            {
                byte b = bytes[i];
                builder.Append(" ");
                builder.Append(b.ToString("x2"));
            }
            return builder.ToString();

        }
    }
}

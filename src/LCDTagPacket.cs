/*
 * Builds one serial frame for a tag. ToPacket writes the start byte, a length byte, the payload
 * and a CRC16 computed over the length plus the payload. The payload is ControlAddr, LCDAddr,
 * FunID and OperationType, followed by Code and Status unless IsProductName is set, followed by
 * the contents of Data.
 */
using System;
using System.Linq;
using System.IO;

namespace JALMENO.LCDTag
{
    /// <summary>
    /// 通讯数据包
    /// </summary>
    public class LCDTagPacket
    {
        /// <summary>
        /// 更新名称
        /// </summary>
        public const byte FUNID_UPDATE_NAME_F0 = 0xF0;

        /// <summary>
        /// 更新数量
        /// </summary>
        public const byte FUNID_UPDATE_QUANTITY_01 = 0x01;

        /// <summary>
        /// 点亮灯
        /// </summary>
        public const byte FUNID_LIGHT_03 = 0x03;

        /// <summary>
        /// Same byte as FUNID_LIGHT_03; OperationType tells the two commands apart.
        /// </summary>
        public const byte FUNID_SETMODE_03 = 0x03;
        

        /// <summary>
        /// 设置背光
        /// </summary>
        public const byte OPERATIONTYPE_LIGHT_02 = 0x02;

        /// <summary>
        /// 更新数量
        /// </summary>
        public const byte OPERATIONTYPE_UPDATE_QUANTITY_03 = 0x03;

        /// <summary>
        /// 设置模式
        /// </summary>
        public const byte OPERATIONTYPE_SETMODE_00 = 0x00;

        /// <summary>
        /// 工作状态
        /// </summary>
        public const byte Status_UPDATE_QUANTITY_00 = 0x00;

        /// <summary>
        /// 背光亮
        /// </summary>
        public const byte Status_LIGHT_ON_55 = 0x55;

        /// <summary>
        /// 背光灭 0xaa
        /// </summary>
        public const byte Status_LIGHT_OFF_aa = 0xaa;

        /// <summary>
        /// 地址模式
        /// </summary>
        public const byte Status_SETMODE_ADDR_03 = 0x03;

        /// <summary>
        /// 工作模式
        /// </summary>
        public const byte Status_SETMODE_WORK_05 = 0x05;

        /// <summary>
        /// When true, ToPacket leaves out Code and Status, so a name frame's payload is 4 header
        /// bytes plus its data.
        /// </summary>
        public Boolean IsProductName { get; set; }

        public LCDTagPacket()
        {
            // Data starts as an empty stream, so packets that never write to it carry no data
            // bytes.
            SignalCode = 0x7E;
            Data = new MemoryStream();
        }

        /// <summary>
        /// 起始信号，固定“7E”。
        /// </summary>
        public byte SignalCode { get; set; }

        /// <summary>
        /// 捡货器:00；对应1#口；MAX：FF；对应256#
        /// </summary>
        public byte ControlAddr { get; set; }

        /// <summary>
        /// LC310：00；LC210：00、01；
        /// LC410：00、01、02。
        /// </summary>
        public byte LCDAddr { get; set; }

        /// <summary>
        /// 3：表示亮灭灯
        /// 1：更新名称和数量
        /// 0：更新状态
        /// </summary>
        public byte FunID { get; set; }

        /// <summary>
        /// 操作类型
        /// 0：段码
        /// 1：显示在右侧
        /// 2：表示点亮背光（address=2时表示熄灭背光）；
        /// 3：更新数量
        /// </summary>
        public byte OperationType { get; set; }

        /// <summary>
        /// 件数
        /// </summary>
        public byte Code { get; set; }

        /// <summary>
        /// 条数
        /// </summary>
        public byte Status { get; set; }

        /// <summary>
        /// 点阵数据（显示条形码时包含点阵数据）。
        /// </summary>
        public MemoryStream Data { get; set; }

        public MemoryStream ToPacket()
        {
            MemoryStream stream = new MemoryStream();
            MemoryStream subPacket = new MemoryStream();
            subPacket.WriteByte(ControlAddr);
            subPacket.WriteByte(LCDAddr);
            subPacket.WriteByte(FunID);
            subPacket.WriteByte(OperationType);
            if (!IsProductName)
            {
                subPacket.WriteByte(Code);
                subPacket.WriteByte(Status);
            }
            if (Data != null && Data.Length > 0)
            {
                // WriteTo copies the whole buffer regardless of Position, so a packet can be
                // serialized more than once with the same result.
                Data.WriteTo(subPacket);
            }
            MemoryStream subPacket2 = new MemoryStream();
            // The length counts payload bytes only and is cast to a byte. A quantity frame has 6,
            // giving 1 + 1 + 6 + 2 = 10 bytes on the wire.
            subPacket2.WriteByte((byte)subPacket.Length);
            subPacket.WriteTo(subPacket2);
            
            //生成数据
            ushort code = CRC16.Generage(subPacket2.ToArray());
            // The CRC covers the length byte and the payload but not the start byte. Because
            // Generage returns its CRC byte-swapped, code / 256 is the CRC's low byte, and that
            // byte is sent first.
            stream.WriteByte(SignalCode);
            subPacket2.WriteTo(stream);
            stream.WriteByte((byte)(code / 256));
            stream.WriteByte((byte)(code % 256));
            return stream;
        }
    }
}

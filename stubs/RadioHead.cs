/*
 * Stand-in for the radio head, the device behind the USB serial port. It answers the head's packet
 * protocol from its own latches and flash, which last while the process runs. A request is a
 * command byte and its little-endian arguments; the answer is an error byte (0, or an RH_Error
 * value negated) and the data. The environment variable RH_STUB_PORT names the COM number it is
 * plugged into; unset, no head is plugged in.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Keysight.MimeVia.NG.Core.IO.VisaIO
{
    internal static class RadioHead
    {
        /// <summary>
        /// The head's USB serial function, as Windows names the device.
        /// </summary>
        public const string PNP_DEVICE_ID = @"USB\VID_1CBE&PID_0007&MI_00\6&2A4F1C3B&0&0000";

        const byte CMD_READ_LATCH = 1;
        const byte CMD_WRITE_LATCH = 2;
        const byte CMD_READ_FLASH = 3;
        const byte CMD_WRITE_FLASH = 4;
        const byte CMD_ERASE_FLASH = 5;
        const byte CMD_FLASH_CONFIG = 6;
        const byte CMD_REBOOT = 7;
        const byte CMD_ALIGN_DAC = 8;

        const byte ERR_BAD_PARAM = 1;
        const byte ERR_BAD_LATCH = 3;

        const uint LATCH_PLL_LOCK = 0x0104;
        const uint LATCH_PLL_START = 0x0500;

        private class Flash
        {
            public uint m_type;
            public uint m_sectorSize;
            public uint m_pageSize;
            public byte[] m_data;

            public Flash(uint type, uint size, uint sectorSize, uint pageSize)
            {
                m_type = type;
                m_sectorSize = sectorSize;
                m_pageSize = pageSize;
                m_data = new byte[size];
                Array.Fill(m_data, (byte)0xFF);
            }
        }

        private static object m_lock = new object();
        private static Dictionary<uint, uint> m_latches = PowerOnLatches();
        private static Dictionary<uint, Flash> m_flash = new Dictionary<uint, Flash>
        {
            { 0x0000, new Flash(1, 0x40000, 0x1000, 0x100) },   // MCU
            { 0x0001, new Flash(1, 0x100000, 0x10000, 0x100) }, // FPGA
            { 0x0002, new Flash(1, 0x10000, 0x1000, 0x100) },   // CAL
            { 0x0080, new Flash(2, 0x800, 0x20, 0x20) },        // EEPROMs
            { 0x0081, new Flash(2, 0x800, 0x20, 0x20) },
            { 0x0082, new Flash(2, 0x800, 0x20, 0x20) },
            { 0x0083, new Flash(2, 0x800, 0x20, 0x20) },
            { 0x0084, new Flash(2, 0x800, 0x20, 0x20) },
        };
        /// <summary>
        /// The DAC levels that the trigger input swings between, for each trigger DAC.
        /// </summary>
        private static ushort[,] m_triggerSwing = { { 0x0400, 0x0C00 }, { 0x0600, 0x0A00 }, { 0x0200, 0x0E00 } };

        /// <summary>
        /// The COM number the head is plugged into, or -1.
        /// </summary>
        public static int PluggedPort()
        {
            int port;
            if (int.TryParse(Environment.GetEnvironmentVariable("RH_STUB_PORT"), out port))
            {
                return port;
            }
            return -1;
        }

        private static Dictionary<uint, uint> PowerOnLatches()
        {
            Dictionary<uint, uint> latches = new Dictionary<uint, uint>();
            latches[0x0000] = 0;            // GPIO
            latches[LATCH_PLL_LOCK] = 0;
            latches[LATCH_PLL_START] = 0;
            latches[0xF000] = 0x14020301;   // MCU version
            latches[0xF001] = 0x14020302;   // FPGA version
            latches[0xF004] = 0x00D50002;   // head version: hwId in the upper half, hwRev in the lower
            for (uint node = 0; node < 16; node++)
            {
                latches[0xF010 + node] = 1000 + 25 * node;  // analog bus, mV
            }
            return latches;
        }

        public static byte[] Answer(byte[] request)
        {
            MemoryStream answer = new MemoryStream();
            BinaryWriter data = new BinaryWriter(answer);
            data.Write((byte)0);
            byte error;
            lock (m_lock)
            {
                try
                {
                    error = Run(new BinaryReader(new MemoryStream(request)), data);
                }
                catch (EndOfStreamException)
                {
                    error = ERR_BAD_PARAM;
                }
            }
            return (error == 0) ? answer.ToArray() : new byte[] { error };
        }

        private static byte Run(BinaryReader args, BinaryWriter data)
        {
            uint latch, mask, addr, size;
            Flash flash;
            switch (args.ReadByte())
            {
                case CMD_READ_LATCH:
                    latch = args.ReadUInt32();
                    mask = LatchMask(args.ReadUInt32());
                    if (mask == 0)
                    {
                        return ERR_BAD_PARAM;
                    }
                    if (!m_latches.ContainsKey(latch))
                    {
                        return ERR_BAD_LATCH;
                    }
                    data.Write(m_latches[latch] & mask);
                    return 0;
                case CMD_WRITE_LATCH:
                    latch = args.ReadUInt32();
                    mask = LatchMask(args.ReadUInt32());
                    uint value = args.ReadUInt32();
                    if (mask == 0)
                    {
                        return ERR_BAD_PARAM;
                    }
                    if (!m_latches.ContainsKey(latch))
                    {
                        return ERR_BAD_LATCH;
                    }
                    m_latches[latch] = value & mask;
                    if (latch == LATCH_PLL_START && (value & 1) != 0)
                    {
                        m_latches[LATCH_PLL_LOCK] = 1;
                    }
                    return 0;
                case CMD_READ_FLASH:
                    flash = Region(args.ReadUInt32(), addr = args.ReadUInt32(), size = args.ReadUInt32());
                    if (flash == null)
                    {
                        return ERR_BAD_PARAM;
                    }
                    data.Write(flash.m_data, (int)addr, (int)size);
                    return 0;
                case CMD_WRITE_FLASH:
                    flash = Region(args.ReadUInt32(), addr = args.ReadUInt32(), size = args.ReadUInt32());
                    byte[] bytes = args.ReadBytes((int)size);
                    if (flash == null || bytes.Length != size)
                    {
                        return ERR_BAD_PARAM;
                    }
                    bytes.CopyTo(flash.m_data, addr);
                    return 0;
                case CMD_ERASE_FLASH:
                    flash = Region(args.ReadUInt32(), addr = args.ReadUInt32(), size = args.ReadUInt32());
                    if (flash == null)
                    {
                        return ERR_BAD_PARAM;
                    }
                    // Whole sectors: from the one that holds the first byte to the one that holds the last
                    uint first = addr / flash.m_sectorSize * flash.m_sectorSize;
                    uint end = (addr + size + flash.m_sectorSize - 1) / flash.m_sectorSize * flash.m_sectorSize;
                    Array.Fill(flash.m_data, (byte)0xFF, (int)first, (int)(end - first));
                    return 0;
                case CMD_FLASH_CONFIG:
                    flash = Region(args.ReadUInt32(), 0, 0);
                    if (flash == null)
                    {
                        return ERR_BAD_PARAM;
                    }
                    data.Write(flash.m_type);
                    data.Write((uint)flash.m_data.Length);
                    data.Write(flash.m_sectorSize);
                    data.Write(flash.m_pageSize);
                    return 0;
                case CMD_REBOOT:
                    if (args.ReadUInt32() > 2)
                    {
                        return ERR_BAD_PARAM;
                    }
                    m_latches = PowerOnLatches();
                    return 0;
                case CMD_ALIGN_DAC:
                    uint dacId = args.ReadUInt32();
                    args.ReadUInt32();      // settling delay
                    if (dacId >= m_triggerSwing.GetLength(0))
                    {
                        return ERR_BAD_PARAM;
                    }
                    data.Write(m_triggerSwing[dacId, 0]);
                    data.Write(m_triggerSwing[dacId, 1]);
                    return 0;
                default:
                    return ERR_BAD_PARAM;
            }
        }

        /// <summary>
        /// Latches are 1 to 4 bytes wide; any other size gives 0.
        /// </summary>
        private static uint LatchMask(uint latchSize)
        {
            return (latchSize >= 1 && latchSize <= 4) ? (uint)((1UL << (int)(8 * latchSize)) - 1) : 0;
        }

        /// <summary>
        /// The flash region, or null when there is none or the range runs past its end.
        /// </summary>
        private static Flash Region(uint flashId, uint startAddr, uint size)
        {
            Flash flash;
            if (!m_flash.TryGetValue(flashId, out flash) || (ulong)startAddr + size > (ulong)flash.m_data.Length)
            {
                return null;
            }
            return flash;
        }
    }
}

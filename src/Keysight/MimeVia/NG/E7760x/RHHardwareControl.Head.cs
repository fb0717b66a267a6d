/*
 * The calls that reach a radio head over its USB serial port, and the modem throughput test.
 * sendPacket is the one transport: a request is a 2-byte little-endian length and that many
 * bytes, a command byte and its little-endian arguments; a response is a 2-byte length, an error
 * byte (0, or an RH_Error value negated) and the data. The port stays open between packets and is
 * closed by its delayed-close timer once they stop. GetStatus, ReadAbusInternal and CalibratePll
 * go through the session's own latch calls, so they run on a simulated session as well.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using Keysight.MimeVia.NG.Core.IO.VisaIO;

namespace Keysight.MimeVia.NG.E7760x
{
    public partial class RHHardwareControl
    {
        const byte CMD_READ_LATCH = 1;
        const byte CMD_WRITE_LATCH = 2;
        const byte CMD_READ_FLASH = 3;
        const byte CMD_WRITE_FLASH = 4;
        const byte CMD_ERASE_FLASH = 5;
        const byte CMD_FLASH_CONFIG = 6;
        const byte CMD_REBOOT = 7;
        const byte CMD_ALIGN_DAC = 8;

        const uint LATCH_MCU_VER = 0xF000;
        const uint LATCH_FPGA_VER = 0xF001;
        const uint LATCH_ABUS = 0xF010;
        const uint LATCH_PLL_LOCK = 0x0104;
        const uint TEST_BURST = 64; // words

        public int sendPacket(RHSession session, byte[] reqPacket, ushort size, out byte[] rspPacket, out byte errCode, int timeout)
        {
            rspPacket = null;
            errCode = 0;
            USB_State state = USB_State.GetUsbState(session.usbPort);
            if (state == null)
            {
                return (int)ReturnCodes.E_MODEM_API_INVALID_SESSION;
            }
            lock (state.m_viDesc)
            {
                state.StopTimer();
                int err = state.OpenPort(VISA_TIMEOUT);
                if (err != (int)ReturnCodes.SUCCESS)
                {
                    return err;
                }

                byte[] request = new byte[] { (byte)reqPacket.Length, (byte)(reqPacket.Length >> 8) }.Concat(reqPacket).ToArray();
                byte[] header = new byte[2];
                byte[] response = null;
                int count;
                err = AgVisa32.viWrite(state.m_vi, request, request.Length, out count);
                if (err == VisaStatus.VI_SUCCESS)
                {
                    err = AgVisa32.viSetAttribute(state.m_vi, VisaAttributes.VI_ATTR_TMO_VALUE, timeout);
                }
                if (err == VisaStatus.VI_SUCCESS)
                {
                    err = AgVisa32.viRead(state.m_vi, header, header.Length, out count);
                }
                if (IsSuccess(err))
                {
                    response = new byte[header[0] | (header[1] << 8)];
                    err = AgVisa32.viRead(state.m_vi, response, response.Length, out count);
                }
                if (!IsSuccess(err))
                {
                    return state.ClosePort(err);
                }

                errCode = response[0];
                rspPacket = new byte[(size == 0) ? response.Length - 1 : size];
                Array.Copy(response, 1, rspPacket, 0, Math.Min(response.Length - 1, rspPacket.Length));
                state.StartTimer((int)VISA_TIMEOUT);
            }
            return (int)ReturnCodes.SUCCESS;
        }

        public int ReadLatch(RHSession session, uint latch, uint latchSize, out uint latchValue)
        {
            latchValue = 0;
            BinaryReader answer;
            int err = HeadCommand(session, Request(CMD_READ_LATCH, latch, latchSize), VISA_TIMEOUT, out answer);
            if (err == (int)ReturnCodes.SUCCESS)
            {
                latchValue = answer.ReadUInt32();
            }
            return err;
        }

        /// <summary>
        /// The written latch is read back and must match.
        /// </summary>
        public int WriteLatch(RHSession session, uint latch, uint latchSize, uint latchValue)
        {
            BinaryReader answer;
            int err = HeadCommand(session, Request(CMD_WRITE_LATCH, latch, latchSize, latchValue), VISA_TIMEOUT, out answer);
            if (err != (int)ReturnCodes.SUCCESS)
            {
                return err;
            }
            uint readBack;
            err = ReadLatch(session, latch, latchSize, out readBack);
            if (err == (int)ReturnCodes.SUCCESS && readBack != latchValue)
            {
                return (int)RH_Error.VERIFY;
            }
            return err;
        }

        public int ReadFlash(RHSession session, RH_Flash flashId, uint startAddr, uint dataSize, byte[] data, uint startIndex)
        {
            BinaryReader answer;
            int err = HeadCommand(session, Request(CMD_READ_FLASH, (uint)flashId, startAddr, dataSize), FLASH_TIMEOUT, out answer);
            if (err == (int)ReturnCodes.SUCCESS)
            {
                answer.Read(data, (int)startIndex, (int)dataSize);
            }
            return err;
        }

        public int WriteFlash(RHSession session, RH_Flash flashId, uint startAddr, uint dataSize, byte[] data, uint startIndex)
        {
            byte[] request = Request(CMD_WRITE_FLASH, (uint)flashId, startAddr, dataSize).Concat(data.Skip((int)startIndex).Take((int)dataSize)).ToArray();
            BinaryReader answer;
            return HeadCommand(session, request, FLASH_TIMEOUT, out answer);
        }

        public int EraseFlash(RHSession session, RH_Flash flashId, uint startAddr, uint eraseSize)
        {
            BinaryReader answer;
            return HeadCommand(session, Request(CMD_ERASE_FLASH, (uint)flashId, startAddr, eraseSize), FLASH_TIMEOUT, out answer);
        }

        public int GetFlashConfig(RHSession session, RH_Flash flashId, out uint flashType, out uint flashSize, out uint sectorSize, out uint pageSize)
        {
            flashType = 0;
            flashSize = 0;
            sectorSize = 0;
            pageSize = 0;
            BinaryReader answer;
            int err = HeadCommand(session, Request(CMD_FLASH_CONFIG, (uint)flashId), FLASH_TIMEOUT, out answer);
            if (err == (int)ReturnCodes.SUCCESS)
            {
                flashType = answer.ReadUInt32();
                flashSize = answer.ReadUInt32();
                sectorSize = answer.ReadUInt32();
                pageSize = answer.ReadUInt32();
            }
            return err;
        }

        public int Reboot(RHSession session, RH_Boot rebootFlags)
        {
            BinaryReader answer;
            return HeadCommand(session, Request(CMD_REBOOT, (uint)rebootFlags), VISA_TIMEOUT, out answer);
        }

        /// <summary>
        /// The head runs the alignment and answers the DAC window.
        /// </summary>
        public int AlignDac(RHSession session, RH_TriggerDac dacId, byte stableDelay, out ushort minDac, out ushort maxDac)
        {
            minDac = 0;
            maxDac = 0;
            BinaryReader answer;
            int err = HeadCommand(session, Request(CMD_ALIGN_DAC, (uint)dacId, stableDelay), VISA_TIMEOUT, out answer);
            if (err == (int)ReturnCodes.SUCCESS)
            {
                minDac = answer.ReadUInt16();
                maxDac = answer.ReadUInt16();
            }
            return err;
        }

        /// <summary>
        /// Fills versions from the MCU, FPGA and head version latches, as many as it holds. With
        /// doSync the session takes hwId and hwRev from the head version.
        /// </summary>
        public int GetStatus(RHSession session, uint[] versions, bool doSync)
        {
            if (versions == null || versions.Length == 0)
            {
                return (int)RH_Error.BAD_PARAM;
            }
            uint[] latches = { LATCH_MCU_VER, LATCH_FPGA_VER, LATCH_HEAD_VER };
            int err;
            for (int i = 0; i < versions.Length && i < latches.Length; i++)
            {
                err = session.ReadLatch(latches[i], 4, out versions[i]);
                if (err != (int)ReturnCodes.SUCCESS)
                {
                    return err;
                }
            }
            if (doSync)
            {
                uint headVer;
                err = session.ReadLatch(LATCH_HEAD_VER, 4, out headVer);
                if (err != (int)ReturnCodes.SUCCESS)
                {
                    return err;
                }
                session.hwId = (headVer & HWID_ID_MASK) >> 16;
                session.hwRev = headVer & ~HWID_ID_MASK;
            }
            return (int)ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Starts the PLL and waits up to LONG_TIMEOUT for it to lock.
        /// </summary>
        public int CalibratePll(RHSession session)
        {
            int err = session.WriteLatch((uint)RH_Latch.BASE_PLL, 4, 1);
            Stopwatch watch = Stopwatch.StartNew();
            while (err == (int)ReturnCodes.SUCCESS)
            {
                uint locked;
                err = session.ReadLatch(LATCH_PLL_LOCK, 4, out locked);
                if (err == (int)ReturnCodes.SUCCESS && locked == 1)
                {
                    return err;
                }
                if (watch.ElapsedMilliseconds >= LONG_TIMEOUT)
                {
                    return (int)RH_Error.TIMEOUT;
                }
                Thread.Sleep((int)SHORT_TIMEOUT);
            }
            return err;
        }

        /// <summary>
        /// The node's latch holds mV; isUv gives µV.
        /// </summary>
        private int ReadAbusInternal(RHSession session, RH_Abus abusNode, bool isUv, out uint voltage)
        {
            int err = session.ReadLatch(LATCH_ABUS + (uint)abusNode, 4, out voltage);
            if (isUv)
            {
                voltage *= 1000;
            }
            return err;
        }

        private int SyncHead(RHSession session)
        {
            return GetStatus(session, new uint[1], true);
        }

        /// <summary>
        /// Runs while testEnabled. A press of SW1 makes this end the link master. Each pass
        /// exchanges a burst of test words with the head's modem, and about once a second the
        /// words per second and errors are printed. With no modem state it only watches the
        /// switches.
        /// </summary>
        private unsafe void testTask(object arg)
        {
            RHSession session = arg as RHSession;
            _connState* pState = (session == null) ? null : session.pConnState;
            uint words = 0;
            int errors = 0;
            Stopwatch watch = Stopwatch.StartNew();
            while (testEnabled)
            {
                if (sw1Pressed() && pState != null)
                {
                    RH_NativeMethods.modemCmdWrite(pState, (uint)AL_MB_COMMANDS.cmdStartTx);
                }
                if (pState != null)
                {
                    errors += RH_NativeMethods.modemTestSpi(pState, TEST_BURST);
                    words += TEST_BURST;
                    if (watch.ElapsedMilliseconds >= 1000)
                    {
                        Console.WriteLine("throughput: {0} words/s, {1} errors", words * 1000 / watch.ElapsedMilliseconds, errors);
                        words = 0;
                        errors = 0;
                        watch.Restart();
                    }
                }
                Thread.Sleep((int)SHORT_TIMEOUT);
            }
        }

        /// <summary>
        /// Sends one command and hands back the data of the head's answer.
        /// </summary>
        private int HeadCommand(RHSession session, byte[] request, uint timeout, out BinaryReader answer)
        {
            answer = null;
            byte[] rspPacket;
            byte errCode;
            int err = sendPacket(session, request, 0, out rspPacket, out errCode, (int)timeout);
            if (err != (int)ReturnCodes.SUCCESS)
            {
                return err;
            }
            if (errCode != 0)
            {
                return -errCode;
            }
            answer = new BinaryReader(new MemoryStream(rspPacket));
            return err;
        }

        private static byte[] Request(byte command, params uint[] args)
        {
            MemoryStream request = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(request);
            writer.Write(command);
            foreach (uint arg in args)
            {
                writer.Write(arg);
            }
            return request.ToArray();
        }
    }
}

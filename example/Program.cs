/*
 * Finds the radio head and works it the way a caller would, then drives a modem over a PCIe
 * session kept in memory. With RH_STUB_PORT set, the stand-in head is plugged into that COM port;
 * unset, the simulated session is used.
 */
using System;
using System.Collections.Generic;

using Keysight.MimeVia.NG.Core.IO;
using Keysight.MimeVia.NG.E7760x;

/// <summary>
/// Opens a radio head session, taking a head found on a USB serial port if there is one and a
/// simulated session if not, then runs each head call once and prints its return code with the
/// values it read. The flash calls run only when the session has a non-zero port, and on that path
/// the session is also closed before it is disposed. The second half drives a modem through
/// RHHardwareControl over a MockSession, whose registers live in memory, and disposes the modem
/// session before the control.
/// </summary>
class Program
{
    static void Main()
    {
        List<string> errors = new List<string>();
        RHSession session;
        if (RHSession.FindAndOpen(errors, false, out session))
        {
            Console.WriteLine("head found on COM{0}", session.usbPort);
        }
        else
        {
            // Passing true here gives the simulated session that the message below reports.
            RHSession.FindAndOpen(errors, true, out session);
            Console.WriteLine("no head found: simulated session on port {0}", session.usbPort);
        }

        uint[] versions = new uint[3];
        // Arguments are evaluated left to right, so versions, hwId and hwRev are read only after
        // GetStatus has returned.
        Console.WriteLine("GetStatus: {0}, versions {1:X8} {2:X8} {3:X8}, hwId 0x{4:X} hwRev {5}",
            session.GetStatus(versions, true), versions[0], versions[1], versions[2], session.hwId, session.hwRev);
        uint value;
        Console.WriteLine("WriteLatch 0x0000 = 0x5A: {0}", session.WriteLatch(0x0000, 4, 0x5A));
        // The same order holds here: value is printed as ReadLatch left it.
        Console.WriteLine("ReadLatch 0x0000: {0}, 0x{1:X}", session.ReadLatch(0x0000, 4, out value), value);
        Console.WriteLine("ReadAbus ALOG_DET_RX: {0}, {1} mV", session.ReadAbus(RH_Abus.ALOG_DET_RX, out value), value);
        Console.WriteLine("ReadAbusUv ALOG_DET_RX: {0}, {1} uV", session.ReadAbusUv(RH_Abus.ALOG_DET_RX, out value), value);

        if (session.usbPort != 0)
        {
            uint flashType, flashSize, sectorSize, pageSize;
            Console.WriteLine("GetFlashConfig CAL: {0}, type {1}, size 0x{2:X}, sector 0x{3:X}, page 0x{4:X}",
                session.GetFlashConfig(RH_Flash.FLASH_CAL, out flashType, out flashSize, out sectorSize, out pageSize),
                flashType, flashSize, sectorSize, pageSize);
            byte[] data = { 0x11, 0x22, 0x33, 0x44 };
            // Writes the four bytes of data, from index 0, to CAL flash offset 0x10, reads them
            // back, erases the same four bytes and reads again, so the two dumps show the write
            // and then the erase.
            Console.WriteLine("WriteFlash CAL 0x10: {0}", session.WriteFlash(RH_Flash.FLASH_CAL, 0x10, 4, data, 0));
            byte[] read = new byte[4];
            Console.WriteLine("ReadFlash CAL 0x10: {0}, {1}", session.ReadFlash(RH_Flash.FLASH_CAL, 0x10, 4, read, 0), BitConverter.ToString(read));
            Console.WriteLine("EraseFlash CAL 0x10: {0}", session.EraseFlash(RH_Flash.FLASH_CAL, 0x10, 4));
            Console.WriteLine("ReadFlash CAL 0x10: {0}, {1}", session.ReadFlash(RH_Flash.FLASH_CAL, 0x10, 4, read, 0), BitConverter.ToString(read));
            session.Close();
            Console.WriteLine("closed");
        }
        session.Dispose();

        RHHardwareControl control = new RHHardwareControl(0, new MockSession(), 0, null, null);
        control.Init();
        RHSession modem = control.CreateSession(1);
        Console.WriteLine("SetModemTxPower 12: {0}", control.SetModemTxPower(modem, 12));
        Console.WriteLine("SetModemDebugMode TX_CW: {0}", control.SetModemDebugMode(modem, RH_ModemTestMode.TX_CW));
        Console.WriteLine("ReadModemDebugData tx power {0}, CW {1}", control.ReadModemDebugData(modem, 1), control.ReadModemDebugData(modem, 2));
        control.PrintStatus(modem);
        control.DumpLog(modem);
        modem.Dispose();
        control.Dispose();
    }
}

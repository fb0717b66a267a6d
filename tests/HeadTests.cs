using System;
using System.Collections.Generic;
using System.Threading;

using Keysight.MimeVia.NG.E7760x;
using Xunit;

// The stand-in head's port is set through the environment, which all tests share.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class HeadTests : IDisposable
{
    const uint HEAD_PORT = 7;
    private RHSession m_session;

    public HeadTests()
    {
        // The stub's viOpen reads this variable on every open, and one test clears it, so it is
        // set again for each test.
        Environment.SetEnvironmentVariable("RH_STUB_PORT", HEAD_PORT.ToString());
        m_session = new RHHardwareControl(0, null, 0, null, null).CreateSession(0, HEAD_PORT);
    }

    public void Dispose()
    {
        m_session.Dispose();
    }

    [Fact]
    public void FindAndOpenFindsThePluggedHeadOrFallsBackToSimulation()
    {
        RHSession session;
        Assert.True(RHSession.FindAndOpen(new List<string>(), false, out session));
        Assert.Equal(HEAD_PORT, session.usbPort);

        // PluggedPort now gives -1 and viOpen refuses every resource, so the second argument alone
        // decides between failing with a null session and falling back to a simulated session on
        // port 0.
        Environment.SetEnvironmentVariable("RH_STUB_PORT", null);
        Assert.False(RHSession.FindAndOpen(new List<string>(), false, out session));
        Assert.Null(session);
        Assert.True(RHSession.FindAndOpen(new List<string>(), true, out session));
        Assert.Equal(0u, session.usbPort);
        Assert.True(session.RhControl.IsSimulated(session));
    }

    [Fact]
    public void SendPacketHandsBackTheErrorByteAndSizesTheResponse()
    {
        byte[] rspPacket;
        byte errCode;
        // Command 0xEE falls to the head's default case, which answers the single byte
        // ERR_BAD_PARAM (1); sendPacket still returns 0 and hands that byte back as errCode.
        Assert.Equal(0, m_session.sendPacket(new byte[] { 0xEE }, 0, out rspPacket, out errCode, 1000));
        Assert.Equal(1, errCode);
        Assert.Empty(rspPacket);

        // Command 1 reads latch 0xF004 with size 4, little-endian. The head answers 0x00D50002 as
        // bytes 02 00 D5 00, which fill four of the eight requested bytes and leave the rest zero.
        byte[] readHeadVersion = { 1, 0x04, 0xF0, 0, 0, 4, 0, 0, 0 };
        Assert.Equal(0, m_session.sendPacket(readHeadVersion, 8, out rspPacket, out errCode, 1000));
        Assert.Equal(0, errCode);
        Assert.Equal(new byte[] { 0x02, 0, 0xD5, 0, 0, 0, 0, 0 }, rspPacket);
    }

    [Fact]
    public void WrittenLatchReadsBackAndUnknownLatchIsRefused()
    {
        uint value;
        Assert.Equal(0, m_session.WriteLatch(0x0000, 4, 0x1234));
        Assert.Equal(0, m_session.ReadLatch(0x0000, 4, out value));
        Assert.Equal(0x1234u, value);
        // The head keeps 0x1FF & 0xFF = 0xFF, which differs from the value written, and the test
        // expects VERIFY for that.
        Assert.Equal((int)RH_Error.VERIFY, m_session.WriteLatch(0x0000, 1, 0x1FF));
        Assert.Equal((int)RH_Error.BAD_LATCH, m_session.ReadLatch(0x7777, 4, out value));
    }

    [Fact]
    public void FlashWritesReadBackAndEraseWholeSectors()
    {
        uint flashType, flashSize, sectorSize, pageSize;
        Assert.Equal(0, m_session.GetFlashConfig(RH_Flash.EEPROM_LO1, out flashType, out flashSize, out sectorSize, out pageSize));
        Assert.Equal(0x20u, sectorSize);

        byte[] data = { 0, 1, 2, 3, 4, 5 };
        byte[] read = new byte[4];
        Assert.Equal(0, m_session.WriteFlash(RH_Flash.EEPROM_LO1, 0x40, 4, data, 2));
        Assert.Equal(0, m_session.ReadFlash(RH_Flash.EEPROM_LO1, 0x40, 4, read, 0));
        Assert.Equal(new byte[] { 2, 3, 4, 5 }, read);

        // Erasing one byte at 0x42 clears the whole sector: first = 0x42 / 0x20 * 0x20 = 0x40, end
        // = (0x42 + 1 + 0x1F) / 0x20 * 0x20 = 0x60.
        Assert.Equal(0, m_session.EraseFlash(RH_Flash.EEPROM_LO1, 0x42, 1));
        Assert.Equal(0, m_session.ReadFlash(RH_Flash.EEPROM_LO1, 0x40, 4, read, 0));
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, read);

        // (flashSize - 2) + 4 runs past the end, so Region gives null and the head answers
        // ERR_BAD_PARAM.
        Assert.Equal((int)RH_Error.BAD_PARAM, m_session.ReadFlash(RH_Flash.EEPROM_LO1, flashSize - 2, 4, read, 0));
    }

    [Fact]
    public void StatusSyncsTheHeadsIdAndRevision()
    {
        uint[] versions = new uint[2];
        Assert.Equal(0, m_session.GetStatus(versions, true));
        Assert.NotEqual(0u, versions[1]);
        // Both come from the head version latch 0x00D50002: 0xD5 from the upper half, 2 from the
        // lower.
        Assert.Equal(0xD5u, m_session.hwId);
        Assert.Equal(2u, m_session.hwRev);
        Assert.Equal((int)RH_Error.BAD_PARAM, m_session.GetStatus(new uint[0], false));
    }

    [Fact]
    public void RebootRestoresWrittenLatches()
    {
        uint value;
        m_session.WriteLatch(0x0000, 4, 0x5A);
        Assert.Equal(0, m_session.Reboot(RH_Boot.AUTO));
        m_session.ReadLatch(0x0000, 4, out value);
        Assert.Equal(0u, value);
    }

    [Fact]
    public void PllLocksOnCalibration()
    {
        uint locked;
        // Only a write to latch 0x0500 with bit 0 set makes the head set lock latch 0x0104 to 1,
        // and a reboot clears it.
        m_session.Reboot(RH_Boot.AUTO);
        m_session.ReadLatch(0x0104, 4, out locked);
        Assert.Equal(0u, locked);
        Assert.Equal(0, m_session.CalibratePll());
        m_session.ReadLatch(0x0104, 4, out locked);
        Assert.Equal(1u, locked);
    }

    [Fact]
    public void AlignDacAnswersAWindow()
    {
        ushort minDac, maxDac;
        Assert.Equal(0, m_session.AlignDac(RH_TriggerDac.TRIG_DAC_FSK1, 10, out minDac, out maxDac));
        // Every row of the head's swing table has 0 < low < high.
        Assert.True(0 < minDac && minDac < maxDac);
    }

    [Fact]
    public void AbusReadsInMillivoltsAndMicrovolts()
    {
        uint mv, uv;
        Assert.Equal(0, m_session.ReadAbus(RH_Abus.ALOG_PILOT, out mv));
        Assert.Equal(0, m_session.ReadAbusUv(RH_Abus.ALOG_PILOT, out uv));
        Assert.NotEqual(0u, mv);
        // The head's analog bus latches hold 1000 + 25 × node mV, so none of them reads 0.
        Assert.Equal(mv * 1000, uv);
    }

    [Fact]
    public void PortClosesOnCloseOrOnceThePacketsStop()
    {
        uint value;
        m_session.ReadLatch(0x0000, 4, out value);
        Assert.True(USB_State.GetUsbState(HEAD_PORT).m_isOpen);
        m_session.Close();
        Assert.False(USB_State.GetUsbState(HEAD_PORT).m_isOpen);

        m_session.ReadLatch(0x0000, 4, out value);
        // The read after Close reopens the port, and 1.5 s with no packets is expected to close it
        // again.
        Thread.Sleep(1500);
        Assert.False(USB_State.GetUsbState(HEAD_PORT).m_isOpen);
    }

    [Fact]
    public void PortWithNoHeadFailsToOpen()
    {
        uint value;
        // COM 8 is not the plugged port, so viOpen answers VI_ERROR_RSRC_NFOUND and the first call
        // reports the session-open error.
        RHSession session = m_session.RhControl.CreateSession(0, HEAD_PORT + 1);
        Assert.Equal((int)ReturnCodes.E_MODEM_PROXY_SESSION_OPEN, session.ReadLatch(0x0000, 4, out value));
    }

    [Fact]
    public void RefusedHeadIdStopsEveryCall()
    {
        uint value;
        m_session.ValidHeadId = headId => unchecked((uint)RH_Error.BAD_NODE);
        Assert.Equal((int)RH_Error.BAD_NODE, m_session.ReadLatch(0x0000, 4, out value));
        Assert.Equal((int)RH_Error.BAD_NODE, m_session.GetStatus(new uint[1], true));
        Assert.Equal((int)RH_Error.BAD_NODE, m_session.ClearLog());
    }

    [Fact]
    public void SimulatedSessionRunsOnItsLatchTable()
    {
        RHSession session = new RHHardwareControl(0, null, 0, null, null).CreateSession(0);
        uint[] versions = new uint[3];
        uint mv;
        Assert.Equal(0, session.GetStatus(versions, true));
        Assert.Equal(0x00FA0001u, versions[2]);
        Assert.Equal(0, session.ReadAbus(RH_Abus.ALOG_TEMP_RX, out mv));
        Assert.Equal(300u, mv);
        Assert.Equal(0, session.CalibratePll());
        session.Dispose();
    }
}

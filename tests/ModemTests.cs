/*
 * Drives the modem debug calls of RHHardwareControl and the diagnostics of RHSession over register
 * sessions held in memory. Results are checked through ReadModemDebugData and through the text the
 * calls print to the console. The fixture builds a control on a MockSession, runs Init and opens
 * session 3 for each test. Printed captures the console around one action, and HardwareSession
 * holds MockSession registers but reports itself as not simulated, so the control treats them as
 * real hardware.
 */
using System;
using System.IO;
using System.Threading;

using Keysight.MimeVia.NG.Core.IO;
using Keysight.MimeVia.NG.E7760x;
using Xunit;

public class ModemTests : IDisposable
{
    const int MAILBOX = 0;
    const int TX_POWER = 1;
    const int CW_MODE = 2;
    private RHHardwareControl m_control;
    private RHSession m_session;

    /// <summary>
    /// An instrument's registers in memory that count as real hardware.
    /// </summary>
    private class HardwareSession : ISession
    {
        public MockSession m_registers = new MockSession();

        public bool IsSimulated
        {
            // Reporting false is the only thing that sets this class apart from the MockSession it
            // wraps.
            get { return false; }
        }

        public uint ReadUInt32(uint bar, long offset)
        {
            return m_registers.ReadUInt32(bar, offset);
        }

        public void WriteUInt32(uint bar, long offset, uint value)
        {
            m_registers.WriteUInt32(bar, offset, value);
        }
    }

    public ModemTests()
    {
        m_control = new RHHardwareControl(0, new MockSession(), 2, null, null);
        m_control.Init();
        m_session = m_control.CreateSession(3);
    }

    public void Dispose()
    {
        m_session.Dispose();
        m_control.Dispose();
    }

    private static string Printed(Action action)
    {
        // Console.Out is process-wide, so the previous writer is put back in finally even when the
        // action throws; otherwise later output would keep going into this StringWriter.
        TextWriter console = Console.Out;
        StringWriter printed = new StringWriter();
        Console.SetOut(printed);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return printed.ToString();
    }

    [Fact]
    public void DebugModesCommandTheModem()
    {
        Assert.Equal(0, m_control.SetModemTxPower(m_session, -7));
        // The value reads back as -7, so a negative power survives the round trip through the
        // debug data.
        Assert.Equal(-7, m_control.ReadModemDebugData(m_session, TX_POWER));

        m_control.SetModemDebugMode(m_session, RH_ModemTestMode.TX_CW);
        Assert.Equal(1, m_control.ReadModemDebugData(m_session, CW_MODE));
        m_control.SetModemDebugMode(m_session, RH_ModemTestMode.FS_CAL);
        Assert.Equal((int)AL_MB_COMMANDS.cmdStartTx, m_control.ReadModemDebugData(m_session, MAILBOX));
        m_control.SetModemDebugMode(m_session, RH_ModemTestMode.OFF);
        Assert.Equal(0, m_control.ReadModemDebugData(m_session, CW_MODE));
        Assert.Equal((int)AL_MB_COMMANDS.cmdStartRx, m_control.ReadModemDebugData(m_session, MAILBOX));
        string log = Printed(() => m_session.DumpLog());
        // Switching to OFF is expected to log these four commands in this order. Carriage returns
        // are stripped so the match holds with either line ending.
        Assert.Contains("cmd cmdStopRx\n  cmd cmdTxTestMode\n  cmd CmdRetrainMode\n  cmd cmdStartRx", log.Replace("\r", ""));
        Assert.Contains("head 3 reset", log);

        // 0x55 is cast from a number that names no test mode, and the call refuses it.
        Assert.Equal((int)ReturnCodes.E_MODEM_API_INVALID_TEST_MODE, m_control.SetModemDebugMode(m_session, (RH_ModemTestMode)0x55));
        Assert.Equal((int)ReturnCodes.E_MODEM_API_INVALID_SESSION, m_control.SetModemDebugMode(null, RH_ModemTestMode.OFF));
        Assert.Equal((int)ReturnCodes.E_MODEM_API_INVALID_SESSION, m_control.ReadModemDebugData(null, MAILBOX));
    }

    [Fact]
    public void DiagnosticsReportTheHeadsState()
    {
        m_control.SetModemTxPower(m_session, 9);
        m_control.SetModemDebugMode(m_session, RH_ModemTestMode.RX_TEST);
        Assert.Equal(0, m_session.TestSpi(8));
        // The power set above and the last command left by RX_TEST are both expected in the status
        // line.
        Assert.Contains("head 3: modem, last command cmdStartRx, tx power 9, CW off, errors 0", Printed(() => m_session.PrintStatus()));

        m_session.ClearLog();
        string log = Printed(() => m_session.DumpLog());
        // After ClearLog, the dump still shows the command history but an event log with no
        // entries.
        Assert.Contains("tx power 9\n  cmd cmdStartRx\n  spi test 8 words, 0 errors", log.Replace("\r", ""));
        Assert.Contains("event log (0 entries)", log);
    }

    [Fact]
    public void WithNoPcieSessionTheCallsGoNowhereAndSpiTestFails()
    {
        RHHardwareControl control = new RHHardwareControl(1, null, 0, null, null);
        control.Init();
        RHSession session = control.CreateSession(0);
        // With no PCIe session the write succeeds but reaches nothing, so the power reads back as
        // 0 and all 4 SPI test words count as errors.
        Assert.Equal(0, control.SetModemTxPower(session, 5));
        Assert.Equal(0, control.ReadModemDebugData(session, TX_POWER));
        Assert.Equal(4, session.TestSpi(4));
        Assert.Contains("4 errors", Printed(() => session.PrintErrors()));
        session.ClearErrors();
        Assert.Contains("0 errors", Printed(() => session.PrintErrors()));
        session.Dispose();
        control.Dispose();
    }

    [Fact]
    public void InitOnRealHardwarePulsesResetAndStartsTheReceiver()
    {
        HardwareSession pcie = new HardwareSession();
        // The reset latch at 0x1000 starts at 1 so that Init's pulse shows: it must end at 0, with
        // cmdStartRx in the mailbox at offset 0.
        pcie.WriteUInt32(0, 0x1000, 1);
        RHHardwareControl control = new RHHardwareControl(0, pcie, 0, new Latch(pcie, 0, 0x1000), new Latch(pcie, 0, 0x1004));
        control.Init();
        Assert.Equal(0u, pcie.ReadUInt32(0, 0x1000));
        Assert.Equal((uint)AL_MB_COMMANDS.cmdStartRx, pcie.ReadUInt32(0, MAILBOX));
        Assert.False(control.IsSimulated(control.CreateSession(0)));
        control.Dispose();
    }

    [Fact]
    public void DisposingTwiceOrBeforeInitFailsNowhere()
    {
        RHHardwareControl control = new RHHardwareControl(0, new MockSession(), 0, null, null);
        control.Dispose();
        m_session.Dispose();
        m_control.Dispose();
        // The blocks made next may take the freed addresses; a second Dispose leaves them alone.
        control = new RHHardwareControl(0, new MockSession(), 2, null, null);
        control.Init();
        RHSession session = control.CreateSession(4);
        m_session.Dispose();
        m_control.Dispose();
        Assert.Contains("head 4: modem,", Printed(() => session.PrintStatus()));
        // The fixture session has already been disposed twice and still answers PrintStatus with
        // 0.
        Assert.Equal(0, m_session.PrintStatus());
        session.Dispose();
        control.Dispose();
    }

    [Fact]
    public void ThroughputTestRunsUntilOffAndMasterStartsTransmit()
    {
        string printed = Printed(() =>
        {
            m_control.SetModemDebugMode(m_session, RH_ModemTestMode.TP_TEST);
            m_control.SetModemDebugMode(m_session, RH_ModemTestMode.TP_MASTER);
            // The 1.3 s wait lets the master mode start transmitting and gives the throughput test
            // time to report a rate; the pattern below needs one with a nonzero first digit.
            Thread.Sleep(1300);
            Assert.Equal((int)AL_MB_COMMANDS.cmdStartTx, m_control.ReadModemDebugData(m_session, MAILBOX));
            m_control.SetModemDebugMode(m_session, RH_ModemTestMode.OFF);
        });
        Assert.Matches(@"throughput: [1-9]\d* words/s, 0 errors", printed);
        Assert.Equal((int)AL_MB_COMMANDS.cmdStartRx, m_control.ReadModemDebugData(m_session, MAILBOX));
    }
}

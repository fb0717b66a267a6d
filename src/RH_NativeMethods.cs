/*
 * The modem layer's native-style calls. An _rtosState block stands for one instrument's modem
 * controller and a _connState block for one head on it; both are native blocks of the structs'
 * sizes, and the state they stand for is kept here under their addresses. Each head's modem
 * registers are a block on the instrument's PCIe BAR, one 32-bit register per debug item. With no
 * PCIe session there is no modem: writes go nowhere and reads give 0, but the logs record them.
 * Freeing or shutting down null, or a block already freed, does nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

using Keysight.MimeVia.NG.Core.IO;

public static unsafe class RH_NativeMethods
{
    const uint REG_MAILBOX = 0;
    const uint REG_TX_POWER = 1;
    const uint REG_CW_MODE = 2;
    const uint REG_SPI_TEST = 3;
    const uint HEAD_BLOCK_SIZE = 0x100;
    const int LOG_SIZE = 256;

    private class RtosInfo
    {
        public ISession m_pcieSession;
        public uint m_pcieBar;
        public Latch m_resetLatch;
        public Latch m_statusLatch;
        public object m_userData;
    }

    private class ConnInfo
    {
        public IntPtr m_pRtosState;    // zero: no modem behind the head
        public uint m_headNum;
        public uint m_lastCmd;
        public int m_txPower;
        public bool m_cwMode;
        public uint m_errors;
        public List<string> m_log = new List<string>();
    }

    private static object m_lock = new object();
    private static Dictionary<IntPtr, RtosInfo> m_rtosStates = new Dictionary<IntPtr, RtosInfo>();
    private static Dictionary<IntPtr, ConnInfo> m_connStates = new Dictionary<IntPtr, ConnInfo>();
    private static List<string> m_eventLog = new List<string>();

    public static _rtosState* modemInitMain(ISession pcieSession, uint pcieBar, Latch resetLatch, Latch statusLatch, object userData)
    {
        _rtosState* pRtosState = (_rtosState*)NativeMemory.AllocZeroed((nuint)sizeof(_rtosState));
        RtosInfo rtos = new RtosInfo();
        rtos.m_pcieSession = pcieSession;
        rtos.m_pcieBar = pcieBar;
        rtos.m_resetLatch = resetLatch;
        rtos.m_statusLatch = statusLatch;
        rtos.m_userData = userData;
        lock (m_lock)
        {
            m_rtosStates[(IntPtr)pRtosState] = rtos;
            AddLog(m_eventLog, string.Format("modem state made, BAR {0}{1}", pcieBar, (pcieSession == null) ? ", no PCIe session" : ""));
        }
        return pRtosState;
    }

    /// <summary>
    /// A null or freed RTOS state gives a head state with no modem behind it.
    /// </summary>
    public static _connState* modemInitState(_rtosState* pRtosState, uint headNum)
    {
        _connState* pState = (_connState*)NativeMemory.AllocZeroed((nuint)sizeof(_connState));
        ConnInfo conn = new ConnInfo();
        conn.m_headNum = headNum;
        lock (m_lock)
        {
            if (pRtosState != null && m_rtosStates.ContainsKey((IntPtr)pRtosState))
            {
                conn.m_pRtosState = (IntPtr)pRtosState;
            }
            m_connStates[(IntPtr)pState] = conn;
            AddLog(m_eventLog, string.Format("head {0} state made{1}", headNum, (conn.m_pRtosState == IntPtr.Zero) ? ", no modem" : ""));
        }
        return pState;
    }

    /// <summary>
    /// Pulses the reset latch when there is one, records the status latch and starts the
    /// receiver.
    /// </summary>
    public static void modemInitTask(_connState* pState)
    {
        lock (m_lock)
        {
            RtosInfo rtos = GetRtos(GetConn(pState));
            if (rtos == null)
            {
                return;
            }
            if (rtos.m_resetLatch != null)
            {
                rtos.m_resetLatch.Write(1);
                rtos.m_resetLatch.Write(0);
            }
            AddLog(m_eventLog, (rtos.m_statusLatch == null) ? "init: no status latch" : string.Format("init: status 0x{0:X8}", rtos.m_statusLatch.Read()));
            modemCmdWrite(pState, (uint)AL_MB_COMMANDS.cmdStartRx);
        }
    }

    public static void modemFreeState(_connState* pState)
    {
        lock (m_lock)
        {
            ConnInfo conn = GetConn(pState);
            if (conn != null)
            {
                m_connStates.Remove((IntPtr)pState);
                NativeMemory.Free(pState);
                AddLog(m_eventLog, string.Format("head {0} state freed", conn.m_headNum));
            }
        }
    }

    /// <summary>
    /// The heads still on this modem are left with no modem behind them.
    /// </summary>
    public static void modemShutdown(_rtosState* pRtosState)
    {
        lock (m_lock)
        {
            if (pRtosState == null || !m_rtosStates.Remove((IntPtr)pRtosState))
            {
                return;
            }
            foreach (ConnInfo conn in m_connStates.Values)
            {
                if (conn.m_pRtosState == (IntPtr)pRtosState)
                {
                    conn.m_pRtosState = IntPtr.Zero;
                }
            }
            NativeMemory.Free(pRtosState);
            AddLog(m_eventLog, "modem shut down");
        }
    }

    public static _rtosState* modemGetRtosState(_connState* pState)
    {
        lock (m_lock)
        {
            ConnInfo conn = GetConn(pState);
            return (conn == null) ? null : (_rtosState*)conn.m_pRtosState;
        }
    }

    public static object modemGetUserData(_rtosState* pRtosState)
    {
        lock (m_lock)
        {
            RtosInfo rtos;
            if (pRtosState == null || !m_rtosStates.TryGetValue((IntPtr)pRtosState, out rtos))
            {
                return null;
            }
            return rtos.m_userData;
        }
    }

    public static void modemCmdWrite(_connState* pState, uint cmd)
    {
        lock (m_lock)
        {
            ConnInfo conn = GetConn(pState);
            if (conn != null)
            {
                conn.m_lastCmd = cmd;
                WriteRegister(conn, REG_MAILBOX, cmd);
                AddLog(conn.m_log, "cmd " + (AL_MB_COMMANDS)cmd);
            }
        }
    }

    public static void modemSetTxPower(_connState* pState, int txPower)
    {
        lock (m_lock)
        {
            ConnInfo conn = GetConn(pState);
            if (conn != null)
            {
                conn.m_txPower = txPower;
                WriteRegister(conn, REG_TX_POWER, (uint)txPower);
                AddLog(conn.m_log, "tx power " + txPower);
            }
        }
    }

    public static void modemSetCwTxMode(_connState* pState, bool cwMode)
    {
        lock (m_lock)
        {
            ConnInfo conn = GetConn(pState);
            if (conn != null)
            {
                conn.m_cwMode = cwMode;
                WriteRegister(conn, REG_CW_MODE, cwMode ? 1u : 0u);
                AddLog(conn.m_log, "cw " + (cwMode ? "on" : "off"));
            }
        }
    }

    /// <summary>
    /// Reads register debugItem of the head's block.
    /// </summary>
    public static uint modemGetDebugData(_connState* pState, uint debugItem)
    {
        lock (m_lock)
        {
            ConnInfo conn = GetConn(pState);
            return (conn == null) ? 0 : ReadRegister(conn, debugItem);
        }
    }

    /// <summary>
    /// Puts the head's software state back to its start; its errors are cleared apart.
    /// </summary>
    public static void modemResetState(_connState* pState)
    {
        lock (m_lock)
        {
            ConnInfo conn = GetConn(pState);
            if (conn != null)
            {
                conn.m_lastCmd = 0;
                conn.m_txPower = 0;
                conn.m_cwMode = false;
                AddLog(m_eventLog, string.Format("head {0} reset", conn.m_headNum));
            }
        }
    }

    /// <summary>
    /// Writes count test patterns to the head's scratch register and reads each back; returns the
    /// mismatches, which are added to the head's errors.
    /// </summary>
    public static int modemTestSpi(_connState* pState, uint count)
    {
        lock (m_lock)
        {
            ConnInfo conn = GetConn(pState);
            if (conn == null)
            {
                return 0;
            }
            int mismatches = 0;
            for (uint i = 0; i < count; i++)
            {
                // Never 0, so a missing modem shows as mismatches
                uint pattern = (i << 16) | (~i & 0xFFFF);
                WriteRegister(conn, REG_SPI_TEST, pattern);
                if (ReadRegister(conn, REG_SPI_TEST) != pattern)
                {
                    mismatches++;
                }
            }
            conn.m_errors += (uint)mismatches;
            AddLog(conn.m_log, string.Format("spi test {0} words, {1} errors", count, mismatches));
            return mismatches;
        }
    }

    public static void modemPrintStatus(_connState* pState)
    {
        lock (m_lock)
        {
            ConnInfo conn = GetConn(pState);
            if (conn != null)
            {
                Console.WriteLine("head {0}: {1}, last command {2}, tx power {3}, CW {4}, errors {5}",
                    conn.m_headNum, (conn.m_pRtosState == IntPtr.Zero) ? "no modem" : "modem",
                    (AL_MB_COMMANDS)conn.m_lastCmd, conn.m_txPower, conn.m_cwMode ? "on" : "off", conn.m_errors);
            }
        }
    }

    public static void modemPrintErrors(_connState* pState)
    {
        lock (m_lock)
        {
            ConnInfo conn = GetConn(pState);
            if (conn != null)
            {
                Console.WriteLine("head {0}: {1} errors", conn.m_headNum, conn.m_errors);
            }
        }
    }

    public static void modemClearErrors(_connState* pState)
    {
        lock (m_lock)
        {
            ConnInfo conn = GetConn(pState);
            if (conn != null)
            {
                conn.m_errors = 0;
            }
        }
    }

    /// <summary>
    /// Prints the head's own log of what was sent to it.
    /// </summary>
    public static void modemDumpLog(_connState* pState)
    {
        lock (m_lock)
        {
            ConnInfo conn = GetConn(pState);
            if (conn != null)
            {
                PrintLog(string.Format("head {0} log", conn.m_headNum), conn.m_log);
            }
        }
    }

    /// <summary>
    /// Prints the module-wide event log.
    /// </summary>
    public static void dumpEventLog()
    {
        lock (m_lock)
        {
            PrintLog("event log", m_eventLog);
        }
    }

    public static void modemClearLog()
    {
        lock (m_lock)
        {
            m_eventLog.Clear();
        }
    }

    public static void Sleep(int milliseconds)
    {
        Thread.Sleep(milliseconds);
    }

    private static ConnInfo GetConn(_connState* pState)
    {
        ConnInfo conn;
        m_connStates.TryGetValue((IntPtr)pState, out conn);
        return conn;
    }

    private static RtosInfo GetRtos(ConnInfo conn)
    {
        RtosInfo rtos = null;
        if (conn != null)
        {
            m_rtosStates.TryGetValue(conn.m_pRtosState, out rtos);
        }
        return rtos;
    }

    private static void WriteRegister(ConnInfo conn, uint reg, uint value)
    {
        RtosInfo rtos = GetRtos(conn);
        if (rtos != null && rtos.m_pcieSession != null)
        {
            rtos.m_pcieSession.WriteUInt32(rtos.m_pcieBar, conn.m_headNum * HEAD_BLOCK_SIZE + reg * 4, value);
        }
    }

    private static uint ReadRegister(ConnInfo conn, uint reg)
    {
        RtosInfo rtos = GetRtos(conn);
        if (rtos != null && rtos.m_pcieSession != null)
        {
            return rtos.m_pcieSession.ReadUInt32(rtos.m_pcieBar, conn.m_headNum * HEAD_BLOCK_SIZE + reg * 4);
        }
        return 0;
    }

    /// <summary>
    /// Keeps the newest LOG_SIZE entries.
    /// </summary>
    private static void AddLog(List<string> log, string entry)
    {
        if (log.Count == LOG_SIZE)
        {
            log.RemoveAt(0);
        }
        log.Add(entry);
    }

    private static void PrintLog(string title, List<string> log)
    {
        Console.WriteLine("{0} ({1} entries)", title, log.Count);
        foreach (string entry in log)
        {
            Console.WriteLine("  " + entry);
        }
    }
}

/*
 * Exposes a radio head's modem to the driver through RHSession objects. The modem can be reached
 * over PCIe or through USB ports managed by USB_State. Most calls pass the session's native
 * connection state to RH_NativeMethods routines. The diagnostic calls lock on this instance so they
 * do not interleave. SetModemDebugMode acts as a dispatcher: it starts or stops the throughput
 * thread, queues simulated button presses that checkSwitches turns into one-time press and release
 * edges, or writes modem commands. Static wrappers let native code call back into the owning
 * instance via the user data stored in the RTOS state.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;

using Keysight.MimeVia.NG.Core.IO;
using Keysight.MimeVia.NG.Core.IO.VisaIO;

namespace Keysight.MimeVia.NG.E7760x
{
    public partial class RHHardwareControl : IDisposable
    {
        const uint SHORT_TIMEOUT = 20; //milliseconds
        const uint MED_TIMEOUT = 100; //milliseconds
        const uint LONG_TIMEOUT = 500; //milliseconds
        const uint VISA_TIMEOUT = 1000; //milliseconds
        const uint FLASH_TIMEOUT = 10000; // milliseconds
        const uint LATCH_HEAD_VER = 0xF004;
        const uint HWID_ID_MASK = 0xFFFF0000;
        /// <summary>
        /// 0xD5 &lt;&lt; 16 is 0x00D50000, which falls entirely in the upper half selected by
        /// HWID_ID_MASK.
        /// </summary>
        const uint HWID_RH_DS = 0xD5<<16;

        private uint m_instNum;
        private ISession m_pcieSession;
        private uint m_pcieBar;
        private Latch m_resetLatch;
        private Latch m_statusLatch;
        private uint m_usbProxyPort;
        private unsafe _rtosState* m_pRtosState;
        private bool m_doSync;
        /// <summary>
        /// One-shot timer of 600000 ms (10 minutes) whose only effect is to set m_doModemCal back
        /// to true.
        /// </summary>
        private CalTimer m_modemCalTimer;
        private bool m_doModemCal;

        private Thread testThread;
        private bool testEnabled;
        private bool SW1_hasChanged;
        private bool SW1_isPressed;
        private bool SW2_hasChanged;
        private bool SW2_isPressed;
        /// <summary>
        /// A pending simulated button request; checkSwitches reads it once and resets it to
        /// TB_NONE, unless a later push has replaced it meanwhile.
        /// </summary>
        private RH_TestButton testButton;
        /// <summary>
        /// Invoked by the static proxy wrappers once they have recovered this instance from native
        /// user data.
        /// </summary>
        private ModemProxyWaitDelegate m_proxyWaitDelegate;
        private ModemProxyTransferDelegate m_proxyTransferDelegate;

        public RHHardwareControl( uint instNum, ISession pcieSession, uint pcieBar, Latch resetLatch, Latch statusLatch)
        {
            m_instNum = instNum;
            m_pcieSession = pcieSession;
            m_pcieBar = pcieBar;
            m_resetLatch = resetLatch;
            m_statusLatch = statusLatch;
            m_doSync = false;
            // AutoReset is false, so each Start of the calibration timer fires once; the flag
            // starts true so calibration is already requested before the first interval passes.
            m_modemCalTimer = new CalTimer(600000, this);
            m_modemCalTimer.AutoReset = false;
            m_modemCalTimer.Elapsed += new ElapsedEventHandler(CalTimerEvent);
            m_doModemCal = true;            // START ON BOOT!!
            testThread = null;
            testEnabled = false;
            SW1_hasChanged = false;
            SW1_isPressed = false;
            SW2_hasChanged = false;
            SW2_isPressed = false;
            testButton = RH_TestButton.TB_NONE;
        }

        private unsafe void ShutdownOnDispose()
        {
            RH_NativeMethods.modemShutdown(m_pRtosState);
        }

        public unsafe void Init()
        {
            // This instance goes into the native state; the proxy wrappers cast modemGetUserData
            // back to RHHardwareControl.
            m_pRtosState = RH_NativeMethods.modemInitMain( m_pcieSession, m_pcieBar, m_resetLatch, m_statusLatch, this );
            // The native init task runs only for a real PCIe session or when there is none; a
            // simulated PCIe session skips it. The temporary connection state is freed right
            // after.
            if (m_pcieSession == null || !m_pcieSession.IsSimulated)
            {
                _connState* pState = RH_NativeMethods.modemInitState(m_pRtosState,0);
                RH_NativeMethods.modemInitTask(pState);
                RH_NativeMethods.modemFreeState(pState);
            }
        }

        /// <summary>
        /// Closes only the USB port; the native modem state is released by Dispose.
        /// </summary>
        public void Shutdown(uint usbPort)
        {
            UsbClose(usbPort);
        }

        public RHSession CreateSession(
                uint headNum,
                uint usbPort)
        {
            return new RHSession(this, (int)headNum, usbPort);
        }

        public RHSession CreateSession(
                uint headNum)
        {
            return new RHSession(this, (int)headNum);
        }


        public unsafe int ReadModemDebugData(RHSession session, int debugItem)
        {
            if ( session == null )
            {
                return (int)ReturnCodes.E_MODEM_API_INVALID_SESSION;
            }
            // The debug value from the modem is returned as the result code, so callers cannot
            // tell it apart from error codes by type alone.
            return (int)RH_NativeMethods.modemGetDebugData(session.pConnState, (uint)debugItem );
        }

        public unsafe int SetModemDebugMode(RHSession session, RH_ModemTestMode debugMode)
        {
            if ( session == null )
            {
                return (int)ReturnCodes.E_MODEM_API_INVALID_SESSION;
            }
            _connState* pState = session.pConnState;
            switch ( debugMode )
            {
                // The throughput thread is stopped and CW transmit turned off before the reset, so
                // the modem restarts receiving from a quiet state.
                case RH_ModemTestMode.OFF:
                    ThroughputTest(session, false);     // Stop throughput test if still running
                    RH_NativeMethods.modemSetCwTxMode( pState, false );
                    resetModem(pState);
                    break;
                case RH_ModemTestMode.SYNC:
                    SyncHead(session);
                    break;
                case RH_ModemTestMode.RX_TEST:
                    RH_NativeMethods.modemCmdWrite( pState, (uint)AL_MB_COMMANDS.cmdStartRx );
                    break;
                case RH_ModemTestMode.TP_TEST:
                    ThroughputTest(session, true);
                    break;
                // Master and slave roles do not command the modem; they only queue a press of SW1
                // or SW2 for checkSwitches to report.
                case RH_ModemTestMode.TP_MASTER:
                    testButton = RH_TestButton.TB_SW1;
                    break;
                case RH_ModemTestMode.TP_SLAVE:
                    testButton = RH_TestButton.TB_SW2;
                    break;
                case RH_ModemTestMode.FS_CAL:
                    // Receive is stopped before transmit is started.
                    RH_NativeMethods.modemCmdWrite( pState, (uint)AL_MB_COMMANDS.cmdStopRx );
                    RH_NativeMethods.modemCmdWrite( pState, (uint)AL_MB_COMMANDS.cmdStartTx );
                    break;
                case RH_ModemTestMode.TX_CW:
                    RH_NativeMethods.modemSetCwTxMode( pState, true );
                    break;
                // Any unlisted mode returns an error without touching the modem.
                default:
                    return (int)ReturnCodes.E_MODEM_API_INVALID_TEST_MODE;
            }
            return (int)ReturnCodes.SUCCESS;
        }

        public unsafe int SetModemTxPower(RHSession session, int txPower)
        {
            if ( session == null )
            {
                return (int)ReturnCodes.E_MODEM_API_INVALID_SESSION;
            }
            RH_NativeMethods.modemSetTxPower( session.pConnState, txPower );
            return (int)ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Both ABUS readers call ReadAbusInternal and differ only in the flag they pass.
        /// </summary>
        public int ReadAbus(RHSession session, RH_Abus abusNode, out uint voltage)
        {
            return ReadAbusInternal( session, abusNode, false, out voltage);
        }

        public int ReadAbusUv(RHSession session, RH_Abus abusNode, out uint voltage)
        {
            return ReadAbusInternal( session, abusNode, true, out voltage);
        }

        public unsafe int PrintStatus(RHSession session)
        {
            // The lock keeps this call from interleaving with the other locked diagnostics; a
            // session without connection state is a no-op that still reports SUCCESS.
            lock (this)
            {
                _connState* pConnState = session.pConnState;
                if (pConnState != null)
                {
                    RH_NativeMethods.modemPrintStatus(pConnState);
                }
            }
            return (int)ReturnCodes.SUCCESS;
        }

        public unsafe int PrintErrors(RHSession session)
        {
            lock (this)
            {
                _connState* pConnState = session.pConnState;
                if (pConnState != null)
                {
                    RH_NativeMethods.modemPrintErrors(pConnState);
                }
            }
            return (int)ReturnCodes.SUCCESS;
        }

        public unsafe int ClearErrors(RHSession session)
        {
            lock (this)
            {
                _connState* pConnState = session.pConnState;
                if (pConnState != null)
                {
                    RH_NativeMethods.modemClearErrors(pConnState);
                }
            }
            return (int)ReturnCodes.SUCCESS;
        }

        public unsafe int TestSpi(RHSession session, uint count)
        {
            lock (this)
            {
                _connState* pConnState = session.pConnState;
                if (pConnState != null)
                {
                    // With connection state, the modem's SPI test result is returned; without it,
                    // SUCCESS is returned.
                    return (int)RH_NativeMethods.modemTestSpi(pConnState, count);
                }
            }
            return (int)ReturnCodes.SUCCESS;
        }

        public unsafe int DumpLog(RHSession session)
        {
            lock (this)
            {
                _connState* pConnState = session.pConnState;
                if (pConnState != null)
                {
                    RH_NativeMethods.modemDumpLog( pConnState );
                    // The global event log is dumped as well as the per-connection modem log.
                    RH_NativeMethods.dumpEventLog();
                }
            }
            return (int)ReturnCodes.SUCCESS;
        }

        public int ClearLog(RHSession session)
        {
            // Clears a module-wide log, so the session is not consulted and no lock is taken.
            RH_NativeMethods.modemClearLog();
            return (int)ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// A new thread is started only when enabled is true and none exists; it receives the
        /// session as its argument. In every other case an existing thread is signalled through
        /// testEnabled and joined for up to 2000 ms, and the reference is then dropped whether or
        /// not the thread has exited.
        /// </summary>
        public int ThroughputTest(RHSession session, bool enabled)
        {
            if (enabled && testThread == null)
            {
                testThread = new Thread(testTask);
                testThread.Name = "ModemTest";
                testEnabled = true;
                testThread.Start(session);
            }
            else if (testThread != null)
            {
                testEnabled = false;
                testThread.Join(2000);
                testThread = null;
            }
            return (int)ReturnCodes.SUCCESS;
        }

        public int PushTestButton(RH_TestButton button)
        {
            // A later push before checkSwitches runs overwrites an earlier one.
            testButton = button;
            return (int)ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// A real PCIe session, or a USB proxy port set on this instance, forces real hardware.
        /// Otherwise the session counts as simulated exactly when its USB port is 0.
        /// </summary>
        public bool IsSimulated(RHSession session)
        {
            if (m_pcieSession != null && !(m_pcieSession is MockSession))
            {
                return false;
            }
            if ( m_usbProxyPort != 0 ) // Run real modem even if head is simulated
            {
                return false;
            }
            return ( session.usbPort == 0 );
        }

        public unsafe _rtosState* pRtosState
        {
            get { return m_pRtosState; }
        }

        public UInt32 InstNum
        {
            get { return m_instNum; }
        }

        private unsafe void ShutdownOnFinalize()
        {
            RH_NativeMethods.modemShutdown(m_pRtosState);
        }


        // Proxy functions, only run if a VISA session is open
        // The wrappers are used because we can't pass managed objects through the DLL interface


        [HandleProcessCorruptedStateExceptions]
        protected unsafe virtual void Dispose( bool disposing )
        {
            // Both paths release the native state through modemShutdown.
            if (disposing)
            {
                RH_NativeMethods.modemShutdown(m_pRtosState);
            }
            else
            {
                ShutdownOnFinalize();
            }
            m_pRtosState = null;
        }

        public void Dispose()
        {
            Dispose( true );
            // The native state has already been released, so finalization is skipped.
            GC.SuppressFinalize(this);
        }


        // USB device functions

        private int UsbClose(uint usbPort)
        {
            lock (this)
            {
                // Ports of 64 or more have no state object and are reported as an invalid session.
                USB_State state = USB_State.GetUsbState(usbPort);
                if ( state == null )
                {
                    return (int)ReturnCodes.E_MODEM_API_INVALID_SESSION;
                }

                // if the session is locked by this process, forcibly close it
                state.StopTimer();
                // The timer is stopped first, so a close callback already queued sees a stale id
                // and does not close a second time. Passing 0 lets viClose's own status decide the
                // result.
                state.ClosePort(0);
            }
            return (int)ReturnCodes.SUCCESS;
        }

        private bool IsSuccess(int err)
        {
            // VI_SUCCESS_MAX_CNT is the VISA completion code for a transfer that ended because the
            // requested count was reached, so it counts as success.
            return (err == (int)ReturnCodes.SUCCESS || err == VisaStatus.VI_SUCCESS_MAX_CNT );
        }

        /// <summary>
        /// The sender is the CalTimer itself, which leads to the owning instance so the static
        /// handler can set its calibration flag.
        /// </summary>
        private static void CalTimerEvent(object obj, ElapsedEventArgs e)
        {
            ((CalTimer)obj).RhControl.m_doModemCal = true;
        }


        /// <summary>
        /// Turns the pending button request into press and release edges. For example, after
        /// PushTestButton(TB_SW1) with SW1 released, one call sets SW1_isPressed and
        /// SW1_hasChanged. The next call sees TB_NONE, releases SW1 and again sets SW1_hasChanged.
        /// Each push therefore yields one press edge followed by one release edge.
        /// </summary>
        private void checkSwitches()
        {
            // A single read, so both switches are judged against the same value even if another
            // thread pushes a button meanwhile.
            RH_TestButton button = testButton;

            SW1_hasChanged = false;
            SW2_hasChanged = false;

            bool isPressed = ( button == RH_TestButton.TB_SW1 );
            if ( isPressed != SW1_isPressed )
            {
                SW1_isPressed = isPressed;
                SW1_hasChanged = true;
            }

            isPressed = ( button == RH_TestButton.TB_SW2 );
            if ( isPressed != SW2_isPressed )
            {
                SW2_isPressed = isPressed;
                SW2_hasChanged = true;
            }

            // Consumes the request so the press is reported only once; a push that came in since
            // the read stays pending for the next call.
            Interlocked.CompareExchange(ref testButton, RH_TestButton.TB_NONE, button);
        }


        /// <summary>
        /// True only on the call that sees SW1 go from released to pressed.
        /// </summary>
        private bool sw1Pressed()
        {
            checkSwitches();
            return ( SW1_hasChanged && SW1_isPressed );
        }

        private unsafe void resetModem( _connState* pState )
        {
            _rtosState* pRtosState = RH_NativeMethods.modemGetRtosState( pState );
            // Without RTOS state there is no modem to command, so nothing is sent.
            if (pRtosState == null)
            {
                return;
            }
            // Receive is stopped and the modem is stepped through TX test and retrain, with a 20
            // ms pause after each command. Its software state and errors are then reset before
            // receive restarts.
            RH_NativeMethods.modemCmdWrite(pState, (uint)AL_MB_COMMANDS.cmdStopRx);
            RH_NativeMethods.Sleep(20);
            RH_NativeMethods.modemCmdWrite(pState, (uint)AL_MB_COMMANDS.cmdTxTestMode);
            RH_NativeMethods.Sleep(20);
            RH_NativeMethods.modemCmdWrite(pState, (uint)AL_MB_COMMANDS.CmdRetrainMode);
            RH_NativeMethods.Sleep(20);
            RH_NativeMethods.modemResetState(pState);
            RH_NativeMethods.modemClearErrors(pState);
            RH_NativeMethods.modemCmdWrite(pState, (uint)AL_MB_COMMANDS.cmdStartRx);
        }

        /// <summary>
        /// Runs the test task on the calling thread with a null argument, unlike ThroughputTest,
        /// which passes the session.
        /// </summary>
        private static void TaskWrapper( RHHardwareControl pObj )
        {
            pObj.testTask(null);
        }

        /// <summary>
        /// Bools are marshalled as one byte; pData points at dataSize bytes that are read or
        /// written according to isRead.
        /// </summary>
        public unsafe delegate void ModemProxyTransferDelegate(
            RHHardwareControl rhHwCtrl,
            UInt32 instNum,
            UInt16 reg,
            byte* pData,
            UInt32 dataSize,
            [MarshalAs(UnmanagedType.U1)]
            bool isRead,
            UInt32 timeout
            );

        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool ModemProxyWaitDelegate(
            RHHardwareControl rhHwCtrl,
            UInt32 instNum,
            [MarshalAs(UnmanagedType.U1)]
            bool isRxWait,
            UInt32 timeout
            );

        [return: MarshalAs(UnmanagedType.U1)]
        private static unsafe bool
        ProxyWaitWrapper(_rtosState* pRtosState,
            UInt32 instNum,
            [MarshalAs(UnmanagedType.U1)]
            bool isRxWait,
            UInt32 timeout)
        {
            // The owner is recovered from the RTOS state's user data; with no owner the wait
            // reports false.
            RHHardwareControl rhHwCtrl = (RHHardwareControl)RH_NativeMethods.modemGetUserData(pRtosState);
            if (rhHwCtrl != null)
            {
                return rhHwCtrl.m_proxyWaitDelegate(rhHwCtrl, instNum, isRxWait, timeout);
            }
            return false;
        }

        private static unsafe void
        ProxyTransferWrapper(_rtosState* pRtosState,
            UInt32 instNum,
            UInt16 reg,
            byte* pData,
            UInt32 dataSize,
            [MarshalAs(UnmanagedType.U1)]
            bool isRead,
            UInt32 timeout)
        {
            // With no owner the transfer is skipped and pData is left unchanged.
            RHHardwareControl rhHwCtrl = (RHHardwareControl)RH_NativeMethods.modemGetUserData(pRtosState);
            if (rhHwCtrl != null)
            {
                rhHwCtrl.m_proxyTransferDelegate(rhHwCtrl, instNum, reg, pData, dataSize, isRead, timeout);
            }
        }
    }
}

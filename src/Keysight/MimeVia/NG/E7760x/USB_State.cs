/*
 * Keeps one lazily created state object per USB port number below 64, each holding a VISA
 * instrument handle that is opened on demand and closed either directly or by a one-shot
 * delayed-close timer. All ports share the static resource-manager session passed to viOpen.
 * OpenPort, ClosePort, StartTimer, StopTimer and the close timer's callback all lock on the port's
 * descriptor string, so they serialize per port. A close timer carries the id that was current
 * when it was armed, and StopTimer bumps that id, so a timer that fires after being stopped finds
 * a mismatch and leaves the port alone.
 */
using System.Runtime.CompilerServices;
using System.Threading;

using Keysight.MimeVia.NG.Core;
using Keysight.MimeVia.NG.Core.IO;
using Keysight.MimeVia.NG.Core.IO.VisaIO;

namespace Keysight.MimeVia.NG.E7760x
{
    partial class USB_State
    {
        const int USB_STATE_COUNT = 64;
        private static USB_State[] states = new USB_State[USB_STATE_COUNT];
        /// <summary>
        /// Ports 0 to 63 map to the same cached object on every call; any port of 64 or more yields
        /// null, which callers treat as an invalid session.
        /// </summary>
        public static USB_State GetUsbState( uint usbPort )
        {
            if ( usbPort >= USB_STATE_COUNT )
            {
                return null;
            }
            lock ( states )
            {
                if ( states[usbPort] == null )
                {
                    states[usbPort] = new USB_State(usbPort);
                }
                return states[usbPort];
            }
        }

        /// <summary>
        /// Static, so every port opens its instrument through this one resource-manager session.
        /// </summary>
        public static int m_usbSession = 0;
        public bool m_isOpen = false;
        public string m_viDesc = null;
        public int m_vi = 0;
        /// <summary>
        /// Incremented by StopTimer; a timer callback acts only if its state object still equals
        /// this value.
        /// </summary>
        public int m_closeTimerId = 0;
        public Timer m_closeTimer = null;
        public TimerCallback m_timerCallback;

        /// <summary>
        /// The first port made opens the shared resource-manager session.
        /// </summary>
        private USB_State(uint usbPort)
        {
            m_viDesc = "ASRL" + usbPort + "::INSTR";
            m_timerCallback = new TimerCallback(CloseTimerCallback);
            if (m_usbSession == 0)
            {
                AgVisa32.viOpenDefaultRM(out m_usbSession);
            }
        }

        /// <summary>
        /// Opening is idempotent: an already open port returns SUCCESS without touching VISA. If an
        /// attribute cannot be set, the fresh handle is closed again and m_isOpen stays false, so
        /// the next call retries from scratch.
        /// </summary>
        public int OpenPort(uint visaTimeout)
        {
            lock (m_viDesc)
            {
                if (!m_isOpen)
                {
                    if (VisaStatus.VI_SUCCESS != AgVisa32.viOpen(m_usbSession, m_viDesc, 0, (int)visaTimeout, out m_vi))
                    {
                        return (int)ReturnCodes.E_MODEM_PROXY_SESSION_OPEN;
                    }

                    // An end-in mode of 0 stops serial reads from ending on a termination
                    // character, so reads end on count or timeout.
                    if (VisaStatus.VI_SUCCESS != AgVisa32.viSetAttribute(m_vi, VisaAttributes.VI_ATTR_ASRL_END_IN, (short)0))
                    {
                        AgVisa32.viClose(m_vi);
                        return (int)ReturnCodes.E_MODEM_PROXY_SESSION_OPEN;
                    }

                    if (VisaStatus.VI_SUCCESS != AgVisa32.viSetAttribute(m_vi, VisaAttributes.VI_ATTR_TMO_VALUE, (int)visaTimeout))
                    {
                        AgVisa32.viClose(m_vi);
                        return (int)ReturnCodes.E_MODEM_PROXY_SESSION_OPEN;
                    }
                    m_isOpen = true;
                }
            }
            return (int)ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// A nonzero viErr from the caller wins over the close result, so the original failure is
        /// the one reported. For example, ClosePort(VI_ERROR_TMO) gives
        /// E_MODEM_PROXY_SESSION_LOCKED, and ClosePort(0) on a cleanly closed port gives SUCCESS.
        /// </summary>
        public int ClosePort(int viErr)
        {
            lock (m_viDesc)
            {
                int err;
                if (m_isOpen)
                {
                    err = AgVisa32.viClose(m_vi);
                    viErr = (viErr != 0) ? viErr : err;
                    m_isOpen = false;
                }

                if (VisaStatus.VI_ERROR_TMO == viErr)
                {
                    return (int)ReturnCodes.E_MODEM_PROXY_SESSION_LOCKED;
                }
                if (VisaStatus.VI_SUCCESS != viErr)
                {
                    return (int)ReturnCodes.E_MODEM_PROXY_SESSION_CLOSE;
                }
            }
            return (int)ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// Arms a one-shot timer, since a period of Timeout.Infinite stops it repeating, with the
        /// current id as its state. A timer that is already pending is kept and its delay is not
        /// restarted.
        /// </summary>
        public void StartTimer(int delay)
        {
            lock (m_viDesc)
            {
                if (m_closeTimer != null)
                {
                    return;
                }
                m_closeTimer = new Timer(
                        m_timerCallback,
                        m_closeTimerId,
                        delay,
                        Timeout.Infinite
                    );
            }
        }

        public void StopTimer()
        {
            lock (m_viDesc)
            {
                if (m_closeTimer != null)
                {
                    m_closeTimerId++;
                    m_closeTimer.Dispose();
                    m_closeTimer = null;
                }
            }
        }

        /// <summary>
        /// After StopTimer the stored id has moved on, so a late callback from the stopped timer
        /// does nothing.
        /// </summary>
        private void CloseTimerCallback(object obj)
        {
            lock (m_viDesc)
            {
                if ((int)obj == m_closeTimerId)
                {
                    m_closeTimer = null;
                    ClosePort(0);
                }
            }
        }


    }
}

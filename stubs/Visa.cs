/*
 * Stand-in for the VISA library, with the calls the library makes on a serial instrument. The
 * resource ASRL<n>::INSTR reaches the stand-in radio head when RH_STUB_PORT plugs it into COM n.
 * The head answers each whole request written to it, and its answers wait in the session's input
 * buffer for viRead. A request and an answer are each framed by a 2-byte little-endian length.
 */
using System.Collections.Generic;
using System.Linq;

namespace Keysight.MimeVia.NG.Core.IO.VisaIO
{
    /// <summary>
    /// Resource-manager and instrument handles come from one shared counter, so the two never
    /// coincide, and every call checks its handle under one lock.
    /// </summary>
    public static class VisaStatus
    {
        public const int VI_SUCCESS = 0;
        public const int VI_SUCCESS_MAX_CNT = 0x3FFF0006;
        public const int VI_ERROR_INV_OBJECT = unchecked((int)0xBFFF000E);
        public const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);
        public const int VI_ERROR_TMO = unchecked((int)0xBFFF0015);
    }

    public static class VisaAttributes
    {
        public const int VI_ATTR_TMO_VALUE = 0x3FFF001A;
        public const int VI_ATTR_ASRL_END_IN = 0x3FFF00B3;
    }

    public static class AgVisa32
    {
        private class Port
        {
            public List<byte> m_request = new List<byte>();
            public Queue<byte> m_input = new Queue<byte>();
        }

        private static object m_lock = new object();
        private static int m_nextHandle = 1;
        private static HashSet<int> m_resourceManagers = new HashSet<int>();
        private static Dictionary<int, Port> m_ports = new Dictionary<int, Port>();

        public static int viOpenDefaultRM(out int sesn)
        {
            lock (m_lock)
            {
                sesn = m_nextHandle++;
                m_resourceManagers.Add(sesn);
            }
            return VisaStatus.VI_SUCCESS;
        }

        public static int viOpen(int sesn, string rsrcName, int accessMode, int openTimeout, out int vi)
        {
            vi = 0;
            lock (m_lock)
            {
                if (!m_resourceManagers.Contains(sesn))
                {
                    return VisaStatus.VI_ERROR_INV_OBJECT;
                }
                if (RadioHead.PluggedPort() < 0 || rsrcName != "ASRL" + RadioHead.PluggedPort() + "::INSTR")
                {
                    return VisaStatus.VI_ERROR_RSRC_NFOUND;
                }
                vi = m_nextHandle++;
                m_ports[vi] = new Port();
            }
            return VisaStatus.VI_SUCCESS;
        }

        /// <summary>
        /// This stub checks only the handle and ignores the attribute and its value, unlike VISA,
        /// which stores them, so timeout and end-of-input settings have no effect here.
        /// </summary>
        public static int viSetAttribute(int vi, int attribute, int attrState)
        {
            lock (m_lock)
            {
                return m_ports.ContainsKey(vi) ? VisaStatus.VI_SUCCESS : VisaStatus.VI_ERROR_INV_OBJECT;
            }
        }

        public static int viWrite(int vi, byte[] buf, int count, out int retCount)
        {
            retCount = 0;
            lock (m_lock)
            {
                Port port;
                if (!m_ports.TryGetValue(vi, out port))
                {
                    return VisaStatus.VI_ERROR_INV_OBJECT;
                }
                port.m_request.AddRange(buf.Take(count));
                while (port.m_request.Count >= 2)
                {
                    int length = port.m_request[0] | (port.m_request[1] << 8);
                    if (port.m_request.Count < 2 + length)
                    {
                        break;
                    }
                    byte[] answer = RadioHead.Answer(port.m_request.GetRange(2, length).ToArray());
                    port.m_request.RemoveRange(0, 2 + length);
                    port.m_input.Enqueue((byte)answer.Length);
                    port.m_input.Enqueue((byte)(answer.Length >> 8));
                    foreach (byte b in answer)
                    {
                        port.m_input.Enqueue(b);
                    }
                }
                retCount = count;
            }
            return VisaStatus.VI_SUCCESS;
        }

        /// <summary>
        /// Reads end on the count; one that cannot fill it times out with what there was.
        /// </summary>
        public static int viRead(int vi, byte[] buf, int count, out int retCount)
        {
            retCount = 0;
            lock (m_lock)
            {
                Port port;
                if (!m_ports.TryGetValue(vi, out port))
                {
                    return VisaStatus.VI_ERROR_INV_OBJECT;
                }
                while (retCount < count && port.m_input.Count > 0)
                {
                    buf[retCount++] = port.m_input.Dequeue();
                }
            }
            // Unlike VISA, which waits up to the session timeout for more bytes, this stub returns
            // at once with the timeout status when the queue runs short.
            return (retCount == count) ? VisaStatus.VI_SUCCESS_MAX_CNT : VisaStatus.VI_ERROR_TMO;
        }

        public static int viClose(int vi)
        {
            lock (m_lock)
            {
                return m_ports.Remove(vi) ? VisaStatus.VI_SUCCESS : VisaStatus.VI_ERROR_INV_OBJECT;
            }
        }
    }
}

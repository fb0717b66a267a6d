/*
 * Stand-in for the framework's PCIe access: a session that reads and writes the 32-bit registers
 * of an instrument's BARs, a session kept in memory in place of the hardware, and a latch that is
 * one register of a session.
 */
using System.Collections.Generic;

namespace Keysight.MimeVia.NG.Core.IO
{
    public interface ISession
    {
        bool IsSimulated { get; }
        uint ReadUInt32(uint bar, long offset);
        void WriteUInt32(uint bar, long offset, uint value);
    }

    /// <summary>
    /// Registers never written read 0.
    /// </summary>
    public class MockSession : ISession
    {
        private Dictionary<(uint, long), uint> m_registers = new Dictionary<(uint, long), uint>();

        public bool IsSimulated
        {
            get { return true; }
        }

        public uint ReadUInt32(uint bar, long offset)
        {
            lock (m_registers)
            {
                uint value;
                m_registers.TryGetValue((bar, offset), out value);
                return value;
            }
        }

        public void WriteUInt32(uint bar, long offset, uint value)
        {
            lock (m_registers)
            {
                m_registers[(bar, offset)] = value;
            }
        }
    }

    public class Latch
    {
        private ISession m_session;
        private uint m_bar;
        private long m_offset;

        public Latch(ISession session, uint bar, long offset)
        {
            m_session = session;
            m_bar = bar;
            m_offset = offset;
        }

        public uint Read()
        {
            return m_session.ReadUInt32(m_bar, m_offset);
        }

        public void Write(uint value)
        {
            m_session.WriteUInt32(m_bar, m_offset, value);
        }
    }
}

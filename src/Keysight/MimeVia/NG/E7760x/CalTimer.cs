/*
 * Adds to the System.Timers timer a reference to its owning RHHardwareControl, so that the static
 * Elapsed handler can reach the owner.
 */
using System.Timers;

namespace Keysight.MimeVia.NG.E7760x
{
    class CalTimer : Timer
    {
        private RHHardwareControl m_rhControl;

        public CalTimer(int interval, RHHardwareControl rhControl) : base(interval)
        {
            m_rhControl = rhControl;
        }
        public RHHardwareControl RhControl   {
            get {
                return m_rhControl;
            }
        }
    }
}

/*
 * Stand-in for Windows' WMI (System.Management), with the members that finding the head calls.
 * Win32_SerialPort lists the stand-in radio head's USB serial port when RH_STUB_PORT plugs it in;
 * other classes list nothing. It holds nothing unmanaged, so Dispose has nothing to release.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Keysight.MimeVia.NG.Core.IO.VisaIO;

namespace System.Management
{
    /// <summary>
    /// Answers WMI queries from the plugged-in radio head: Get ignores the scope and any WHERE
    /// clause and gives at most one Win32_SerialPort object, unlike WMI, which runs the whole
    /// query; ManagementScope here holds nothing.
    /// </summary>
    public class ManagementScope
    {
    }

    public class ObjectQuery
    {
        internal string m_queryString;

        public ObjectQuery(string queryString)
        {
            m_queryString = queryString;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private ObjectQuery m_query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            m_query = query;
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection found = new ManagementObjectCollection();
            Match match = Regex.Match(m_query.m_queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            if (match.Success && match.Groups[1].Value == "Win32_SerialPort" && RadioHead.PluggedPort() >= 0)
            {
                ManagementObject port = new ManagementObject();
                port.m_properties["PNPDeviceID"] = RadioHead.PNP_DEVICE_ID;
                port.m_properties["DeviceID"] = "COM" + RadioHead.PluggedPort();
                found.m_objects.Add(port);
            }
            return found;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        internal List<ManagementObject> m_objects = new List<ManagementObject>();

        public IEnumerator GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        internal Dictionary<string, object> m_properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { return m_properties[propertyName]; }
        }

        public void Dispose()
        {
        }
    }
}

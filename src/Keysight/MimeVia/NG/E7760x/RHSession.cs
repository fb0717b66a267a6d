using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;

namespace Keysight.MimeVia.NG.E7760x
{
    public class RHSession : IDisposable
    {
        #region Methods
        /// <summary>
        /// Delegate method that can be used to verify valid head IDs provided. Must return RH_SUCCESS for 
        /// method to execute. If this delegate is not set, no head ID verification will be made. If set to 0, 
        /// no head ID validation will be made.
        /// </summary>
        /// <param name="headId">Head ID targeted to HAL</param>
        /// <returns>0 (RH_SUCCESS) to allow to continue or error code (negative number) otherwise</returns>
        public ValidHeadIdDelegate ValidHeadId;    
        #endregion

        #region Private variables
        private RHHardwareControl m_control;    // RH Hardware Control object associated with this head or device
        private uint m_headId;
        private uint m_usbPort;
        private unsafe _connState* m_pState;    // modem state
        private uint m_protoVersion;      // NVSS hardware protocol version working with API
        private uint m_hwRev;
        private uint m_hwId;

        // used for mocking
        Dictionary<uint, uint> m_simLatches;
        #endregion

        #region Constructors / Destructor
        public RHSession(RHHardwareControl control, int headId)
            : this(control, headId, 0)
        {
        }

        public unsafe RHSession(RHHardwareControl control, int headId, uint usbPort)
        {
            m_control = control;
            m_headId = (uint)headId;
            m_usbPort = usbPort;
            m_pState = null;
            m_hwId = 250;
            m_hwRev = 1;
            m_protoVersion = 0;

            if(usbPort == 0)
            {
                m_pState = RH_NativeMethods.modemInitState(control.pRtosState, (uint)headId);
            }
        }

        #endregion
        #region Properties

        public RHHardwareControl RhControl 
        { 
            get { return m_control; }
        }

        public uint HeadId { get { return m_headId; } }

        public unsafe _connState* pConnState
        {
            get { return m_pState; }
        }

        public uint usbPort { get { return m_usbPort; } }

        public uint hwRev { get { return m_hwRev; } set { m_hwRev = value; } }

        public uint hwId { get { return m_hwId; } set { m_hwId = value; } }

        public uint protoVersion { get { return m_protoVersion; } set { m_protoVersion = value; } }


        #endregion
        #region Others methods
        public static bool FindAndOpen(List<string> errList, bool isSim, out RHSession session)
        {

            // search devices for VID and PID of RH
              ManagementScope oMs = new ManagementScope();

            //Get Serial Port Collections
            ObjectQuery oQuery = new ObjectQuery("SELECT * FROM Win32_SerialPort");
            //Execute the query
            using ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);

            String portName = null;

            Regex regex = new Regex(@"(COM)(\d+)");

            using ManagementObjectCollection queryCollection = oSearcher.Get();
            foreach (ManagementObject item in queryCollection)
            {
                string pnpdvcID = item["PNPDeviceID"].ToString();

                string dvcID = item["DeviceID"].ToString();

                if (pnpdvcID.Contains(@"USB\VID_1CBE&PID_0007&MI_00"))
                {
                    Match match = regex.Match(dvcID);
                    if (match.Success)
                    {
                        portName = match.Groups[2].Value;
                    }
                }
                item.Dispose();
            }

            if (portName == null)
            {
                if (!isSim)
                {
                    session = null;
                    return false;
                }
                else
                {
                    portName = "0";
                }
            }
            RHHardwareControl control = new RHHardwareControl(0, null, 0, null, null);
            session = new RHSession(control, 0, (uint)System.Convert.ToInt32(portName));
            return true;
        }

        public void Close()
        {
            this.m_control.Shutdown(m_usbPort);
        }


        /// <summary>
        /// Sends packet to HAL, waits for response, and returns 
        /// response packet. HAL expects application to provide the memory for the response packet,
        /// but HAL will allocate memory if this size field is provided as 0. In this case, application
        /// is responsible for freeing memory.
        /// </summary>
        /// <returns>0 on success or error code (negative number) on failure</returns>
        public int sendPacket(byte[] reqPacket, ushort size, out byte[] rspPacket, out byte errCode, int timeout)
        {
            rspPacket = null;
            errCode = 0;
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;

            return m_control.sendPacket(this, reqPacket, size, out rspPacket, out errCode, timeout);
        }


        /// <summary>
        /// Reads status information from RH. Only one parameter is allowed and must not be 0. If doSync is set,
        /// RH status read and HAL status values are synchronized.
        /// </summary>
        /// <returns>0 on succes or error code (negative number) on failure</returns>
        public int GetStatus(uint[] versions, bool doSync)
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.GetStatus( this, versions, doSync);
        }

        /// <summary>
        /// Sends reboot request to RH. Not implemented as of yet.
        /// </summary>
        /// <returns>0 on success or error code (negative number) on failure</returns>
        public int Reboot(RH_Boot rebootFlags)
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.Reboot(this, rebootFlags);
        }
        public int CalibratePll()
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.CalibratePll(this);
        }

        /// <summary>
        /// Performs adaptive alignment dance for RH trigger DAC. Values are returned as dac levels
        /// off coarse tunbe + 80 mV.
        /// </summary>
        public int AlignDac(RH_TriggerDac dacId, byte stableDelay, out ushort minDac, out ushort maxDac)
        {
            minDac = 0;
            maxDac = 0;
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.AlignDac(this, dacId, stableDelay, out minDac, out maxDac);
        }

        public int ReadLatch(uint latch, uint latchSize, out uint latchValue)
        {
            latchValue = 0;
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;

            if (m_control.IsSimulated(this))
            {
                GetSimLatches().TryGetValue(latch, out latchValue);
                return 0;                                
            }



            return m_control.ReadLatch(this, latch, latchSize, out latchValue);
        }


        /// <summary>
        /// Writes latch to RH. HAL limits the allowed latch sizes, depending on latch address.
        /// Upon success, HAL latch value is updated to match RH by reading written latch value
        /// back.
        /// </summary>
        /// <returns>0 on success or error code (negative number) on failure</returns>
        public int WriteLatch(uint latch, uint latchSize, uint latchValue)
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;

            if (m_control.IsSimulated(this))
            {
                GetSimLatches()[latch] = latchValue;
                return 0;
            }

            return m_control.WriteLatch(this, latch, latchSize, latchValue);
        }

        /// <summary>
        /// Reads Flash followed by data read from nonvolatile memory. Note that size parameter is for
        /// data buffer. Potentially cType values (for IGlooCliffsA >v1)
        /// </summary>
        /// <returns>0 on success or error code (negative number) on failure</returns>
        public int ReadFlash(RH_Flash flashId, uint startAddr, uint dataSize, byte[] data, uint startIndex)
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.ReadFlash(this, flashId, startAddr, dataSize, data, startIndex);
        }


        /// <summary>
        /// Writes data to a nonvolatile memory given a starting address and amount of data.
        /// See flash memory specification for each section of memory.
        /// Potentially cType values (for IGlooCliffsA >v1)
        /// </summary>
        /// <param name="flashId">Flash type ID</param>
        /// <param name="startAddr">Starting memory address</param>
        /// <param name="dataSize">Size of data array</param>
        /// <param name="data">Data to write</param>
        /// <param name="startIndex">Used to copy data on chunks</param>
        /// <returns>0 on success or error code (negative number) on failure</returns>
        public int WriteFlash(RH_Flash flashId, uint startAddr, uint dataSize, byte[] data, uint startIndex)
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.WriteFlash(this, flashId, startAddr, dataSize, data, startIndex);
        }

        /// <summary>
        /// Erases nonvolatile memory.
        /// Potentially cType values (for IGlooCliffsA >v1)
        /// </summary>
        /// <returns>0 on success or error code (negative number) on failure</returns>
        public int EraseFlash(RH_Flash flashId, uint startAddr, uint eraseSize)
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.EraseFlash(this, flashId, startAddr, eraseSize);
        }


        public int GetFlashConfig(RH_Flash flashId, out uint flashType, out uint flashSize, out uint sectorSize, out uint pageSize)
        {
            flashType = 0;
            flashSize = 0;
            sectorSize = 0;
            pageSize = 0;
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.GetFlashConfig(this, flashId, out flashType, out flashSize, out sectorSize, out pageSize);
        }

        /// <summary>
        /// Reads abus (should use ReadAbuds
        /// </summary>
        /// <returns>0 on success or error code (negative number) on failure</returns>
        public int ReadAbus(RH_Abus abusNode, out uint voltage)
        {
            voltage = 0;
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.ReadAbus(this, abusNode, out voltage);
        }

        /// <summary>
        /// Reads Abus in units of uV
        /// </summary>
        /// <returns>0 on success or error code (negative number) on failure</returns>
        public int ReadAbusUv(RH_Abus abusNode, out uint voltage)
        {
            voltage = 0;
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.ReadAbusUv(this, abusNode, out voltage);
        }

        /// <summary>
        /// Prints the state of the HAL. Used for debugging purposes.
        /// </summary>
        public int PrintStatus()
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.PrintStatus(this);
        }

        /// <summary>
        /// Prints recent RH and HAL errors. Used for debugging purposes.
        /// </summary>
        public int PrintErrors()
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.PrintErrors(this);
        }

        /// <summary>
        /// Clears HAL errors. Not implmeneted as of yet, and HAL may not be able to clear all errors it counts.
        /// </summary>
        public int ClearErrors()
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.ClearErrors(this);
        }


        public int TestSpi(uint count)
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;
            return m_control.TestSpi(this, count);
        }

        public int DumpLog()
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;

            return m_control.DumpLog(this);
        }

        public  int ClearLog()
        {
            uint errId = CheckId((int)m_headId);
            if (errId != 0) return (int)errId;

            RH_NativeMethods.modemClearLog();
            return 0;
        }
        #endregion

        private unsafe void FreeState()
        {
            RH_NativeMethods.modemFreeState(m_pState);
        }

        private uint CheckId(int headId)
        {
            uint result = 0;
            if (ValidHeadId != null)
            {
                result = ValidHeadId((int)m_headId);
            }
            return result;
        }

        private Dictionary<uint, uint> GetSimLatches()
        {
            if(m_simLatches == null)
            {
                m_simLatches = new Dictionary<uint, uint>();

                // Simulated RH latches - initialize with reasonable values
                m_simLatches.Add(0x0104, 1);
                m_simLatches.Add(0x0107, 16384001);

                m_simLatches.Add(0xF000, 0x1305170B);
                m_simLatches.Add(0xF001, 0x1305170B);
                m_simLatches.Add(0xF004, 16384001);

                m_simLatches.Add(0xF010, 100);
                m_simLatches.Add(0xF011, 200);
                m_simLatches.Add(0xF012, 300);
                m_simLatches.Add(0xF013, 400);
                m_simLatches.Add(0xF014, 500);
                m_simLatches.Add(0xF015, 600);
                m_simLatches.Add(0xF016, 700);
                m_simLatches.Add(0xF017, 800);

                m_simLatches.Add(0xF020, unchecked((uint)-45));
                m_simLatches.Add(0xF02A, unchecked((uint)-50));

                m_simLatches.Add(0xF040, 450);
                m_simLatches.Add(0xF041, 500);
                m_simLatches.Add(0xF042, 550);
                m_simLatches.Add(0xF043, 600);
                m_simLatches.Add(0xF044, 650);
            }
            return m_simLatches;
        }

        private uint ReadSimLatch(uint latchAddress)
        {
           uint retVal = 0;
            GetSimLatches().TryGetValue(latchAddress, out retVal);
            return retVal;
        }

        private void WriteSimLatch(uint latchAddress, uint latchValue)
        {
            GetSimLatches()[latchAddress] = latchValue;
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing)
            {
                RH_NativeMethods.modemFreeState(m_pState);
            }
            else
            {
                this.FreeState();
            }
            m_pState = null;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}

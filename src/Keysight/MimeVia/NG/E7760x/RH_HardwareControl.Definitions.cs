using System;

namespace Keysight.MimeVia.NG.E7760x
{
  /// <summary>
  /// Arbitary Bus selector. Used in calls to RH function RH_Abus()
  /// Different values are returned depending upon which platform's bus is requested.
  /// </summary>
  public enum RH_Abus
  {
    ALOG_TEMP_TX = 0,         // 9833
    ALOG_DET_TX = 1,          // 9833
    ALOG_TEMP_RX = 2,         // 9833
    ALOG_DET_RX = 3,          // 9833, M8000, 213
    ALOG_PILOT = 4,            // 9833, M8000
    ALOG_DET_LO_1 = 5,         // 9833
    ALOG_DET_LO_2 = 6,         // 9833
    ALOG_TEMP_MMW = 7,         // 9833, M8000


    ALOG_213_TEMP_PSU = 0,      // 213
    ALOG_213_DET_TX = 1,       // 213
    ALOG_213_TEMP_TX = 2,      // 213
    ALOG_213_TEMP_RX = 3,       // 213                                                                                                                    
    ALOG_213_PILOT = 6,         // 213
    ALOG_213_DET_LO = 7,        // 213

    // 233 Numbering per HW spec E7707-90002 Rev. 0
    ALOG_233_SMPSU_TEMP = 0,    // 0 Temp Sense SM PSU
    ALOG_233_VMON_P10V = 1,     // 1 Voltage Monitor for +10 V_Rail
    ALOG_233_IMON_P10VSM = 2,   // 2 Current Monitor for +10 V_Rail
    ALOG_233_VMON_P6VA = 3,     // 3 Voltage Monitor for +6 VA_Rail
    ALOG_233_IMON_P6ASM = 4,    // 4 Current Monitor for +6 VA_Rail
    ALOG_233_VMON_P6VB = 5,     // 5 Voltage Monitor for +6 VB_Rail 
    ALOG_233_IMON_P6BSM = 6,    // 6 Current Monitor for +6 VB_Rail
    ALOG_233_Pilot_TRIG_2 = 7,  // 7 Auxiliary Analog Bus 
    ALOG_233_ABUS_005 = 8,      // 8 Auxiliary Analog Bus 
    ALOG_233_VMON_P5V4A = 9,    // 9 Voltage Monitor for +5V4A_Rail
    ALOG_233_VMON_N4V_SM = 10,  // 10 Voltage Monitor for -4V_SM_Rail
    ALOG_233_VMON_P3V3_MODEM = 11,// 11 Voltage Monitor for +3.3V_MODEM_Rail
    ALOG_233_DET_ALOG = 12,     // 12 Power Detector for Modem Tx Analog Output
    ALOG_233_FSK_LVL1 = 13,     // 13 Monitor FSK Level 1 DC level from Modem
    ALOG_233_FSK_LVL2 = 14,     // 14 Monitor FSK Level 2 DC level from Modem

    // 233 Numbering per HW spec E7707-90019 Rev. 0 
    // also matches numbering from M9393A_RH_Hwdll_AnalogBus.cs from 213 CCL
    ALOG_233_A_V_TEMP = 100,        // 100 Temperature Sensor for TDD Module A
    ALOG_233_TEMP_IF = 101,         // 101 Temperature Sensor for IF Module A
    ALOG_233_IF_TX_VDET1_P = 102,   // 102 Tx_DE1 Power Detector, Filter Attenuated
    ALOG_233_IF_TX_VDET1_F = 103,   // 103 Tx_DE1 Power Detector, Filter Through
    ALOG_233_IF_TX_VDET2 = 104,     // 104 Tx_DE2 Power Detector, non-switchable
    ALOG_233_LO1_VDET1 = 105,       // 105 Power Detector on B18275 splitters
    ALOG_233_TX_MOD_ENV = 106,      // 106 Tx Envelope
    ALOG_233_V_TX_LO_DET = 107,     // 107 Tx LO Power Detector

    ALOG_233_B_V_TEMP = 108,        // 108 Temperature Sensor for TDD Module B
    ALOG_233_IF_RX_VDET1 = 109,     // 109 Rx_DE1 Power Detector
    ALOG_233_LO2_VDET1 = 110,       // 110 Power Detector on B18275 splitters
    ALOG_233_RX_DEMOD_VDET = 111,   // 111 Rx Demod Envelope
    ALOG_233_IF_TX_VDET2_P = 112,   // 112 Tx_DE2 Power Detector, Filter Attenuated
    ALOG_233_IF_TX_VDET2_F = 113,   // 113 Tx_DE2 Power Detector, Filter Through

    // 233 Numbering per HW spec E7707-90012 Rev. 0 
    ALOG_233_V_HW_REV = 115,        // 115 P43 P3V3_A Line Voltage Monitor Input  
  }

  /// <summary>
  /// Booting selector. Sets the level of the boot signal before the micro controller is hard reset.
  /// Can be: force high, force low or automatic. Automatic toggles the signal to get the desired
  /// level for the MCU's normal operating condition.
  /// </summary>
  public enum RH_Boot
  {
    AUTO = 0,
    FORCE_LOW = 1,
    FORCE_HIGH = 2
  }

  /// <summary>
  /// Error values returned by RH_onnects() and RH_Err() functions.
  /// Values are mostly self explanatory but ...
  /// 
  /// RH_BAD_MIV error seems to be returned when the direct IO connection returns a garbled value.
  /// It's as if the RH_MCU has not returned the full text of the response, this likely is due to the 
  /// RH_CONNECT timeout being too short and/or the RH_MCU taking too long to respond to the direct
  /// IO command (one example is when it is doing too much and does not give enough resources for the MIV
  /// response to be written to it's USB port, this seems to happen most often in module A/B Cal.)
  /// something is wrong with the <lf> at the end - 'MIV\r\nA\r\n<lf>'.
  ///
  /// RH_BAD_PARAM occurs when either a digital/analog value is not available or the program failed to connect to 
  /// the requested HW.
  ///
  /// RH_BAD_NODE occurs when the RH_Connect is given a node (module) to connect to that is not attached (and
  /// powered on) or when it fails to find the HW at a usb port in proximity to the specified node.
  ///
  /// RH_TIMOUT timeout due to interrupted connection or other unrecoverable situation.
  ///
  /// RH_IO ... some other unlikely generic IO failure.
  /// </summary>
  public enum RH_Error
  {
    NO_ERR = 0,

    BAD_MIV = -2,
    BAD_PARAM = -1,
    BAD_LATCH = -3,
    BAD_NODE = -4,
    VERIFY = -5,

    TIMEOUT = -100,
    IO = -101,
  }

  /// <summary>
  /// Arbitary flash target basal address for the Read/Write functions.
  /// </summary>
  public enum RH_Flash
  {
    FLASH_MCU = 0x0000,
    FLASH_FPGA = 0x0001,
    FLASH_CAL = 0x0002,
    EEPROM_START = 0x0080,
    EEPROM_TRIXI = 0x0080,
    EEPROM_OUT1 = 0x0081,
    EEPROM_OUT2 = 0x0082,
    EEPROM_LO1 = 0x0083,
    EEPROM_LO2 = 0x0084,
    EEPROM_END = 0x0084
  }

  /// <summary>
  /// HW version codes. These values are be returned in the LSB of RH_GetVersion() on respective nodes.
  /// </summary>
  public enum RH_HwVersion
  {
    P1_0 = 0,
    P1_5 = 1,

    H28_P0 = 0,
    H28_P1 = 1,
    Pilot = 2,

    M1720A_R2 = 0x2,
    M1720A_R3 = 0x3,
    M1740A_R1 = 0x1,
    M1740A_R2 = 0x2,
    M1740A_R3 = 0x3
  }

  /// <summary>
  /// Allows function to use absolute address within latch memory space.
  ///  There shouldn't be any need for application code to use these values.
  /// </summary>
  public enum RH_Latch
  {
    BASE_GPIO = 0x000,
    BASE_FPGA = 0x100,
    BASE_DAC_B = 0x200,
    BASE_DAC_T = 0x300,
    BASE_QDAC = 0x400,
    BASE_PLL = 0x500,
    BASE_ADC = 0x600
  }

  /// <summary>
  /// Enables Tx fixed output waveform (for FCC emissions compliance only).
  /// OFF = Normal Operation
  /// SYNC = Idle subframe with O/P power control set by loop control word; freq. set by carrier register.
  /// RX_TEST = Idle subframe with O/P power set by 'burst off atten' word; freq. set by carrier register.
  /// TP_TEST = VCSEL test mode for optical link test with ext. receiver module.
  /// TP_MASTER = Link test master module mode.
  /// TP_SLAVE = Link test slave module mode.
  /// FS_CAL = Transmitter sweep mode for triXi calibration, enabled only after signal gen ... LO1/2 are calibrated.
  /// TX_CW = Enables CW transmitter (approximately +0dBm) on M8000
  /// See CAL.ModemTestMode for deatils of individual bit settings.
  /// </summary>
  public enum RH_ModemTestMode
  {
    OFF = 0x00,
    SYNC = 0x01,
    RX_TEST = 0x02,
    TP_TEST = 0x03,
    TP_MASTER = 0x04,
    TP_SLAVE = 0x05,
    FS_CAL = 0x06,
    TX_CW = 0x07,
  }

  /// <summary>
  /// Reports logical button that was pressed, note that this does not read the hardware state but rather 
  /// the result of the most recent button press - once 'read' the return value is reset to TB_NONE.
  /// Note: Do not handle tristated button value since consequent crash was inevitable in such execution flows.
  /// This scenario would be hit only if inadequate equipment is plugged into the DUT, hence adjustment in execution is not necessary.
  /// </summary>
  public enum RH_TestButton
  {
    TB_NONE = 0,
    TB_SW1 = 1,
    TB_SW2 = 2
  }

  /// <summary>
  /// Parameter validate ValidHeadId 
  /// </summary>
  /// <returns>returns RH error throuh delegate</returns>
  public delegate UInt32 ValidHeadIdDelegate(int headId);

  /// <summary>
  /// Modulation mode, FSK or ASK.
  /// </summary>
  public enum RH_TriggerDac
  {
    TRIG_DAC_ASK = 0,
    TRIG_DAC_FSK1 = 1,
    TRIG_DAC_FSK2 = 2
  }
}

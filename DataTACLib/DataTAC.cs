/*
 * Drives one control board through its holding registers, either over a ModbusLib link or against
 * an in-memory simulated register table, and exposes the values through typed getters and setters.
 * ParseConfig reads the Config element to pick RTU, TCP/IP or simulation and creates the Modbus
 * object. StartComCB restarts that object as master or slave, and
 * HasValidGeneralDataFromBoardAsynchronous is polled until the board ID, versions and serial
 * number are cached. Reads run as a chain: ReadRegistersAsynchronous requests a block, and
 * ReadDoneEvent, given each reply's values, requests the next block while no write is pending.
 * Writes pass through a deduplicating queue in WriteValueToControlBoard, are sent by
 * WriteRegistersAsynchronous, confirmed by WriteDoneEvent and retried by CheckWriteModbusTimeout,
 * while CheckReadModbusTimeout retries reads. ComputeExpression evaluates small formula strings
 * over register values and named internal parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using ModbusLib;
using DataTACLib;
using System.Threading;
using System.Windows.Threading;
using System.Xml;
using ZalleTo;
using System.Reflection;

namespace DataTACLib
{
    /// <summary>
    /// State for a link to one board at one slave address (m_sModbusAddress). Registers are
    /// addressed by the 4xxxx numbers used throughout. A 32-bit value takes register n for its low
    /// word and n+1 for its high word, as WriteValue32ToCB, SetSimValue and GetRegisterValue all
    /// show, and Is32bitsRegister lists the low registers treated this way.
    /// </summary>
    public class DataTAC
    {
        public enum TYPE_SENSOR
        {
            CO2 = 0,
            RH = 1,
            VOC = 2,
            dPa = 3
        }

        /// <summary>
        /// GetModbusComError maps each member, in order, to one register from 40112 to 40116.
        /// </summary>
        public enum TYPE_SENSOR_MODBUS
        {
            AF = 0,
            CP1 = 1,
            CP2 = 2,
            CA1 = 3,
            CA2 = 4
        }

        /// <summary>
        /// GetControlType accepts raw values of register 40087 only in the span 1 to 11, which is
        /// the span of these members. AdaptSimPar writes VIEWER (3) into 40087 on every simulated
        /// poll.
        /// </summary>
        public enum CONTROLED_BY
        {
            ERROR = 1,
            FIREALARM = 2,
            VIEWER = 3,
            CBR = 4,
            VIEWSCHED = 5,
            MBSCHED = 6,
            MB40201 = 7,
            BYPASS = 8,
            BOOST = 9,
            MB40204 = 10,
            KNX = 11
        }

        /// <summary>
        /// Only GetComfortMode returns these. FREECOOLING and FREE_COOLING are produced by two
        /// different conditions there, so callers that mean either one must test for both.
        /// </summary>
        public enum VALUE_COMFORT
        {
            OFF,
            HEATING,
            COOLING,
            FREECOOLING,
            FREE_COOLING
        }


        // Success: 0 not done / 1 doing / 2 done - bool to assign value to m_bXXXDone
        public enum FACTORY_RESET
        {
            NOT_DONE = 0,
            DOING,
            DONE
        }

        // By default Control Board based on TAC5
        public enum TYPE_CB
        {
            /// <summary>
            /// GetTypeCB maps board IDs 26005, 26002, 26000, 26001 and 26006 to TAC5_DR, TAC5_DM,
            /// TAC5_DG, TAC5_DT and TAC6. Any other ID, including the -1 kept until the ID has been
            /// read, gives UNDEFINED.
            /// </summary>
            UNDEFINED = 0,
            TAC5_DR,
            TAC5_DM,
            TAC5_DG,
            TAC5_DT,
            TAC6
        }

        /// <summary>
        /// GetLanguageCB casts the raw value of 40420 straight to this type, so a value outside 0
        /// to 8 becomes an unnamed member rather than an error.
        /// </summary>
        public enum LANGUAGE_CB
        {
            EN = 0,  
            FR = 1,  
            DE = 2,  
            NL = 3,
            SW = 4,
            DK = 5,
            NO = 6,
            PO = 7,
            IT = 8
        }

        // SP = Supply fan, EA = Exhaust fan
        public enum OPERATING_MODE
        {
            /// <summary>
            /// GetOperatingMode starts from -1 and casts it unchanged when 40108 has not been
            /// received, so UNDEFINED is the result of a missing value outside simulation.
            /// </summary>
            UNDEFINED = -1,
            OFF = 0,
            CA = 1, 
            LS = 2, 
            CPf = 3,
            CPs = 4, 
            CAs = 5, 
            TQ = 6, 
            InitPa = 7
        }

        /// <summary>
        /// The member value selects a block of four registers: GetSeasonPeriod and SetSeasonPeriod
        /// add 4 times it to 41800. BYPASS uses 41800 to 41803, HEATING 41804 to 41807 and COOLING
        /// 41808 to 41811, which is the 12-register span that read group 23 polls.
        /// </summary>
        public enum SEASON_FEATURE
        {
            UNDEFINED = -1,
            BYPASS = 0,
            HEATING = 1,
            COOLING = 2
        }

        /// <summary>
        /// GetMeasuredUnitFactorConversion picks its scale from this value. RAW and PROCENT are
        /// aliases with the same numbers as NONE and PERCENT, so any comparison treats each alias
        /// exactly like its target.
        /// </summary>
        public enum VALUE_TYPE
        {
            NONE = 0,
            AIRFLOW = 1,
            FAN_SETPOINT_SUP = 2,
            FAN_SETPOINT_EXH = 3,
            PRESSURE = 4,
            PRESSURE_CP = 5,
            TEMPERATURE = 6,
            PERCENT = 7,
            VOLT = 8,
            HOUR = 9,
            MINUTE = 10,
            SECOND = 11,
            YEAR = 12,
            MONTH = 13,
            DAY = 14,
            DAY_FROM_HOURS = 15,
            RPM = 16,
            TENTH_RPM = 17,
            // Names used by the HMI settings (dataFunction)
            RAW = NONE,
            PROCENT = PERCENT,
            FLOAT = 18,
            SIGNED_FLOAT = 19,
            DIGITS = 20,
            SIGNED_DIGITS = 21
        }

        /// <summary>
        /// The value 2^32 - 1 = 4294967295 is the sentinel that ComputeExpression and
        /// ComputeOperand return on failure. Every caller compares against it, so a result that
        /// really equals this number is taken as an error.
        /// </summary>
        public static double EXP_ERROR_CODE = Math.Pow(2, 32) - 1;

        /// <summary>
        /// Set to true in the constructor and overwritten by each StartComCB call made outside
        /// simulation. Its negation is passed as bFromMaster to every received-value lookup, and it
        /// decides whether writes are sent directly or staged for a master to collect.
        /// </summary>
        public bool MODBUS_MASTER { get; set; }
        // true = Start communication is for Master / false = Start communication is for Slave

        // Boolean to set when factory reset has been done (before reset, some registers are not available
        // because control board has to start, to analyse if group 40 has to use A/Q (Pa) values or V(Volt) - related to I3
        protected DataTAC.FACTORY_RESET m_factoryResetDone = DataTAC.FACTORY_RESET.NOT_DONE;

        // Folder of application
        protected string m_sDirApp = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);

        // XML object with config
        protected XmlDocument m_docConfig = null;

        // Modbus proprieties
        private List<ushort> m_arRegsNumWriteToMaster = new List<ushort>();
        /// <summary>
        /// m_arRegsNumWriteToMaster (the list just above) and this list are parallel lists: index i
        /// holds a register number and the value staged for it in slave mode. WriteValueToCB fills
        /// them, and ReadModbusRegisters hands them to BuildTableSlave and then empties both.
        /// </summary>
        private List<ushort> m_arRegsValWriteToMaster = new List<ushort>();
        private Dictionary<int, int> m_mapRegistersAskedToMaster = new Dictionary<int, int>();
        /// <summary>
        /// Enabled after each slave table is built. It turns itself off on its first tick, two
        /// seconds later, and modbus_ComExceptionEvent also turns it off on a master 0x10 error.
        /// </summary>
        private DispatcherTimer m_timerWaitMaster = new DispatcherTimer();
        // Variables which are no boolean (yes / no) or not integer value are considered Receive/Retransmit
        // for RX variable and BypassWheel for BW variable
        protected bool m_bRX = false;
        /// <summary>
        /// GetInfoFeedback sets this from 40026 (value 1 gives true). GetFlowUnit checks it before
        /// it consults 40031.
        /// </summary>
        protected bool m_bBW = false;
        /// <summary>
        /// SetRecTypeCB writes this value to 40600 when it is called with a negative type, and
        /// GetRecTypeFeedback compares the 32-bit 40020/40021 value with it.
        /// </summary>
        protected int m_nRecCID_PS = -1;

        // Object to use ModbusLib
        public ModbusLib.Modbus m_modbus = null;

        /// <summary>
        /// Serial settings passed to Initialize for SERIAL links. ParseConfig overwrites them from
        /// the Port, Baudrate and Parity attributes, and the port name is also passed to the
        /// external loader in Bootload.
        /// </summary>
        public string m_sPortRTU = "COM1";
        public string m_sSpeedRTU = "9600";
        public string m_sParityRTU = "NONE";

        /// <summary>
        /// TCP/IP host and port used when the link type is TCPIP. ParseConfig overwrites them from
        /// HostAddress and HostPort, and either attribute also selects TCP/IP when no ComType has
        /// been seen. The port string must parse as an integer in StartComCB.
        /// </summary>
        public string m_sHost = "192.168.0.2";
        public string m_sHostPort = "502";

        // Slave address
        public string m_sModbusAddress = "1";

        // ModbusType (1: RTU, 2: TCP/IP)
        private ModbusLib.Modbus.ModbusType m_modbusType = ModbusLib.Modbus.ModbusType.NONE;

        // File where Serial Number is stored to define VH
        protected string m_sFileSN = "";

        // ControlBoardID read from control board
        protected short m_nCIDFromBoard = -1;

        // Version of Control board
        public ZalleTo.ZalleTo m_zalleTo = new ZalleTo.ZalleTo();

        // Registers management
        protected Dictionary<ushort, DateTime> m_mapRegisterToTimeRead = new Dictionary<ushort, DateTime>();
        /// <summary>
        /// m_mapRegisterToTimeRead (just above) and this map hold, per register, the time a read or
        /// write was last sent. CheckReadModbusTimeout and CheckWriteModbusTimeout measure their 6
        /// s and 2 s timeouts from these times. A read entry is removed when ReadDoneEvent sees the
        /// register, and a write entry when WriteDoneEvent does.
        /// </summary>
        protected Dictionary<ushort, DateTime> m_mapRegisterToTimeWrite = new Dictionary<ushort, DateTime>();
        /// <summary>
        /// The value currently in flight per register, recorded when WriteRegistersAsynchronous
        /// sends it. It is kept only for the first send since the register's last confirmation.
        /// CheckWriteModbusTimeout resends this value, and WriteValueToControlBoard drops a request
        /// that matches it.
        /// </summary>
        protected Dictionary<ushort, int> m_mapRegisterToValueWrite = new Dictionary<ushort, int>();
        /// <summary>
        /// The last value the board confirmed per register, moved here from the in-flight map by
        /// WriteDoneEvent. It lets WriteValueToControlBoard skip a rewrite of the same value, and
        /// it supplies the high word when a 32-bit register is resent.
        /// </summary>
        protected Dictionary<ushort, int> m_mapRegisterToValueWriteLast = new Dictionary<ushort, int>();
        /// <summary>
        /// Retry counters per register for reads and writes. Each timeout raises a count by one;
        /// above 3 the register is reported as failed and its count is dropped.
        /// </summary>
        protected Dictionary<ushort, short> m_mapRegisterToRetryRead = new Dictionary<ushort, short>();
        protected Dictionary<ushort, short> m_mapRegisterToRetryWrite = new Dictionary<ushort, short>();
        /// <summary>
        /// This list and m_arValuesToWrite form the outgoing write queue as parallel lists, so an
        /// index refers to the same entry in both. Every insert and removal must touch both lists
        /// at the same index, otherwise registers and values fall out of step.
        /// </summary>
        protected List<ushort> m_arRegistersToWrite = new List<ushort>();
        protected List<int> m_arValuesToWrite = new List<int>();
        /// <summary>
        /// Built by ParseConfig (m_arRegToSave) and by BuildRegistersListToSave (start and end
        /// lists) from the RegistersToSave element. SaveRegisters walks each start and end pair as
        /// a run of registers.
        /// </summary>
        protected List<ushort> m_arRegToSave = null;
        protected List<ushort> m_arRegToSaveStart = null;
        protected List<ushort> m_arRegToSaveEnd = null;
        /// <summary>
        /// m_mapRegisterToDesc holds the Desc attribute per register to save. m_mapRegisterToType
        /// marks, with the value 1, the registers given a Type_32 attribute, which
        /// BuildRegistersListToSave and SaveRegisters then treat as two-word values.
        /// </summary>
        protected Dictionary<ushort, string> m_mapRegisterToDesc = null;
        protected Dictionary<ushort, ushort> m_mapRegisterToType = null;

        // Management reading group of registers
        protected short m_nIndexGroupToRead = 0;

        /// <summary>
        /// When false, ReadRegistersAsynchronous returns at once, which pauses the polling chain
        /// until it is set back to true.
        /// </summary>
        private bool m_bCanRead = true;
        /// <summary>
        /// On-demand flags, one per register family. While a flag is set, GetNextGroupRegToRead
        /// reads that family's groups even if no getter has asked for their registers, and the
        /// family's last group clears the flag.
        /// </summary>
        private bool m_bReadGroupST = false;
        private bool m_bReadGroupGE = false;
        private bool m_bReadGroupIO = false;
        private bool m_bReadGroupCL = false;
        private bool m_bReadGroupBS = false;
        private bool m_bReadGroupAS = false;
        private bool m_bReadGroupTS = false;
        private bool m_bReadGroupSL = false;
        private bool m_bReadGroupSM = false;
        private bool m_bReadGroupPS = false;
        private bool m_bReadGroupAP = false;
        /// <summary>
        /// The time slot and day for a single-slot read set by ReadGroupTS. While either is
        /// negative, a TS request reads the whole table.
        /// </summary>
        private short m_nReadIndexTS = -1;
        private short m_nReadIndexDay = -1;
        /// <summary>
        /// Filled from 40101 by GetInfoFeedback, after a reset to -1 at its start. In simulation,
        /// GetMeasuredUnitFactorConversion divides it by 100 to scale airflow shown in percent.
        /// </summary>
        private short m_nMaxAirflow = -1;

        // Registers management
        private Dictionary<ushort, ushort> m_mapRegisterToValueSim = new Dictionary<ushort, ushort>();
        /// <summary>
        /// Every register that GetRegisterValueReceived has been asked for, outside simulation.
        /// CheckGroupToRead polls a group only when this holds at least one register of its range,
        /// so a register nobody asks for is not polled. ResetGroupToRead empties it.
        /// </summary>
        protected Dictionary<ushort, ushort> m_mapRegistersReadRequested = new Dictionary<ushort, ushort>();
        /// <summary>
        /// Starts as true, so until ParseConfig has run, reads and writes go to the simulated
        /// table. ParseConfig sets it only for ComType SIM.
        /// </summary>
        private bool m_bSimMode = true;

        // Internal parameters
        protected Dictionary<string, string> m_mapInternalParameters = new Dictionary<string, string>();
        /// <summary>
        /// Created on first use by SetInternalValue. It holds the IDs set with bAutoreset and a
        /// value other than "0", together with that value.
        /// </summary>
        protected Dictionary<string, string> m_mapInternalParametersAutoReset = null;



        /// <summary>
        /// Strips the URI prefix from the folder: "file:\C:\app" loses 6 characters and becomes
        /// "C:\app", while "file:/opt/app" loses only the 5 characters of "file:", keeping the
        /// leading slash. The constructor then chooses master mode and creates a fresh ZalleTo
        /// object through Reset(false).
        /// </summary>
        public DataTAC()
        {
            // Remove prefix "file:\" (Mono: "file:" before "/") because of producing an error of Directory not found for "Directory.CreateDirectory"
            if (m_sDirApp.IndexOf(@"file:\") == 0)
                m_sDirApp = m_sDirApp.Remove(0, 6);
            else if (m_sDirApp.IndexOf("file:/") == 0)
                m_sDirApp = m_sDirApp.Remove(0, 5);

            MODBUS_MASTER = true;

            m_timerWaitMaster.Tick += new EventHandler(timerWaitMaster_Tick);
            // The TimeSpan constructor that takes a long counts 100 ns ticks: 100000 * 200 =
            // 20,000,000 ticks, that is two seconds.
            m_timerWaitMaster.Interval = new TimeSpan(100000 * 200);

            Reset(false);
        }


        /// <summary>
        /// Bootload call Modloader to download serial and application in Contro Board via COM port
        /// </summary>
        public void Bootload()
        {
            // Close com port 
            EndCom();

            // Closes the link first so the external loader can open the same port; this also
            // empties the write queue and, in simulation, saves par.bin. The call blocks until the
            // loader process exits.
            Process proc = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WorkingDirectory = m_sDirApp;
            // The executable name gets a "_TAC6" suffix when GetTypeCB reports TAC6, which happens
            // only for board ID 26006. That is the same ID that selects the shorter argument list
            // below.
            startInfo.FileName = "Modloader" + (GetTypeCB() == TYPE_CB.TAC6 ? "_TAC6" : "");
            
                // Every board except 26006 also gets the -x file argument. Both lists fix the
                // speed at 9600, whatever m_sSpeedRTU says, and pass the slave address and the
                // application file name from the ZalleTo object.
                if (m_nCIDFromBoard != 26006)
                    startInfo.Arguments = string.Format(" serial {0} 9600 {1} -p {2} -x {3}", m_sPortRTU, m_sModbusAddress, m_zalleTo.FILE_APP_NAME, m_zalleTo.FILE_EEPROM_NAME);
                else
                    startInfo.Arguments = string.Format(" serial {0} 9600 {1} -p {2}", m_sPortRTU, m_sModbusAddress, m_zalleTo.FILE_APP_NAME);

            proc.StartInfo = startInfo;
            proc.Start();
            proc.WaitForExit();
            proc.Close();
        }

        /// <summary>
        /// Copies a directory tree recursively and overwrites files that already exist in the
        /// target. Directory.CreateDirectory does nothing when the folder already exists, so
        /// merging into an existing tree works. Each copied file is logged to the console.
        /// </summary>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            Directory.CreateDirectory(target.FullName);

            // Copy each file into the new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                Console.WriteLine(@"Copying {0}\{1}", target.FullName, fi.Name);
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Reads Config.xml from the application folder. The result of LoadDoc is ignored, so a
        /// missing file leaves the previous configuration in place.
        /// </summary>
        public void LoadConfig()
        {
            LoadDoc(m_sDirApp + "\\Config.xml");
        }

        /// <summary>
        /// Returns false without touching any state when the file does not exist. A file that is
        /// not well-formed XML makes XmlDocument.Load throw.
        /// </summary>
        public virtual bool LoadDoc(string sFile)
        {
            if (!File.Exists(sFile))
                return false;

            // Load xml document with configuration XML file
            m_docConfig = new XmlDocument();
            m_docConfig.Load(sFile);

            return ParseConfig(m_docConfig);
        }

        /// <summary>
        /// Every call replaces the three register-to-save collections before the null check, so
        /// passing null clears them and returns false. m_modbusType is not reset here: a type
        /// chosen by an earlier call stays in force unless this document sets another one.
        /// </summary>
        public bool ParseConfig(XmlDocument docConfig)
        {
            m_arRegToSave = new List<ushort>();
            m_mapRegisterToDesc = new Dictionary<ushort, string>();
            m_mapRegisterToType = new Dictionary<ushort, ushort>();
            
            if (docConfig == null)
                return false;
            else
            {
                m_docConfig = docConfig;

                // Get the <Config> node 
                // (The document object often has exactly one child element, the root node)
                XmlNodeList xmlList = m_docConfig.GetElementsByTagName("Config");
                XmlNode xmlNode = null;

                // Connection settings and RegistersToSave are read only when there is exactly one
                // Config element. Otherwise the method still returns true, with empty save lists
                // and unchanged connection settings.
                if (xmlList.Count == 1)
                {
                    xmlNode = xmlList.Item(0);

                    // Attributes are processed in document order. HostAddress or HostPort selects
                    // TCP/IP only while no type is set yet, so a later ComType still overrides
                    // them. Example: Port="COM3" and Address="2" with no ComType leaves the type
                    // NONE, and the step below turns it into SERIAL.
                    for (short indexNode = 0; xmlNode != null && indexNode < xmlNode.Attributes.Count; indexNode++)
                    {
                        if (xmlList.Item(0).Attributes[indexNode].Name == "ComType")
                        {
                            if (xmlList.Item(0).Attributes[indexNode].Value == "TCP/IP")
                                m_modbusType = ModbusLib.Modbus.ModbusType.TCPIP;
                            else if (xmlList.Item(0).Attributes[indexNode].Value == "RTU")
                                m_modbusType = ModbusLib.Modbus.ModbusType.SERIAL;
                            else if (xmlList.Item(0).Attributes[indexNode].Value == "SIM")
                                m_modbusType = ModbusLib.Modbus.ModbusType.SIMULATION;
                        }
                        else if (xmlList.Item(0).Attributes[indexNode].Name == "Port")
                            m_sPortRTU = xmlList.Item(0).Attributes[indexNode].Value;
                        else if (xmlList.Item(0).Attributes[indexNode].Name == "Baudrate")
                            m_sSpeedRTU = xmlList.Item(0).Attributes[indexNode].Value;
                        else if (xmlList.Item(0).Attributes[indexNode].Name == "Parity")
                            m_sParityRTU = xmlList.Item(0).Attributes[indexNode].Value;
                        else if (xmlList.Item(0).Attributes[indexNode].Name == "HostAddress")
                        {
                            m_sHost = xmlList.Item(0).Attributes[indexNode].Value;
                            if (m_modbusType == ModbusLib.Modbus.ModbusType.NONE)
                                m_modbusType = ModbusLib.Modbus.ModbusType.TCPIP;
                        }
                        else if (xmlList.Item(0).Attributes[indexNode].Name == "HostPort")
                        {
                            m_sHostPort = xmlList.Item(0).Attributes[indexNode].Value;
                            if (m_modbusType == ModbusLib.Modbus.ModbusType.NONE)
                                m_modbusType = ModbusLib.Modbus.ModbusType.TCPIP;
                        }
                        else if (xmlList.Item(0).Attributes[indexNode].Name == "Address")
                            m_sModbusAddress = xmlList.Item(0).Attributes[indexNode].Value;
                    }
                    
                    // Instead with SIMULATION, by default RTU
                    if (m_modbusType == ModbusLib.Modbus.ModbusType.NONE)
                        m_modbusType = ModbusLib.Modbus.ModbusType.SERIAL;

                    // The old Modbus object is unhooked before it is closed and replaced, so that
                    // its events cannot reach this instance twice. In simulation it is not
                    // replaced, so m_modbus stays as this closed object, or stays null.
                    if (m_modbus != null)
                    {
                        m_modbus.m_modbusEventHandler.RaiseComWriteMultiFromMasterEvent -= modbus_ComWriteMultiFromMasterEvent;
                        m_modbus.m_modbusEventHandler.RaiseComExceptionEvent -= this.modbus_ComExceptionEvent;

                        m_modbus.EndCom();
                    }

                    m_bSimMode = false;

                    // Simulation reloads the register table from par.bin in the application
                    // folder. LoadParSim opens it with FileMode.Open, so a missing file throws
                    // here.
                    if (m_modbusType == ModbusLib.Modbus.ModbusType.SIMULATION)
                    {
                        m_bSimMode = true;

                        m_mapRegisterToValueSim.Clear();
                        LoadParSim(m_sDirApp + "\\par.bin");
                    }
                    else
                    {
                        // Parameters for ModbusType
                        m_modbus = ModbusLib.Modbus.CreateModbus(m_modbusType);
                        // The same three steps appear in StartComCB; both places must stay in step
                        // so that the handlers are attached exactly once.
                        m_modbus.SetOffsetAddress(40001);
                        m_modbus.m_modbusEventHandler.RaiseComWriteMultiFromMasterEvent += new EventHandler<ModbusLib.ComWriteMultiFromMasterEventArgs>(modbus_ComWriteMultiFromMasterEvent);
                        m_modbus.m_modbusEventHandler.RaiseComExceptionEvent += new EventHandler<ModbusLib.ComExceptionEventArgs>(modbus_ComExceptionEvent);
                    }

                    // Specify list of register id to save in file when user clicks - name from Modbus Register Address List
                    xmlList = m_docConfig.GetElementsByTagName("RegistersToSave");
                    // Each child element of RegistersToSave describes one register. Num appends
                    // the register, and Desc and Type_32 attach to the most recently appended one,
                    // so Num must come before them among the attributes. A Desc or Type_32 before
                    // any Num indexes position -1 and throws, and a duplicate Num with a Desc
                    // throws from Dictionary.Add.
                    xmlNode = null;

                    if (xmlList.Count == 1)
                    {
                        xmlNode = xmlList.Item(0);
                        for (short indexNode = 0; xmlNode != null && indexNode < xmlNode.ChildNodes.Count; indexNode++)
                        {
                            XmlNode xmlNodeChild = xmlNode.ChildNodes.Item(indexNode);

                            // Children without attributes, such as comments or whitespace text
                            // nodes, are skipped.
                            if (xmlNodeChild == null || xmlNodeChild.Attributes.Count == 0)
                                continue;

                            for (short indexNodeChild = 0; xmlNodeChild != null && indexNodeChild < xmlNodeChild.Attributes.Count; indexNodeChild++)
                            {
                                // Num must parse as a 16-bit unsigned number, so a register such
                                // as 40100 works but a value above 65535 throws. Only the presence
                                // of Type_32 counts; its value is ignored.
                                if (xmlNodeChild.Attributes[indexNodeChild].Name == "Num")
                                    m_arRegToSave.Add(Convert.ToUInt16(xmlNodeChild.Attributes[indexNodeChild].Value));
                                else if (xmlNodeChild.Attributes[indexNodeChild].Name == "Desc")
                                    m_mapRegisterToDesc.Add(m_arRegToSave[m_arRegToSave.Count - 1], xmlNodeChild.Attributes[indexNodeChild].Value);
                                else if (xmlNodeChild.Attributes[indexNodeChild].Name == "Type_32")
                                    m_mapRegisterToType.Add(m_arRegToSave[m_arRegToSave.Count - 1], 1);
                            }

                        }
                    }
                }

                return true;
            }
        }

        public bool HasValidGeneralDataFromBoardAsynchronous()
        {
            bool bAllRegRead = true;

            // Skipped once m_nCIDFromBoard is no longer negative. Reset sets it back to -1, and so
            // does a call that finds the versions or the serial number still missing.
            if (m_nCIDFromBoard < 0)
            {
                // Scratch values for the presence checks only; the values they receive are not
                // used.
                short nReg = 0;
                short nVal = 0;

                // Write done ?
                if (!WritingRegister())
                {
                    // For TAC5 the CID Is read from DIP switches
                    if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40009, ref nReg, !MODBUS_MASTER, false))
                    {
                        // The three checks look at the last register of each block: 40003 for 7
                        // gives 40003 to 40009, 48004 for 3 gives 48004 to 48006, and 49154 for 4
                        // gives 49154 to 49157. They run only when no write is pending; while
                        // writes are queued, the code below works from whatever values are already
                        // cached.
                        ReadModbusRegisters((ushort)Convert.ToInt32(m_sModbusAddress), 40003, 7);
                        return false;
                    }

                    // All Bootloader registers
                    if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 48006, ref nVal, !MODBUS_MASTER, false))
                    {
                        ReadModbusRegisters((ushort)Convert.ToInt32(m_sModbusAddress), 48004, 3);
                        return false;
                    }

                    // Got SN ?
                    if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 49157, ref nVal, !MODBUS_MASTER, false))
                    {
                        ReadModbusRegisters((ushort)Convert.ToInt32(m_sModbusAddress), 49154, 4);
                        return false;
                    }
                }
                
                // Board ID read from DIP configuration SW104 for TAC5
                short nValue = -2;
                // The ID is written straight into the field by reference. When 40003 is missing,
                // the field keeps its -1, which makes the final check fail.
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40003, ref m_nCIDFromBoard, !MODBUS_MASTER, false);
                if (m_nCIDFromBoard == 0 && m_bSimMode)
                    m_nCIDFromBoard = 26006;

                // Application verion read from TAC
                nValue = -2;
                // Each version word starts at -2, so a word that is missing stays negative, fails
                // the test below and resets the ID. The boot words are stored but do not affect
                // the result.
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40005, ref nValue, !MODBUS_MASTER, false);
                m_zalleTo.VER_MAJ = nValue;

                nValue = -2;
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40006, ref nValue, !MODBUS_MASTER, false);
                m_zalleTo.VER_MIN = nValue;

                nValue = -2;
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40007, ref nValue, !MODBUS_MASTER, false);
                m_zalleTo.VER_REV = nValue;

                nValue = -2;
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40009, ref nValue, !MODBUS_MASTER, false);
                m_zalleTo.VER_BUILD = nValue;

                nValue = -2;
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 48004, ref nValue, !MODBUS_MASTER, false);
                m_zalleTo.BOOT_MAJ = nValue;

                nValue = -2;
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 48005, ref nValue, !MODBUS_MASTER, false);
                m_zalleTo.BOOT_MIN = nValue;

                nValue = -2;
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 48006, ref nValue, !MODBUS_MASTER, false);
                m_zalleTo.BOOT_REV = nValue;

                // Serial number read from TAC
                nValue = -2;
                // Only the four serial-number words feed bAllRegRead; version words are judged by
                // their sign instead.
                bAllRegRead &= GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 49154, ref nValue, !MODBUS_MASTER, false);
                m_zalleTo.SN1 = nValue;

                nValue = -2;
                bAllRegRead &= GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 49155, ref nValue, !MODBUS_MASTER, false);
                m_zalleTo.SN2 = nValue;

                nValue = -2;
                bAllRegRead &= GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 49156, ref nValue, !MODBUS_MASTER, false);
                m_zalleTo.SN3 = nValue;

                nValue = -2;
                bAllRegRead &= GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 49157, ref nValue, !MODBUS_MASTER, false);
                m_zalleTo.SN4 = nValue;

                // Read again on the next call until every register is there
                if (!bAllRegRead || m_zalleTo.VER_MAJ < 0 || m_zalleTo.VER_MIN < 0 || m_zalleTo.VER_REV < 0 || m_zalleTo.VER_BUILD < 0)
                    m_nCIDFromBoard = -1;
            }

            // The ID must be positive, not just non-negative. When a previous call has already
            // accepted the data, the block above is skipped and this test reads the cached values.
            return m_nCIDFromBoard > 0 &&
                m_zalleTo.VER_MAJ >= 0 &&
                m_zalleTo.VER_MIN >= 0 &&
                m_zalleTo.VER_REV >= 0 &&
                m_zalleTo.VER_BUILD >= 0 &&
                bAllRegRead;
        }

        /// <summary>
        /// Returns -1 until HasValidGeneralDataFromBoardAsynchronous has accepted the board's data,
        /// and again after any Reset.
        /// </summary>
        public short GetControlBoardCID()
        {
            return m_nCIDFromBoard;
        }

        public short GetVerMaj()
        {
            return m_zalleTo.VER_MAJ;
        }

        public short GetVerMin()
        {
            return m_zalleTo.VER_MIN;
        }

        public short GetVerRev()
        {
            return m_zalleTo.VER_REV;
        }

        public short GetVerBuild()
        {
            return m_zalleTo.VER_BUILD;
        }

        public short GetSN1()
        {
            return m_zalleTo.SN1;
        }

        public short GetSN2()
        {
            return m_zalleTo.SN2;
        }

        public short GetSN3()
        {
            return m_zalleTo.SN3;
        }

        public short GetSN4()
        {
            return m_zalleTo.SN4;
        }

        /// <summary>
        /// True when every serial word is 0 or below. That covers words never read (-1 after
        /// Reset), words whose lookup failed (-2) and a board that reports zeros.
        /// </summary>
        public bool IsBoardSNNull()
        {
            return (m_zalleTo.SN1 <= 0 &&
                m_zalleTo.SN2 <= 0 &&
                m_zalleTo.SN3 <= 0 &&
                m_zalleTo.SN4 <= 0);
        }

        public bool IsValidVH(string sBoardSN)
        {
            // The VH found for the given serial number is stored on the ZalleTo object as a side
            // effect, even when the check below rejects it.
            m_zalleTo.VH = m_zalleTo.LookForVH(m_sFileSN, sBoardSN, 2);

            // Both tested strings count as invalid.
            return m_zalleTo.VH != "" && m_zalleTo.VH != "0.0";
        }

        /// <summary>
        /// Goes through WriteValueToCB, not the queue, so the four words are sent at once in master
        /// mode (or staged for the master in slave mode) without timeout tracking or deduplication.
        /// </summary>
        public void WriteToBoardSN()
        {
            WriteValueToCB(m_zalleTo.SN1, 49154, false);
            WriteValueToCB(m_zalleTo.SN2, 49155, false);
            WriteValueToCB(m_zalleTo.SN3, 49156, false);
            WriteValueToCB(m_zalleTo.SN4, 49157, false);
        }

        /// <summary>
        /// Needs 40098, 40168 and 40084; if any one is missing, the result is OFF. Bit 8 of 40168
        /// and bit 10 of 40168 are tested separately from the requested mode in 40098.
        /// </summary>
        public DataTAC.VALUE_COMFORT GetComfortMode()
        {
            DataTAC.VALUE_COMFORT val = VALUE_COMFORT.OFF;
            short nStatSysAF = 0;
            short nReqMode = 0;
            short nOperatingMode = 0;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40098, ref nReqMode, !MODBUS_MASTER, false) ||
                !GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40168, ref nStatSysAF, !MODBUS_MASTER, false) ||
                !GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40084, ref nOperatingMode, !MODBUS_MASTER, false))
                return val;

            // The tests run in order. Example: 40168 = 0x0400 (bit 10), 40098 = 0 and 40084 = 0
            // give COOLING; the same with 40084 = 3 gives FREE_COOLING. 40168 = 0, 40098 = 0 and
            // 40084 = 3 give FREECOOLING, and 40084 = 0 with no bits set stays OFF.
            if ((((nStatSysAF >> 8) & 1) == 1) || nReqMode == 1)
                val = DataTAC.VALUE_COMFORT.HEATING;
            else if (((((nStatSysAF >> 10) & 1) == 1) || nReqMode == 2) && nOperatingMode == 0)
                val = DataTAC.VALUE_COMFORT.COOLING;
            // Freecooling
            else if (((nStatSysAF >> 10) & 1) != 1 && nReqMode != 2 && nOperatingMode != 0)
                val = DataTAC.VALUE_COMFORT.FREECOOLING;
            else if (((((nStatSysAF >> 10) & 1) == 1) || nReqMode == 2) && nOperatingMode != 0)
                val = DataTAC.VALUE_COMFORT.FREE_COOLING;

            return val;
        }
        
        /// <summary>
        /// Start communication in Slave or Master mode and only once
        /// </summary>
        public bool StartComCB(bool bModbusMaster = true)
        {
            // Simulation returns true without changing MODBUS_MASTER. Every other call tears down
            // and rebuilds the Modbus object, so calling it again restarts the link with the
            // current settings.
            if (m_bSimMode)
                return true;

            MODBUS_MASTER = bModbusMaster;

            if (m_modbus != null)
            {
                m_modbus.m_modbusEventHandler.RaiseComWriteMultiFromMasterEvent -= modbus_ComWriteMultiFromMasterEvent;
                m_modbus.m_modbusEventHandler.RaiseComExceptionEvent -= this.modbus_ComExceptionEvent;

                m_modbus.EndCom();
            }

            // Parameters for ModbusType
            m_modbus = ModbusLib.Modbus.CreateModbus(m_modbusType);
            m_modbus.SetOffsetAddress(40001);
            m_modbus.m_modbusEventHandler.RaiseComWriteMultiFromMasterEvent += new EventHandler<ModbusLib.ComWriteMultiFromMasterEventArgs>(modbus_ComWriteMultiFromMasterEvent);
            m_modbus.m_modbusEventHandler.RaiseComExceptionEvent += new EventHandler<ModbusLib.ComExceptionEventArgs>(modbus_ComExceptionEvent);

            // In master mode ids stays null; in slave mode it holds only this board's address.
            // Either way it is passed to Initialize for serial links.
            ushort[] ids = null;

            // Slave mode registers
            if (!MODBUS_MASTER)
            {
                ids = new ushort[1];
                ids[0] = (ushort)Convert.ToInt32(m_sModbusAddress);

                // Entering slave mode drops cached values and any writes staged for the master, so
                // stale data from a previous session cannot be served.
                m_modbus.ResetReceivedValues();
                m_arRegsValWriteToMaster.Clear();
                m_arRegsNumWriteToMaster.Clear();
            }

            // Initialisation
            if (m_modbus.m_modbusType == ModbusLib.Modbus.ModbusType.SERIAL &&
                m_modbus.Initialize(m_sPortRTU, Convert.ToInt32(m_sSpeedRTU), m_sParityRTU, "1", ids) != 1)
                return false;
            else if (m_modbus.m_modbusType == ModbusLib.Modbus.ModbusType.TCPIP &&
                m_modbus.Initialize(m_sHost, Convert.ToInt32(m_sHostPort)) != 1)
                    return false;

            // Reached for SIMULATION or NONE types too, because neither Initialize branch applies,
            // so true does not always mean a port was opened.
            return true;
        }


        // Registers version
        public void ReadVersionCBAsynchronous()
        {
            // Write done ?
            if (!WritingRegister())
                ReadModbusRegisters((ushort)Convert.ToInt32(m_sModbusAddress), 40005, 5);

            // Reads whatever is cached; the four fields are updated only as far as the chain in
            // GetVersionCB gets.
            GetVersionCB();
        }

        /// <summary>
        /// Returns the last value received for a register, or the simulated value. A missing value
        /// leaves nValue as the caller set it.
        /// </summary>
        protected bool GetRegisterValueReceived(ushort nAddress, ushort nRegister, ref short nValue, bool bFromMaster = false, bool bCheckWriting = false)
        {
            // In simulation every lookup succeeds: a register absent from the table yields 0,
            // which overwrites the caller's default (such as -2). Callers that test for -2
            // therefore never see it in simulation.
            if (m_bSimMode)
            {
                nValue = (short)GetSimValue(nRegister, false);
                return true;
            }
            else if (m_modbus != null)
            {
                // Recording the register here is what makes CheckGroupToRead include its group in
                // polling, so merely asking for a value schedules it to be read.
                if (!m_mapRegistersReadRequested.ContainsKey(nRegister))
                    m_mapRegistersReadRequested.Add(nRegister, 1);
                
                if (m_modbus.GetRegisterValueReceived(nAddress, nRegister, ref nValue, bFromMaster, bCheckWriting))
                    return true;
                else
                {
                    // On a miss, the register is handed to the Modbus object as REGISTER_PRIOR.
                    m_modbus.REGISTER_PRIOR = nRegister;
                    return false;
                }
            }

            // Reached only outside simulation before any Modbus object exists.
            return false;
        }

        // Registers version
        public bool GetVersionCB()
        {
            // The words are fetched as a chain that stops at the first missing one. The fields set
            // before that point stay updated, so a partial result can mix new and older version
            // numbers.
            short nValue = 0;

            // MA
            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40005, ref nValue, !MODBUS_MASTER, false))
                return false;
            else
            {
                m_zalleTo.VER_MAJ = nValue;

                // MI
                if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40006, ref nValue, !MODBUS_MASTER, false))
                    return false;
                else
                {
                    m_zalleTo.VER_MIN = nValue;

                    // RE
                    if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40007, ref nValue, !MODBUS_MASTER, false))
                        return false;
                    else
                    {
                        m_zalleTo.VER_REV = nValue;

                        // BU
                        if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40009, ref nValue, !MODBUS_MASTER, false))
                            return false;
                        else
                        {
                            m_zalleTo.VER_BUILD = nValue;

                            return true;
                        }
                    }
                }
            }
        }

        // Registers version
        public virtual void Reset(bool bVersionInfoOnly)
        {
            // bVersionInfoOnly keeps the ZalleTo object and only resets its fields. Otherwise
            // the object is replaced and received and staged values are cleared.
            m_nCIDFromBoard = -1;
            // Setting the ID back to -1 makes HasValidGeneralDataFromBoardAsynchronous query the
            // board again on its next call.
            m_zalleTo.VER_MAJ = -1;
            m_zalleTo.VER_MIN = -1;
            m_zalleTo.VER_REV = -1;
            m_zalleTo.VER_BUILD = -1;
            m_zalleTo.SN1 = -1;
            m_zalleTo.SN2 = -1;
            m_zalleTo.SN3 = -1;
            m_zalleTo.SN4 = -1;

            if (bVersionInfoOnly)
                return;

            // The fields set above belong to the object being discarded; from here on the fields
            // are whatever the new ZalleTo object starts with.
            m_zalleTo = new ZalleTo.ZalleTo();

            if (m_modbus != null)
                m_modbus.ResetReceivedValues();
            m_arRegsValWriteToMaster.Clear();
            m_arRegsNumWriteToMaster.Clear();
        }

        /// <summary>
        /// Select receiver type and apply
        /// </summary>
        public bool SetRecTypeCB(int nRecType = -1)
        {
            // The type is written as a 32-bit value across 40600 and 40601. In simulation nothing
            // is written; the defaults file for that type is loaded instead, and a negative type
            // is passed through unchanged.
            if (!m_bSimMode)
                WriteValueToControlBoard(nRecType < 0 ? m_nRecCID_PS : nRecType, 40600, true);
            else
                ReloadSimParDef(nRecType);

            return true;
        }

        public void FactoryRest()
        {
            // Queues 1 into 40251. WriteDoneEvent runs ResetReadingInfo again once the board
            // confirms this write.
            WriteValueToControlBoard(1, 40251, false);

            // Puts FactoryResetDone into DOING, which stops polling until the owner sets DONE.
            ResetReadingInfo();
        }

        public bool GetRecTypeFeedback()
        {
            short nValLower = -1;
            short nValHigher = -1;

            // If either word is missing, both are requested as a forced read and the result is
            // false for now, so callers poll this method until it matches.
            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40020, ref nValLower, !MODBUS_MASTER, false) ||
                !GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40021, ref nValHigher, !MODBUS_MASTER, false))
            {
                // Force read registers
                ReadModbusRegisters((ushort)Convert.ToInt32(m_sModbusAddress), 40020, 2);

                return false;
            }
            else
            {
                // The casts to ushort stop sign extension. Example: low word -31072 (0x86A0) and
                // high word 1 give 34464 + 65536 = 100000.
                int nVal = (ushort)nValLower + ((ushort)nValHigher << 16);

                return nVal == m_nRecCID_PS;
            }
        }

        public int GetRecType()
        {
            short nValLower = -1;
            short nValHigher = -1;

            // Unlike GetRecTypeFeedback, a miss here requests nothing and returns -1, though the
            // lookup still marks both registers for group polling.
            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40020, ref nValLower, !MODBUS_MASTER) ||
                !GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40021, ref nValHigher, !MODBUS_MASTER))
            {
                return -1;
            }
            else
            {
                int nVal = (ushort)nValLower + ((ushort)nValHigher << 16);

                return nVal;
            }
        }

        public bool GetInfoFeedback()
        {
            short nValBW = -1;
            short nValRX = -1;
            short nValFlowUnit = -1;
            // Reset before the lookup, so after a failed call the maximum airflow reads -1 until a
            // later call succeeds.
            m_nMaxAirflow = -1;

            // The && chain short-circuits, so registers after the first missing one are not even
            // marked as requested on this call; they are asked for only once the earlier ones
            // arrive.
            if (!(GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40026, ref nValBW, !MODBUS_MASTER) &&
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40027, ref nValRX, !MODBUS_MASTER) &&
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40055, ref nValFlowUnit, !MODBUS_MASTER)) ||
                !GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40101, ref m_nMaxAirflow, !MODBUS_MASTER))
                return false;
            else
            {
                // Has bypass wheel ?
                m_bBW = nValBW == 1;

                // Goes through the RX property rather than the field, so an override of the
                // property setter would see this value.
                this.RX = nValRX == 1;

                return true;
            }
        }

        public bool BW_NO_SENSOR()
        {
            short nA = -1;
            short nDX = -1;
            short nFC = -1;

            // && binds tighter than ||, so the result is (40026 == 1 and 40607 == 0) or 40608 ==
            // 1. Example: 40026 = 0 with 40608 = 1 gives true. All three registers must be present
            // first.
            if (!(GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40026, ref nA, !MODBUS_MASTER) &&
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40607, ref nDX, !MODBUS_MASTER)) ||
                !GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40608, ref nFC, !MODBUS_MASTER))
                return false;
            else
                return nA == 1 && nDX == 0 || nFC == 1;
        }

        /// <summary>
        /// Returns without reading while reading is disabled, while the factory-reset state is not
        /// DONE, while the Modbus object cannot send, or while the board ID is unknown. In
        /// simulation the register table is only recomputed.
        /// </summary>
        public virtual void ReadRegistersAsynchronous(ushort nStartRegister = 0, short nQRegister = 0)
        {
            // Factory reset not done ?
            if (!CanRead ||
                FactoryResetDone != DataTAC.FACTORY_RESET.DONE ||
                (m_modbus != null && m_modbus.CanSend() != 1) || 
                m_nCIDFromBoard < 0)
                return;

            if (m_bSimMode)
            {
                // Change values according logic
                AdaptSimPar();
            }
            else
            {
                ushort nAddress = (ushort)Convert.ToInt32(m_sModbusAddress);

                // Start and count are passed by reference, so the Modbus object may change the
                // block before it is read.
                m_modbus.TreatGroupRegValRequestedBeforeRead(nAddress, false, ref nStartRegister, ref nQRegister);

                ReadModbusRegisters(nAddress, nStartRegister, nQRegister);
            }
        }

        /// <summary>
        /// In master mode a read is requested; in slave mode the block, together with any writes
        /// staged for the master, goes into the slave table and the staged lists are emptied. Read
        /// timestamps are recorded only while m_nIndexGroupToRead is above 0, which in this class
        /// only GetNextGroupRegToRead sets; the reset methods put it back to 0.
        /// </summary>
        private void ReadModbusRegisters(ushort nAddress, ushort nStartRegister, short nQRegister)
        {
            if (m_modbus == null)
                return;

            // Master mode
            if (MODBUS_MASTER)
                m_modbus.ReadReg(nAddress, nStartRegister, nQRegister);
            // Slave mode
            else
            {
                // Write registers: register_num contains value
                m_modbus.BuildTableSlave(nAddress, nStartRegister, nQRegister,
                    m_arRegsNumWriteToMaster, m_arRegsValWriteToMaster);

                // The staged writes have been handed over to the table, so clearing them here
                // keeps the next block from sending them a second time.
                m_arRegsNumWriteToMaster.Clear();
                m_arRegsValWriteToMaster.Clear();

                m_timerWaitMaster.IsEnabled = true;
            }

            // A register that is already tracked keeps its original timestamp, so asking for it
            // again does not restart its timeout. A register that is newly tracked loses its old
            // retry count. A count of 0 or below tracks nothing.
            for (short nIndexReg = 0; nIndexReg < nQRegister && m_nIndexGroupToRead > 0; nIndexReg++)
            {
                // Only registers not yet tracked are stamped, so a register already waiting for
                // its reply keeps its first timestamp.
                if (!m_mapRegisterToTimeRead.ContainsKey((ushort)(nStartRegister + nIndexReg)))
                {
                    m_mapRegisterToTimeRead.Add((ushort)(nStartRegister + nIndexReg), DateTime.Now);

                    if (m_mapRegisterToRetryRead.ContainsKey((ushort)(nStartRegister + nIndexReg)))
                        m_mapRegisterToRetryRead.Remove((ushort)(nStartRegister + nIndexReg));
                }
            }
        }

        /// <summary>
        /// A cursor over groups 0 to 27 kept in m_nIndexGroupToRead. Each call looks at one group
        /// and advances the cursor; a group that need not be read returns start 0 and count 0 but
        /// still advances. Past group 27 the cursor goes back to 0 without returning a block.
        /// Example: ReadGroupIO(true) forces groups 4 to 7, and group 7 clears the flag.
        /// </summary>
        protected virtual void GetNextGroupRegToRead(ref ushort nStartRegister, ref short nQRegister)
        {
            nStartRegister = 0;
            nQRegister = 0;

            #region Read Groups of register to read at reset & on demand
            ushort nReg = 0;
            short nLen = 0;
            bool bRead = false;

            short nGroup = m_nIndexGroupToRead;

            // Time slots groups are read when a whole reading is requested
            bool bReadAllTS = m_bReadGroupTS && (m_nReadIndexTS < 0 || m_nReadIndexDay < 0);

            // Families span several cases, and only the last case of a family clears its flag, so
            // the whole family is read. The AS family runs over groups 13, 14 and 24.
            switch (nGroup)
            {
                case 0:
                    nReg = 40010;
                    nLen = 8;
                    bRead = m_bReadGroupGE || CheckGroupToRead(nReg, nLen);
                    break;
                case 1:
                    nReg = 44000;
                    nLen = 2;
                    bRead = m_bReadGroupGE || CheckGroupToRead(nReg, nLen);
                    if (bRead)
                        m_bReadGroupGE = false;
                    break;
                case 2:
                    nReg = 40020;
                    nLen = 12;
                    bRead = m_bReadGroupST || CheckGroupToRead(nReg, nLen);
                    break;
                // 40050 to 40110: to read at first time
                case 3:
                    nReg = 40050;
                    nLen = 61;
                    bRead = m_bReadGroupST || CheckGroupToRead(nReg, nLen);
                    if (bRead)
                        m_bReadGroupST = false;
                    break;
                case 4:
                    nReg = 40111;
                    nLen = 6;
                    bRead = m_bReadGroupIO || CheckGroupToRead(nReg, nLen);
                    break;
                case 5:
                    nReg = 40150;
                    nLen = 42;
                    bRead = m_bReadGroupIO || CheckGroupToRead(nReg, nLen);
                    break;
                case 6:
                    nReg = 40172;
                    nLen = 1;
                    bRead = m_bReadGroupIO || CheckGroupToRead(nReg, nLen);
                    break;
                case 7:
                    nReg = 40186;
                    nLen = 4;
                    bRead = m_bReadGroupIO || CheckGroupToRead(nReg, nLen);
                    if (bRead)
                        m_bReadGroupIO = false;
                    break;
                case 8:
                    nReg = 40200;
                    nLen = 6;
                    bRead = m_bReadGroupCL || CheckGroupToRead(nReg, nLen);
                    break;
                case 9:
                    nReg = 40220;
                    nLen = 11;
                    bRead = m_bReadGroupCL || CheckGroupToRead(nReg, nLen);
                    break;
                case 10:
                    nReg = 40254;
                    nLen = 6;
                    bRead = m_bReadGroupCL || CheckGroupToRead(nReg, nLen);
                    if (bRead)
                        m_bReadGroupCL = false;
                    break;
                case 11:
                    nReg = 40400;
                    nLen = 8;
                    bRead = m_bReadGroupBS || CheckGroupToRead(nReg, nLen);
                    break;
                case 12:
                    nReg = 40420;
                    nLen = 39;
                    bRead = m_bReadGroupBS || CheckGroupToRead(nReg, nLen);
                    if (bRead)
                        m_bReadGroupBS = false;
                    break;
                // Air setpoint
                case 13:
                    nReg = 40500;
                    nLen = 61;
                    bRead = m_bReadGroupAS || CheckGroupToRead(nReg, nLen);
                    break;
                case 14:
                    nReg = 40561;
                    nLen = 49;
                    bRead = m_bReadGroupAS || CheckGroupToRead(nReg, nLen);
                    break;
                // Time slot
                case 15:
                    nReg = 41000;
                    nLen = 60;
                    // An on-demand TS request is always read. With both indices set, only the one
                    // slot is read and the flag is cleared, so groups 16 to 21 fall back to their
                    // requested-register test. Without indices, groups 15 to 21 read 41000 to
                    // 41419 in seven blocks of 60 registers.
                    if (m_bReadGroupTS)
                    {
                        bRead = true;
                        if (m_nReadIndexTS >= 0 && m_nReadIndexDay >= 0)
                        {
                            // A slot lives at 41000 + day * 60 + slot * 10. Example: day 2, slot 3
                            // gives 41000 + 120 + 30 = 41150, read as 10 registers.
                            nReg = (ushort)(41000 + m_nReadIndexDay * IDREGTS_RGMODE_HEURE * NB_TIMESLOT + m_nReadIndexTS * IDREGTS_RGMODE_HEURE);
                            nLen = IDREGTS_RGMODE_HEURE;
                            m_bReadGroupTS = false;
                        }
                    }
                    else
                        bRead = CheckGroupToRead(nReg, nLen);
                    break;
                case 16:
                    nReg = 41060;
                    nLen = 60;
                    bRead = bReadAllTS || CheckGroupToRead(nReg, nLen);
                    break;
                case 17:
                    nReg = 41120;
                    nLen = 60;
                    bRead = bReadAllTS || CheckGroupToRead(nReg, nLen);
                    break;
                case 18:
                    nReg = 41180;
                    nLen = 60;
                    bRead = bReadAllTS || CheckGroupToRead(nReg, nLen);
                    break;
                case 19:
                    nReg = 41240;
                    nLen = 60;
                    bRead = bReadAllTS || CheckGroupToRead(nReg, nLen);
                    break;
                case 20:
                    nReg = 41300;
                    nLen = 60;
                    bRead = bReadAllTS || CheckGroupToRead(nReg, nLen);
                    break;
                case 21:
                    nReg = 41360;
                    nLen = 60;
                    bRead = bReadAllTS || CheckGroupToRead(nReg, nLen);
                    if (bRead)
                        m_bReadGroupTS = false;
                    break;
                // Seasons
                case 22:
                    nReg = 41500;
                    nLen = 13;
                    bRead = m_bReadGroupSL || CheckGroupToRead(nReg, nLen);
                    if (bRead)
                        m_bReadGroupSL = false;
                    break;
                case 23:
                    nReg = 41800;
                    nLen = 12;
                    bRead = m_bReadGroupSM || CheckGroupToRead(nReg, nLen);
                    if (bRead)
                        m_bReadGroupSM = false;
                    break;
                case 24:
                    nReg = 43000;
                    nLen = 6;
                    bRead = m_bReadGroupAS || CheckGroupToRead(nReg, nLen);
                    if (bRead)
                        m_bReadGroupAS = false;
                    break;
                case 25:
                    nReg = 40600;
                    nLen = 15;
                    bRead = m_bReadGroupPS || CheckGroupToRead(nReg, nLen);
                    if (bRead)
                        m_bReadGroupPS = false;
                    break;
                case 26:
                    nReg = 40700;
                    nLen = 23;
                    bRead = m_bReadGroupAP || CheckGroupToRead(nReg, nLen);
                    if (bRead)
                        m_bReadGroupAP = false;
                    break;
                case 27:
                    nReg = 40300;
                    nLen = 5;
                    // The last group, 40300 to 40304 (the words GetActiveAlarmList decodes), is
                    // read on every pass whatever the flags say.
                    bRead = true;
                    break;
                default:
                    m_nIndexGroupToRead = 0;
                    return;
            }

            // When the group is skipped, the outputs stay at 0 and 0 as set at the start, so
            // callers must treat a count of 0 as nothing to read.
            if (bRead)
            {
                nStartRegister = nReg;
                nQRegister = nLen;
            }
            #endregion

            // Advances even for a skipped group; the default case above is the only way back to
            // group 0.
            m_nIndexGroupToRead = (short)(nGroup + 1);
        }

        // Register is in group to read ?
        private bool CheckGroupToRead(ushort nStartRegister, short nQRegister)
        {
            // Returns true on the first register of the range that some getter has asked for; an
            // empty range (count 0) returns false.
            for (short nIndex = 0; nIndex < nQRegister; nIndex++)
            {
                if (m_mapRegistersReadRequested.ContainsKey((ushort)(nStartRegister + nIndex)))
                    return true;
            }

            return false;
        }

        public virtual void WriteRegistersAsynchronous()
        {
             // Returns with the queue untouched when there is no Modbus object or it cannot send,
             // so entries wait for a later call. In simulation m_modbus may be null, but
             // WriteValueToControlBoard writes the table directly there and never queues.
             if ((m_modbus == null || m_arRegistersToWrite.Count == 0) ||
                 (m_modbus != null && m_modbus.CanSend() != 1))
                return;

            // Entries go out in queue order, so a resend inserted at the front goes first, and a
            // 32-bit pair goes low word then high word.
            for (short nIndex = 0; nIndex < m_arRegistersToWrite.Count; nIndex++)
            {
                ushort nRegister = m_arRegistersToWrite[nIndex];
                int nValue = m_arValuesToWrite[nIndex];

                // The time and value are kept only for the first send since the register's last
                // confirmation, so a later queued value for the same register does not move its
                // timeout or its recorded value.
                if (!m_mapRegisterToTimeWrite.ContainsKey(nRegister))
                    m_mapRegisterToTimeWrite.Add(nRegister, DateTime.Now);
                if (!m_mapRegisterToValueWrite.ContainsKey(nRegister))
                    m_mapRegisterToValueWrite.Add(nRegister, nValue);

                // Each entry is sent as a single 16-bit write; 32-bit values were already split
                // into two entries when they were queued.
                WriteValueToCB(nValue, nRegister, false);
            }

            // The whole queue is cleared after the loop; resends are queued again by
            // CheckWriteModbusTimeout and not from here.
            m_arRegistersToWrite.Clear();
            m_arValuesToWrite.Clear();
        }

        // Writing register ?
        public virtual bool WritingRegister()
        {
            // More than 1 to receive feedback ?
            return m_arRegistersToWrite.Count > 1;
        }

        /// <summary>
        /// ReadRegistersAsynchronous reads only while this is DONE.
        /// </summary>
        public DataTAC.FACTORY_RESET FactoryResetDone
        {
            get
            {
                return m_factoryResetDone;
            }
            set
            {
                m_factoryResetDone = value;
            }
        }

        public bool RX
        {
            get
            {
                return m_bRX;
            }
            set
            {
                m_bRX = value;
            }
        }

        public bool BW
        {
            get
            {
                return m_bBW;
            }
            set
            {
                m_bBW = value;
            }
        }

        /// <summary>
        /// Read-only; simulation can be switched on or off only by ParseConfig.
        /// </summary>
        public bool SIM_MODE
        {
            get
            {
                return m_bSimMode;
            }
        }

        /// <summary>
        /// When set to false, ReadRegistersAsynchronous returns at once and the polling chain stops
        /// until it is set back to true.
        /// </summary>
        public bool CanRead
        {
            get
            {
                return m_bCanRead;
            }
            set
            {
                m_bCanRead = value;
            }
        }

        /// <summary>
        /// Called with each confirmed write. The timeout entry and retry count for the register are
        /// dropped, and its in-flight value becomes the last confirmed value, replacing any older
        /// one.
        /// </summary>
        public virtual void WriteDoneEvent(ModbusLib.ComWriteDoneEventArgs eventWriteDone)
        {
            if (eventWriteDone == null)
                return;

            ushort nRegister = eventWriteDone.Register;

            if (m_mapRegisterToTimeWrite.ContainsKey(nRegister))
                m_mapRegisterToTimeWrite.Remove(nRegister);

            // The old confirmed value is removed before Add, because Dictionary.Add throws on a
            // key that already exists.
            if (m_mapRegisterToValueWriteLast.ContainsKey(nRegister))
                m_mapRegisterToValueWriteLast.Remove(nRegister);
            // If the register was written outside the queue (through WriteValueToCB), there is no
            // in-flight value, and the last confirmed value is simply removed.
            if (m_mapRegisterToValueWrite.ContainsKey(nRegister))
            {
                m_mapRegisterToValueWriteLast.Add(nRegister, m_mapRegisterToValueWrite[nRegister]);
                m_mapRegisterToValueWrite.Remove(nRegister);
            }

            if (m_mapRegisterToRetryWrite.ContainsKey(nRegister))
                m_mapRegisterToRetryWrite.Remove(nRegister);

            // 40251 - Factory reset
            if (eventWriteDone.Register == 40251)
                ResetReadingInfo();
        }

        /// <summary>
        /// Acts only in slave mode, for error codes -9 to -1 carrying the message "Master 0x10
        /// error". Cached values and writes staged for the master are dropped and the wait timer is
        /// stopped.
        /// </summary>
        private void modbus_ComExceptionEvent(object sender, ComExceptionEventArgs e)
        {
            if (!MODBUS_MASTER && e.ErrorCode > -10 && e.ErrorCode < 0 && e.Message == "Master 0x10 error")
            {
                m_modbus.ResetReceivedValues();
                m_arRegsValWriteToMaster.Clear();
                m_arRegsNumWriteToMaster.Clear();
                m_timerWaitMaster.IsEnabled = false;
            }
        }

        private void modbus_ComWriteMultiFromMasterEvent(object sender, EventArgs e)
        {
            // Ignored in master mode and for empty events.
            if (e == null || MODBUS_MASTER)
                return;

            ComWriteMultiFromMasterEventArgs eventWrite = e as ComWriteMultiFromMasterEventArgs;
            if (eventWrite.SlaveAddress != (ushort)Convert.ToInt32(m_sModbusAddress) || eventWrite.mapRegValRec == null)
                return;
        }

        /// <summary>
        /// Runs once per enable: the handler turns its own timer off.
        /// </summary>
        private void timerWaitMaster_Tick(object sender, EventArgs e)
        {
            m_timerWaitMaster.IsEnabled = false;
        }

        /// <summary>
        /// Restarts reading from group 0 with no read timeouts pending, and puts FactoryResetDone
        /// into DOING, so polling waits until DONE is set again. Write tracking and the write queue
        /// are left alone.
        /// </summary>
        public virtual void ResetReadingInfo()
        {
            m_mapRegisterToTimeRead.Clear();
            m_mapRegisterToRetryRead.Clear();
            m_nIndexGroupToRead = 0;

            FactoryResetDone = FACTORY_RESET.DOING;

            ResetGroupToRead();
        }

        /// <summary>
        /// Also empties the requested-register set, so after this only on-demand flags or new
        /// getter calls bring groups back into polling.
        /// </summary>
        public void ResetGroupToRead()
        {
            m_bReadGroupST = false;
            m_bReadGroupGE = false;
            m_bReadGroupIO = false;
            m_bReadGroupCL = false;
            m_bReadGroupBS = false;
            m_bReadGroupAS = false;
            m_bReadGroupTS = false;
            m_bReadGroupSL = false;
            m_bReadGroupSM = false;
            m_bReadGroupPS = false;
            m_bReadGroupAP = false;
            m_nReadIndexTS = -1;
            m_nReadIndexDay = -1;

            // Clearing this means groups are polled again only after getters ask for their
            // registers once more.
            m_mapRegistersReadRequested.Clear();
        }

        /// <summary>
        /// The TS indices are not touched: if a single slot was chosen earlier and not cleared, the
        /// TS family reads only that slot. ResetGroupToRead sets both back to -1.
        /// </summary>
        public void ReadAllGroups()
        {
            m_bReadGroupST = true;
            m_bReadGroupGE = true;
            m_bReadGroupIO = true;
            m_bReadGroupCL = true;
            m_bReadGroupBS = true;
            m_bReadGroupAS = true;
            m_bReadGroupTS = true;
            m_bReadGroupSL = true;
            m_bReadGroupSM = true;
            m_bReadGroupPS = true;
            m_bReadGroupAP = true;
        }
        
        public void ReadGroupST (bool bRead)
        {
            m_bReadGroupST = bRead;
        }

        public void ReadGroupGE(bool bRead)
        {
            m_bReadGroupGE = bRead;
        }

        public void ReadGroupIO(bool bRead)
        {
            m_bReadGroupIO = bRead;
        }

        public void ReadGroupCL(bool bRead)
        {
            m_bReadGroupCL = bRead;
        }

        public void ReadGroupBS(bool bRead)
        {
            m_bReadGroupBS = bRead;
        }

        public void ReadGroupAS(bool bRead)
        {
            m_bReadGroupAS = bRead;
        }

        /// <summary>
        /// Pass a negative slot or day to read the whole time-slot table instead of one slot.
        /// </summary>
        public void ReadGroupTS(bool bRead, short nIndexTS, short nIndexDay)
        {
            m_bReadGroupTS = bRead;
            m_nReadIndexTS = nIndexTS;
            m_nReadIndexDay = nIndexDay;
        }

        public void ReadGroupSL(bool bRead)
        {
            m_bReadGroupSL = bRead;
        }

        public void ReadGroupSM(bool bRead)
        {
            m_bReadGroupSM = bRead;
        }

        public void ReadGroupPS(bool bRead)
        {
            m_bReadGroupPS = bRead;
        }

        public void ReadGroupAP(bool bRead)
        {
            m_bReadGroupAP = bRead;
        }

        /// <summary>
        /// Called with each reply's register values. Their read timeouts and retry counts are
        /// cleared, and, while no more than one write is queued, the next poll is requested, which
        /// keeps the read chain going.
        /// </summary>
        public virtual void ReadDoneEvent(Dictionary<int, int> mapRegValRec)
        {
            if (mapRegValRec == null)
                return;

            foreach (KeyValuePair<int, int> kvp in mapRegValRec)
            {
                // The key is cast to ushort, so only keys from 0 to 65535 map to their own
                // register.
                ushort nRegister = (ushort)kvp.Key;

                if (m_mapRegisterToTimeRead.ContainsKey(nRegister))
                    m_mapRegisterToTimeRead.Remove(nRegister);

                if (m_mapRegisterToRetryRead.ContainsKey(nRegister))
                    m_mapRegisterToRetryRead.Remove(nRegister);
            }

            // Read registers from control board - call method reading one by one if master via serial port
            // OK in Master / Slave via TCP/IP or Slave via COM
            // Read all registers
            if (!WritingRegister())
                ReadRegistersAsynchronous();
        }

        /// <summary>
        /// Reads tracked for more than 6 s get one more count. Up to 3 retries each resend that
        /// single register and restart its clock; the 4th timeout, about 24 s after the first send,
        /// reports it as failed. A failed register keeps its old timestamp, so the next call starts
        /// a new round for it. The queue passed in must not be null.
        /// </summary>
        public bool CheckReadModbusTimeout(ref Queue<ushort> arRegisterFailed)
        {
            if (m_modbus == null)
                return false;

            // List of reg failed
            arRegisterFailed.Clear();

            // The loop walks one copy and updates another, because ReadModbusRegisters inside the
            // loop can modify the live map.
            Dictionary<ushort, DateTime> mapRegisterToTimeRead = new Dictionary<ushort, DateTime>(m_mapRegisterToTimeRead);
            Dictionary<ushort, DateTime> mapRegisterToTimeReadCopy = new Dictionary<ushort, DateTime>(mapRegisterToTimeRead);
            foreach (KeyValuePair<ushort, DateTime> kvp in mapRegisterToTimeRead)
            {
                if ((DateTime.Now - kvp.Value).TotalSeconds > 6)
                {
                    ushort nReg = kvp.Key;

                    short nRetry = 0;
                    if (m_mapRegisterToRetryRead.ContainsKey(nReg))
                    {
                        nRetry = m_mapRegisterToRetryRead[nReg];
                        m_mapRegisterToRetryRead.Remove(nReg);
                    }

                    // The count is removed and added again, so it goes up by one each time.
                    m_mapRegisterToRetryRead.Add(nReg, (short)(nRetry + 1));

                    // Retry 3 times...
                    if (nRetry + 1 > 3)
                    {
                        arRegisterFailed.Enqueue(nReg);
                        m_mapRegisterToRetryRead.Remove(nReg);
                    }
                    else
                    {
                        // Only this one register is re-read, not its whole group.
                        ReadModbusRegisters((ushort)Convert.ToInt32(m_sModbusAddress), nReg, 1);
                        mapRegisterToTimeReadCopy[nReg] = DateTime.Now;
                    }
                }
            }

            // The live map becomes the updated copy, including fresh timestamps for resent
            // registers and old ones for failed registers.
            m_mapRegisterToTimeRead = new Dictionary<ushort, DateTime>(mapRegisterToTimeReadCopy);

            return arRegisterFailed.Count > 0;
        }

        /// <summary>
        /// Writes tracked for more than 2 s are resent, up to 3 times, at the front of the queue.
        /// The 4th timeout reports the register as failed, calls WriteTimeout for it and removes
        /// every record of it. The queue passed in must not be null.
        /// </summary>
        public bool CheckWriteModbusTimeout(ref Queue<ushort> arRegisterFailed)
        {
            if (m_modbus == null)
                return false;

            // List of reg failed
            arRegisterFailed.Clear();

            Dictionary<ushort, DateTime> mapRegisterToTimeWrite = new Dictionary<ushort, DateTime>(m_mapRegisterToTimeWrite);
            // A snapshot of the in-flight values, taken before resends in the loop modify the live
            // maps.
            Dictionary<ushort, int> mapRegisterToValueWrite = new Dictionary<ushort, int>(m_mapRegisterToValueWrite);
            foreach (KeyValuePair<ushort, DateTime> kvp in mapRegisterToTimeWrite)
            {
                ushort nReg = kvp.Key;

                // Write register time - only if no reponse from board / separate from resend bool type false
                if (nReg == 40601)
                {
                    // For 40601 the queued entries are removed one by one, stepping the index back
                    // after each removal so the next entry is not skipped. Its timeout is never
                    // checked here; the high word is resent together with its low word, 40600,
                    // which is on the 32-bit list.
                    for (short nIndex = 0; nIndex < m_arRegistersToWrite.Count; nIndex++)
                    {
                        if (m_arRegistersToWrite[nIndex] == nReg)
                        {
                            m_arRegistersToWrite.RemoveAt(nIndex);
                            m_arValuesToWrite.RemoveAt(nIndex);
                            nIndex--;
                        }
                    }

                    continue;
                }

                // Writes younger than 2 s are left alone.
                if ((DateTime.Now - kvp.Value).TotalSeconds > 2)
                {
                    short nRetry = 0;
                    if (m_mapRegisterToRetryWrite.ContainsKey(nReg))
                    {
                        nRetry = m_mapRegisterToRetryWrite[nReg];
                        m_mapRegisterToRetryWrite.Remove(nReg);
                    }

                    // The count is removed and added again, so it goes up by one each time.
                    m_mapRegisterToRetryWrite.Add(nReg, (short)(nRetry + 1));

                    // Retry 3 times..
                    if (nRetry + 1 > 3)
                    {
                        arRegisterFailed.Enqueue(nReg);

                        // The Modbus object is told about the failure before the write records are
                        // removed below.
                        m_modbus.WriteTimeout((ushort)Convert.ToInt32(m_sModbusAddress), nReg);
                    }
                    else
                    {
                        // The clock restarts for each resend.
                        m_mapRegisterToTimeWrite[nReg] = DateTime.Now;
                        // The value is taken from a copy made before the loop, because the resend
                        // path changes the live maps. The queue holds 32-bit values as two words,
                        // so the high word, in flight or last confirmed, is joined to the low one.
                        int nValue = mapRegisterToValueWrite[nReg];
                        int nValueHigh = 0;
                        if (Is32bitsRegister(nReg) && (mapRegisterToValueWrite.TryGetValue((ushort)(nReg + 1), out nValueHigh) || m_mapRegisterToValueWriteLast.TryGetValue((ushort)(nReg + 1), out nValueHigh)))
                            nValue = (nValue & 0xffff) | (nValueHigh << 16);
                        // Example: in flight, 40600 holds the low word as the int -31072 and 40601
                        // holds 1. Masking gives 0x86A0, and joining gives 0x186A0 = 100000, which
                        // is resent at the front of the queue as two words.
                        WriteValueToControlBoard(nValue, nReg, Is32bitsRegister(nReg), true);
                    }
                }
            }

            // Remove from the wrting list
            for (short nIndex = 0; nIndex < arRegisterFailed.Count; nIndex++)
            {
                // ElementAt walks the queue from the start on each call. Every map is cleaned so a
                // failed register leaves no in-flight, confirmed, timing or retry record behind.
                if (m_mapRegisterToTimeWrite.ContainsKey(arRegisterFailed.ElementAt(nIndex)))
                    m_mapRegisterToTimeWrite.Remove(arRegisterFailed.ElementAt(nIndex));
                if (m_mapRegisterToValueWriteLast.ContainsKey(arRegisterFailed.ElementAt(nIndex)))
                    m_mapRegisterToValueWriteLast.Remove(arRegisterFailed.ElementAt(nIndex));
                if (m_mapRegisterToValueWrite.ContainsKey(arRegisterFailed.ElementAt(nIndex)))
                    m_mapRegisterToValueWrite.Remove(arRegisterFailed.ElementAt(nIndex));
                if (m_mapRegisterToRetryWrite.ContainsKey(arRegisterFailed.ElementAt(nIndex)))
                    m_mapRegisterToRetryWrite.Remove(arRegisterFailed.ElementAt(nIndex));
            }

            return arRegisterFailed.Count > 0;
        }

        /// <summary>
        /// Simulation writes the table at once. Otherwise the value is queued, unless it duplicates
        /// a queued, in-flight or last confirmed value, and sending starts only if the queue was
        /// empty. Example: with an empty queue, writing 5 to 40202 is queued and sent at once; if
        /// the board last confirmed 5 for 40202 and nothing newer is queued, the request is
        /// dropped.
        /// </summary>
        protected void WriteValueToControlBoard(int nValue, ushort nRegister, bool b32, bool bResendAfterTimeout = false)
        {
            if (m_bSimMode)
            {
                SetSimValue(nRegister, nValue, b32);
            }
            else
            {
                // Checked before adding, because WriteRegistersAsynchronous empties the queue
                // after sending; a queue that is not empty here is still waiting on CanSend and
                // will be sent by a later call.
                bool checkStartWriting = m_arRegistersToWrite.Count == 0;

                // Resends skip every duplicate test, since their value is by definition already
                // the in-flight one.
                if (!bResendAfterTimeout)
                {
                    short nIndex = -1;
                    // Only the newest queued entry for this register is examined. If it already
                    // holds the new value, the request is a duplicate and is dropped.
                    for (short nCountRegWrite = (short)(m_arRegistersToWrite.Count - 1); nIndex < 0 && nCountRegWrite >= 0; nCountRegWrite--)
                    {
                        if (m_arRegistersToWrite[nCountRegWrite] == nRegister && m_arValuesToWrite[nCountRegWrite] == nValue)
                            return;
                        else if (m_arRegistersToWrite[nCountRegWrite] == nRegister)
                            nIndex = nCountRegWrite;
                    }

                    // A value already in flight for the register is not queued a second time.
                    if (m_mapRegisterToValueWrite.ContainsKey(nRegister) && m_mapRegisterToValueWrite[nRegister] == nValue)
                        return;

                    // The last confirmed value is used only when no entry for the register is
                    // queued. If one is queued with a different value, writing the confirmed value
                    // again is kept, so the final value on the board is the newest request.
                    if (nIndex < 0 &&
                        m_mapRegisterToValueWriteLast.ContainsKey(nRegister) && m_mapRegisterToValueWriteLast[nRegister] == nValue)
                        return;
                }

                if (!b32)
                {
                    if (!bResendAfterTimeout)
                    {
                        m_arRegistersToWrite.Add(nRegister);
                        m_arValuesToWrite.Add(nValue);
                    }
                    else
                    {
                        // Resends go to the front, so they are sent before anything queued later.
                        m_arRegistersToWrite.Insert(0, nRegister);
                        m_arValuesToWrite.Insert(0, nValue);
                    }
                }
                else if (b32)
                {
                    // Example: 100000 is split into low (short)0x86A0 = -31072 and high 1, queued
                    // as 40600 and 40601.
                    short nValLower = (short)(nValue & 0xffff);
                    short nValHigher = (short)((nValue >> 16) & 0xffff);

                    if (!bResendAfterTimeout)
                    {
                        m_arRegistersToWrite.Add(nRegister);
                        m_arValuesToWrite.Add(nValLower);
                        m_arRegistersToWrite.Add((ushort)(nRegister + 1));
                        m_arValuesToWrite.Add(nValHigher);
                    }
                    else
                    {
                        // At the front, low word at position 0 and high word at position 1, so the
                        // pair keeps its order ahead of the rest of the queue.
                        m_arRegistersToWrite.Insert(0, nRegister);
                        m_arValuesToWrite.Insert(0, nValLower);
                        m_arRegistersToWrite.Insert(1, (ushort)(nRegister + 1));
                        m_arValuesToWrite.Insert(1, nValHigher);
                    }
                }

                // Sends now only if nothing was pending before this call.
                if (checkStartWriting)
                    WriteRegistersAsynchronous();
            }
        }

        /// <summary>
        /// Sends at once in master mode, or stages the value for the master in slave mode, outside
        /// the queue and its timeout tracking. In simulation the table is written, and writes to
        /// 40251 or 40600 reload the defaults file for the type.
        /// </summary>
        public virtual void WriteValueToCB(int nValue, ushort nRegister, bool b32)
        {
            // The cached value is dropped first, so getters report the register as missing until a
            // fresh read arrives.
            if (m_modbus != null)
                m_modbus.RemoveRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nRegister);

            if (m_bSimMode)
            {
                SetSimValue(nRegister, nValue, b32);

                if (nRegister == 40251 || nRegister == 40600)
                {
                    // The type is read before a factory reset clears the table, so the same type's
                    // defaults can be reloaded afterwards.
                    int nTypeREC = GetSimValue(40600, true);
                    // If factory reset
                    if (nRegister == 40251)
                        m_mapRegisterToValueSim.Clear();

                    ReloadSimParDef(nTypeREC);
                }
            }
            else if (MODBUS_MASTER)
            {
                // Master writes go out immediately, with 32-bit values as two single-register
                // writes.
                if (b32)
                    WriteValue32ToCB(nValue, nRegister);
                else
                    m_modbus.WriteReg((ushort)Convert.ToInt32(m_sModbusAddress), nRegister, (short)nValue);
            }
            else
            {
                // In slave mode a register already staged is updated in place instead of being
                // added again. For a 32-bit value the high word is assumed to sit right after the
                // low word, which is how the add branch stores the pair.
                short nIndex = -1;
                for (short nCountRegWrite = 0; nIndex < 0 && nCountRegWrite < m_arRegsNumWriteToMaster.Count; nCountRegWrite++)
                {
                    if (m_arRegsNumWriteToMaster[nCountRegWrite] == nRegister)
                        nIndex = nCountRegWrite;
                }

                if (!b32)
                {
                    if (nIndex < 0)
                    {
                        m_arRegsNumWriteToMaster.Add(nRegister);
                        m_arRegsValWriteToMaster.Add((ushort)nValue);
                    }
                    else
                        m_arRegsValWriteToMaster[nIndex] = (ushort)nValue;
                }
                else if (b32)
                {
                    short nValLower = (short)(nValue & 0xffff);
                    short nValHigher = (short)((nValue >> 16) & 0xffff);

                    if (nIndex < 0)
                    {
                        m_arRegsNumWriteToMaster.Add(nRegister);
                        m_arRegsValWriteToMaster.Add((ushort)nValLower);
                        m_arRegsNumWriteToMaster.Add((ushort)(nRegister + 1));
                        m_arRegsValWriteToMaster.Add((ushort)nValHigher);
                    }
                    else
                    {
                        m_arRegsValWriteToMaster[nIndex] = (ushort)nValLower;
                        m_arRegsValWriteToMaster[nIndex + 1] = (ushort)nValHigher;
                    }
                }
            }
        }

        /// <summary>
        /// In master mode the low word goes first, then the high word at nRegister + 1. Writing to
        /// 40600 also reloads the simulated defaults, which does nothing outside simulation.
        /// </summary>
        public void WriteValue32ToCB(int nValue, ushort nRegister)
        {
            if (nRegister == 40600)
                ReloadSimParDef(nValue);
            if (m_modbus == null)
                return;

            // Example: 100000 gives low (short)0x86A0 = -31072 and high 1.
            short nValLower = (short)(nValue & 0xffff);
            m_modbus.WriteReg((ushort)Convert.ToInt32(m_sModbusAddress), nRegister, nValLower);
            short nValHigher = (short)((nValue >> 16) & 0xffff);
            m_modbus.WriteReg((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(nRegister + 1), nValHigher);
        }

        /// <summary>
        /// Simulation only. Looks in the folder named after the board ID under the application
        /// folder and loads the first file whose name begins with the type number.
        /// Directory.GetFiles throws when that folder does not exist.
        /// </summary>
        private void ReloadSimParDef(int nTypeREC)
        {
            if (!m_bSimMode)
                return;

            // Example: an application folder of C:\app and ID 26006 give C:\app\26006.
            string sDir = string.Format("{0}\\{1}", m_sDirApp, m_nCIDFromBoard);
            string[] sFiles = Directory.GetFiles(sDir);

            foreach (string sFile in sFiles)
            {
                // Name of files begin with REC type in register 40600
                if (sFile.IndexOf(string.Format("{0}", nTypeREC)) != sDir.Length + 1)
                    continue;

                // LoadParSim merges the file into the table, so registers not listed in it keep
                // their current values.
                LoadParSim(sFile);
                break;
            }
        }

        /// <summary>
        /// Builds an upper-case name pattern and returns the six characters in front of it as the
        /// type number, or -1. Example: unit "Global Top", X "X", size "10" and impeller "A" give
        /// "_GLOBAL X 10 TOP (A).bin", and a file named 123456 followed by that pattern returns
        /// 123456.
        /// </summary>
        public int FindRecTypeFromSimPar(string sTypeX, string sTypeUnit, string sSize, string sTypeImpeller)
        {
            string sTop = "";
            // "GLOBAL TOP" becomes unit GLOBAL plus a TOP part before the brackets; for "GLOBAL
            // LP" the X part is emptied, so two spaces stand between the unit and the size.
            if (sTypeUnit.ToUpper() == "GLOBAL TOP")
            {
                sTypeUnit = "GLOBAL";
                sTop = "TOP ";
            }
            else if (sTypeUnit.ToUpper() == "GLOBAL LP")
                sTypeX = "";

            string sFile = string.Format("_{0} {1} {2} {3}({4}).bin", sTypeUnit, sTypeX, sSize, sTop, sTypeImpeller).ToUpper();
            string sDir = string.Format("{0}\\{1}", m_sDirApp, m_nCIDFromBoard);
            string[] sFiles = Directory.GetFiles(sDir);

            foreach (string sFileRec in sFiles)
            {
                // The pattern must start exactly 7 characters after the folder path, that is after
                // the separator and a six-character number. Names with a shorter or longer number,
                // or with the pattern elsewhere, are skipped.
                if (sFileRec.ToUpper().IndexOf(sFile) != sDir.Length + 7)
                    continue;

                // If those six characters are not digits, Convert.ToInt32 throws.
                return Convert.ToInt32(sFileRec.Substring(sDir.Length + 1, 6));
            }

            return -1;
        }

        /// <summary>
        /// The two registers always receive opposite values: with the kit, 40607 = 1 and 40608 = 0;
        /// without it, 40607 = 0 and 40608 = 1.
        /// </summary>
        public void SetKitCA(bool bKitCA)
        {
            WriteValueToControlBoard(bKitCA ? 1 : 0, 40607, false);
            WriteValueToControlBoard(bKitCA ? 0 : 1, 40608, false);
        }

        /// <summary>
        /// Closes the link, saves the simulated table to par.bin in simulation and clears all read
        /// and write tracking, the write queue and the group cursor. Writes staged for a master in
        /// slave mode are left as they are.
        /// </summary>
        public virtual void EndCom()
        {
            if (m_modbus != null)
                m_modbus.EndCom();

            if (m_bSimMode && m_mapRegisterToValueSim.Count != 0)
            {
                // The table is copied to an array before the file is written, so the loop reads a
                // fixed snapshot.
                KeyValuePair<ushort, ushort>[] mapVal = m_mapRegisterToValueSim.ToArray();
                
                // FileMode.Create replaces any earlier par.bin with the current table.
                using (FileStream fileStream = new FileStream(m_sDirApp + "\\par.bin", FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    foreach (KeyValuePair<ushort, ushort> kvp in mapVal)
                    {
                        byte[] arbytes = new byte[4];
                        // Each entry becomes four bytes, big-endian: register high byte, register
                        // low byte, value high byte, value low byte, which is the layout
                        // LoadParSim reads. Example: register 40600 (0x9E98) with value 0x86A0
                        // gives 9E 98 86 A0.
                        arbytes[0] = (byte)((kvp.Key >> 8) & 0xff);
                        arbytes[1] = (byte)(kvp.Key & 0xff);
                        arbytes[2] = (byte)((kvp.Value >> 8) & 0xff);
                        arbytes[3] = (byte)(kvp.Value & 0xff);

                        fileStream.Write(arbytes, 0, arbytes.Length);
                    }
                }
            }

            m_mapRegisterToTimeRead.Clear();
            m_mapRegisterToTimeWrite.Clear();
            m_mapRegisterToValueWriteLast.Clear();
            m_mapRegisterToValueWrite.Clear();
            m_mapRegisterToRetryRead.Clear();
            m_mapRegisterToRetryWrite.Clear();

            // Emptying the queue abandons unsent writes, and any later write starts sending at
            // once because the queue is empty.
            m_arRegistersToWrite.Clear();
            m_arValuesToWrite.Clear();
            m_nIndexGroupToRead = 0;

            ResetGroupToRead();
        }

        /// <summary>
        /// True only for board IDs 26000 and 26001, which GetTypeCB maps to TAC5_DG and TAC5_DT.
        /// </summary>
        public bool CB_24V()
        {
            return m_nCIDFromBoard == 26000 ||
            m_nCIDFromBoard == 26001;
        }

        /// <summary>
        /// Decodes registers 40300 to 40304, the words read group 27 always polls, into a string of
        /// '1' and '0' characters (48 and 49 are the ASCII codes). Each word is read bit 0 first,
        /// and the string stops after 78 bits. A missing word is skipped entirely, so the positions
        /// of later bits shift.
        /// </summary>
        public string GetActiveAlarmList()
        {
            string sActiveAlarmList = "";
            const short nQRegister = 5;

            short nValue = -2;
            ushort nStartRegister = 40300;

            for (short nIndexReg = 0; nIndexReg < nQRegister; nIndexReg++)
            {
                if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(nStartRegister + nIndexReg), ref nValue, !MODBUS_MASTER))
                    continue;

                for (short nIndexBit = 0; nIndexBit < 16; nIndexBit++)
                {
                    // 78 bits is four full words (64 bits) plus 14 bits of the fifth word.
                    if (nIndexReg * 16 + nIndexBit + 1 > 78)  // MAX_DEF
                        break;

                    // Example: a first word of 5 contributes "1010000000000000".
                    sActiveAlarmList += (char)(((nValue >> nIndexBit) & 1) == 1 ? 49 : 48);
                }
            }

            return sActiveAlarmList;
        }

        // Has External Extender KL with Modbus
        // 24V or 12V
        public bool HasFieldBusExtender()
        {
            // Tests the same two IDs as CB_24V.
            return 
                m_nCIDFromBoard == 26000 ||
                m_nCIDFromBoard == 26001;
        }

        // With control board HMI connected to PC/laptop to test values from registers emulating HMI
        public bool TestHMI()
        {
            // True only for ID 26006. In simulation the ID becomes 26006 whenever 40003 reads 0.
            return m_nCIDFromBoard == 26006;
        }

        public bool GetLayout(ref short nValue)
        {
            return GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40614, ref nValue, !MODBUS_MASTER, true);
        }

        /// <summary>
        /// 32-bit value from 44000 (low word) and 44001 (high word), the two registers read group 1
        /// polls.
        /// </summary>
        public bool GetCustomerID(ref int nValue)
        {
            return GetRegisterValue(ref nValue, 44000, true);
        }

        /// <summary>
        /// The start register of a slot holds hour * 100 + minute. Positive values give the minute
        /// as the remainder by 100, so 1730 gives 30; 0 and negative values are returned unchanged.
        /// </summary>
        public bool GetTimeSlotMinute(ref short nValue, short nIndexTimeSlot, short nIndexDay)
        {
            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(41000 + nIndexDay * IDREGTS_RGMODE_HEURE * NB_TIMESLOT + nIndexTimeSlot * IDREGTS_RGMODE_HEURE), ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                // The remainder is taken only for positive values, so the -1 that SetTimeSlotStart
                // writes for an unset start comes back as -1.
                nValue = nValue > 0 ? (short)(nValue % 100) : nValue;
                return true;
            }
        }

        public bool GetTimeSlotHour(ref short nValue, short nIndexTimeSlot, short nIndexDay)
        {
            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(41000 + nIndexDay * IDREGTS_RGMODE_HEURE * NB_TIMESLOT + nIndexTimeSlot * IDREGTS_RGMODE_HEURE), ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                // Example: 1730 gives 17. Zero and negative values are returned unchanged.
                nValue = nValue > 0 ? (short)(nValue / 100) : nValue;
                return true;
            }
        }

        /// <summary>
        /// Each slot is a block of 10 registers: start time at +0, mode at +1, setpoint at +3,
        /// heating setpoint at +5, cooling setpoint at +6. Example: day 1, slot 2 puts the mode at
        /// 41000 + 60 + 20 + 1 = 41081.
        /// </summary>
        public bool GetTimeSlotWorkingMode(ref DataTAC.OPERATING_MODE operatingMode, short nIndexTimeSlot, short nIndexDay)
        {
            // The current mode is the default, so the caller's value is kept when the register is
            // missing outside simulation.
            short nValue = (short)operatingMode;
            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(41001 + nIndexDay * IDREGTS_RGMODE_HEURE * NB_TIMESLOT + nIndexTimeSlot * IDREGTS_RGMODE_HEURE), ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                operatingMode = (DataTAC.OPERATING_MODE)nValue;
                return true;
            }
        }

        public void SetTimeSlotWorkingMode(DataTAC.OPERATING_MODE operatingMode, short nIndexTimeSlot, short nIndexDay)
        {
            WriteValueToControlBoard((short)operatingMode, (ushort)(41001 + nIndexDay * IDREGTS_RGMODE_HEURE * NB_TIMESLOT + nIndexTimeSlot * IDREGTS_RGMODE_HEURE), false);
        }

        public bool GetTimeSlotSetpoint(ref short nValue, short nIndexTimeSlot, short nIndexDay)
        {
            return GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(41003 + nIndexDay * IDREGTS_RGMODE_HEURE * NB_TIMESLOT + nIndexTimeSlot * IDREGTS_RGMODE_HEURE), ref nValue, !MODBUS_MASTER, true);
        }

        public void SetTimeSlotSetpoint(short nValue, short nIndexTimeSlot, short nIndexDay)
        {
            WriteValueToControlBoard(nValue, (ushort)(41003 + nIndexDay * IDREGTS_RGMODE_HEURE * NB_TIMESLOT + nIndexTimeSlot * IDREGTS_RGMODE_HEURE), false);
        }

        /// <summary>
        /// The heating setpoint is stored in tenths: 215 reads as 21.5.
        /// </summary>
        public bool GetTimeSlotSetpointHeat(ref double dValue, short nIndexTimeSlot, short nIndexDay)
        {
            short nValue = -2;
            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(41005 + nIndexDay * IDREGTS_RGMODE_HEURE * NB_TIMESLOT + nIndexTimeSlot * IDREGTS_RGMODE_HEURE), ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                dValue = nValue / 10.0;
                return true;
            }
        }

        /// <summary>
        /// Multiplied by 10 and truncated toward zero: 21.55 becomes 215, and -0.55 becomes -5.
        /// </summary>
        public void SetTimeSlotSetpointHeat(double dValue, short nIndexTimeSlot, short nIndexDay)
        {
            WriteValueToControlBoard((int)(dValue * 10), (ushort)(41005 + nIndexDay * IDREGTS_RGMODE_HEURE * NB_TIMESLOT + nIndexTimeSlot * IDREGTS_RGMODE_HEURE), false);
        }

        public bool GetTimeSlotSetpointCool(ref double dValue, short nIndexTimeSlot, short nIndexDay)
        {
            short nValue = -2;
            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(41006 + nIndexDay * IDREGTS_RGMODE_HEURE * NB_TIMESLOT + nIndexTimeSlot * IDREGTS_RGMODE_HEURE), ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                dValue = nValue / 10.0;
                return true;
            }
        }

        public void SetTimeSlotSetpointCool(double dValue, short nIndexTimeSlot, short nIndexDay)
        {
            WriteValueToControlBoard((int)(dValue * 10), (ushort)(41006 + nIndexDay * IDREGTS_RGMODE_HEURE * NB_TIMESLOT + nIndexTimeSlot * IDREGTS_RGMODE_HEURE), false);
        }

        /// <summary>
        /// Stored as hour * 100 + minute: 17 and 30 give 1730. A negative hour or minute stores -1.
        /// </summary>
        public void SetTimeSlotStart(short nHour, short nMinute, short nIndexTimeSlot, short nIndexDay)
        {
            WriteValueToControlBoard((nHour >= 0 && nMinute >= 0) ? nHour * 100 + nMinute : -1, (ushort)(41000 + nIndexDay * IDREGTS_RGMODE_HEURE * NB_TIMESLOT + nIndexTimeSlot * IDREGTS_RGMODE_HEURE), false);
        }

        /// <summary>
        /// Reads day and month of the start and the end from the four registers of the feature. All
        /// outputs start at 0, and the &amp;&amp; chain stops at the first missing register, so
        /// later outputs stay 0 when it returns false.
        /// </summary>
        public bool GetSeasonPeriod(DataTAC.SEASON_FEATURE seasonFeature, ref short nDayStart, ref short nMonthStart, ref short nDayEnd, ref short nMonthEnd)
        {
            nMonthEnd = nDayEnd = nMonthStart = nDayStart = 0;

            // Example: COOLING (2) gives 41808 to 41811.
            ushort nReg1 = (ushort)(41800 + 4 * (int)seasonFeature);
            ushort nReg2 = (ushort)(41801 + 4 * (int)seasonFeature);
            ushort nReg3 = (ushort)(41802 + 4 * (int)seasonFeature);
            ushort nReg4 = (ushort)(41803 + 4 * (int)seasonFeature);

            return 
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg1, ref nDayStart, !MODBUS_MASTER, true) &&
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg2, ref nMonthStart, !MODBUS_MASTER, true) &&
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg3, ref nDayEnd, !MODBUS_MASTER, true) &&
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg4, ref nMonthEnd, !MODBUS_MASTER, true);
        }

        /// <summary>
        /// Four separate queued writes, in the order start day, start month, end day, end month.
        /// </summary>
        public void SetSeasonPeriod(DataTAC.SEASON_FEATURE seasonFeature, short nDayStart, short nMonthStart, short nDayEnd, short nMonthEnd)
        {
            ushort nReg1 = (ushort)(41800 + 4 * (int)seasonFeature);
            ushort nReg2 = (ushort)(41801 + 4 * (int)seasonFeature);
            ushort nReg3 = (ushort)(41802 + 4 * (int)seasonFeature);
            ushort nReg4 = (ushort)(41803 + 4 * (int)seasonFeature);

            WriteValueToControlBoard(nDayStart, nReg1, false);
            WriteValueToControlBoard(nMonthStart, nReg2, false);
            WriteValueToControlBoard(nDayEnd, nReg3, false);
            WriteValueToControlBoard(nMonthEnd, nReg4, false);
        }

        public bool GetLanguageCB(ref DataTAC.LANGUAGE_CB languageCB)
        {
            languageCB = DataTAC.LANGUAGE_CB.EN;
            
            ushort nReg = 40420;
            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                languageCB = (DataTAC.LANGUAGE_CB)nValue;
                return true;
            }
        }

        public bool GetOperatingModeSet(ref DataTAC.OPERATING_MODE operatingMode)
        {
            operatingMode = DataTAC.OPERATING_MODE.OFF;

            ushort nReg = 40426;
            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                operatingMode = (DataTAC.OPERATING_MODE)nValue;
                return true;
            }
        }

        /// <summary>
        /// Returns -2 when 40024 is missing outside simulation.
        /// </summary>
        public short GetCT()
        {
            ushort nReg = 40024;
            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true);

            return nValue;
        }

        /// <summary>
        /// Registers 40400 to 40406 hold seconds, minutes, hours, day, month, year and weekday in
        /// that order. The post-increment moves to the next register after each call.
        /// </summary>
        public bool GetTimeCB(ref short nSeconds, ref short nMinutes, ref short nHours,
            ref short nDay, ref short nMonth, ref short nYear, ref short nWeekday)
        {
            ushort nReg = 40400;

            // The non-short-circuit & makes every one of the seven lookups run, so all are marked
            // for polling and every available value is filled in, even when one is missing.
            bool bResult =
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg++, ref nSeconds, !MODBUS_MASTER, true) &

                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg++, ref nMinutes, !MODBUS_MASTER, true) &

                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg++, ref nHours, !MODBUS_MASTER, true) &

                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg++, ref nDay, !MODBUS_MASTER, true) &

                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg++, ref nMonth, !MODBUS_MASTER, true) &

                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg++, ref nYear, !MODBUS_MASTER, true) &

                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg++, ref nWeekday, !MODBUS_MASTER, true);

            return bResult;
        }

        /// <summary>
        /// The clock setters write 40402 (hour), 40401 (minute), 40403 (day), 40404 (month) and
        /// 40405 (year) through the queue; there are no setters for seconds or weekday.
        /// </summary>
        public void SetTimeHourCB(short nValue)
        {
            WriteValueToControlBoard(nValue, 40402, false);
        }

        public void SetTimeMinuteCB(short nValue)
        {
            WriteValueToControlBoard(nValue, 40401, false);
        }

        public void SetTimeDayCB(short nValue)
        {
            WriteValueToControlBoard(nValue, 40403, false);
        }

        public void SetTimeMonthCB(short nValue)
        {
            WriteValueToControlBoard(nValue, 40404, false);
        }

        public void SetTimeYearCB(short nValue)
        {
            WriteValueToControlBoard(nValue, 40405, false);
        }

        /// <summary>
        /// When b3MonthOr12 is true, 8553.6 truncates to 8553 and goes to 40458; when false, 2138.4
        /// truncates to 2138 and goes to 40457. With bSet false, 0 is written instead. The write
        /// goes directly, not through the queue.
        /// </summary>
        public void SetMaintenancePeriod(bool b3MonthOr12, bool bSet)
        {
            // 3 months = 2138; 12 months = 8553

            WriteValueToCB((short)(b3MonthOr12 ? 8553.6 * (bSet ? 1 : 0) : 2138.4 * (bSet ? 1 : 0)), (ushort)(b3MonthOr12 ? 40458 : 40457), false);
        }

        /// <summary>
        /// 40458 when true, 40457 when false; -2 when missing outside simulation.
        /// </summary>
        public short GetMaintenancePeriodSet(bool b3MonthOr12)
        {
            ushort nReg = (ushort)(b3MonthOr12 ? 40458 : 40457);
            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        /// <summary>
        /// A 32-bit value: 40109/40110 when true, 40096/40097 when false. Both low registers are on
        /// the 32-bit list, and 0 is returned when a word is missing.
        /// </summary>
        public int GetMaintenancePeriodActual(bool b3MonthOr12)
        {
            int iValue = 0;

            // The result is discarded; on failure iValue holds 0, since GetRegisterValue sets it
            // before any lookup.
            GetRegisterValue(ref iValue, (ushort)(b3MonthOr12 ? 40109 : 40096), true);

            return iValue;
        }

        /// <summary>
        /// A single 16-bit value from 40577; 0 when missing.
        /// </summary>
        public int GetBoostType()
        {
            int iValue = 0;

            GetRegisterValue(ref iValue, 40577, false);

            return iValue;
        }

        public int GetMaintenancePeriodRest(bool b3MonthOr12)
        {
            // Clamped at 0, rounded to the nearest day: 1140 h remaining gives 48 days.
            int iValue = Math.Max(0, GetMaintenancePeriodSet(b3MonthOr12) - GetMaintenancePeriodActual(b3MonthOr12));

            // Adding 0.5 before truncation rounds to the nearest day, because the value has been
            // clamped to 0 or above.
            return (int)(iValue / 24.0 + 0.5);
        }

        /// <summary>
        /// Writes 1 directly to 40261 when true or 40260 when false.
        /// </summary>
        public void ResetMaintenanceHours(bool b3MonthOr12)
        {
            WriteValueToCB(1, (ushort)(b3MonthOr12 ? 40261 : 40260), false);
        }

        /// <summary>
        /// nFlow 1 reads 40104; any other value reads 40105. -2 when missing outside simulation.
        /// </summary>
        public short GetDelatPaAlarm(short nFlow)
        {
            // Flow Supply / Exhaust
            ushort nReg = (ushort)(nFlow == 1 ? 40104 : 40105);

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        /// <summary>
        /// -2 when 40431 is missing outside simulation.
        /// </summary>
        public short GetPaAl()
        {
            ushort nReg = 40431;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        /// <summary>
        /// Written directly, not queued.
        /// </summary>
        public void SetPaAl(bool bSet)
        {
            WriteValueToCB(bSet ? 1 : 0, 40431, false);
        }

        /// <summary>
        /// Writes 1 directly to 40253. In simulation, AdaptSimPar sets 40250 to 40252 back to 0 on
        /// each poll, but not 40253.
        /// </summary>
        public void DoPaAlInit()
        {
            WriteValueToCB(1, 40253, false);
        }

        /// <summary>
        /// Writes 1 directly to 40250. In simulation the next poll resets 40250 to 0.
        /// </summary>
        public void DoReset()
        {
            WriteValueToCB(1, 40250, false);
        }

        /// <summary>
        /// This getter and the status getters below return the raw register, or -2 when it is
        /// missing outside simulation; in simulation an absent register reads 0.
        /// </summary>
        public short GetAFStatus()
        {
            ushort nReg = 40083;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        public short GetPVTStatus()
        {
            ushort nReg = 40086;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        public short GetCTStatus()
        {
            ushort nReg = 40085;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        public short GetBypassStatus()
        {
            ushort nReg = 40084;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        public short GetBypassPos()
        {
            ushort nReg = 40091;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        /// <summary>
        /// nTypeRegister 3 reads a cached holding register, and 4 reads an input register from the
        /// Modbus object. When b32 is set, the next register supplies the high word. nValue is set
        /// to 0 before anything else, so it is 0 after a failed lookup.
        /// </summary>
        public bool GetRegisterValue(ref int nValue, ushort nRegister, bool b32, short nTypeRegister = 3)
        {
            nValue = 0;

            short nVal = -2;
            if ((nTypeRegister == 3 && !GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nRegister, ref nVal, !MODBUS_MASTER, false)) ||
                (nTypeRegister == 4 && !m_modbus.GetInputValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nRegister, ref nVal, !MODBUS_MASTER)))
                return false;

            // Specific management to control flow to %
            if (!SIM_MODE)
            {
                string sFlowUnit = "";
                // Outside simulation, when the flow unit is "%", 40100 is forced to 0 and 40101 to
                // 100, whatever the board reported.
                if (nRegister == 40100 && GetFlowUnit(ref sFlowUnit) && sFlowUnit == "%")
                    nVal = 0;
                else if (nRegister == 40101 && GetFlowUnit(ref sFlowUnit) && sFlowUnit == "%")
                    nVal = 100;
            }

            nValue = nVal;
            if (b32)
            {
                short nVal2 = -2;
                if ((nTypeRegister == 3 && !GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(nRegister + 1), ref nVal2, !MODBUS_MASTER, false)) ||
                    (nTypeRegister == 4 && !m_modbus.GetInputValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(nRegister + 1), ref nVal2, !MODBUS_MASTER)))
                    return false;

                // Example: low word -31072 and high word 1 give 34464 + 65536 = 100000; the ushort
                // casts stop sign extension.
                nValue = (ushort)nVal + ((ushort)nVal2 << 16);
            }

            return true;
        }

        /// <summary>
        /// Each register gives two characters, high byte first; zero bytes are skipped. Example:
        /// 0x4142 gives "AB". A missing register returns false, leaving sValue with the text built
        /// so far.
        /// </summary>
        public bool GetRegisterText(ref string sValue, ushort nRegisterStart, ushort nLength)
        {
            sValue = "";

            short nValue = 0;
            for (short nIndex = 0; nIndex < nLength; nIndex++)
            {
                if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(nRegisterStart + nIndex), ref nValue, !MODBUS_MASTER, false))
                    return false;

                byte nCharByte = (byte)((nValue >> 8) & 0xff);
                if (nCharByte > 0)
                    sValue += ((char)nCharByte).ToString();

                nCharByte = (byte)(nValue & 0xff);
                if (nCharByte > 0)
                    sValue += ((char)nCharByte).ToString();
            }

            return true;
        }

        /// <summary>
        /// Temperatures 40155 to 40162 are stored in tenths, so 215 gives 21.5. A register missing
        /// outside simulation gives -2 / 10.0 = -0.2.
        /// </summary>
        public double GetT1()
        {
            ushort nReg = 40155;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue / 10.0;
        }

        public double GetT2()
        {
            ushort nReg = 40156;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue / 10.0;
        }

        public double GetT3()
        {
            ushort nReg = 40157;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue / 10.0;
        }

        public double GetT4()
        {
            ushort nReg = 40158;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue / 10.0;
        }

        public double GetT5()
        {
            ushort nReg = 40159;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue / 10.0;
        }

        public double GetT6()
        {
            ushort nReg = 40160;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue / 10.0;
        }

        public double GetT7()
        {
            ushort nReg = 40161;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue / 10.0;
        }

        public double GetT8()
        {
            ushort nReg = 40162;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue / 10.0;
        }

        /// <summary>
        /// Same register as GetOperatingMode, 40108, but returned raw with -2 when missing.
        /// </summary>
        public short GetAFdPA()
        {
            ushort nReg = 40108;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        /// <summary>
        /// Read by GetFlowSetpointUnit to decide which fan follows the CP setpoint.
        /// </summary>
        public short GetSetpointOwner()
        {
            ushort nReg = 40443;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        /// <summary>
        /// Defaults to -1, so a missing 40108 gives UNDEFINED instead of -2.
        /// </summary>
        public DataTAC.OPERATING_MODE GetOperatingMode()
        {
            ushort nReg = 40108;

            short nValue = -1;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return (DataTAC.OPERATING_MODE)nValue;
        }

        /// <summary>
        /// False only for LS, CPf and CPs; every other mode, including UNDEFINED, gives true.
        /// </summary>
        public bool GetFixedOperatingMode(DataTAC.OPERATING_MODE operationMode)
        {
            // Specific value selected according operating mode
            return !(operationMode == DataTAC.OPERATING_MODE.LS || 
                operationMode == DataTAC.OPERATING_MODE.CPf || 
                operationMode == DataTAC.OPERATING_MODE.CPs);
        }

        public bool GetControlType(ref DataTAC.CONTROLED_BY controledBy)
        {
            ushort nReg = 40087;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            // Values outside 1 to 11, including the -2 left by a missing register, give false, and
            // controledBy is left unchanged.
            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false) ||
                nValue < 1 || nValue > 11)  // HMI selection control not done
                return false;
            else
            {
                controledBy = (DataTAC.CONTROLED_BY)nValue;
                return true;
            }
        }

        /// <summary>
        /// Queued in the order boost (40228), auto (40202), speed (40203), and sent in that order.
        /// </summary>
        public void UserStart(short nSelAuto, short nSelSpeed, short nSelBoost)
        {
            WriteValueToControlBoard(nSelBoost, 40228, false);
            WriteValueToControlBoard(nSelAuto, 40202, false);
            WriteValueToControlBoard(nSelSpeed, 40203, false);
        }

        public void UserSpeed(short nSelSpeed)
        {
            WriteValueToControlBoard(nSelSpeed, 40203, false);
        }

        public void UserAuto(short nSelAuto)
        {
            WriteValueToControlBoard(nSelAuto, 40202, false);
        }

        public void UserBoost(short nSelBoost)
        {
            WriteValueToControlBoard(nSelBoost, 40228, false);
        }

        /// <summary>
        /// The registers are inverted: enabling writes 0 and disabling writes 1, for 40230 (heat)
        /// and 40229 (cool).
        /// </summary>
        public void EnableComfort(bool bHeat, bool bCool)
        {
            WriteValueToControlBoard(bHeat ? 0 : 1, 40230, false);

            WriteValueToControlBoard(bCool ? 0 : 1, 40229, false);
        }

        public bool IsUserHeatEnabled(ref bool bEnabled)
        {
            bEnabled = false;

            ushort nReg = 40230;

            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                // 0 means enabled, matching the inverted write in EnableComfort.
                bEnabled = nValue == 0;
                return true;
            }
        }

        public bool IsUserCoolEnabled(ref bool bEnabled)
        {
            bEnabled = false;

            ushort nReg = 40229;

            short nValue = -2;

            bool bCoolingEnabled = false;
            // The heat lookup is also required; if 40230 is missing, the result is false even when
            // 40229 is present.
            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true) ||
                !IsUserHeatEnabled(ref bCoolingEnabled))
                return false;
            else
            {
                // Cooling counts as enabled only when 40229 is 0 and heating is not enabled.
                // Example: 40229 = 0 and 40230 = 1 give true; both 0 give false.
                bEnabled = !bCoolingEnabled && nValue == 0;
                return true;
            }
        }

        /// <summary>
        /// nValue is set to -2 first, so it stays -2 when 40589 is missing outside simulation.
        /// </summary>
        public bool GetChangeOver(ref short nValue)
        {
            ushort nReg = 40589;
            nValue = -2;

            return GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true);
        }

        /// <summary>
        /// Each lookup runs in its own statement, so all three registers are fetched and marked for
        /// polling even after a miss; the result is true only when all three are present.
        /// </summary>
        public bool UserStartFeedback(ref short nSelAuto, ref short nSelSpeed, ref short nSelBoost)
        {
            ushort nReg = 40202;
            bool bResult = GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nSelAuto, !MODBUS_MASTER, true);

            nReg = 40203;
            bResult &= GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nSelSpeed, !MODBUS_MASTER, true);

            nReg = 40228;
            bResult &= GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nSelBoost, !MODBUS_MASTER, true);

            return bResult;
        }

        public short GetModbusComError(DataTAC.TYPE_SENSOR_MODBUS typeSensor)
        {
            ushort nReg = 0;
            switch (typeSensor)
            {
                case DataTAC.TYPE_SENSOR_MODBUS.AF:
                    nReg = 40112;
                    break;
                case DataTAC.TYPE_SENSOR_MODBUS.CP1:
                    nReg = 40113;
                    break;
                case DataTAC.TYPE_SENSOR_MODBUS.CP2:
                    nReg = 40114;
                    break;
                case DataTAC.TYPE_SENSOR_MODBUS.CA1:
                    nReg = 40115;
                    break;
                case DataTAC.TYPE_SENSOR_MODBUS.CA2:
                    nReg = 40116;
                    break;
                // An undefined member returns -2 without any lookup.
                default:
                    return -2;
            }

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }
        
        /// <summary>
        /// 40153 and 40154 respectively; -2 when missing outside simulation.
        /// </summary>
        public short GetInK2()
        {
            ushort nReg = 40153;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        public short GetInK3()
        {
            ushort nReg = 40154;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        /// <summary>
        /// 40438 to 40441 (Vmin, Vmax and the values at Vmin and Vmax); -2 when missing outside
        /// simulation.
        /// </summary>
        public short GetVminLS()
        {
            ushort nReg = 40438;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        public short GetVmaxLS()
        {
            ushort nReg = 40439;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        public short GetQatVminLS()
        {
            ushort nReg = 40440;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        public short GetQatVmaxLS()
        {
            ushort nReg = 40441;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        // PREHEATER
        public short GetOutKWin()
        {
            // 40186 to 40188 are read by group 7. This getter and the others below return raw
            // values, -2 when missing outside simulation.
            ushort nReg = 40186;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        // POSTHEATER
        public short GetOutKWout()
        {
            ushort nReg = 40187;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        // POSTHEATER
        public short GetOutKWext()
        {
            ushort nReg = 40188;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        /// <summary>
        /// 40174 is also read by GetOutKWext10 and, on boards other than TAC6, by GetOutEBA_REV.
        /// </summary>
        public short GetOutEBA()
        {
            ushort nReg = 40174;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        // POSTHEATER
        public short GetOutEBA_REV()
        {
            // Board type TAC6 uses 40175; every other type, including UNDEFINED, uses 40174.
            ushort nReg = (ushort)(this.GetTypeCB() != TYPE_CB.TAC6 ? 40174 : 40175);

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        // POSTHEATER 10kW
        public short GetOutKWext10()
        {
            ushort nReg = 40174;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        /// <summary>
        /// 40175 is also the register GetOutEBA_REV reads on TAC6 boards.
        /// </summary>
        public short GetOutEBA_COOL()
        {
            ushort nReg = 40175;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        /// <summary>
        /// 40172 is read on its own by group 6.
        /// </summary>
        public short GetOutNV()
        {
            ushort nReg = 40172;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        public double GetSetpointFan(short nFan)
        {
            // nFan 1 reads supply setpoint 40056; any other value reads exhaust 40057.
            ushort nReg = (ushort)(nFan == 1 ? 40056 : 40057);

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            bool bInteger = false;
            // The raw value is divided by the display factor: with the unit "V" (factor 10), 55
            // gives 5.5; in Pa with 43003 missing (factor 0.2), 100 gives 500. A missing register
            // outside simulation divides -2.
            return nValue / GetMeasuredUnitFactorConversion(nFan == 1 ? DataTAC.VALUE_TYPE.FAN_SETPOINT_SUP : DataTAC.VALUE_TYPE.FAN_SETPOINT_EXH, ref bInteger);
        }

        /// <summary>
        /// True only when 40025 is present and equals 1.
        /// </summary>
        public bool HasModulatingBypass()
        {
            ushort nReg = 40025;

            short nValue = -2;

            return GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false) && nValue == 1;
        }

        /// <summary>
        /// True only when 40022 is present and equals 1.
        /// </summary>
        public bool HasKWin()
        {
            ushort nReg = 40022;

            short nValue = -2;

            return GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false) && nValue == 1;
        }

        /// <summary>
        /// Returns false when any of the four 40550 lookups fails; otherwise any post-heater source
        /// counts. Example: 40550 = 6 makes this true through the external heater code, and
        /// HasPostcooler is also true.
        /// </summary>
        public bool HasPostheater(ref bool bPostheater)
        {
            bPostheater = false;

            bool bEBA = false;
            // Each call reads 40550 again, so all four answers come from the same cached value
            // unless a reply lands between them.
            if (!(HasEBA(ref bEBA)))
                return false;

            bool bEBA_REV = false;
            if (!(HasEBA_REV(ref bEBA_REV)))
                return false;

            bool bKWext = false;
            if (!(HasKWext(ref bKWext)))
                return false;

            bool bKWext10 = false;
            if (!(HasKWext10(ref bKWext10)))
                return false;

            // 40023 = 1 counts through HasKWout and 40023 = 2 through HasIBA; those two lookups
            // cannot fail the method.
            bPostheater = 
                HasIBA() || bEBA || bEBA_REV ||
                HasKWout() || bKWext || bKWext10;

            return true;
        }

        /// <summary>
        /// Reads 40550 through the EBA_COOL and EBA_REV decodings; false when it is missing.
        /// </summary>
        public bool HasPostcooler(ref bool bPostcooler)
        {
            bPostcooler = false;

            bool bEBA_COOL = false;
            if (!(HasEBA_COOL(ref bEBA_COOL)))
                return false;

            bool bEBA_REV = false;
            if (!(HasEBA_REV(ref bEBA_REV)))
                return false;

            // Example: 40550 = 3 gives true through the EBA_COOL code list, while 40550 = 9 gives
            // true through EBA_REV.
            bPostcooler = bEBA_COOL || bEBA_REV;

            return true;
        }

        /// <summary>
        /// 40023 = 1 here, while HasIBA tests 40023 = 2.
        /// </summary>
        public bool HasKWout()
        {
            ushort nReg = 40023;

            short nValue = -2;

            return GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false) && nValue == 1;
        }

        public bool HasIBA()
        {
            ushort nReg = 40023;

            short nValue = -2;

            return GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false) && nValue == 2;
        }

        /// <summary>
        /// Each Has method on 40550 tests its own list of codes: EBA 1, 3 or 8; EBA_REV 4 or 9;
        /// EBA_COOL 2, 3, 6 or 11; KWext 5 or 6; KWext10 10 or 11. A code can appear in more than
        /// one list.
        /// </summary>
        public bool HasEBA(ref bool bEBA)
        {
            bEBA = false;

            ushort nReg = 40550;

            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                // 3 is also on the EBA_COOL list, so one code can report both.
                bEBA = (nValue == 1 || nValue == 3 || nValue == 8);

                return true;
            }
        }

        public bool HasEBA_REV(ref bool bEBA_REV)
        {
            bEBA_REV = false;

            ushort nReg = 40550;

            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                // Codes 4 and 9 count for both HasPostheater and HasPostcooler.
                bEBA_REV = (nValue == 4 || nValue == 9);

                return true;
            }
        }

        public bool HasEBA_COOL(ref bool bEBA_COOL)
        {
            bEBA_COOL = false;

            ushort nReg = 40550;

            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                // 6 is shared with HasKWext and 11 with HasKWext10.
                bEBA_COOL = (nValue == 2 || nValue == 3 || nValue == 6 || nValue == 11);

                return true;
            }
        }

        public bool HasKWext(ref bool bKWext)
        {
            bKWext = false;

            ushort nReg = 40550;

            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                // In simulation, codes 5 and 6 also make AdaptSimPar set 40532 to 1.
                bKWext = (nValue == 5 || nValue == 6);

                return true;
            }
        }

        public bool HasKWext10(ref bool bKWext10)
        {
            bKWext10 = false;

            ushort nReg = 40550;

            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                // 10 and 11 are also among the codes that make AdaptSimPar set 40532 to 1.
                bKWext10 = (nValue == 10 || nValue == 11);

                return true;
            }
        }

        /// <summary>
        /// True when 40560 is above 1; false when it is missing.
        /// </summary>
        public bool IsFlat(ref bool bFlat)
        {
            bFlat = false;

            ushort nReg = 40560;

            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                // 0 and 1 both count as not flat.
                bFlat = nValue > 1;
                return true;
            }
        }

        /// <summary>
        /// Decides "%", "l/s" or "m³/h". 40028 = 1 means "%"; with BW, 40031 = 0 also means "%".
        /// Otherwise 40585 = 1 means "l/s" and any other value "m³/h".
        /// </summary>
        public bool GetFlowUnit(ref string sFlowUnit)
        {
            // Set first, so a false return leaves "%".
            sFlowUnit = "%";

            ushort nReg = 40028;

            short nValue = -2;

            // A missing 40028 is not a failure; the checks go on to 40585.
            if (GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false) && nValue == 1)
                return true;

            // 40031 is consulted only when BW is set; a missing 40031 falls through to 40585.
            if (BW)
            {

                nReg = 40031;

                short nValBW = -2;
                if (GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValBW, !MODBUS_MASTER, false) && nValBW == 0)
                    return true;
            }

            // Pulsed sensor
            nReg = 40585;
            nValue = -2;
            // The only failure case: 40585 is missing outside simulation.
            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                if (nValue == 1)
                    sFlowUnit = "l/s";
                else
                    sFlowUnit = "m³/h";

                return true;
            }
        }

        /// <summary>
        /// nFan 1 means supply and 3 means exhaust, as callers pass them. The mode comes from
        /// 40108, or from 40426 when that reads OFF. In CPs or CPf mode, the fan that the setpoint
        /// owner value picks (0 with exhaust, 1 with supply) uses GetFlowUnit; otherwise 40055 is
        /// decoded.
        /// </summary>
        public string GetFlowSetpointUnit(short nFan)
        {
            DataTAC.OPERATING_MODE opeMode = this.GetOperatingMode();
            if (opeMode == DataTAC.OPERATING_MODE.OFF)
                this.GetOperatingModeSet(ref opeMode);

            // GetSetpointOwner may be read twice here; each call reads the same cached register.
            if ((opeMode == OPERATING_MODE.CPs || opeMode == OPERATING_MODE.CPf) && ((GetSetpointOwner() == 0 && nFan == 3) || (GetSetpointOwner() == 1 && nFan == 1)))
            {
                string sFlowUnit = "";
                GetFlowUnit(ref sFlowUnit);

                return sFlowUnit;
            }

            // 40055 codes: 0 "m³/h", 1 "Pa", 2 depends on 40611, 3 "%", 4 "l/s"; any other code,
            // or a missing register, gives "".
            ushort nReg = 40055;

            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false))
                return "";
            else if (nValue == 0)
                return "m³/h";
            else if (nValue == 1)
                return "Pa";
            else if (nValue == 2)       // Analog
            {
                nValue = -2;
                // 40611 = 0 gives "V" and anything else gives "Pa", including the -2 left when
                // 40611 is missing outside simulation.
                GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40611, ref nValue, !MODBUS_MASTER, true);
                return nValue == 0 ? "V" : "Pa";
            }
            else if (nValue == 3)
                return "%";
            else if (nValue == 4)
                return "l/s";

            return "";
        }

        /// <summary>
        /// Stored in tenths: 215 gives 21.5. Missing outside simulation gives -0.2.
        /// </summary>
        public double GetComfortSetpointT()
        {
            ushort nReg = 40059;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue / 10.0;
        }

        /// <summary>
        /// 40102, 40189 and 40423 below are returned raw, -2 when missing outside simulation.
        /// </summary>
        public short GetComfortReference()
        {
            ushort nReg = 40102;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        public short GetSpeedRX()
        {
            ushort nReg = 40189;

            short nValue = -2;

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false);

            return nValue;
        }

        public bool GetQFans(ref short nQFans)
        {
            ushort nReg = 40423;
            nQFans = -2;

            return GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nQFans, !MODBUS_MASTER, true);
        }

        /// <summary>
        /// The heating setpoint register, also written by SetHeatSP.
        /// </summary>
        public ushort GetRegisterHeatSP()
        {
            return 40425;
        }

        public bool GetHeatSP(ref double dSP)
        {
            dSP = 0;

            ushort nReg = this.GetRegisterHeatSP();
            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                dSP = nValue / 10.0;
                return true;
            }
        }

        /// <summary>
        /// Setpoints are stored in tenths and truncated toward zero: 21.5 writes 215 to 40425, and
        /// SetCoolSP and SetFreecoolSP do the same for 40447 and 40454.
        /// </summary>
        public void SetHeatSP(double dValue)
        {
            WriteValueToControlBoard((int)(dValue * 10), 40425, false);
        }

        public void SetCoolSP(double dValue)
        {
            WriteValueToControlBoard((int)(dValue * 10), 40447, false);
        }

        public void SetFreecoolSP(double dValue)
        {
            WriteValueToControlBoard((int)(dValue * 10), 40454, false);
        }

        public ushort GetRegisterCoolSP()
        {
            return 40447;
        }

        public bool GetCoolSP(ref double dSP)
        {
            dSP = 0;

            ushort nReg = this.GetRegisterCoolSP();
            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                dSP = nValue / 10.0;
                return true;
            }
        }

        public bool GetFreecoolingT(ref double dSP)
        {
            dSP = 0;

            ushort nReg = 40454;
            short nValue = -2;

            if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, true))
                return false;
            else
            {
                dSP = nValue / 10.0;
                return true;
            }
        }

        /// <summary>
        /// Levels 0, 1 and 2 read 40547, 40575 and 40576, and return -1 when the register is
        /// missing. Any other level reads nothing and returns -2.
        /// </summary>
        public int AccessCode(short nLevel)
        {
            short nValue = -2;

            // Simple
            if (nLevel == 0 && !GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40547, ref nValue, !MODBUS_MASTER, true))
                return -1;
            // Advanced
            else if (nLevel == 1 && !GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40575, ref nValue, !MODBUS_MASTER, true))
                return -1;
            // Expert
            else if (nLevel == 2 && !GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), 40576, ref nValue, !MODBUS_MASTER, true))
                return -1;

            return nValue;
        }

        /// <summary>
        /// Fan 1 uses 40065 to 40068 and any other fan 40073 to 40076, for flow, Pa, PWM and RPM.
        /// Missing registers leave the caller's values in place outside simulation.
        /// </summary>
        public void GetFanInfo(short nFan, ref short nFlow, ref short nPa, ref short nPWM, ref short nRPM)
        {
            int nReg = (nFan == 1 ? 40065 : 40073);

            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)nReg, ref nFlow, !MODBUS_MASTER, false);
            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(nReg + 1), ref nPa, !MODBUS_MASTER, false);
            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(nReg + 2), ref nPWM, !MODBUS_MASTER, false);
            GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), (ushort)(nReg + 3), ref nRPM, !MODBUS_MASTER, false);

            bool b32 = false;
            // Only flow is scaled. The AIRFLOW factor differs from 1 only in simulation; example:
            // with the unit "%" and a maximum airflow of 2000, the factor is 20, so raw 1000 gives
            // 50. The result is truncated to a short.
            nFlow = (short)((float)nFlow / GetMeasuredUnitFactorConversion(DataTAC.VALUE_TYPE.AIRFLOW, ref b32));
        }

        /// <summary>
        /// Clears the same tracking as EndCom but does not close the link, save the simulated table
        /// or empty the write queue.
        /// </summary>
        public virtual void ResetTimeout()
        {
            m_mapRegisterToTimeRead.Clear();
            m_mapRegisterToTimeWrite.Clear();
            m_mapRegisterToValueWriteLast.Clear();
            m_mapRegisterToValueWrite.Clear();
            m_mapRegisterToRetryRead.Clear();
            m_mapRegisterToRetryWrite.Clear();
            m_nIndexGroupToRead = 0;
            ResetGroupToRead();
        }

        /// <summary>
        /// Groups m_arRegToSave, in configuration order, into runs of consecutive registers, where
        /// a 32-bit register counts for two. A run also ends once it spans 120 registers. Example:
        /// 40100, 40101, 40109 (Type_32), 40111, 40200 give runs 40100 to 40101, 40109 to 40111 and
        /// 40200 to 40200.
        /// </summary>
        protected virtual void BuildRegistersListToSave()
        {
            m_arRegToSaveStart = new List<ushort>();
            m_arRegToSaveEnd = new List<ushort>();

            // The outer loop has no increment: the inner loop leaves the index on the register
            // that broke the run, and that register starts the next run.
            for (short nIndexRegister = 0; nIndexRegister < m_arRegToSave.Count;)
            {
                short nRegisterIndexStart = -1;
                short nRegisterIndexEnd = 0;

                short nCheckValidRegisterIndex = nIndexRegister;

                for (; nIndexRegister < m_arRegToSave.Count; nIndexRegister++)
                {
                    if (nRegisterIndexStart == -1)
                        nRegisterIndexStart = nIndexRegister;

                    nRegisterIndexEnd = nIndexRegister;
                    // The first register of a run is never compared. Each later one must follow
                    // the previous one by 1, or by 2 when the previous one is a 32-bit register. A
                    // list that is not sorted ascending breaks a run at each step down.
                    if (nIndexRegister > nCheckValidRegisterIndex &&
                        m_arRegToSave[nIndexRegister - 1] != m_arRegToSave[nIndexRegister] - (!m_mapRegisterToType.ContainsKey(m_arRegToSave[nIndexRegister - 1]) ? 1 : 2))
                    {
                        // The register that broke the run is left out, so it becomes the start of
                        // the next run.
                        nRegisterIndexEnd--;
                        break;
                    }

                    // A range is also closed once it spans 120 registers; the next range starts
                    // after its last register.
                    if (m_arRegToSave[nRegisterIndexEnd] - m_arRegToSave[nRegisterIndexStart] + 1 >= 120)
                    {
                        // When a run reaches 120 registers, the index moves past its last
                        // register, so the next run begins after it.
                        nIndexRegister++;
                        break;
                    }
                }

                // An empty list produces no runs.
                m_arRegToSaveStart.Add(m_arRegToSave[nRegisterIndexStart]);
                m_arRegToSaveEnd.Add(m_arRegToSave[nRegisterIndexEnd]);
            }
        }

        public DataTAC.TYPE_CB GetTypeCB()
        {
            if (m_nCIDFromBoard == 26000)
                return DataTAC.TYPE_CB.TAC5_DG;
            else if (m_nCIDFromBoard == 26001)
                return DataTAC.TYPE_CB.TAC5_DT;
            else if (m_nCIDFromBoard == 26002)
                return DataTAC.TYPE_CB.TAC5_DM;
            else if (m_nCIDFromBoard == 26005)
                return DataTAC.TYPE_CB.TAC5_DR;
            else if (m_nCIDFromBoard == 26006)
                return DataTAC.TYPE_CB.TAC6;
            else
                return DataTAC.TYPE_CB.UNDEFINED;
        }

        /// <summary>
        /// Overwrites the file, creating its folder if needed. The first line is
        /// "SN;&lt;serial&gt;;VS;&lt;maj.min.rev.build&gt;;&lt;d/m/yyyy h:m:s&gt;", with numbers
        /// not zero-padded, followed by one "register;description;value" line per register
        /// received. Any exception is logged to the console, the file is closed, and false is
        /// returned.
        /// </summary>
        public bool SaveRegisters(string sFile)
        {
            //Write a line of text
            StreamWriter sw = null;
            try
            {
                if (File.Exists(sFile))
                    sw = new StreamWriter(sFile, false);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sFile)));
                    sw = File.CreateText(sFile);
                }

                // Rebuilt on every save, so the runs always match the current RegistersToSave
                // list.
                BuildRegistersListToSave();

                // VH version
                string sVS = string.Format("{0}.{1}.{2}.{3}",
                    m_zalleTo.VER_MAJ, m_zalleTo.VER_MIN, m_zalleTo.VER_REV, m_zalleTo.VER_BUILD);
                string sSN = m_zalleTo.GetSerialNumberFromRegisters();

                // DateTime.Now is read once for each field, so the printed time can straddle a
                // second boundary.
                sw.WriteLine("SN;{0};VS;{1};{2}/{3}/{4} {5}:{6}:{7}", sSN, sVS, DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);

                ushort nReg;
                ushort nRegStart;
                ushort nRegEnd;
                ushort nAddress = (ushort)Convert.ToInt32(m_sModbusAddress);
                
                short nShortValLow = 0;
                short nShortValHigh = 0;
                int nValue;

                // Specific list of registers according different service level
                for (short nIndexRegister = 0; m_arRegToSaveStart != null && nIndexRegister < m_arRegToSaveStart.Count; nIndexRegister++)
                {
                    nRegStart = m_arRegToSaveStart[nIndexRegister];
                    nRegEnd = m_arRegToSaveEnd[nIndexRegister];

                    // Every register between the start and end of a run is visited. Runs from
                    // BuildRegistersListToSave contain only listed registers and the high words of
                    // 32-bit ones.
                    short nBoucleRegRange = (short)(nRegEnd - nRegStart + 1);
                    for (short countOnetime120Reg = 0; countOnetime120Reg < nBoucleRegRange; countOnetime120Reg++)
                    {
                        nReg = (ushort)(nRegStart + countOnetime120Reg);
                        // A register with no received value is left out of the file.
                        if (!GetRegisterValueReceived(nAddress, nReg, ref nShortValLow, !MODBUS_MASTER, false))
                            continue;

                        if (m_mapRegisterToType.ContainsKey(nReg))
                        {
                            // The extra increment skips the high word, which belongs to this
                            // entry. If the high word is missing, the whole entry is left out.
                            countOnetime120Reg++;
                            if (!GetRegisterValueReceived(nAddress, (ushort)(nReg + 1), ref nShortValHigh, !MODBUS_MASTER, false))
                                continue;

                            // Example: low -31072 and high 1 give 100000.
                            nValue = (ushort)nShortValLow + ((ushort)nShortValHigh << 16); 
                        }
                        else
                            nValue = nShortValLow;

                        // Every register written here needs a Desc; one without throws
                        // KeyNotFoundException, which ends the save with false.
                        sw.WriteLine("{0};{1};{2}", nReg, m_mapRegisterToDesc[nReg], nValue);
                    }
                }

                //Close the file
                sw.Close();
            }
            catch (Exception e)
            {
                // The exception message goes to the console; callers only see false.
                Console.WriteLine("The file could not be written:");
                Console.WriteLine(e.Message);
                if (sw != null)
                    sw.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// The factor satisfies raw = shown * factor, and shown = raw / factor. TEMPERATURE, VOLT,
        /// TENTH_RPM and fan setpoints in "V" use 10; Pa setpoints and PRESSURE_CP in Pa use 100 /
        /// 43003; DAY_FROM_HOURS uses 24. In simulation, airflow and fan setpoints in "%" or "l/s"
        /// are scaled too; everything else uses 1.
        /// </summary>
        public double GetMeasuredUnitFactorConversion(DataTAC.VALUE_TYPE valueType, ref bool bInteger)
        {
            // Only the tenths and Pa cases set this to false; DAY_FROM_HOURS keeps whole numbers
            // and is rounded in ConvertDataValueToExpression.
            bInteger = true;

            double dFactor = 1;
            // The fan-setpoint unit test calls GetFlowSetpointUnit, which itself reads several
            // registers. Any value type other than a supply setpoint passes 3, which means
            // exhaust.
            if (valueType == DataTAC.VALUE_TYPE.TEMPERATURE ||
                valueType == DataTAC.VALUE_TYPE.VOLT ||
                valueType == DataTAC.VALUE_TYPE.TENTH_RPM ||
                
                ((valueType == DataTAC.VALUE_TYPE.FAN_SETPOINT_SUP ||
                valueType == DataTAC.VALUE_TYPE.FAN_SETPOINT_EXH) &&
                GetFlowSetpointUnit((short)(valueType == DataTAC.VALUE_TYPE.FAN_SETPOINT_SUP ? 1 : 3)) == "V"))
            {
                bInteger = false;
                dFactor = 10;
            }
            else if ((valueType == DataTAC.VALUE_TYPE.PRESSURE_CP ||
                valueType == DataTAC.VALUE_TYPE.FAN_SETPOINT_SUP ||
                valueType == DataTAC.VALUE_TYPE.FAN_SETPOINT_EXH) &&
                GetFlowSetpointUnit((short)(valueType == DataTAC.VALUE_TYPE.FAN_SETPOINT_SUP ? 1 : 3)) == "Pa")
            {
                bInteger = false;

                // Register 43003 is read by group 24 with the AS family.
                ushort nReg = 43003;
                short nValue = -2;

                if (!GetRegisterValueReceived((ushort)Convert.ToInt32(m_sModbusAddress), nReg, ref nValue, !MODBUS_MASTER, false) || nValue == 0)
                    nValue = 500;

                // Pa setpoints scale by 100 / register 43003, with 500 used while 43003 is
                // missing or 0. Example: factor 0.2, so 500 Pa is 100 raw.
                dFactor = 100.0 / nValue;
            }
            else if (valueType == DataTAC.VALUE_TYPE.DAY_FROM_HOURS)
            {
                // 24 hours per day: 48 raw hours show as 2.
                dFactor = 24;
            }
            else if ((SIM_MODE && (valueType == DataTAC.VALUE_TYPE.AIRFLOW || valueType == DataTAC.VALUE_TYPE.FAN_SETPOINT_SUP || valueType == DataTAC.VALUE_TYPE.FAN_SETPOINT_EXH)))
            {
                // Starts from the setpoint unit. For AIRFLOW, GetFlowUnit replaces it, and scaling
                // applies only when that lookup succeeds.
                string sFlowUnit = GetFlowSetpointUnit((short)(valueType == DataTAC.VALUE_TYPE.FAN_SETPOINT_SUP ? 1 : 3));
                // We get the flow unit defined by user ?
                if ((valueType == DataTAC.VALUE_TYPE.AIRFLOW &&
                    GetFlowUnit(ref sFlowUnit)) ||
                    valueType == DataTAC.VALUE_TYPE.FAN_SETPOINT_SUP ||
                    valueType == DataTAC.VALUE_TYPE.FAN_SETPOINT_EXH)
                {
                    // How many %
                    if (sFlowUnit == "%")
                        dFactor = m_nMaxAirflow / 100.0;
                    else if (sFlowUnit == "l/s")
                        dFactor = 3.5999971200023038;
                }
            }

            // 1 means no conversion. Outside simulation, AIRFLOW always ends here with 1.
            return dFactor;
        }

        /// <summary>
        /// Both ',' and '.' are turned into the current culture's decimal separator before parsing,
        /// then the value is multiplied by the factor and truncated. Example: TEMPERATURE "21,5"
        /// gives 21.5 * 10 = 215.
        /// </summary>
        public int ConvertExpressionToDataValue(string sEditedValue, DataTAC.VALUE_TYPE valueType)
        {
            bool bInteger = false;
            return (int)(Convert.ToDouble(sEditedValue.Replace(",", ".").Replace(".", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator)) * this.GetMeasuredUnitFactorConversion(valueType, ref bInteger));
        }

        public string ConvertDataValueToExpression(DataTAC.VALUE_TYPE valueType, int nValue)
        {
            bool bInteger = false;
            double dFactor = GetMeasuredUnitFactorConversion(valueType, ref bInteger);

            // A factor of exactly 1 shows the raw integer. Integer types are rounded half up:
            // DAY_FROM_HOURS 30 gives 1.25 + 0.5, so 1. Other types get one decimal in the current
            // culture: TEMPERATURE 215 gives "21.5".
            if (dFactor == 1)
                return string.Format("{0}", nValue);
            else if (bInteger)
                return string.Format("{0}", (int)(nValue / dFactor + 0.5));
            else
                return string.Format("{0:0.0}", nValue / dFactor);
        }

        /// <summary>
        /// Reads 4-byte big-endian records (register, then value) until a short read, so a trailing
        /// partial record is ignored. Later records for the same register overwrite earlier ones.
        /// FileShare.None makes the load fail while another handle has the file open.
        /// </summary>
        public void LoadParSim(string sFile)
        {
            using (FileStream fileStream = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                while (true)
                {
                    byte[] arbytes = new byte[4];
                    // A read that returns fewer than 4 bytes, including 0 at end of file, ends the
                    // loop.
                    int nNumBytes = fileStream.Read(arbytes, 0, arbytes.Length);
                    if (nNumBytes == arbytes.Length)
                    {
                        ushort nRegister = 0;
                        ushort nValue = 0;

                        // Example: bytes 9E 98 86 A0 give register 40600 and value 0x86A0.
                        nRegister = (ushort)((arbytes[0] << 8) + arbytes[1]);
                        nValue = (ushort)((arbytes[2] << 8) + arbytes[3]);

                        if (m_mapRegisterToValueSim.ContainsKey(nRegister))
                            m_mapRegisterToValueSim[nRegister] = nValue;
                        else
                            m_mapRegisterToValueSim.Add(nRegister, nValue);
                    }
                    else
                        break;
                }
            }
        }

        /// <summary>
        /// Stores the low word at nReg and, when b32 is set, the high word at nReg + 1. Example:
        /// 100000 stores 34464 (0x86A0) at 40600 and 1 at 40601. Without b32 the high word is
        /// dropped.
        /// </summary>
        public void SetSimValue(ushort nReg, int nValue, bool b32)
        {
            ushort nValLow = (ushort)(nValue & 0xffff);
            ushort nValHigh = (ushort)((nValue >> 16) & 0xffff);

            if (m_mapRegisterToValueSim.ContainsKey(nReg))
                m_mapRegisterToValueSim[nReg] = nValLow;
            else
                m_mapRegisterToValueSim.Add(nReg, nValLow);

            // The high word is written only for 32-bit calls, so a 16-bit write leaves nReg + 1
            // unchanged.
            if (b32)
            {
                if (m_mapRegisterToValueSim.ContainsKey((ushort)(nReg + 1)))
                    m_mapRegisterToValueSim[(ushort)(nReg + 1)] = nValHigh;
                else
                    m_mapRegisterToValueSim.Add((ushort)(nReg + 1), nValHigh);
            }
        }

        /// <summary>
        /// An absent register reads 0. For 32-bit reads, the high word is shifted 16 bits and
        /// added; a high word of 0x8000 or more makes the int negative.
        /// </summary>
        public int GetSimValue(ushort nReg, bool b32)
        {
            int nVal = 0;

            ushort nValLow = 0;
            if (m_mapRegisterToValueSim.ContainsKey(nReg))
                nValLow = m_mapRegisterToValueSim[nReg];

            if (!b32)
                nVal = nValLow;
            else
            {
                ushort nValHigh = 0;
                if (m_mapRegisterToValueSim.ContainsKey((ushort)(nReg + 1)))
                    nValHigh = m_mapRegisterToValueSim[(ushort)(nReg + 1)];

                // Example: low 34464 and high 1 give 100000.
                nVal = nValLow + (nValHigh << 16);
            }

            return nVal;
        }

        /// <summary>
        /// Recomputes the registers the board would derive, on each simulated poll. 40020/40021
        /// mirror the 32-bit 40600, so GetRecType works in simulation. 40022 to 40031 copy or
        /// derive from 40602 to 40608. 40426 toggles between 1 and 6 with 40608. 40055 takes the
        /// unit codes GetFlowSetpointUnit decodes.
        /// </summary>
        private void AdaptSimPar()
        {
            // Called only from ReadRegistersAsynchronous in simulation; the guard protects direct
            // calls.
            if (!m_bSimMode)
                return;

            // Disable active alarms
            SetSimValue(40250, 0, false);
            // With 40250 to 40252 zeroed each poll, writes of 1 from DoReset and FactoryRest read
            // back as 0 after the next poll.
            SetSimValue(40251, 0, false);
            SetSimValue(40252, 0, false);

            // Power HMI read
            SetSimValue(40020, GetSimValue(40600, true), true);

            // SGR input STD
            SetSimValue(40022, GetSimValue(40602, false), false);

            // SGR3 input postheater
            SetSimValue(40023, GetSimValue(40603, false), false);

            // SGR3 input postcooler
            SetSimValue(40024, GetSimValue(40604, false), false);

            // SGR2 input user heat
            SetSimValue(40025, GetSimValue(40605, false), false);

            // SGR5 input dT t6 - lt
            SetSimValue(40027, (GetSimValue(40606, false) > 0 ? 1 : 0), false);

            // SGR6 input dT t5 - zd
            SetSimValue(40028, GetSimValue(40608, false), false);

            // SGR7 input freecooling
            SetSimValue(40030, GetSimValue(40606, false), false);

            // SGR8 input Economy cool
            SetSimValue(40031, GetSimValue(40607, false), false);

            // Flow in m³ / h or flow above nominal to activate refrigeration mode
            if (GetSimValue(40426, false) == 1 && GetSimValue(40608, false) == 1)
                SetSimValue(40426, 6, false);
            else if (GetSimValue(40426, false) == 6 && GetSimValue(40608, false) == 0)
                SetSimValue(40426, 1, false);
            

            // Flow in m³ / h
            if (GetSimValue(40608, false) == 0 && GetSimValue(40426, false) != 4)
                SetSimValue(40055, GetSimValue(40585, false) == 0 ? 0 : 4, false);
            else if (GetSimValue(40608, false) == 1 && GetSimValue(40426, false) != 4)
                SetSimValue(40055, 3, false);
            else if (GetSimValue(40426, false) == 4)
                SetSimValue(40055, 2, false);

            // Control of bypass REC
            // Define that KWin not used according configuration
            if (GetSimValue(40022, false) == 1 ||
                GetSimValue(40023, false) == 1 ||
                GetSimValue(40550, false) == 5 ||
                GetSimValue(40550, false) == 6 ||
                GetSimValue(40550, false) == 10 ||
                GetSimValue(40550, false) == 11)
                SetSimValue(40532, 1, false);

            // Date computer
            SetSimValue(40400, DateTime.Now.Second, false);
            // The board clock registers 40400 to 40405 follow the host clock, with the year
            // written in full; GetTimeCB reads them back in the same order.
            SetSimValue(40401, DateTime.Now.Minute, false);
            SetSimValue(40402, DateTime.Now.Hour, false);
            SetSimValue(40403, DateTime.Now.Day, false);
            SetSimValue(40404, DateTime.Now.Month, false);
            SetSimValue(40405, DateTime.Now.Year, false);
            // Monday stays 0, and the chain maps Tuesday to Sunday onto 1 to 6.
            int nWeekday = 0;
            if (DateTime.Now.DayOfWeek == DayOfWeek.Tuesday)
                nWeekday = 1;
            else if (DateTime.Now.DayOfWeek == DayOfWeek.Wednesday)
                nWeekday = 2;
            else if (DateTime.Now.DayOfWeek == DayOfWeek.Thursday)
                nWeekday = 3;
            else if (DateTime.Now.DayOfWeek == DayOfWeek.Friday)
                nWeekday = 4;
            else if (DateTime.Now.DayOfWeek == DayOfWeek.Saturday)
                nWeekday = 5;
            else if (DateTime.Now.DayOfWeek == DayOfWeek.Sunday)
                nWeekday = 6;
            // 40406 is the weekday register read last by GetTimeCB.
            SetSimValue(40406, nWeekday, false);

            // Controlled by viewer
            SetSimValue(40087, (int)DataTAC.CONTROLED_BY.VIEWER, false);
        }

        /// <summary>
        /// 6 time slots of 10 registers each per day.
        /// </summary>
        const int NB_TIMESLOT = 6;
        /// <summary>
        /// 6 slots times 10 registers is 60 registers per day, the length of each time-slot read
        /// group. Every slot address is 41000 + day * 60 + slot * 10 plus the field offset.
        /// </summary>
        const int IDREGTS_RGMODE_HEURE = 10;


        /// <summary>
        /// Evaluates a formula whose operands are numbers, #IDs for internal parameters or
        /// registers, and brackets; its operators are + - * / é (bitwise AND) | (bitwise OR) and
        /// the comparisons = &gt; &lt; &gt;= &lt;= !=. An empty or null expression gives 1 in
        /// boolean mode and 0 otherwise. Any failure returns EXP_ERROR_CODE. Example: "2*3+4" gives
        /// 10.
        /// </summary>
        public double ComputeExpression(string sExpression, bool bBoolean = false, double dUnitFactor = 0, DataTAC.VALUE_TYPE valueType = DataTAC.VALUE_TYPE.NONE)
        {
            // Returns before any rewriting, so "" means true for boolean rules and 0 for values.
            if (sExpression == null || sExpression == "")
                return bBoolean ? 1 : 0;

            // All spaces are removed, so "1 0" reads as 10.
            sExpression = sExpression.Trim();
            sExpression = sExpression.Replace(" ", "");

            // Two-character comparisons become single letters (s, l, d) so that the operator scan
            // below can treat every operator as one character. Letters s, l or d used anywhere
            // else in the expression would be read as operators.
            sExpression = sExpression.Replace(">=", "s");
            sExpression = sExpression.Replace("<=", "l");
            sExpression = sExpression.Replace("!=", "d");

            // Scratch state for the literal-scaling pass: the current character, whether digits
            // belong to a #ID, and the literal collected so far.
            char cBase;
            bool bExpInternalValue = false;
            string sValue = "";

            // Specific management - we add REGISTER UnitFactor for the value NOT associated to register / TIME and DATE registers
            if (dUnitFactor == 0)
            {
                // With no factor given, the value type decides it. A factor of 1 skips scaling,
                // and after the scaling pass the factor is set to 1, so recursive calls on
                // already-scaled parts do not scale again.
                bool bInteger = false;
                dUnitFactor = GetMeasuredUnitFactorConversion(valueType, ref bInteger);
            }

            // Convert values to be suitable with expression for equations (Air Flow m3/h or Setpoint m3/h, temperaturemperatures...)
            for (short nIndex = 0; dUnitFactor != 1 && nIndex <= sExpression.Length; nIndex++)
            {
                // Literals are turned into raw board units so that they compare with raw register
                // values. With TEMPERATURE (factor 10), "(#40155>20)" becomes "(#40155>200)".
                // Digits after '#' are a register or ID and are never scaled. A digit run is
                // converted once the next non-digit character, or the end of the expression, is
                // reached. In boolean mode literals keep their face value.
                cBase = nIndex < sExpression.Length ? sExpression[nIndex] : ' ';

                // A '#' marks the digits after it as an ID. The flag lasts until the next
                // character that is not a digit.
                if (cBase == '#')
                    bExpInternalValue = true;
                else if (cBase == '0' || cBase == '1' || cBase == '2' || cBase == '3' || cBase == '4' || cBase == '5' || cBase == '6' || cBase == '7' || cBase == '8' || cBase == '9')
                {
                    // Not internal value here...
                    if (!bExpInternalValue)
                        sValue += cBase.ToString();
                }
                else
                {
                    bExpInternalValue = false;

                    // The literal ends at the first character that is not a digit, or at the
                    // padded space one past the end.
                    if (sValue != "")
                    {
                        // The literal is spliced back as text and the index moves past it, so its
                        // converted digits are not scanned again.
                        string sExpBegin = sExpression.Substring(0, nIndex - sValue.Length);
                        string sExpEnd = sExpression.Substring(nIndex);
                        // In boolean mode the digits are only re-parsed; otherwise they pass
                        // through ConvertExpressionToDataValue. With TEMPERATURE, "25" becomes
                        // "250".
                        sValue = string.Format("{0}", bBoolean ? Convert.ToInt32(sValue) : ConvertExpressionToDataValue(sValue, valueType));

                        sExpression = string.Format("{0}{1}{2}", sExpBegin, sValue, sExpEnd);
                        // The loop's increment then steps to the character right after the new
                        // literal.
                        nIndex = (short)(sExpBegin.Length + sValue.Length);
                        sValue = "";
                    }
                }
            }

            // Normalization of expression - delete - before value...
            dUnitFactor = 1;
            // Subtraction becomes addition of a negative ("5-3" becomes "5+-3"), so '-' is never
            // an operator. The fixes below undo the added '+' after another operator, and a
            // leading "+-" loses its '+'.
            sExpression = sExpression.Replace("-", "+-");
            sExpression = sExpression.Replace("++-", "+-");
            sExpression = sExpression.Replace("*+-", "*-");
            sExpression = sExpression.Replace("/+-", "/-");
            sExpression = sExpression.Replace("=+-", "=-");
            sExpression = sExpression.Replace(">+-", ">-");
            sExpression = sExpression.Replace("<+-", "<-");
            sExpression = sExpression.Replace("s+-", "s-");
            sExpression = sExpression.Replace("l+-", "l-");
            sExpression = sExpression.Replace("d+-", "d-");
            // Example: "-#40155" becomes "+-#40155" and then "-#40155" again.
            if (sExpression.IndexOf("+-") == 0)
                sExpression = sExpression.Substring(1);


            // Each pass of the loop below finds one operator, computes it and splices the result
            // back in, until no operator is left.
            double dResultExpression = 0;
            int nIndexStart = 0;
            // The loop ends when a pass finds no operator (index -1) or when a step fails.
            while (nIndexStart >= 0 && dResultExpression != DataTAC.EXP_ERROR_CODE)
            {
                // Compute left operand
                int nIndexLeftStart = 0;

                // Compute right operand
                int nIndexRightStart = 0;

                double dLeftOperand = 0;
                double dRightOperand = 0;
                // '+' is searched first, so it is split before '*'; each side is then computed on
                // its own. Example: in "2*3+4", the left side "2*3" is computed recursively to 6,
                // and 6 + 4 gives 10.
                nIndexStart = sExpression.IndexOf('+', 0);
                if (nIndexStart > 0)
                {
                    // Pre-set to the error code so that a failing operand leaves the loop.
                    dResultExpression = DataTAC.EXP_ERROR_CODE;
                    dLeftOperand = ComputeOperand(sExpression, nIndexStart, ref nIndexLeftStart, true, bBoolean, dUnitFactor, valueType);
                    dRightOperand = ComputeOperand(sExpression, nIndexStart, ref nIndexRightStart, false, bBoolean, dUnitFactor, valueType);

                    if (dLeftOperand != DataTAC.EXP_ERROR_CODE && dRightOperand != DataTAC.EXP_ERROR_CODE)
                    {
                        // In boolean mode '+' acts as OR: any non-zero sum gives 1.
                        if (!bBoolean)
                            dResultExpression = dLeftOperand + dRightOperand;
                        else
                            dResultExpression = (dLeftOperand + dRightOperand) != 0 ? 1 : 0;
                    }
                    else
                        return DataTAC.EXP_ERROR_CODE;
                }
                else
                {
                    // '*' is handled only when no '+' remains; in boolean mode it acts as AND,
                    // giving 1 for a non-zero product.
                    nIndexStart = sExpression.IndexOf('*', 0);
                    if (nIndexStart > 0)
                    {
                        dResultExpression = DataTAC.EXP_ERROR_CODE;
                        dLeftOperand = ComputeOperand(sExpression, nIndexStart, ref nIndexLeftStart, true, bBoolean, dUnitFactor, valueType);
                        dRightOperand = ComputeOperand(sExpression, nIndexStart, ref nIndexRightStart, false, bBoolean, dUnitFactor, valueType);

                        if (dLeftOperand != DataTAC.EXP_ERROR_CODE && dRightOperand != DataTAC.EXP_ERROR_CODE)
                        {
                            if (!bBoolean)
                                dResultExpression = dLeftOperand * dRightOperand;
                            else
                                dResultExpression = (dLeftOperand * dRightOperand) != 0 ? 1 : 0;
                        }
                        else
                            return DataTAC.EXP_ERROR_CODE;
                    }
                    else
                    {
                        // No boolean operation
                        if (!bBoolean)
                        {
                            // '/', 'é' and '|' exist only outside boolean mode, checked in that
                            // order after '+' and '*'.
                            nIndexStart = sExpression.IndexOf('/', 0);
                            if (nIndexStart > 0)
                            {
                                dResultExpression = DataTAC.EXP_ERROR_CODE;
                                dLeftOperand = ComputeOperand(sExpression, nIndexStart, ref nIndexLeftStart, true, bBoolean, dUnitFactor, valueType);
                                dRightOperand = ComputeOperand(sExpression, nIndexStart, ref nIndexRightStart, false, bBoolean, dUnitFactor, valueType);

                                // A zero divisor makes the whole expression fail.
                                if (dLeftOperand != DataTAC.EXP_ERROR_CODE && dRightOperand != DataTAC.EXP_ERROR_CODE && dRightOperand != 0)
                                    dResultExpression = dLeftOperand / dRightOperand;
                                else
                                    return DataTAC.EXP_ERROR_CODE;
                            }
                            else
                            {
                                // 'é' is bitwise AND on the operands truncated to unsigned 32-bit:
                                // 12é10 gives 8.
                                nIndexStart = sExpression.IndexOf('é', 0);
                                if (nIndexStart > 0)
                                {
                                    dResultExpression = DataTAC.EXP_ERROR_CODE;
                                    dLeftOperand = ComputeOperand(sExpression, nIndexStart, ref nIndexLeftStart, true, bBoolean, dUnitFactor, valueType);
                                    dRightOperand = ComputeOperand(sExpression, nIndexStart, ref nIndexRightStart, false, bBoolean, dUnitFactor, valueType);

                                    if (dLeftOperand != DataTAC.EXP_ERROR_CODE && dRightOperand != DataTAC.EXP_ERROR_CODE)
                                        dResultExpression = (uint)dLeftOperand & (uint)dRightOperand;
                                    else
                                        return DataTAC.EXP_ERROR_CODE;
                                }
                                else
                                {
                                    // '|' is bitwise OR on the operands truncated to unsigned
                                    // 32-bit: 12|3 gives 15.
                                    nIndexStart = sExpression.IndexOf('|', 0);
                                    if (nIndexStart > 0)
                                    {
                                        dResultExpression = DataTAC.EXP_ERROR_CODE;
                                        dLeftOperand = ComputeOperand(sExpression, nIndexStart, ref nIndexLeftStart, true, bBoolean, dUnitFactor, valueType);
                                        dRightOperand = ComputeOperand(sExpression, nIndexStart, ref nIndexRightStart, false, bBoolean, dUnitFactor, valueType);

                                        if (dLeftOperand != DataTAC.EXP_ERROR_CODE && dRightOperand != DataTAC.EXP_ERROR_CODE)
                                            dResultExpression = (uint)dLeftOperand | (uint)dRightOperand;
                                        else
                                            return DataTAC.EXP_ERROR_CODE;
                                    }
                                }
                            }
                        }
                        // Boolean operation
                        else
                        {
                            // Boolean mode evaluates the leftmost comparison character; '=' is
                            // found first, and then each other comparison replaces it when it sits
                            // further left.
                            nIndexStart = sExpression.IndexOf('=', 0);
                            int nLimitIndexBoolean = nIndexStart;

                            int nIndexGreater = sExpression.IndexOf('>', 0);
                            nLimitIndexBoolean = (nIndexGreater >= 0 && (nIndexGreater < nLimitIndexBoolean || nLimitIndexBoolean < 0) ? nIndexGreater : nLimitIndexBoolean);

                            int nIndexLower = sExpression.IndexOf('<', 0);
                            nLimitIndexBoolean = (nIndexLower >= 0 && (nIndexLower < nLimitIndexBoolean || nLimitIndexBoolean < 0) ? nIndexLower : nLimitIndexBoolean);

                            int nIndexGreaterEqual = sExpression.IndexOf('s', 0);
                            nLimitIndexBoolean = (nIndexGreaterEqual >= 0 && (nIndexGreaterEqual < nLimitIndexBoolean || nLimitIndexBoolean < 0) ? nIndexGreaterEqual : nLimitIndexBoolean);

                            int nIndexLowerEqual = sExpression.IndexOf('l', 0);
                            nLimitIndexBoolean = (nIndexLowerEqual >= 0 && (nIndexLowerEqual < nLimitIndexBoolean || nLimitIndexBoolean < 0) ? nIndexLowerEqual : nLimitIndexBoolean);

                            int nIndexDifferent = sExpression.IndexOf('d', 0);
                            nLimitIndexBoolean = (nIndexDifferent >= 0 && (nIndexDifferent < nLimitIndexBoolean || nLimitIndexBoolean < 0) ? nIndexDifferent : nLimitIndexBoolean);

                            // A comparison at position 0 has no left operand and is not evaluated.
                            if (nLimitIndexBoolean > 0)
                            {
                                dResultExpression = DataTAC.EXP_ERROR_CODE;
                                dLeftOperand = ComputeOperand(sExpression, nLimitIndexBoolean, ref nIndexLeftStart, true, bBoolean, dUnitFactor, valueType);
                                dRightOperand = ComputeOperand(sExpression, nLimitIndexBoolean, ref nIndexRightStart, false, bBoolean, dUnitFactor, valueType);

                                if (dLeftOperand != DataTAC.EXP_ERROR_CODE && dRightOperand != DataTAC.EXP_ERROR_CODE)
                                {
                                    // Each comparison gives 1 or 0. Example: "5>3" gives 1.
                                    if (nLimitIndexBoolean == nIndexStart)
                                        dResultExpression = dLeftOperand == dRightOperand ? 1 : 0;
                                    else if (nLimitIndexBoolean == nIndexGreater)
                                        dResultExpression = dLeftOperand > dRightOperand ? 1 : 0;
                                    else if (nLimitIndexBoolean == nIndexLower)
                                        dResultExpression = dLeftOperand < dRightOperand ? 1 : 0;
                                    else if (nLimitIndexBoolean == nIndexGreaterEqual)
                                        dResultExpression = dLeftOperand >= dRightOperand ? 1 : 0;
                                    else if (nLimitIndexBoolean == nIndexLowerEqual)
                                        dResultExpression = dLeftOperand <= dRightOperand ? 1 : 0;
                                    else if (nLimitIndexBoolean == nIndexDifferent)
                                        dResultExpression = dLeftOperand != dRightOperand ? 1 : 0;
                                }
                                else
                                    return DataTAC.EXP_ERROR_CODE;

                                // Records that an operator was found, so that the splice below
                                // runs.
                                nIndexStart = nLimitIndexBoolean;
                            }
                        }
                    }
                }
                
                // Replaces "left operand, operator, right operand" with the result. The text
                // before the left operand and after the right one is kept, and ComputeOperand has
                // set both boundaries.
                if (nIndexStart >= 0 && dResultExpression != DataTAC.EXP_ERROR_CODE)
                {
                    string sExpSub = sExpression;
                    string sExpSub2 = sExpression;

                    // A left boundary of 0 means the left operand ran to the start of the string,
                    // so nothing before it is kept.
                    if (nIndexLeftStart > 0)
                        sExpSub2 = sExpSub2.Substring(0, nIndexLeftStart);
                    else
                        sExpSub2 = "";

                    // A right boundary past the end means nothing after the operand is kept.
                    if (nIndexRightStart <= sExpSub.Length)
                        sExpSub = sExpSub.Substring(nIndexRightStart);
                    else
                        sExpSub = "";

                    // The result is formatted in full, with the current culture's decimal
                    // separator.
                    sExpression = string.Format("{0}{1}{2}", sExpSub2, dResultExpression, sExpSub);
                }
                else
                {
                    // With no operator left, the text is a single value: brackets are dropped, and
                    // a #ID, if present, is replaced by its value.
                    sExpression = sExpression.Replace("(", "").Replace(")", "");

                    // Any '-' in the remaining text negates the value, since after normalization
                    // only a sign can remain. Example: "-#40155" with 40155 = 215 gives -215.
                    int nInternalValueSplit = sExpression.IndexOf('#', 0);
                    if (nInternalValueSplit >= 0)
                    {
                        double dInternalValueSplit = 0;

                        // Change register by its value
                        short nMult = 1;
                        // +- => -
                        // ++ => +
                        if (sExpression.IndexOf('-', 0) >= 0)
                            nMult = -1;
                        // Everything after the '#' is the ID.
                        sExpression = sExpression.Substring(nInternalValueSplit + 1);

                        // Internal parameters take priority over registers for the same ID. A
                        // value containing '#' is evaluated recursively, in boolean mode when it
                        // holds '=', '>' or '<' after its first character; any other value is
                        // parsed as a number.
                        if (m_mapInternalParameters.ContainsKey(sExpression))
                        {
                            // Re-run replacement with internal value
                            if (m_mapInternalParameters[sExpression].IndexOf('#') >= 0)
                                dInternalValueSplit = ComputeExpression(m_mapInternalParameters[sExpression],
                                    m_mapInternalParameters[sExpression].IndexOf('=') > 0 || m_mapInternalParameters[sExpression].IndexOf('>') > 0 || m_mapInternalParameters[sExpression].IndexOf('<') > 0,
                                    dUnitFactor, valueType);
                            else
                                dInternalValueSplit = Convert.ToDouble(m_mapInternalParameters[sExpression].Replace(",", ".").Replace(".", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                        }
                        else
                        {
                            int nRegValue = 0;
                            // An ID that is not a parameter must be a register number; 32-bit
                            // registers are read as two words. Text that is not a number throws
                            // from Convert.ToUInt16. A register not yet received fails the
                            // expression.
                            if (!GetRegisterValue(ref nRegValue, Convert.ToUInt16(sExpression), Is32bitsRegister(Convert.ToUInt16(sExpression)), 3))
                                return DataTAC.EXP_ERROR_CODE;

                            dInternalValueSplit = nRegValue;
                        }

                        // The value goes back in as text, so the final parse below returns it.
                        sExpression = string.Format("{0}", dInternalValueSplit * nMult);
                    }
                }
            }

            // Both ',' and '.' become the current culture's separator before parsing, matching how
            // numbers were formatted into the text.
            if (dResultExpression != DataTAC.EXP_ERROR_CODE)
                return Convert.ToDouble(sExpression.Replace(",", ".").Replace(".", System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator));
                
            return DataTAC.EXP_ERROR_CODE;
        }

        /// <summary>
        /// Lists the low register of each value stored as two words. The timeout resend and
        /// ComputeExpression use it to decide whether a register is read or written as 32 bits.
        /// </summary>
        protected bool Is32bitsRegister(ushort nRegister)
        {
            switch (nRegister)
            {
                case 40020:
                case 40050:
                case 40081:
                case 40096:
                case 40109:
                case 40537:
                case 40540:
                case 40600:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Both maps are emptied; the auto-reset map stays allocated if it exists.
        /// </summary>
        public void ClearInternalValues()
        {
            m_mapInternalParameters.Clear();

            if (m_mapInternalParametersAutoReset != null)
                m_mapInternalParametersAutoReset.Clear();
        }

        /// <summary>
        /// Adds or overwrites each entry; the auto-reset map is not touched.
        /// </summary>
        public void UpdateInternalValues(Dictionary<string, string> mapInternalValues)
        {
            foreach (KeyValuePair<string, string> kvp in mapInternalValues)
            {
                if (m_mapInternalParameters.ContainsKey(kvp.Key))
                    m_mapInternalParameters[kvp.Key] = kvp.Value;
                else
                    m_mapInternalParameters.Add(kvp.Key, kvp.Value);
            }
        }

        public void RemoveInternalValue(string sID)
        {
            if (m_mapInternalParameters.ContainsKey(sID))
                m_mapInternalParameters.Remove(sID);

            if (m_mapInternalParametersAutoReset != null && m_mapInternalParametersAutoReset.ContainsKey(sID))
                m_mapInternalParametersAutoReset.Remove(sID);
        }

        /// <summary>
        /// Returns a copy, so changes by the caller do not affect the stored parameters.
        /// </summary>
        public Dictionary<string, string> GetInternalValues()
        {
            return new Dictionary<string, string>(m_mapInternalParameters);
        }

        public bool IsInternalValue(string sID)
        {
            return m_mapInternalParameters.ContainsKey(sID);
        }

        /// <summary>
        /// With bAutoreset, any old auto-reset entry for the ID is removed first, and one is added
        /// back only when the new value is not "0". Example: setting "1" with autoreset records it;
        /// setting "0" with autoreset then removes it. Without bAutoreset the auto-reset map is
        /// left as it is.
        /// </summary>
        public void SetInternalValue(string sID, string sValue, bool bAutoreset = false)
        {
            if (m_mapInternalParameters.ContainsKey(sID))
                m_mapInternalParameters[sID] = sValue;
            else
                m_mapInternalParameters.Add(sID, sValue);

            // Removing first lets the Add below store the new value without hitting a duplicate
            // key.
            if (bAutoreset && m_mapInternalParametersAutoReset != null && m_mapInternalParametersAutoReset.ContainsKey(sID))
                m_mapInternalParametersAutoReset.Remove(sID);

            if (bAutoreset && sValue != "0" && (m_mapInternalParametersAutoReset == null || !m_mapInternalParametersAutoReset.ContainsKey(sID)))
            {
                if (m_mapInternalParametersAutoReset == null)
                    m_mapInternalParametersAutoReset = new Dictionary<string, string>();

                m_mapInternalParametersAutoReset.Add(sID, sValue);
            }
        }

        /// <summary>
        /// "" when the ID is not defined.
        /// </summary>
        public string GetInternalValue(string sID)
        {
            if (m_mapInternalParameters.ContainsKey(sID))
                return m_mapInternalParameters[sID];

            return "";
        }

        /// <summary>
        /// null until the first auto-reset value is recorded; otherwise a copy.
        /// </summary>
        public Dictionary<string, string> GetInternalValueAutoReset()
        {
            return m_mapInternalParametersAutoReset == null ? null : new Dictionary<string, string>(m_mapInternalParametersAutoReset);
        }

        //
        // Solve expression
        //
        private double ComputeOperand(string sExpression, int nIndexOperand, ref int nIndexStart, bool bLeft, bool bBoolean, double dUnitFactor, VALUE_TYPE valueType)
        {
            // Reads the operand to the left or right of the operator at nIndexOperand, one
            // character at a time. A bracket is matched and its content computed recursively;
            // another operator makes the whole remaining side computed recursively. nIndexStart
            // returns the splice boundary for ComputeExpression. Comparison letters do not stop
            // the walk, so in boolean mode "1>0+0>1" feeds "1>0" and "0>1" whole and gives 1.
            short nBoucle = 1;

            // nMult sets the direction (1 walks left, -1 walks right), and nAdd adjusts the final
            // boundary; brackets lower it by one to include the closing or opening bracket.
            short nMult = 1;
            short nAdd = 1;

            // Index where the expression continues after the operand, when known
            short nIndexJump = -1;

            // Right, computed from left, begin at nIndexOperand by default...
            if (!bLeft)
            {
                // Walking right, the offset nIndexOperand - nBoucle * nMult becomes nIndexOperand
                // + nBoucle.
                nMult = -1;
                nAdd = 0;
            }

            // cBase holds the character under the cursor; sOperand accumulates the operand text in
            // reading order.
            char cBase = ' ';
            string sOperand = "";

            // The walk stops at either end of the string.
            while (nIndexOperand - nBoucle * nMult < sExpression.Length && nIndexOperand - nBoucle * nMult >= 0)
            {
                cBase = sExpression[nIndexOperand - nBoucle * nMult];
                // A bracket facing the operator means the operator sits inside a bracket pair: the
                // characters read so far are the operand. A bracket facing away closes a group
                // next to the operator, and that group is found by counting nested brackets.
                if (cBase == '(' || cBase == ')')
                {
                    // Parenthesis matching
                    short nNbStarSameChar = 0;
                    // Defautl value to calculate number of character to find several character inside
                    short nBoucleParParenthesis = 1;

                    // Value computing in parenthesis
                    double dTempOperand = DataTAC.EXP_ERROR_CODE;

                    // Expression just inside parenthesis ("Only with parenthesis, of course") or using order position parenthesis
                    if ((cBase == '(' && bLeft) || (cBase == ')' && !bLeft))
                    {
                        // The operand is the text between the operator and the bracket.
                        string sSplitValue;
                        if (bLeft)
                            sSplitValue = sExpression.Substring(nIndexOperand - (nBoucle - 1) * nMult, nBoucle - 1);
                        else
                            sSplitValue = sExpression.Substring(nIndexOperand + 1, nBoucle - 1);

                        // Lowering nAdd moves the boundary one character further, so the bracket
                        // is dropped with the operand. Example: "2*(3+4)" becomes "2*7", then 14.
                        nAdd--;
                        // Computed recursively; sub-results are turned back into text with one
                        // decimal, so a bracketed 1/3 continues as 0.3.
                        dTempOperand = ComputeExpression(sSplitValue, bBoolean, dUnitFactor, valueType);
                        if (dTempOperand == DataTAC.EXP_ERROR_CODE)
                            return DataTAC.EXP_ERROR_CODE;

                        sOperand = string.Format("{0:0.0}", dTempOperand);
                        break;
                    }
                    else
                    {
                        // Scans beyond the facing bracket and counts inner brackets in
                        // nNbStarSameChar, so that the matching partner is found for nested
                        // groups.
                        while (nIndexOperand - nBoucle * nMult - nBoucleParParenthesis * nMult < sExpression.Length && nIndexOperand - nBoucle * nMult - nBoucleParParenthesis * nMult >= 0)
                        {
                            // The character being checked lies nBoucleParParenthesis steps beyond
                            // the facing bracket.
                            char cBaseParenthesis = sExpression[nIndexOperand - nBoucle * nMult - nBoucleParParenthesis * nMult];
                            if ((cBaseParenthesis == ')' && bLeft) ||
                                (cBaseParenthesis == '(' && !bLeft))
                                nNbStarSameChar++;
                            else if ((cBaseParenthesis == '(' && bLeft) ||
                                (cBaseParenthesis == ')' && !bLeft))
                            {
                                // Only the partner at nesting depth 0 closes the group.
                                if (nNbStarSameChar == 0)
                                {
                                    // The text strictly inside the matched pair is the operand.
                                    string sSplitValue = "";
                                    if (bLeft)
                                        sSplitValue = sExpression.Substring(nIndexOperand - (nBoucle + nBoucleParParenthesis - 1) * nMult, nBoucleParParenthesis - 1);
                                    else
                                        sSplitValue = sExpression.Substring(nIndexOperand - (nBoucle + 1) * nMult, nBoucleParParenthesis - 1);

                                    // Compute operand in parenthesis
                                    dTempOperand = ComputeExpression(sSplitValue, bBoolean, dUnitFactor, valueType);
                                    // An error inside the bracket fails the whole expression.
                                    if (dTempOperand == DataTAC.EXP_ERROR_CODE)
                                        return DataTAC.EXP_ERROR_CODE;

                                    // Kept with one decimal, like every sub-result.
                                    sOperand = string.Format("{0:0.0}", dTempOperand);

                                    // Jump to part of expression...
                                    nIndexJump = (short)(bLeft ? nIndexOperand - (nBoucle + nBoucleParParenthesis - 1) * nMult - 1 : nIndexOperand - (nBoucle + 1) * nMult + nBoucleParParenthesis);

                                    break;
                                }
                                else
                                    nNbStarSameChar--;
                            }

                            // Moves one character further away from the operator.
                            nBoucleParParenthesis++;
                        }

                        // An unmatched bracket leaves the error code, and the expression fails.
                        if (dTempOperand == DataTAC.EXP_ERROR_CODE)
                            return DataTAC.EXP_ERROR_CODE;

                        break;
                    }
                }

                // Another operation found => compute the rest of the expression
                if (cBase == '+' || cBase == '*' || cBase == '/' || cBase == 'é' || cBase == '|')
                {
                    // The rest is the text before the operator (left) or after it (right).
                    string sSplitValue = bLeft ? sExpression.Substring(0, nIndexOperand) : sExpression.Substring(nIndexOperand + 1);
                    // Left: everything before the operator; right: everything after it. This is
                    // why '+', searched first, splits the expression at the lowest precedence.
                    double dResult = ComputeExpression(sSplitValue, bBoolean, dUnitFactor, valueType);
                    if (dResult == DataTAC.EXP_ERROR_CODE)
                        return DataTAC.EXP_ERROR_CODE;

                    // One decimal, like every sub-result.
                    sOperand = string.Format("{0:0.0}", dResult);
                    // The operand now runs to the start (left) or the end (right) of the string,
                    // so nothing beyond it is kept when splicing.
                    nIndexJump = (short)(bLeft ? 0 : sExpression.Length);
                    break;
                }

                // The space used as a default never enters the operand text.
                if (cBase != ' ')
                {
                    if (!bLeft)
                        sOperand = sOperand + cBase.ToString();
                    else
                        sOperand = cBase.ToString() + sOperand;
                }

                // Moves the cursor one character further from the operator.
                nBoucle++;
            }

            // The collected text may still hold a #ID or a sign, so it goes through
            // ComputeExpression again.
            double dOperand = ComputeExpression(sOperand, bBoolean, dUnitFactor, valueType);
            if (dOperand == DataTAC.EXP_ERROR_CODE)
                return DataTAC.EXP_ERROR_CODE;

            // Without a jump, the boundary is the first character past the operand: for "2*3+4" on
            // the right of '+', it is 3 + 2 = 5, the end of the string.
            nIndexStart = nIndexJump >= 0 ? nIndexJump : nIndexOperand - (nBoucle - nAdd) * nMult;

            return dOperand;
        }
    }
}

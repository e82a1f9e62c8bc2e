/*
 * Runs one Modbus link on background threads and keeps the values it exchanges. As master, callers
 * queue reads and writes that a worker thread takes one at a time, frames as Modbus TCP or RTU,
 * and stores the answers in maps that the Get methods read. As RTU slave, the worker answers a
 * master's reads from a table built by BuildTableSlave and records the master's writes. The queue,
 * maps, asked sets and slave table are shared between callers and the worker, and are touched only
 * under m_lock. Initialize must run before anything is exchanged, EndCom stops the worker and
 * closes the port, and Discover runs its own UDP thread; every result is raised as an event on one
 * of these threads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ModbusLib
{
    /// <summary>
    /// One Modbus link: TCP master, RTU master or RTU slave. Callers use register numbers
    /// (40001...); the protocol address is the register less the offset. Requests are queued and
    /// exchanged one by one on the link's own thread, which raises the events.
    ///
    /// Discovery is ours, over UDP port DISCOVER_PORT: the request is the ASCII text
    /// "TACDISCOVER?", sent to the broadcast address (or to the address named by the environment
    /// variable MODBUS_DISCOVER_ADDRESS); each board answers to the sender with the ASCII text
    /// "TACDISCOVER!;&lt;port type&gt;;&lt;MAC address&gt;;&lt;IP address&gt;;&lt;control board&gt;".
    /// </summary>
    public class Modbus
    {
        /// <summary>
        /// TCP_IP has the same value as TCPIP, so either name selects TCP framing in Exchange;
        /// every other value, NONE and SIMULATION included, takes the RTU path there.
        /// </summary>
        public enum ModbusType
        {
            NONE,
            SERIAL,
            TCPIP,
            SIMULATION,
            TCP_IP = TCPIP
        }

        public const int DISCOVER_PORT = 7800;
        public const string DISCOVER_REQUEST = "TACDISCOVER?";
        public const string DISCOVER_ANSWER = "TACDISCOVER!";

        // Most registers one read may ask for, and most requests waiting
        const int MAX_BLOCK = 120;
        /// <summary>
        /// Only CanSend compares the queue length against this.
        /// </summary>
        const int MAX_QUEUE = 100;

        /// <summary>
        /// Exchange compares only against TCPIP, so an instance made with new and never set uses
        /// RTU framing.
        /// </summary>
        public ModbusType m_modbusType = ModbusType.NONE;
        /// <summary>
        /// Its events run on the worker, slave or discovery thread, not on the thread that queued
        /// the request.
        /// </summary>
        public ModbusEventHandler m_modbusEventHandler = new ModbusEventHandler();

        /// <summary>
        /// Register read first by TreatGroupRegValRequestedBeforeRead while it is asked and not
        /// received.
        /// </summary>
        public int REGISTER_PRIOR { get; set; }

        /// <summary>
        /// One queued exchange: function 3 or 4 reads m_nCount registers from m_nRegister, and
        /// function 6 writes m_nValue to it. m_nRegister is a register number that Exchange turns
        /// into a protocol address, and m_nAddress is the slave id put in the frame.
        /// </summary>
        class Request
        {
            public byte m_nFunction;
            public ushort m_nAddress;
            public ushort m_nRegister;
            public short m_nCount;
            public short m_nValue;
        }

        /// <summary>
        /// Subtracted from register numbers before they go on the wire and added back to addresses
        /// the master writes; with 40001, register 40010 is protocol address 9.
        /// </summary>
        protected int m_nOffset = 0;
        /// <summary>
        /// In milliseconds: the serial read and write timeout and the TCP receive timeout. Connect
        /// waits twice this long and EndCom waits three times this long for the worker.
        /// </summary>
        protected int m_nTimeout = 1000;
        /// <summary>
        /// Guards the queue, the in-flight request, the value maps, the asked sets and the slave
        /// table, and is also the monitor RunMaster waits on.
        /// </summary>
        protected object m_lock = new object();
        /// <summary>
        /// First in, first out: RunMaster always takes index 0.
        /// </summary>
        List<Request> m_arRequests = new List<Request>();
        /// <summary>
        /// Set while RunMaster exchanges a request outside the lock, so IsWriting still counts a
        /// write that has left the queue.
        /// </summary>
        Request m_requestInFlight = null;
        /// <summary>
        /// Holding register values from master reads, keyed by register number, not protocol
        /// address.
        /// </summary>
        Dictionary<int, short> m_mapRegisterValue = new Dictionary<int, short>();
        /// <summary>
        /// Values a master wrote to us in slave mode, keyed by register number after the offset is
        /// added back.
        /// </summary>
        Dictionary<int, short> m_mapRegisterValueFromMaster = new Dictionary<int, short>();
        Dictionary<int, short> m_mapInputValue = new Dictionary<int, short>();
        /// <summary>
        /// Registers callers have asked for, kept sorted so TreatGroupRegValRequestedBeforeRead can
        /// take ranges of them with GetViewBetween.
        /// </summary>
        SortedSet<int> m_setRegisterAsked = new SortedSet<int>();
        SortedSet<int> m_setInputAsked = new SortedSet<int>();
        /// <summary>
        /// Start of the last block chosen; -1 means none yet, so the next choice begins at the
        /// lowest asked register.
        /// </summary>
        int m_nLastBlockStart = -1;
        int m_nLastInputBlockStart = -1;
        /// <summary>
        /// Served word by word to the master's function 3 reads; empty means every word read is 0.
        /// </summary>
        ushort[] m_arTableSlave = new ushort[0];
        /// <summary>
        /// Keyed by register, so a second staged write to the same register replaces the first
        /// until the master fetches them.
        /// </summary>
        Dictionary<ushort, ushort> m_mapStagedWrites = new Dictionary<ushort, ushort>();
        /// <summary>
        /// Null makes Start run the master loop; otherwise the slave loop answers frames addressed
        /// to these ids.
        /// </summary>
        ushort[] m_arIds = null;

        Thread m_thread = null;
        /// <summary>
        /// Volatile because the worker loops read it without the lock to learn that EndCom has run.
        /// </summary>
        volatile bool m_bOpen = false;
        TcpClient m_tcpClient = null;
        string m_sHost = "";
        int m_nPort = 0;
        /// <summary>
        /// Raised before each TCP request and wraps from 65535 to 0.
        /// </summary>
        ushort m_nTransaction = 0;
        SerialPort m_serialPort = null;
        /// <summary>
        /// RunDiscover loops only while this still holds its own socket, so replacing or clearing
        /// it ends an older discovery thread.
        /// </summary>
        UdpClient m_udpDiscover = null;

        public static Modbus CreateModbus(ModbusType modbusType)
        {
            // Sets only the type; nothing is opened until Initialize.
            Modbus modbus = new Modbus();
            modbus.m_modbusType = modbusType;
            return modbus;
        }

        public void SetOffsetAddress(int nOffset)
        {
            // Applies from the next exchange on; already queued requests keep their register
            // numbers and are converted when sent.
            m_nOffset = nOffset;
        }

        /// <summary>
        /// Modbus TCP master. Returns 1 when connected.
        /// </summary>
        public int Initialize(string sHost, int nPort)
        {
            // Closes any earlier link and worker first, so one instance drives a single link.
            EndCom();
            m_sHost = sHost;
            m_nPort = nPort;
            // Connect has already reported the failure; no worker is started and nothing queued
            // will be sent.
            if (!Connect())
                return -1;
            Start();
            return 1;
        }

        /// <summary>
        /// Serial RTU, 8 data bits. arIds null makes a master, else a slave answering those ids.
        /// Returns 1 when the port is open.
        /// </summary>
        public int Initialize(string sPort, int nBaudrate, string sParity, string sStopBits, ushort[] arIds)
        {
            EndCom();
            try
            {
                // Any text other than "2" or "1.5", empty or null included, gives one stop bit.
                StopBits stopBits = sStopBits == "2" ? StopBits.Two : (sStopBits == "1.5" ? StopBits.OnePointFive : StopBits.One);
                // Parity is parsed by enum name ignoring case, so "even" gives Parity.Even; an
                // unknown name throws and ends in the catch below.
                m_serialPort = new SerialPort(sPort, nBaudrate, (Parity)Enum.Parse(typeof(Parity), sParity, true), 8, stopBits);
                // These timeouts make blocked reads in ExchangeRtu and ReadFrameFromMaster throw
                // instead of waiting forever, which lets the loops recheck m_bOpen.
                m_serialPort.ReadTimeout = m_nTimeout;
                m_serialPort.WriteTimeout = m_nTimeout;
                m_serialPort.Open();
            }
            catch (Exception e)
            {
                m_serialPort = null;
                m_modbusEventHandler.OnComException(-4, string.Format("Port {0}: {1}", sPort, e.Message));
                return -1;
            }
            // Must be set before Start, which picks the master or slave loop from it.
            m_arIds = arIds;
            Start();
            return 1;
        }

        public void EndCom()
        {
            // Cleared first so the worker loops stop at their next check; the join is skipped when
            // EndCom runs on the worker itself, which could not finish while it waits on itself.
            m_bOpen = false;
            if (m_thread != null && m_thread != Thread.CurrentThread)
                m_thread.Join(3 * m_nTimeout);
            m_thread = null;
            lock (m_lock)
            {
                // Requests still queued are dropped and never sent.
                m_arRequests.Clear();
                m_requestInFlight = null;
            }
            // Closing the client or port also ends a read the worker may still be blocked in;
            // RunMaster raises no event for errors once m_bOpen is false.
            if (m_tcpClient != null)
                m_tcpClient.Close();
            m_tcpClient = null;
            if (m_serialPort != null)
                m_serialPort.Close();
            m_serialPort = null;
            // Also stops any running discovery.
            Discover(false);
        }

        void Start()
        {
            m_bOpen = true;
            // A background thread, so an open link does not keep the process alive.
            m_thread = new Thread(m_arIds == null ? (ThreadStart)RunMaster : RunSlave);
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        bool Connect()
        {
            // Waits up to twice the timeout for the asynchronous connect and stores the client
            // only when it succeeded; every failure is reported and returns false.
            try
            {
                TcpClient tcpClient = new TcpClient();
                IAsyncResult result = tcpClient.BeginConnect(m_sHost, m_nPort, null, null);
                // Connected is tested too, because the wait also ends when the connection is
                // refused.
                if (!result.AsyncWaitHandle.WaitOne(2 * m_nTimeout) || !tcpClient.Connected)
                {
                    tcpClient.Close();
                    m_modbusEventHandler.OnComException(-4, string.Format("No answer from {0}:{1}", m_sHost, m_nPort));
                    return false;
                }
                tcpClient.EndConnect(result);
                // NoDelay sends each small frame at once instead of holding it back.
                tcpClient.NoDelay = true;
                // A read that gets nothing within the timeout throws an IOException, which
                // ExchangeTcp sorts into timeout or link error.
                tcpClient.ReceiveTimeout = m_nTimeout;
                m_tcpClient = tcpClient;
                return true;
            }
            catch (Exception e)
            {
                m_modbusEventHandler.OnComException(-4, string.Format("{0}:{1}: {2}", m_sHost, m_nPort, e.Message));
                return false;
            }
        }

        #region Queue
        public void ReadReg(ushort nAddress, ushort nStartRegister, short nQRegister)
        {
            // A count of 0 or less queues nothing.
            if (nQRegister <= 0)
                return;
            Enqueue(new Request { m_nFunction = 3, m_nAddress = nAddress, m_nRegister = nStartRegister, m_nCount = nQRegister });
        }

        public void WriteReg(ushort nAddress, ushort nRegister, short nValue)
        {
            // Writes always join the queue, so two writes to one register go out in the order they
            // were made.
            Enqueue(new Request { m_nFunction = 6, m_nAddress = nAddress, m_nRegister = nRegister, m_nCount = 1, m_nValue = nValue });
        }

        void Enqueue(Request request)
        {
            lock (m_lock)
            {
                // The same read waiting already is enough
                if (request.m_nFunction != 6 && m_arRequests.Any(r => r.m_nFunction == request.m_nFunction && r.m_nRegister == request.m_nRegister && r.m_nCount == request.m_nCount))
                    return;
                m_arRequests.Add(request);
                // Wakes RunMaster if it is waiting for work.
                Monitor.PulseAll(m_lock);
            }
        }

        /// <summary>
        /// 1 while the link is open and the queue has room.
        /// </summary>
        public int CanSend()
        {
            lock (m_lock)
            {
                return m_bOpen && m_arRequests.Count < MAX_QUEUE ? 1 : 0;
            }
        }

        public bool IsWriting()
        {
            lock (m_lock)
            {
                // True while any write is waiting in the queue or is being exchanged right now.
                return (m_requestInFlight != null && m_requestInFlight.m_nFunction == 6) || m_arRequests.Any(r => r.m_nFunction == 6);
            }
        }

        public void WriteTimeout(ushort nAddress, ushort nRegister)
        {
            lock (m_lock)
            {
                // Removes queued writes to that register for every slave id; a write already in
                // flight still completes.
                m_arRequests.RemoveAll(r => r.m_nFunction == 6 && r.m_nRegister == nRegister);
            }
            m_modbusEventHandler.OnComException(0, string.Format("Write timeout register {0}", nRegister));
        }
        #endregion

        #region Received values
        public bool GetRegisterValueReceived(ushort nAddress, ushort nRegister, ref short nValue, bool bFromMaster, bool bCheckWriting)
        {
            // Marks the register as asked even when no value is returned, so later blocks chosen
            // by TreatGroupRegValRequestedBeforeRead include it. With bCheckWriting a queued write
            // to it hides the old value; nValue is unchanged whenever false is returned.
            lock (m_lock)
            {
                m_setRegisterAsked.Add(nRegister);
                if (bCheckWriting && m_arRequests.Any(r => r.m_nFunction == 6 && r.m_nRegister == nRegister))
                    return false;
                // bFromMaster reads values a master wrote to us instead of values read from a
                // slave.
                Dictionary<int, short> mapValue = bFromMaster ? m_mapRegisterValueFromMaster : m_mapRegisterValue;
                if (!mapValue.ContainsKey(nRegister))
                    return false;
                nValue = mapValue[nRegister];
                return true;
            }
        }

        /// <summary>
        /// Returns the last stored value, which may come from an earlier read; the value of the
        /// read queued here arrives later. Enqueue drops duplicate reads, so repeated calls keep
        /// one read waiting, not many.
        /// </summary>
        public bool GetInputValueReceived(ushort nAddress, ushort nRegister, ref short nValue, bool bFromMaster)
        {
            lock (m_lock)
            {
                m_setInputAsked.Add(nRegister);
            }
            // Input registers are read again on every call, so their values keep refreshing
            Enqueue(new Request { m_nFunction = 4, m_nAddress = nAddress, m_nRegister = nRegister, m_nCount = 1 });
            lock (m_lock)
            {
                if (!m_mapInputValue.ContainsKey(nRegister))
                    return false;
                nValue = m_mapInputValue[nRegister];
                return true;
            }
        }

        public void RemoveRegisterValueReceived(ushort nAddress, ushort nRegister)
        {
            lock (m_lock)
            {
                // Both maps lose the value, so the next Get returns false until new data arrives;
                // the register stays in the asked set.
                m_mapRegisterValue.Remove(nRegister);
                m_mapRegisterValueFromMaster.Remove(nRegister);
            }
        }

        public void ResetReceivedValues()
        {
            lock (m_lock)
            {
                m_mapRegisterValue.Clear();
                m_mapRegisterValueFromMaster.Clear();
                m_mapInputValue.Clear();
                // Forgetting the asked sets and block starts restarts the block rotation, and the
                // empty slave table makes the master read zeros until BuildTableSlave runs again.
                m_setRegisterAsked.Clear();
                m_setInputAsked.Clear();
                m_nLastBlockStart = -1;
                m_nLastInputBlockStart = -1;
                m_arTableSlave = new ushort[0];
                m_mapStagedWrites.Clear();
            }
        }

        /// <summary>
        /// A count above 0 is kept. With 0 the next block of asked registers is chosen: from
        /// REGISTER_PRIOR when it is asked and not received, else from the asked register after the
        /// previous block, round the asked set. The block covers the asked registers within
        /// MAX_BLOCK of its start.
        /// </summary>
        public void TreatGroupRegValRequestedBeforeRead(ushort nAddress, bool bInput, ref ushort nStartRegister, ref short nQRegister)
        {
            // A caller's own start and count above 0 are kept as they are.
            if (nQRegister > 0)
                return;
            lock (m_lock)
            {
                SortedSet<int> setAsked = bInput ? m_setInputAsked : m_setRegisterAsked;
                // In slave mode, whether REGISTER_PRIOR was received is judged by the values the
                // master wrote.
                Dictionary<int, short> mapValue = bInput ? m_mapInputValue : (m_arIds == null ? m_mapRegisterValue : m_mapRegisterValueFromMaster);
                // With nothing asked, start and count stay as given, so the count stays 0 or
                // below.
                if (setAsked.Count == 0)
                    return;
                int nLastStart = bInput ? m_nLastInputBlockStart : m_nLastBlockStart;
                int nStart;
                // A block started here still sets the last start, so the rotation goes on after
                // this block.
                if (setAsked.Contains(REGISTER_PRIOR) && !mapValue.ContainsKey(REGISTER_PRIOR))
                    nStart = REGISTER_PRIOR;
                else
                {
                    // The view always holds nLastStart, taken from this set, which only grows
                    // until a reset. Asked {10, 11, 200, 205, 400}: after start 10 the previous
                    // block ends at 11 and the next starts at 200; after 200 it starts at 400;
                    // after 400 nothing is left above, so it goes round to 10.
                    int nAfter = nLastStart < 0 ? -1 : setAsked.GetViewBetween(nLastStart, nLastStart + MAX_BLOCK - 1).Max;
                    SortedSet<int> setNext = setAsked.GetViewBetween(nAfter + 1, int.MaxValue);
                    nStart = setNext.Count > 0 ? setNext.Min : setAsked.Min;
                }
                // The block runs from nStart to the highest asked register within MAX_BLOCK of it,
                // unasked registers between included: from 200 with 205 asked, it reads 200 to
                // 205, count 6.
                int nEnd = setAsked.GetViewBetween(nStart, nStart + MAX_BLOCK - 1).Max;
                if (bInput)
                    m_nLastInputBlockStart = nStart;
                else
                    m_nLastBlockStart = nStart;
                nStartRegister = (ushort)nStart;
                // At most MAX_BLOCK, because nEnd is never above nStart + MAX_BLOCK - 1.
                nQRegister = (short)(nEnd - nStart + 1);
            }
        }

        /// <summary>
        /// Slave mode: the table the master reads from us with function 3 at protocol address 0.
        /// [0] first register wanted, [1] how many, [2] N staged writes, then N pairs (register,
        /// value). Staged writes the master has not fetched yet stay in the new table.
        /// </summary>
        public void BuildTableSlave(ushort nAddress, ushort nStartRegister, short nQRegister, List<ushort> arRegsNum, List<ushort> arRegsVal)
        {
            // New writes merge into the staged ones. Start 40010, count 5 and one staged write of
            // 7 to 40100 give the table [40010, 5, 1, 40100, 7]; a negative count is stored as 0.
            lock (m_lock)
            {
                for (int nIndex = 0; nIndex < arRegsNum.Count; nIndex++)
                    m_mapStagedWrites[arRegsNum[nIndex]] = arRegsVal[nIndex];
                List<ushort> arTable = new List<ushort> { nStartRegister, (ushort)Math.Max((short)0, nQRegister), (ushort)m_mapStagedWrites.Count };
                foreach (KeyValuePair<ushort, ushort> kvp in m_mapStagedWrites)
                {
                    arTable.Add(kvp.Key);
                    arTable.Add(kvp.Value);
                }
                m_arTableSlave = arTable.ToArray();
            }
        }
        #endregion

        #region Master
        void RunMaster()
        {
            // Takes the oldest request under the lock and exchanges it outside, so callers can
            // queue while a frame is on the wire.
            while (m_bOpen)
            {
                Request request = null;
                lock (m_lock)
                {
                    // The wait ends after 50 ms without a pulse, so m_bOpen is rechecked at least
                    // that often.
                    if (m_arRequests.Count == 0)
                        Monitor.Wait(m_lock, 50);
                    // m_bOpen is tested again after the wait so nothing is taken once EndCom has
                    // started.
                    if (m_arRequests.Count > 0 && m_bOpen)
                    {
                        request = m_arRequests[0];
                        m_arRequests.RemoveAt(0);
                        m_requestInFlight = request;
                    }
                }
                if (request == null)
                    continue;
                try
                {
                    Exchange(request);
                }
                catch (Exception e)
                {
                    // Errors caused by closing the link are not reported.
                    if (m_bOpen)
                        m_modbusEventHandler.OnComException(-4, e.Message);
                }
                lock (m_lock)
                {
                    m_requestInFlight = null;
                }
            }
        }

        void Exchange(Request request)
        {
            // The PDU is function, protocol address high and low, then the value for function 6 or
            // the count for a read: reading 2 registers from 40010 with offset 40001 gives 03 00
            // 09 00 02.
            int nProtocolAddress = request.m_nRegister - m_nOffset;
            byte[] arPdu = new byte[] { request.m_nFunction, (byte)(nProtocolAddress >> 8), (byte)nProtocolAddress,
                (byte)((request.m_nFunction == 6 ? request.m_nValue : request.m_nCount) >> 8), (byte)(request.m_nFunction == 6 ? request.m_nValue : request.m_nCount) };
            // Each transport returns the answer PDU without its header, slave id or CRC, or null
            // after it has reported the failure itself.
            byte[] arAnswer = m_modbusType == ModbusType.TCPIP ? ExchangeTcp(request, arPdu) : ExchangeRtu(request, arPdu);
            if (arAnswer == null)
                return;

            // arAnswer is the PDU of the answer: function code first
            if ((arAnswer[0] & 0x80) != 0)
            {
                // With the top bit set, the second byte is the slave's exception code.
                m_modbusEventHandler.OnComException(-3, string.Format("Exception reply {0} to function {1} register {2}", arAnswer.Length > 1 ? arAnswer[1] : 0, request.m_nFunction, request.m_nRegister));
                return;
            }
            // A write answer is checked only for its function code; a read answer must give a byte
            // count of twice the requested count and hold that many bytes.
            if (arAnswer[0] != request.m_nFunction || (request.m_nFunction != 6 && (arAnswer.Length < 2 || arAnswer[1] != 2 * request.m_nCount || arAnswer.Length < 2 + 2 * request.m_nCount)))
            {
                m_modbusEventHandler.OnComException(-5, string.Format("Bad answer to function {0} register {1}", request.m_nFunction, request.m_nRegister));
                return;
            }
            m_modbusEventHandler.OnComException(1, string.Format("Function {0} register {1} ok", request.m_nFunction, request.m_nRegister));
            if (request.m_nFunction == 6)
            {
                // A write does not update m_mapRegisterValue; the new value shows there only after
                // a later read.
                m_modbusEventHandler.OnComWriteDone(request.m_nAddress, request.m_nRegister);
                return;
            }
            Dictionary<int, int> mapRegValRec = new Dictionary<int, int>();
            lock (m_lock)
            {
                for (int nIndex = 0; nIndex < request.m_nCount; nIndex++)
                {
                    // Each register is two bytes, high first, read as signed: FF FE gives -2.
                    short nValue = (short)((arAnswer[2 + 2 * nIndex] << 8) + arAnswer[3 + 2 * nIndex]);
                    int nRegister = request.m_nRegister + nIndex;
                    if (request.m_nFunction == 4)
                        m_mapInputValue[nRegister] = nValue;
                    else
                        m_mapRegisterValue[nRegister] = nValue;
                    mapRegValRec[nRegister] = nValue;
                }
            }
            // Raised outside the lock, so other threads are not held up while handlers run.
            m_modbusEventHandler.OnComDataRx(mapRegValRec);
        }

        byte[] ExchangeTcp(Request request, byte[] arPdu)
        {
            // A link dropped after an earlier error is reconnected here; when that fails the
            // request is lost.
            if (m_tcpClient == null && !Connect())
                return null;
            m_nTransaction++;
            // Seven header bytes: transaction id, protocol id left at 0, length, unit id. The
            // length counts the unit id and the PDU, so a 5-byte PDU gives length 6 and a 12-byte
            // frame.
            byte[] arFrame = new byte[7 + arPdu.Length];
            arFrame[0] = (byte)(m_nTransaction >> 8);
            arFrame[1] = (byte)m_nTransaction;
            arFrame[4] = (byte)((arPdu.Length + 1) >> 8);
            arFrame[5] = (byte)(arPdu.Length + 1);
            arFrame[6] = (byte)request.m_nAddress;
            Array.Copy(arPdu, 0, arFrame, 7, arPdu.Length);
            try
            {
                NetworkStream stream = m_tcpClient.GetStream();
                m_modbusEventHandler.OnComLog("TX " + ToHex(arFrame, arFrame.Length));
                stream.Write(arFrame, 0, arFrame.Length);
                while (true)
                {
                    byte[] arHeader = ReadStream(stream, 7);
                    // The header length includes the unit id already read, hence minus 1.
                    byte[] arAnswer = ReadStream(stream, ((arHeader[4] << 8) + arHeader[5]) - 1);
                    m_modbusEventHandler.OnComLog("RX " + ToHex(arHeader, 7) + " " + ToHex(arAnswer, arAnswer.Length));
                    // An answer to an earlier, timed out request is passed over
                    if (arHeader[0] == arFrame[0] && arHeader[1] == arFrame[1])
                        return arAnswer;
                }
            }
            catch (IOException e)
            {
                // Mono reports a receive timeout as WouldBlock
                SocketException socketException = e.InnerException as SocketException;
                bool bTimeout = socketException != null && (socketException.SocketErrorCode == SocketError.TimedOut || socketException.SocketErrorCode == SocketError.WouldBlock);
                // A timeout keeps the connection; any other I/O error closes it so the next
                // request reconnects through Connect.
                if (!bTimeout)
                {
                    m_tcpClient.Close();
                    m_tcpClient = null;
                }
                m_modbusEventHandler.OnComException(bTimeout ? -1 : -4, string.Format("{0} register {1}: {2}", bTimeout ? "Timeout" : "Link error", request.m_nRegister, e.Message));
                return null;
            }
        }

        static byte[] ReadStream(Stream stream, int nLength)
        {
            // Read may return fewer bytes than asked, so it loops until the array is full; a
            // length below 0 gives an empty array.
            byte[] arBytes = new byte[Math.Max(0, nLength)];
            int nRead = 0;
            while (nRead < arBytes.Length)
            {
                int n = stream.Read(arBytes, nRead, arBytes.Length - nRead);
                // A read of 0 bytes means the other side closed the connection.
                if (n <= 0)
                    throw new IOException("Connection closed");
                nRead += n;
            }
            return arBytes;
        }

        byte[] ExchangeRtu(Request request, byte[] arPdu)
        {
            // An RTU frame is slave id, PDU and CRC.
            byte[] arFrame = AddCrc(new byte[] { (byte)request.m_nAddress }.Concat(arPdu).ToArray());
            // Drops leftover bytes, such as a late answer to an earlier request, so they are not
            // read as this answer.
            m_serialPort.DiscardInBuffer();
            m_modbusEventHandler.OnComLog("TX " + ToHex(arFrame, arFrame.Length));
            m_serialPort.Write(arFrame, 0, arFrame.Length);
            List<byte> arAnswer = new List<byte>();
            try
            {
                arAnswer.AddRange(ReadStream(m_serialPort.BaseStream, 2));
                // The bytes still to come follow from the function byte: an exception reply has
                // its code and CRC (3), a function 6 echo has address, value and CRC (6), and a
                // read has a byte count then that many bytes plus CRC; 2 registers give count 4,
                // so 6 more and 9 bytes in all.
                int nRest = (arAnswer[1] & 0x80) != 0 ? 3 : (arAnswer[1] == 6 ? 6 : -1);
                if (nRest < 0)
                {
                    arAnswer.AddRange(ReadStream(m_serialPort.BaseStream, 1));
                    nRest = arAnswer[2] + 2;
                }
                arAnswer.AddRange(ReadStream(m_serialPort.BaseStream, nRest));
            }
            catch (Exception e) when (e is TimeoutException || e is IOException)
            {
                m_modbusEventHandler.OnComException(-1, string.Format("Timeout register {0}", request.m_nRegister));
                return null;
            }
            m_modbusEventHandler.OnComLog("RX " + ToHex(arAnswer.ToArray(), arAnswer.Count));
            if (!CheckCrc(arAnswer.ToArray()))
            {
                m_modbusEventHandler.OnComException(-2, string.Format("CRC error register {0}", request.m_nRegister));
                return null;
            }
            // Checked after the CRC, so a corrupted id is reported as a CRC error.
            if (arAnswer[0] != request.m_nAddress)
            {
                m_modbusEventHandler.OnComException(-5, string.Format("Answer from slave {0} instead of {1}", arAnswer[0], request.m_nAddress));
                return null;
            }
            // Drops the slave id in front and the two CRC bytes at the end.
            return arAnswer.Skip(1).Take(arAnswer.Count - 3).ToArray();
        }
        #endregion

        #region Slave
        void RunSlave()
        {
            // Reads and answers one frame per turn; the port's read timeout makes a quiet line
            // throw now and then, so m_bOpen is rechecked.
            while (m_bOpen)
            {
                byte[] arFrame;
                try
                {
                    arFrame = ReadFrameFromMaster();
                }
                catch (Exception)
                {
                    // Nothing came, or the frame stopped short: wait for the next one
                    continue;
                }
                if (arFrame == null)
                    continue;
                m_modbusEventHandler.OnComLog("RX " + ToHex(arFrame, arFrame.Length));
                // Read before the CRC check so a bad function 0x10 frame gets its own report.
                byte nFunction = arFrame[1];
                if (!CheckCrc(arFrame))
                {
                    m_modbusEventHandler.OnComException(nFunction == 0x10 ? -5 : -2, nFunction == 0x10 ? "Master 0x10 error" : "CRC error");
                    // Emptying the input drops the rest of a broken frame so the next read starts
                    // on a new one.
                    m_serialPort.DiscardInBuffer();
                    continue;
                }
                // Frames for other slave ids get no answer at all.
                if (!m_arIds.Contains(arFrame[0]))
                    continue;
                byte[] arAnswer = AnswerMaster(arFrame);
                if (arAnswer == null)
                    continue;
                arAnswer = AddCrc(arAnswer);
                m_modbusEventHandler.OnComLog("TX " + ToHex(arAnswer, arAnswer.Length));
                m_serialPort.Write(arAnswer, 0, arAnswer.Length);
            }
        }

        /// <summary>
        /// One frame from the master, its length told by its function code. Null for a function
        /// we do not know, after the line is emptied.
        /// </summary>
        byte[] ReadFrameFromMaster()
        {
            // Functions 3, 4 and 6 have a fixed 8-byte frame: id, function, four data bytes and
            // CRC.
            Stream stream = m_serialPort.BaseStream;
            List<byte> arFrame = new List<byte>(ReadStream(stream, 2));
            if (arFrame[1] == 3 || arFrame[1] == 4 || arFrame[1] == 6)
                arFrame.AddRange(ReadStream(stream, 6));
            else if (arFrame[1] == 0x10)
            {
                // For 0x10, byte 6 is the byte count, followed by that many data bytes and the
                // CRC; writing 2 registers gives count 4 and a 13-byte frame.
                arFrame.AddRange(ReadStream(stream, 5));
                arFrame.AddRange(ReadStream(stream, arFrame[6] + 2));
            }
            else
            {
                // Waits for the rest of an unknown frame to arrive, then throws it away.
                Thread.Sleep(20);
                m_serialPort.DiscardInBuffer();
                return null;
            }
            return arFrame.ToArray();
        }

        /// <summary>
        /// The answer to one good frame of the master, without its CRC.
        /// </summary>
        byte[] AnswerMaster(byte[] arFrame)
        {
            // Function 3 with 1 to 125 registers is served from the slave table, with the protocol
            // address used directly as index and words past its end read as 0. Function 4, and
            // function 3 with another count, fall through to the exception reply at the end.
            byte nFunction = arFrame[1];
            int nProtocolAddress = (arFrame[2] << 8) + arFrame[3];
            int nCount = (arFrame[4] << 8) + arFrame[5];
            if (nFunction == 3 && nCount >= 1 && nCount <= 125)
            {
                List<byte> arAnswer = new List<byte> { arFrame[0], 3, (byte)(2 * nCount) };
                lock (m_lock)
                {
                    for (int nIndex = nProtocolAddress; nIndex < nProtocolAddress + nCount; nIndex++)
                    {
                        ushort nValue = nIndex < m_arTableSlave.Length ? m_arTableSlave[nIndex] : (ushort)0;
                        arAnswer.Add((byte)(nValue >> 8));
                        arAnswer.Add((byte)nValue);
                    }
                    // The staged writes are handed over once
                    if (nProtocolAddress <= 2 && nProtocolAddress + nCount > 2 && m_arTableSlave.Length > 2)
                    {
                        // When the read covers word 2 and staged writes were in the table, the
                        // table is cut to its first three words with the count set to 0: [40010,
                        // 5, 1, 40100, 7] read from 0 to 4 becomes [40010, 5, 0], so each staged
                        // write is handed over once.
                        m_arTableSlave = m_arTableSlave.Take(3).Select((n, i) => i == 2 ? (ushort)0 : n).ToArray();
                        m_mapStagedWrites.Clear();
                    }
                }
                m_modbusEventHandler.OnComException(1, "Table read by master");
                return arAnswer.ToArray();
            }
            if (nFunction == 6 || nFunction == 0x10)
            {
                Dictionary<int, int> mapRegValRec = new Dictionary<int, int>();
                // Adding the offset turns the protocol address back into a register number; for
                // function 6 the count field holds the value, so address 9, value 100 and offset
                // 40001 give register 40010 = 100.
                if (nFunction == 6)
                    mapRegValRec[nProtocolAddress + m_nOffset] = (short)nCount;
                else if (arFrame[6] != 2 * nCount || nCount < 1)
                {
                    m_modbusEventHandler.OnComException(-5, "Master 0x10 error");
                    // Exception reply to function 0x10 with code 3, sent when the byte count does
                    // not match the register count.
                    return new byte[] { arFrame[0], 0x90, 3 };
                }
                else
                {
                    for (int nIndex = 0; nIndex < nCount; nIndex++)
                        mapRegValRec[nProtocolAddress + m_nOffset + nIndex] = (short)((arFrame[7 + 2 * nIndex] << 8) + arFrame[8 + 2 * nIndex]);
                }
                lock (m_lock)
                {
                    // Stored so GetRegisterValueReceived with bFromMaster finds them.
                    foreach (KeyValuePair<int, int> kvp in mapRegValRec)
                        m_mapRegisterValueFromMaster[kvp.Key] = (short)kvp.Value;
                }
                m_modbusEventHandler.OnComException(1, string.Format("Master wrote {0} register(s) from {1}", mapRegValRec.Count, nProtocolAddress + m_nOffset));
                m_modbusEventHandler.OnComWriteMultiFromMaster(arFrame[0], mapRegValRec);
                m_modbusEventHandler.OnComDataRx(mapRegValRec);
                // The reply echoes id, function, address and value or count.
                return arFrame.Take(6).ToArray();
            }
            // Any other function gets an exception reply with code 1 and the top bit set on the
            // function.
            return new byte[] { arFrame[0], (byte)(nFunction | 0x80), 1 };
        }
        #endregion

        #region Discover
        /// <summary>
        /// true sends a discovery request now and then and raises a DiscoveredEvent for each
        /// answer; false stops.
        /// </summary>
        public void Discover(bool bStart)
        {
            // Always closes the current socket first, which ends its thread's loop; starting opens
            // a new socket on a free port.
            if (m_udpDiscover != null)
            {
                m_udpDiscover.Close();
                m_udpDiscover = null;
            }
            if (!bStart)
                return;
            string sAddress = Environment.GetEnvironmentVariable("MODBUS_DISCOVER_ADDRESS");
            // A value in MODBUS_DISCOVER_ADDRESS that is not an IP address makes Parse throw to
            // the caller.
            IPEndPoint endPoint = new IPEndPoint(string.IsNullOrEmpty(sAddress) ? IPAddress.Broadcast : IPAddress.Parse(sAddress), DISCOVER_PORT);
            UdpClient udpClient = new UdpClient(0);
            udpClient.EnableBroadcast = true;
            m_udpDiscover = udpClient;
            // The thread is given its own socket and endpoint, so a later Discover call cannot
            // swap them under it.
            Thread threadDiscover = new Thread(() => RunDiscover(udpClient, endPoint));
            threadDiscover.IsBackground = true;
            threadDiscover.Start();
        }

        void RunDiscover(UdpClient udpClient, IPEndPoint endPoint)
        {
            byte[] arRequest = Encoding.ASCII.GetBytes(DISCOVER_REQUEST);
            // Receive gives up after 500 ms, so the loop keeps rechecking whether discovery was
            // stopped.
            udpClient.Client.ReceiveTimeout = 500;
            try
            {
                // Each round sends one request and listens for about 500 ms; a board that answers
                // every round raises an event every round.
                while (m_udpDiscover == udpClient)
                {
                    udpClient.Send(arRequest, arRequest.Length, endPoint);
                    DateTime timeSent = DateTime.Now;
                    while (m_udpDiscover == udpClient && (DateTime.Now - timeSent).TotalMilliseconds < 500)
                    {
                        IPEndPoint endPointFrom = new IPEndPoint(IPAddress.Any, 0);
                        byte[] arAnswer;
                        try
                        {
                            arAnswer = udpClient.Receive(ref endPointFrom);
                        }
                        catch (SocketException)
                        {
                            // A receive timeout comes here and listening goes on until the round
                            // ends.
                            continue;
                        }
                        string[] arFields = Encoding.ASCII.GetString(arAnswer).Split(';');
                        // Only answers with exactly five fields beginning with DISCOVER_ANSWER
                        // count; each field is passed as a one-element ArrayList.
                        if (arFields.Length != 5 || arFields[0] != DISCOVER_ANSWER)
                            continue;
                        m_modbusEventHandler.OnDiscovered(new DiscoveredEventArgs
                        {
                            Type = new ArrayList { arFields[1] },
                            MacAddress = new ArrayList { arFields[2] },
                            IPAdddress = new ArrayList { arFields[3] },
                            ControlBoard = new ArrayList { arFields[4] }
                        });
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }
        #endregion

        #region Frames
        public static ushort Crc16(byte[] arBytes, int nLength)
        {
            // Modbus RTU CRC-16: starts at 0xFFFF and shifts each of the first nLength bytes
            // through the reflected polynomial 0xA001.
            ushort nCrc = 0xFFFF;
            for (int nIndex = 0; nIndex < nLength; nIndex++)
            {
                nCrc ^= arBytes[nIndex];
                for (int nBit = 0; nBit < 8; nBit++)
                    nCrc = (nCrc & 1) != 0 ? (ushort)((nCrc >> 1) ^ 0xA001) : (ushort)(nCrc >> 1);
            }
            return nCrc;
        }

        static byte[] AddCrc(byte[] arBytes)
        {
            ushort nCrc = Crc16(arBytes, arBytes.Length);
            // Appended low byte first, the order RTU frames carry it.
            return arBytes.Concat(new byte[] { (byte)nCrc, (byte)(nCrc >> 8) }).ToArray();
        }

        static bool CheckCrc(byte[] arFrame)
        {
            // The CRC is recomputed over all but the last two bytes and compared with them, low
            // byte first.
            ushort nCrc = Crc16(arFrame, arFrame.Length - 2);
            return arFrame[arFrame.Length - 2] == (byte)nCrc && arFrame[arFrame.Length - 1] == (byte)(nCrc >> 8);
        }

        static string ToHex(byte[] arBytes, int nLength)
        {
            // Bytes { 0x01, 0x03 } give "01 03".
            return BitConverter.ToString(arBytes, 0, nLength).Replace('-', ' ');
        }
        #endregion
    }
}

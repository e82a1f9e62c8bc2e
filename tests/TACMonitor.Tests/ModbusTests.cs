/*
 * Tests the Modbus link on its own and through DataTAC, against the board program over TCP/IP and
 * over a serial pair in both master and slave roles. Host joins DataTAC to the link's events the
 * same way the form does and drives it one tick at a time. The other tests call Modbus directly
 * and check several things: register offsets, block grouping, retries after a timeout, CRC and
 * byte-count errors, and what is reported when no link can open. Some slave tests play the board's
 * end of the serial pair byte by byte, and WithCrc supplies the frame checksums.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using DataTACLib;
using ModbusLib;
using Xunit;

namespace TACMonitor.Tests
{
    /// <summary>
    /// DataTAC on a link, joined to its events as Form1 joins them: the events are queued on the
    /// link's thread and handed over on each tick.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Public so the tests can reach DataTAC's links, registers and setters directly.
        /// </summary>
        public DataTAC Data = new DataTAC();
        /// <summary>
        /// This single lock object also guards the write-done and exchange lists, so all three
        /// handlers and Count serialize on it.
        /// </summary>
        readonly List<Dictionary<int, int>> m_arRead = new List<Dictionary<int, int>>();
        readonly List<ComWriteDoneEventArgs> m_arWriteDone = new List<ComWriteDoneEventArgs>();
        /// <summary>
        /// Exchanges is never cleared by Tick, so Count sees every exception event since the link
        /// started.
        /// </summary>
        public readonly List<ComExceptionEventArgs> Exchanges = new List<ComExceptionEventArgs>();

        /// <summary>
        /// The same string fills both Port and HostPort, so one constructor serves RTU, where it is
        /// a device path, and TCP/IP, where it is a port number. StartComCB must succeed before the
        /// handlers are attached.
        /// </summary>
        public Host(string sComType, string sPortOrHostPort, bool bMaster)
        {
            XmlDocument docConfig = new XmlDocument();
            docConfig.LoadXml(string.Format("<TACMonitor><Config ComType=\"{0}\" Port=\"{1}\" Baudrate=\"19200\" Parity=\"Even\" HostAddress=\"127.0.0.1\" HostPort=\"{1}\" Address=\"1\" /></TACMonitor>", sComType, sPortOrHostPort));
            Data.ParseConfig(docConfig);
            Assert.True(Data.StartComCB(bMaster));
            // These handlers run on the link's thread and only queue the event. DataTAC is touched
            // only from Tick on the test's thread.
            Data.m_modbus.m_modbusEventHandler.RaiseComDataRxEvent += (s, e) => { lock (m_arRead) m_arRead.Add(e.mapRegValRec); };
            Data.m_modbus.m_modbusEventHandler.RaiseComWriteDoneEvent += (s, e) => { lock (m_arRead) m_arWriteDone.Add(e); };
            Data.m_modbus.m_modbusEventHandler.RaiseComExceptionEvent += (s, e) => { lock (m_arRead) Exchanges.Add(e); };
        }

        /// <summary>
        /// One tick works in a fixed order. It takes the queued events out under the lock, then
        /// applies the reads and the write confirmations outside the lock, so the link thread is
        /// never blocked by DataTAC.
        /// </summary>
        public void Tick()
        {
            List<Dictionary<int, int>> arRead;
            List<ComWriteDoneEventArgs> arWriteDone;
            lock (m_arRead)
            {
                arRead = new List<Dictionary<int, int>>(m_arRead);
                arWriteDone = new List<ComWriteDoneEventArgs>(m_arWriteDone);
                m_arRead.Clear();
                m_arWriteDone.Clear();
            }
            // Reads are applied before write confirmations, and both are applied before new
            // requests, so the next decision sees the latest board values.
            arRead.ForEach(Data.ReadDoneEvent);
            arWriteDone.ForEach(Data.WriteDoneEvent);
            // While a register write is pending, no new read is asked for; the queued writes are
            // still sent on every tick.
            if (!Data.WritingRegister())
                Data.ReadRegistersAsynchronous();
            Data.WriteRegistersAsynchronous();
            // Once the general data has arrived, the factory-reset state is set to DONE on every
            // tick that follows.
            if (Data.HasValidGeneralDataFromBoardAsynchronous())
                Data.FactoryResetDone = DataTAC.FACTORY_RESET.DONE;
        }

        /// <summary>
        /// Counted under the lock because the link thread may be adding to Exchanges at the same
        /// time.
        /// </summary>
        public int Count(Func<ComExceptionEventArgs, bool> condition)
        {
            lock (m_arRead)
                return Exchanges.Count(condition);
        }

        public void Dispose()
        {
            Data.EndCom();
        }
    }

    public class ModbusTests
    {
        [Fact]
        public void MasterOverTcpReadsTheBoardAndConfirmsQueuedWrites()
        {
            using (Board board = new Board())
            using (Host host = new Host("TCP/IP", board.Port.ToString(), true))
            {
                double dSetpoint = 0;
                Assert.True(Board.Until(() => host.Data.HasValidGeneralDataFromBoardAsynchronous() && host.Data.GetHeatSP(ref dSetpoint) && host.Data.GetT8() == 18.7, 15, host.Tick));
                Assert.Equal(26000, host.Data.GetControlBoardCID());
                Assert.Equal("20190001", host.Data.m_zalleTo.GetSerialNumberFromRegisters());

                host.Data.SetHeatSP(23.5);
                Assert.True(board.WaitFor("write 40425 235"));
                Queue<ushort> qFailed = new Queue<ushort>();
                Assert.True(Board.Until(() => host.Data.GetHeatSP(ref dSetpoint) && dSetpoint == 23.5, 10, host.Tick));
                // Once the board has confirmed the write, there is no failed register left for the
                // timeout check to report.
                Assert.False(host.Data.CheckWriteModbusTimeout(ref qFailed));
            }
        }

        [Fact]
        public void AWriteTheBoardDoesNotAnswerIsRetriedThreeTimesThenReported()
        {
            using (Board board = new Board())
            using (Host host = new Host("TCP/IP", board.Port.ToString(), true))
            {
                Assert.True(Board.Until(() => host.Data.HasValidGeneralDataFromBoardAsynchronous(), 15, host.Tick));
                // The muted board stops answering, so every request to it times out from here on.
                board.Send("mute 1");
                Assert.True(board.WaitFor("mute 1"));
                host.Data.SetCoolSP(26);
                Queue<ushort> qFailed = new Queue<ushort>();
                int nChecks = 0;
                // The loop checks about every 2.1 s and gives up after six checks. The counter
                // rises only on a check that returns false, so four false checks followed by a
                // true one leave nChecks at 4.
                while (!host.Data.CheckWriteModbusTimeout(ref qFailed) && nChecks++ < 6)
                    Thread.Sleep(2100);
                Assert.Equal(4, nChecks);
                // Only the cool setpoint's register is handed back as failed.
                Assert.Equal(new ushort[] { host.Data.GetRegisterCoolSP() }, qFailed.ToArray());
                // At least four timeouts are expected: the first send and three resends of the
                // same write.
                Assert.True(host.Count(e => e.ErrorCode == -1) >= 4);
                // The failure itself is reported once, with a message that names the register.
                Assert.Equal(1, host.Count(e => e.Message == "Write timeout register " + host.Data.GetRegisterCoolSP()));
            }
        }

        [Fact]
        public void A32BitWriteResentAfterATimeoutKeepsItsHighWord()
        {
            using (Board board = new Board())
            using (Host host = new Host("TCP/IP", board.Port.ToString(), true))
            {
                // Muted before the first tick, so the 32-bit write below can never be answered on
                // its first tries.
                board.Send("mute 1");
                Assert.True(board.WaitFor("mute 1"));
                // 0x12345 splits into a low word of 0x2345, which is 9029, and a high word of 1.
                host.Data.SetRecTypeCB(0x12345);
                Assert.True(Board.Until(() => host.Count(e => e.ErrorCode == -1) >= 2));
                board.Send("mute 0");
                Assert.True(board.WaitFor("mute 0"));
                // After waiting past the timeout, the check resends the pending write to the
                // board, which is answering again.
                Thread.Sleep(2100);
                Queue<ushort> qFailed = new Queue<ushort>();
                host.Data.CheckWriteModbusTimeout(ref qFailed);
                // The resend has to carry both words: 9029 to 40600 and the high word 1 to 40601.
                Assert.True(board.WaitFor("write 40600 9029"));
                Assert.True(board.WaitFor("write 40601 1"));
            }
        }

        [Fact]
        public void GeneralDataIsReadAgainWhenTheLinkEndedWithAWriteWaiting()
        {
            using (Board board = new Board())
            using (Host host = new Host("TCP/IP", board.Port.ToString(), true))
            {
                // The identity block is in, the serial number not yet
                Assert.False(host.Data.HasValidGeneralDataFromBoardAsynchronous());
                short nValue = 0;
                // Register 40009 has arrived but the general data is still not valid. The link is
                // then ended mid-way through the identity reads.
                Assert.True(Board.Until(() => host.Data.m_modbus.GetRegisterValueReceived(1, 40009, ref nValue, false, false)));
                host.Data.EndCom();
                // These user changes queue writes while the link is down. A waiting write normally
                // holds back reads, as Tick shows.
                host.Data.UserAuto(1);
                host.Data.UserSpeed(3);
                Assert.True(host.Data.WritingRegister());
                Assert.False(host.Data.HasValidGeneralDataFromBoardAsynchronous());

                Assert.True(host.Data.StartComCB(true));
                // After the restart, the general data must still be read in full despite the
                // writes that are waiting.
                Assert.True(Board.Until(() => host.Data.HasValidGeneralDataFromBoardAsynchronous(), 15, host.Tick));
                Assert.Equal("20190001", host.Data.m_zalleTo.GetSerialNumberFromRegisters());
            }
        }

        /// <summary>
        /// Opens a bare TCP/IP master with an offset of 40001. Log messages and exceptions are
        /// collected under the arLog lock, and the test asserts that Initialize returns 1.
        /// </summary>
        static Modbus OpenTcp(Board board, List<string> arLog, List<ComExceptionEventArgs> arExchanges)
        {
            Modbus modbus = Modbus.CreateModbus(Modbus.ModbusType.TCP_IP);
            modbus.SetOffsetAddress(40001);
            modbus.m_modbusEventHandler.RaiseComLogEvent += (s, e) => { lock (arLog) arLog.Add(e.Message); };
            modbus.m_modbusEventHandler.RaiseComExceptionEvent += (s, e) => { lock (arLog) arExchanges.Add(e); };
            Assert.Equal(1, modbus.Initialize("127.0.0.1", board.Port));
            return modbus;
        }

        [Fact]
        public void RegistersAreSentLessTheOffsetAndFailuresAreReported()
        {
            List<string> arLog = new List<string>();
            List<ComExceptionEventArgs> arExchanges = new List<ComExceptionEventArgs>();
            using (Board board = new Board())
            {
                Modbus modbus = OpenTcp(board, arLog, arExchanges);
                short nValue = -2;
                // Before any read, the register is unknown: the call returns false and leaves
                // nValue as it was.
                Assert.False(modbus.GetRegisterValueReceived(1, 40003, ref nValue, false, false));
                Assert.Equal(-2, nValue);
                modbus.ReadReg(1, 40003, 2);
                Assert.True(Board.Until(() => modbus.GetRegisterValueReceived(1, 40003, ref nValue, false, false)));
                Assert.Equal(26000, nValue);
                // The request logged first carries unit 1, function 3, start 2 (40003 less 40001)
                // and a count of 2.
                Assert.EndsWith(" 01 03 00 02 00 02", arLog[0]);

                // Too many registers: an exception reply
                modbus.ReadReg(1, 40001, 126);
                Assert.True(Board.Until(() => { lock (arLog) return arExchanges.Any(e => e.ErrorCode == -3); }));

                // No answer: a timeout, a bad frame for Form1
                board.Send("mute 1");
                Assert.True(board.WaitFor("mute 1"));
                modbus.ReadReg(1, 40010, 1);
                Assert.True(Board.Until(() => { lock (arLog) return arExchanges.Any(e => e.ErrorCode == -1); }));
                modbus.EndCom();
            }
            // Nothing listens on port 1, so Initialize returns -1.
            Assert.Equal(-1, Modbus.CreateModbus(Modbus.ModbusType.TCP_IP).Initialize("127.0.0.1", 1));
        }

        [Fact]
        public void BlocksOfAskedRegistersGoRoundFromThePriorRegister()
        {
            // Each register asked for here is recorded as requested, although it has no value yet.
            Modbus modbus = Modbus.CreateModbus(Modbus.ModbusType.TCPIP);
            short nValue = 0;
            foreach (ushort nRegister in new ushort[] { 40500, 40010, 40011, 40129, 40200 })
                modbus.GetRegisterValueReceived(1, nRegister, ref nValue, false, false);
            List<string> arBlocks = new List<string>();
            // Each call hands out the next block, going round the requested registers in order.
            // 40010, 40011 and 40129 fit in one block of 120 starting at 40010. The single blocks
            // at 40200 and 40500 follow, and then the round starts again at 40010.
            for (int nIndex = 0; nIndex < 4; nIndex++)
            {
                ushort nStart = 0;
                short nCount = 0;
                modbus.TreatGroupRegValRequestedBeforeRead(1, false, ref nStart, ref nCount);
                arBlocks.Add(nStart + "+" + nCount);
            }
            Assert.Equal(new[] { "40010+120", "40200+1", "40500+1", "40010+120" }, arBlocks);

            // With REGISTER_PRIOR set, the next block starts at that register, not where the round
            // left off.
            modbus.REGISTER_PRIOR = 40200;
            ushort nStartPrior = 0;
            short nCountPrior = 0;
            modbus.TreatGroupRegValRequestedBeforeRead(1, false, ref nStartPrior, ref nCountPrior);
            Assert.Equal(40200, nStartPrior);

            // A count given is kept
            ushort nStartGiven = 40003;
            short nCountGiven = 7;
            modbus.TreatGroupRegValRequestedBeforeRead(1, false, ref nStartGiven, ref nCountGiven);
            Assert.Equal(40003, nStartGiven);
            Assert.Equal(7, nCountGiven);
        }

        [Fact]
        public void MasterOverRtuReadsAndWritesTheBoard()
        {
            // The serial pair joins the board program's end to the device that the host opens as
            // RTU.
            using (SerialPair pair = new SerialPair())
            using (Board board = new Board("--rtu " + pair.BoardEnd))
            using (Host host = new Host("RTU", pair.PcEnd, true))
            {
                double dSetpoint = 0;
                Assert.True(Board.Until(() => host.Data.HasValidGeneralDataFromBoardAsynchronous() && host.Data.GetHeatSP(ref dSetpoint), 15, host.Tick));
                Assert.Equal(21.5, dSetpoint);
                host.Data.SetHeatSP(19);
                // 19 goes to the board as 190, the setpoint ×10.
                Assert.True(board.WaitFor("write 40425 190"));
            }
        }

        [Fact]
        public void SlaveOverRtuTakesTheMasterValuesAndHandsOverItsWrites()
        {
            using (SerialPair pair = new SerialPair())
            using (Board board = new Board("--rtu " + pair.BoardEnd + " --master"))
            using (Host host = new Host("RTU", pair.PcEnd, false))
            {
                double dSetpoint = 0;
                Assert.True(Board.Until(() => host.Data.HasValidGeneralDataFromBoardAsynchronous() && host.Data.GetHeatSP(ref dSetpoint), 20, host.Tick));
                Assert.Equal(21.5, dSetpoint);
                Assert.Equal(26000, host.Data.GetControlBoardCID());
                host.Data.SetHeatSP(24);
                // WaitFor with 0 only looks and does not wait, so Until keeps ticking the host
                // while the board reads the new setpoint from it.
                Assert.True(Board.Until(() => board.WaitFor("write 40425 240", 0), 15, host.Tick));
            }
        }

        /// <summary>
        /// The board's end of the pair, read by its own thread.
        /// </summary>
        sealed class BoardEnd : IDisposable
        {
            /// <summary>
            /// A buffer size of 1 means written frames are passed to the device straight away
            /// rather than held in the stream.
            /// </summary>
            readonly FileStream m_stream;
            readonly System.Collections.Concurrent.BlockingCollection<byte> m_queue = new System.Collections.Concurrent.BlockingCollection<byte>();

            public BoardEnd(string sDevice)
            {
                m_stream = new FileStream(sDevice, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                // A reader task moves every byte read into the queue until Read returns 0. Send
                // then takes the answer from the queue with a timeout.
                Task.Run(() =>
                {
                    byte[] arBuffer = new byte[256];
                    int n;
                    while ((n = m_stream.Read(arBuffer, 0, arBuffer.Length)) > 0)
                        foreach (byte nByte in arBuffer.Take(n))
                            m_queue.Add(nByte);
                });
            }

            /// <summary>
            /// The frame written, and the nLength bytes that come back, or null when they do not
            /// come within a second.
            /// </summary>
            public byte[] Send(byte[] arFrame, int nLength)
            {
                m_stream.Write(arFrame, 0, arFrame.Length);
                m_stream.Flush();
                byte[] arAnswer = new byte[nLength];
                for (int nIndex = 0; nIndex < nLength; nIndex++)
                {
                    if (!m_queue.TryTake(out arAnswer[nIndex], 1000))
                        return null;
                }
                return arAnswer;
            }

            public void Dispose()
            {
                m_stream.Dispose();
            }
        }

        /// <summary>
        /// Appends the Modbus RTU CRC with its low byte first, as the RTU frame order requires.
        /// </summary>
        static byte[] WithCrc(params byte[] arBytes)
        {
            ushort nCrc = Modbus.Crc16(arBytes, arBytes.Length);
            return arBytes.Concat(new[] { (byte)nCrc, (byte)(nCrc >> 8) }).ToArray();
        }

        [Fact]
        public void SlaveAnswersItsOwnIdOnlyAndReportsBadFrames()
        {
            using (SerialPair pair = new SerialPair())
            {
                Modbus modbus = Modbus.CreateModbus(Modbus.ModbusType.SERIAL);
                modbus.SetOffsetAddress(40001);
                List<ComExceptionEventArgs> arExchanges = new List<ComExceptionEventArgs>();
                modbus.m_modbusEventHandler.RaiseComExceptionEvent += (s, e) => { lock (arExchanges) arExchanges.Add(e); };
                // The slave answers only the ids in the last argument, here only 1. The parity is
                // given here as "none" and elsewhere as "NONE" and "None"; all three spellings are
                // accepted.
                Assert.Equal(1, modbus.Initialize(pair.PcEnd, 9600, "none", "1", new ushort[] { 1 }));
                modbus.BuildTableSlave(1, 40425, 1, new List<ushort> { 40203 }, new List<ushort> { 2 });
                using (BoardEnd boardEnd = new BoardEnd(pair.BoardEnd))
                {
                    // A frame addressed to id 2 gets no reply at all, so Send returns null after a
                    // second.
                    Assert.Null(boardEnd.Send(WithCrc(2, 3, 0, 0, 0, 5), 15));
                    // The reply to a read of 5 registers from address 0 carries a byte count of
                    // 10: two bytes per register.
                    Assert.Equal(WithCrc(1, 3, 10, 0x9D, 0xE9, 0, 1, 0, 1, 0x9D, 0x0B, 0, 2), boardEnd.Send(WithCrc(1, 3, 0, 0, 0, 5), 15));

                    // The master writes into us: its values are kept as from the master
                    Assert.Equal(WithCrc(1, 0x10, 1, 0xA8, 0, 1), boardEnd.Send(WithCrc(1, 0x10, 1, 0xA8, 0, 1, 2, 0, 215), 8));
                    short nValue = 0;
                    Assert.True(modbus.GetRegisterValueReceived(1, 40425, ref nValue, true, false));
                    Assert.Equal(215, nValue);

                    // A bad CRC, a byte count that does not match: "Master 0x10 error"
                    byte[] arBadCrc = WithCrc(1, 0x10, 1, 0xA8, 0, 1, 2, 0, 216);
                    // Flipping the last CRC byte makes the frame invalid: the slave stays silent,
                    // but it does report the error.
                    arBadCrc[arBadCrc.Length - 1] ^= 0xFF;
                    Assert.Null(boardEnd.Send(arBadCrc, 8));
                    // The frame asks for 2 registers but carries only 2 bytes. The reply is an
                    // exception with function 0x90 (0x10 with its top bit set) and code 3.
                    Assert.Equal(WithCrc(1, 0x90, 3), boardEnd.Send(WithCrc(1, 0x10, 1, 0xA8, 0, 2, 2, 0, 216), 5));
                    Assert.True(modbus.GetRegisterValueReceived(1, 40425, ref nValue, true, false));
                    // Neither bad frame changed the stored value.
                    Assert.Equal(215, nValue);
                    Assert.Equal(2, arExchanges.Count(e => e.Message == "Master 0x10 error" && e.ErrorCode < 0));
                }
                modbus.EndCom();
            }
        }

        [Fact]
        public void MasterOverRtuReportsACrcErrorAndAPortThatCannotOpen()
        {
            using (SerialPair pair = new SerialPair())
            {
                Modbus modbus = Modbus.CreateModbus(Modbus.ModbusType.SERIAL);
                modbus.SetOffsetAddress(40001);
                List<ComExceptionEventArgs> arExchanges = new List<ComExceptionEventArgs>();
                modbus.m_modbusEventHandler.RaiseComExceptionEvent += (s, e) => { lock (arExchanges) arExchanges.Add(e); };
                Assert.Equal(1, modbus.Initialize(pair.PcEnd, 9600, "NONE", "1", null));
                using (BoardEnd boardEnd = new BoardEnd(pair.BoardEnd))
                {
                    // Flipping one data bit of an otherwise correct answer leaves its CRC wrong.
                    byte[] arAnswer = WithCrc(1, 3, 2, 0x65, 0x90);
                    arAnswer[3] ^= 1;
                    modbus.ReadReg(1, 40003, 1);
                    // An empty send only reads: it captures the 8-byte request the master put on
                    // the line, for unit 1, start 2 and count 1.
                    Assert.Equal(WithCrc(1, 3, 0, 2, 0, 1), boardEnd.Send(new byte[0], 8));
                    // The corrupted answer is written with nothing read back. The master reports
                    // it as -2 and stores no value.
                    boardEnd.Send(arAnswer, 0);
                    Assert.True(Board.Until(() => { lock (arExchanges) return arExchanges.Any(e => e.ErrorCode == -2); }, 5));
                    short nValue = -2;
                    Assert.False(modbus.GetRegisterValueReceived(1, 40003, ref nValue, false, false));
                }
                modbus.EndCom();
            }
            // A device that cannot be opened makes Initialize return -1.
            Assert.Equal(-1, Modbus.CreateModbus(Modbus.ModbusType.SERIAL).Initialize("/nonexistent/ttyUSB9", 9600, "None", "1", null));
        }
    }
}

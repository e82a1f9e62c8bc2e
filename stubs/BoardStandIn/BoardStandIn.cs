// Stand-in for the ventilation control board (a device), for runs and tests here only.
// It holds a register map, filled from an identity file, and answers Modbus TCP and, on a
// pseudo-terminal, Modbus RTU as slave; as RTU master it polls the PC's slave table. It answers
// the discovery request of ModbusLib. It is independent of ModbusLib.
//
// mono BoardStandIn.exe [--tcp PORT] [--rtu DEVICE [--master]] [--address ID] [--discover]
//                       [--identity FILE]
// Standard input takes commands: "set REGISTER VALUE", "get REGISTER", "mute 1|0" (stop or go on
// answering, echoed once set), "quit". Every register written by the PC is printed as "write REGISTER VALUE".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BoardStandIn
{
    class Program
    {
        const int OFFSET = 40001;
        const int DISCOVER_PORT = 7800;

        static object s_lock = new object();
        static Dictionary<int, ushort> s_mapRegister = new Dictionary<int, ushort>();
        static Dictionary<string, string> s_mapIdentity = new Dictionary<string, string>();
        static byte s_nAddress = 1;
        static volatile bool s_bMute = false;
        static int s_nTcpPort = 0;

        static void Main(string[] args)
        {
            string sIdentity = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "identity.txt");
            string sRtu = null;
            bool bMaster = false;
            bool bDiscover = false;
            for (int nIndex = 0; nIndex < args.Length; nIndex++)
            {
                if (args[nIndex] == "--tcp")
                    s_nTcpPort = Convert.ToInt32(args[++nIndex]);
                else if (args[nIndex] == "--rtu")
                    sRtu = args[++nIndex];
                else if (args[nIndex] == "--master")
                    bMaster = true;
                else if (args[nIndex] == "--address")
                    s_nAddress = Convert.ToByte(args[++nIndex]);
                else if (args[nIndex] == "--discover")
                    bDiscover = true;
                else if (args[nIndex] == "--identity")
                    sIdentity = args[++nIndex];
            }
            LoadIdentity(sIdentity);

            if (s_nTcpPort > 0)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, s_nTcpPort);
                listener.Start();
                Start(() => RunTcp(listener));
            }
            if (sRtu != null)
            {
                PtyLine line = new PtyLine(sRtu);
                Start(bMaster ? (ThreadStart)(() => RunRtuMaster(line)) : () => RunRtuSlave(line));
            }
            if (bDiscover)
                Start(RunDiscover);
            Console.WriteLine("ready");

            string sCommand;
            while ((sCommand = Console.ReadLine()) != null && sCommand != "quit")
            {
                string[] arWords = sCommand.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (arWords.Length == 3 && arWords[0] == "set")
                    SetRegisters(Convert.ToInt32(arWords[1]), new[] { (ushort)Convert.ToInt32(arWords[2]) }, false);
                else if (arWords.Length == 2 && arWords[0] == "get")
                    Console.WriteLine("value {0} {1}", arWords[1], (short)GetRegister(Convert.ToInt32(arWords[1])));
                else if (arWords.Length == 2 && arWords[0] == "mute")
                {
                    s_bMute = arWords[1] == "1";
                    Console.WriteLine("mute {0}", arWords[1]);
                }
            }
            Environment.Exit(0);
        }

        static void Start(ThreadStart run)
        {
            Thread thread = new Thread(run);
            thread.IsBackground = true;
            thread.Start();
        }

        static void LoadIdentity(string sFile)
        {
            foreach (string sLine in File.ReadAllLines(sFile))
            {
                string sText = sLine.Trim();
                if (sText == "" || sText.StartsWith("#"))
                    continue;
                int nSpace = sText.IndexOf(' ');
                int nRegister;
                if (int.TryParse(sText.Substring(0, nSpace), out nRegister))
                    s_mapRegister[nRegister] = (ushort)Convert.ToInt32(sText.Substring(nSpace + 1).Trim());
                else
                    s_mapIdentity[sText.Substring(0, nSpace)] = sText.Substring(nSpace + 1).Trim();
            }
        }

        static ushort GetRegister(int nRegister)
        {
            lock (s_lock)
            {
                ushort nValue;
                return s_mapRegister.TryGetValue(nRegister, out nValue) ? nValue : (ushort)0;
            }
        }

        static void SetRegisters(int nRegister, ushort[] arValues, bool bFromPC)
        {
            lock (s_lock)
            {
                for (int nIndex = 0; nIndex < arValues.Length; nIndex++)
                {
                    s_mapRegister[nRegister + nIndex] = arValues[nIndex];
                    if (bFromPC)
                        Console.WriteLine("write {0} {1}", nRegister + nIndex, (short)arValues[nIndex]);
                }
            }
        }

        /// <summary>
        /// The answer PDU to a request PDU (function code first), as the board's slave.
        /// </summary>
        static byte[] Answer(byte[] arPdu)
        {
            byte nFunction = arPdu[0];
            if (arPdu.Length < 5)
                return new byte[] { (byte)(nFunction | 0x80), 3 };
            int nRegister = ((arPdu[1] << 8) + arPdu[2]) + OFFSET;
            int nCount = (arPdu[3] << 8) + arPdu[4];
            if (nFunction == 3 || nFunction == 4)
            {
                if (nCount < 1 || nCount > 125)
                    return new byte[] { (byte)(nFunction | 0x80), 3 };
                List<byte> arAnswer = new List<byte> { nFunction, (byte)(2 * nCount) };
                for (int nIndex = 0; nIndex < nCount; nIndex++)
                {
                    ushort nValue = GetRegister(nRegister + nIndex);
                    arAnswer.Add((byte)(nValue >> 8));
                    arAnswer.Add((byte)nValue);
                }
                return arAnswer.ToArray();
            }
            if (nFunction == 6)
            {
                SetRegisters(nRegister, new[] { (ushort)nCount }, true);
                return arPdu.Take(5).ToArray();
            }
            if (nFunction == 0x10)
            {
                if (nCount < 1 || nCount > 123 || arPdu.Length < 6 || arPdu[5] != 2 * nCount || arPdu.Length < 6 + 2 * nCount)
                    return new byte[] { 0x90, 3 };
                ushort[] arValues = new ushort[nCount];
                for (int nIndex = 0; nIndex < nCount; nIndex++)
                    arValues[nIndex] = (ushort)((arPdu[6 + 2 * nIndex] << 8) + arPdu[7 + 2 * nIndex]);
                SetRegisters(nRegister, arValues, true);
                return arPdu.Take(5).ToArray();
            }
            return new byte[] { (byte)(nFunction | 0x80), 1 };
        }

        static void RunTcp(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Start(() =>
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        while (true)
                        {
                            byte[] arHeader = ReadExactly(stream, 7);
                            byte[] arPdu = ReadExactly(stream, ((arHeader[4] << 8) + arHeader[5]) - 1);
                            if (s_bMute)
                                continue;
                            byte[] arAnswer = Answer(arPdu);
                            byte[] arFrame = new byte[7 + arAnswer.Length];
                            Array.Copy(arHeader, arFrame, 4);
                            arFrame[4] = (byte)((arAnswer.Length + 1) >> 8);
                            arFrame[5] = (byte)(arAnswer.Length + 1);
                            arFrame[6] = arHeader[6];
                            Array.Copy(arAnswer, 0, arFrame, 7, arAnswer.Length);
                            stream.Write(arFrame, 0, arFrame.Length);
                        }
                    }
                    catch (IOException)
                    {
                        client.Close();
                    }
                });
            }
        }

        static byte[] ReadExactly(Stream stream, int nLength)
        {
            byte[] arBytes = new byte[nLength];
            int nRead = 0;
            while (nRead < nLength)
            {
                int n = stream.Read(arBytes, nRead, nLength - nRead);
                if (n <= 0)
                    throw new IOException("closed");
                nRead += n;
            }
            return arBytes;
        }

        static void RunRtuSlave(PtyLine line)
        {
            while (true)
            {
                // Frames are cut by fixed lengths after the address and function bytes, not by the
                // silent interval that ends a Modbus RTU frame. Any function other than 16 is
                // taken as 8 bytes in all.
                List<byte> arFrame = new List<byte>(line.Read(2, Timeout.Infinite));
                int nRest = arFrame[1] == 0x10 ? 5 : 6;
                byte[] arMore = line.Read(nRest, 200);
                if (arMore == null)
                    continue;
                arFrame.AddRange(arMore);
                if (arFrame[1] == 0x10)
                {
                    arMore = line.Read(arFrame[6] + 2, 200);
                    if (arMore == null)
                        continue;
                    arFrame.AddRange(arMore);
                }
                // Only frames carrying s_nAddress take effect. A Modbus RTU slave also carries out
                // writes sent to broadcast address 0, without replying, but this stub drops them.
                if (!CheckCrc(arFrame.ToArray()) || arFrame[0] != s_nAddress || s_bMute)
                    continue;
                byte[] arAnswer = Answer(arFrame.Skip(1).Take(arFrame.Count - 3).ToArray());
                line.Write(AddCrc(new[] { s_nAddress }.Concat(arAnswer).ToArray()));
            }
        }

        /// <summary>
        /// Master of the PC: reads its table ([0] first register wanted, [1] how many, [2] N staged
        /// writes, then N pairs register/value), writes the wanted registers into the PC with
        /// function 16, then applies the staged writes to its own map.
        /// </summary>
        static void RunRtuMaster(PtyLine line)
        {
            while (true)
            {
                Thread.Sleep(200);
                if (s_bMute)
                    continue;
                byte[] arTable = Exchange(line, new byte[] { 3, 0, 0, 0, 125 }, 5 + 250);
                if (arTable == null || arTable[1] != 3)
                    continue;
                ushort[] arValues = new ushort[125];
                for (int nIndex = 0; nIndex < 125; nIndex++)
                    arValues[nIndex] = (ushort)((arTable[3 + 2 * nIndex] << 8) + arTable[4 + 2 * nIndex]);
                int nStart = arValues[0];
                int nCount = Math.Min((int)arValues[1], 120);
                if (nCount > 0)
                {
                    int nAddress = nStart - OFFSET;
                    List<byte> arPdu = new List<byte> { 0x10, (byte)(nAddress >> 8), (byte)nAddress, 0, (byte)nCount, (byte)(2 * nCount) };
                    for (int nIndex = 0; nIndex < nCount; nIndex++)
                    {
                        ushort nValue = GetRegister(nStart + nIndex);
                        arPdu.Add((byte)(nValue >> 8));
                        arPdu.Add((byte)nValue);
                    }
                    Exchange(line, arPdu.ToArray(), 8);
                }
                for (int nIndex = 0; nIndex < arValues[2] && 4 + 2 * nIndex < 125; nIndex++)
                    SetRegisters(arValues[3 + 2 * nIndex], new[] { arValues[4 + 2 * nIndex] }, true);
            }
        }

        static byte[] Exchange(PtyLine line, byte[] arPdu, int nAnswerLength)
        {
            line.Discard();
            line.Write(AddCrc(new[] { s_nAddress }.Concat(arPdu).ToArray()));
            byte[] arAnswer = line.Read(2, 1000);
            if (arAnswer == null)
                return null;
            byte[] arRest = line.Read((arAnswer[1] & 0x80) != 0 ? 3 : nAnswerLength - 2, 1000);
            if (arRest == null)
                return null;
            arAnswer = arAnswer.Concat(arRest).ToArray();
            return CheckCrc(arAnswer) ? arAnswer : null;
        }

        static void RunDiscover()
        {
            UdpClient udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, DISCOVER_PORT));
            while (true)
            {
                IPEndPoint endPointFrom = new IPEndPoint(IPAddress.Any, 0);
                byte[] arRequest = udpClient.Receive(ref endPointFrom);
                if (Encoding.ASCII.GetString(arRequest) != "TACDISCOVER?")
                    continue;
                string sMac;
                string sControlBoard;
                s_mapIdentity.TryGetValue("MacAddress", out sMac);
                s_mapIdentity.TryGetValue("ControlBoard", out sControlBoard);
                byte[] arAnswer = Encoding.ASCII.GetBytes(string.Format("TACDISCOVER!;LAN;{0};{1};{2}", sMac, IPAddress.Loopback, sControlBoard));
                udpClient.Send(arAnswer, arAnswer.Length, endPointFrom);
            }
        }

        static ushort Crc16(byte[] arBytes, int nLength)
        {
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
            return arBytes.Concat(new[] { (byte)nCrc, (byte)(nCrc >> 8) }).ToArray();
        }

        static bool CheckCrc(byte[] arFrame)
        {
            ushort nCrc = Crc16(arFrame, arFrame.Length - 2);
            return arFrame[arFrame.Length - 2] == (byte)nCrc && arFrame[arFrame.Length - 1] == (byte)(nCrc >> 8);
        }
    }

    /// <summary>
    /// One end of a socat pseudo-terminal pair (made raw by socat), read by its own thread.
    /// It is opened twice, one stream to read and one to write: one FileStream is not safe for both at once.
    /// </summary>
    class PtyLine
    {
        FileStream m_stream;
        FileStream m_writer;
        BlockingCollection<byte> m_queue = new BlockingCollection<byte>();

        public PtyLine(string sDevice)
        {
            m_stream = new FileStream(sDevice, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            m_writer = new FileStream(sDevice, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            Thread thread = new Thread(() =>
            {
                byte[] arBuffer = new byte[256];
                int n;
                while ((n = m_stream.Read(arBuffer, 0, arBuffer.Length)) > 0)
                {
                    for (int nIndex = 0; nIndex < n; nIndex++)
                        m_queue.Add(arBuffer[nIndex]);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// nLength bytes, or null when they do not all come within nTimeout ms of each other.
        /// </summary>
        public byte[] Read(int nLength, int nTimeout)
        {
            byte[] arBytes = new byte[nLength];
            for (int nIndex = 0; nIndex < nLength; nIndex++)
            {
                if (!m_queue.TryTake(out arBytes[nIndex], nTimeout))
                    return null;
            }
            return arBytes;
        }

        public void Discard()
        {
            byte nByte;
            while (m_queue.TryTake(out nByte))
            {
            }
        }

        public void Write(byte[] arBytes)
        {
            m_writer.Write(arBytes, 0, arBytes.Length);
            m_writer.Flush();
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;

namespace ModbusLib
{
    /// <summary>
    /// Result of one exchange. ErrorCode above 0 is a good frame; -1 timeout, -2 CRC error,
    /// -3 exception reply, -4 link error, -5 bad frame from the master. 0 is a notice only.
    /// </summary>
    public class ComExceptionEventArgs : EventArgs
    {
        public int ErrorCode { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// A frame sent or received, as hexadecimal bytes.
    /// </summary>
    public class ComLogEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// A write of one register acknowledged by the board.
    /// </summary>
    public class ComWriteDoneEventArgs : EventArgs
    {
        public ushort Address { get; set; }
        public ushort Register { get; set; }
    }

    /// <summary>
    /// Values received by a read, register to value.
    /// </summary>
    public class ComDataRxEventArgs : EventArgs
    {
        public Dictionary<int, int> mapRegValRec { get; set; }
    }

    /// <summary>
    /// Values the master wrote into us (slave mode), register to value.
    /// </summary>
    public class ComWriteMultiFromMasterEventArgs : EventArgs
    {
        public ushort SlaveAddress { get; set; }
        public Dictionary<int, int> mapRegValRec { get; set; }
    }

    /// <summary>
    /// Boards that answered a discovery request, one index a board.
    /// </summary>
    public class DiscoveredEventArgs : EventArgs
    {
        public ArrayList Type { get; set; }
        public ArrayList MacAddress { get; set; }
        public ArrayList IPAdddress { get; set; }
        public ArrayList ControlBoard { get; set; }
    }

    /// <summary>
    /// Events of one Modbus link. They are raised on the link's own thread.
    /// </summary>
    public class ModbusEventHandler
    {
        public event EventHandler<ComExceptionEventArgs> RaiseComExceptionEvent;
        public event EventHandler<ComLogEventArgs> RaiseComLogEvent;
        public event EventHandler<ComWriteDoneEventArgs> RaiseComWriteDoneEvent;
        public event EventHandler<ComDataRxEventArgs> RaiseComDataRxEvent;
        public event EventHandler<DiscoveredEventArgs> RaiseDiscoveredEvent;
        public event EventHandler<ComWriteMultiFromMasterEventArgs> RaiseComWriteMultiFromMasterEvent;

        public void OnComException(int nErrorCode, string sMessage)
        {
            RaiseComExceptionEvent?.Invoke(this, new ComExceptionEventArgs { ErrorCode = nErrorCode, Message = sMessage });
        }

        public void OnComLog(string sMessage)
        {
            RaiseComLogEvent?.Invoke(this, new ComLogEventArgs { Message = sMessage });
        }

        public void OnComWriteDone(ushort nAddress, ushort nRegister)
        {
            RaiseComWriteDoneEvent?.Invoke(this, new ComWriteDoneEventArgs { Address = nAddress, Register = nRegister });
        }

        public void OnComDataRx(Dictionary<int, int> mapRegValRec)
        {
            RaiseComDataRxEvent?.Invoke(this, new ComDataRxEventArgs { mapRegValRec = mapRegValRec });
        }

        public void OnDiscovered(DiscoveredEventArgs e)
        {
            RaiseDiscoveredEvent?.Invoke(this, e);
        }

        public void OnComWriteMultiFromMaster(ushort nSlaveAddress, Dictionary<int, int> mapRegValRec)
        {
            RaiseComWriteMultiFromMasterEvent?.Invoke(this, new ComWriteMultiFromMasterEventArgs { SlaveAddress = nSlaveAddress, mapRegValRec = mapRegValRec });
        }
    }
}

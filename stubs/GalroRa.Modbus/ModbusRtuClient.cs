// Stand-in for the GalroRa.Modbus library, which no package registry serves: a small Modbus RTU
// master over a SerialPort with only the members that src/Program.cs uses. Registers are given in
// the 4xxxx form: the protocol address is register - 40001.
namespace GalroRa.Modbus
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;

    /// <summary>
    /// How a request goes onto the line. This replacement writes each frame in one call.
    /// </summary>
    public enum BytesWriteMode
    {
        SingleBeginWriteNonBlocking
    }

    /// <summary>
    /// A reply that is corrupt, from another slave, for another function, or an exception reply.
    /// </summary>
    public class ModbusProtocolException : Exception
    {
        public ModbusProtocolException(string message) : base(message)
        {
        }
    }

    public class ModbusRtuClient
    {
        const int FirstRegister = 40001;

        public ModbusRtuClient(SerialPort port, byte rtu)
        {
            SerialPort = port;
            Rtu = rtu;
        }

        public SerialPort SerialPort { get; }
        public byte Rtu { get; set; }
        public int ReadTimeout => SerialPort.ReadTimeout;
        public BytesWriteMode BytesWriteMode { get; set; }
        public int InterCharacterDelay { get; set; }
        /// <summary>
        /// Writes use function 0x10 (Write Multiple Registers).
        /// </summary>
        public bool BatchWriteSupport { get; set; }
        /// <summary>
        /// The last request and reply frames, whole, from the slave address to the CRC.
        /// </summary>
        public byte[] LastRequest { get; private set; }
        public byte[] LastReply { get; private set; }
        /// <summary>
        /// Raised when a request has got a valid reply.
        /// </summary>
        public event EventHandler RequestAck;

        /// <summary>
        /// Function 0x03 (Read Holding Registers). Every caller passes false for the flag, the
        /// only mode this replacement knows.
        /// </summary>
        public List<int> ReadBatchRegisters(int reg, int count, bool flag)
        {
            byte[] reply = Transact(0x03, reg, count, null);
            List<int> regs = new List<int>();
            for (int i = 0; i < count; i++)
                regs.Add((reply[3 + 2 * i] << 8) | reply[4 + 2 * i]);
            return regs;
        }

        /// <summary>
        /// Function 0x10 (Write Multiple Registers). Every caller passes false for the flag.
        /// </summary>
        public void WriteBatchRegister(int reg, List<int> values, bool flag)
        {
            Transact(0x10, reg, values.Count, values);
        }

        public void Disconnect()
        {
            SerialPort.Close();
        }

        /// <summary>
        /// Sends one request and reads its reply until it is complete or the port's ReadTimeout
        /// passes (TimeoutException).
        /// </summary>
        byte[] Transact(byte function, int reg, int count, List<int> values)
        {
            int address = reg - FirstRegister;
            List<byte> request = new List<byte> { Rtu, function, (byte)(address >> 8), (byte)address, (byte)(count >> 8), (byte)count };
            if (values != null)
            {
                request.Add((byte)(2 * count));
                foreach (int v in values)
                {
                    request.Add((byte)(v >> 8));
                    request.Add((byte)v);
                }
            }
            int crc = Crc16.Compute(request, request.Count);
            request.Add((byte)crc);
            request.Add((byte)(crc >> 8));
            LastRequest = request.ToArray();
            SerialPort.DiscardInBuffer();
            SerialPort.Write(LastRequest, 0, LastRequest.Length);

            // An exception reply is 5 bytes long; a read reply gives its byte count in byte 2.
            List<byte> reply = new List<byte>();
            for (int length = 5; reply.Count < length;)
            {
                reply.Add((byte)SerialPort.ReadByte());
                if (reply.Count == 3 && reply[1] == function)
                    length = function == 0x03 ? 5 + reply[2] : 8;
            }
            LastReply = reply.ToArray();
            if (Crc16.Compute(reply, reply.Count - 2) != (reply[reply.Count - 2] | (reply[reply.Count - 1] << 8)))
                throw new ModbusProtocolException("CRC error in reply");
            if (reply[0] != Rtu)
                throw new ModbusProtocolException(string.Format("Reply from slave {0}, expected {1}", reply[0], Rtu));
            if (reply[1] == (function | 0x80))
                throw new ModbusProtocolException(string.Format("Exception reply {0} to function {1}", reply[2], function));
            if (reply[1] != function)
                throw new ModbusProtocolException(string.Format("Reply to function {0}, expected {1}", reply[1], function));
            RequestAck?.Invoke(this, EventArgs.Empty);
            return LastReply;
        }
    }
}

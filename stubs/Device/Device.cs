// Stand-in for the device, which is hardware: a Modbus RTU slave on the far end of the serial
// line with 65,536 holding registers (40001..105536), read by function 0x03 and written by 0x10.
// It holds the file server's registers that the tool's upload reads, and writes the upload's file
// area into an output file. It answers its own RTU address and address 1.
// Options: -p port, -r RTU address, -s file-system size in bytes, -t transaction size in
// registers, -n file-system name, -o output file.
namespace Device
{
    using GalroRa.Modbus;
    using System.Collections.Generic;
    using System.IO;

    public class Device
    {
        // Protocol addresses of the register map: register - 40001.
        const int NameRegister = 32;
        const int SizeRegister = 96;
        const int TransactionSizeRegister = 99;
        const int BankRegister = 101;
        const int FileRegister = 256;
        /// <summary>
        /// A bank holds one transaction slot for each register from 40257 to 105536.
        /// </summary>
        const int SlotsPerBank = 65536 - FileRegister;

        public readonly int[] Registers = new int[65536];
        readonly byte rtu;
        readonly string output;

        public Device(byte rtu, long size, int transactionSize, string name, string output)
        {
            this.rtu = rtu;
            this.output = output;
            for (int i = 0; i < name.Length && i < 64; i++)
                Registers[NameRegister + i / 2] |= (name[i] & 0xFF) << (i % 2 * 8);
            Registers[SizeRegister] = (int)(size & 0xFFFF);
            Registers[SizeRegister + 1] = (int)(size >> 16 & 0xFFFF);
            Registers[TransactionSizeRegister] = transactionSize & 0xFFFF;
            Registers[TransactionSizeRegister + 1] = transactionSize >> 16 & 0xFFFF;
        }

        static void Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i]] = args[i + 1];
            string Option(string key, string value) => options.GetValueOrDefault(key, value);
            new Device(byte.Parse(Option("-r", "1")), long.Parse(Option("-s", "65536")), int.Parse(Option("-t", "64")),
                Option("-n", "stand-in"), Option("-o", "upload.bin")).Serve(Option("-p", "/tmp/ttyMB1"));
        }

        /// <summary>
        /// Answers requests on the line until it closes.
        /// </summary>
        public void Serve(string port)
        {
            using FileStream line = new FileStream(port, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
            try
            {
                while (true)
                {
                    byte[] reply = Answer(ReadRequest(line));
                    if (reply != null)
                        line.Write(reply);
                }
            }
            catch (IOException)
            {
                // The line closed.
            }
        }

        /// <summary>
        /// A request is 8 bytes long, but for function 0x10, whose byte 6 counts its data bytes.
        /// </summary>
        static byte[] ReadRequest(Stream line)
        {
            List<byte> request = new List<byte>();
            for (int length = 8; request.Count < length;)
            {
                int b = line.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                request.Add((byte)b);
                if (request.Count == 7 && request[1] == 0x10)
                    length = 9 + request[6];
            }
            return request.ToArray();
        }

        /// <summary>
        /// The reply frame, or null for a request with a bad CRC or for another slave.
        /// </summary>
        byte[] Answer(byte[] request)
        {
            int n = request.Length;
            if (Crc16.Compute(request, n - 2) != (request[n - 2] | request[n - 1] << 8) || (request[0] != rtu && request[0] != 1))
                return null;
            byte function = request[1];
            int address = request[2] << 8 | request[3];
            int count = request[4] << 8 | request[5];
            int maxCount = function == 0x03 ? 125 : 123;
            int exception = function != 0x03 && function != 0x10 ? 1 : count < 1 || count > maxCount ? 3 : address + count > 65536 ? 2 : 0;
            List<byte> reply = new List<byte> { request[0], function };
            if (exception != 0)
            {
                reply[1] |= 0x80;
                reply.Add((byte)exception);
            }
            else if (function == 0x03)
            {
                reply.Add((byte)(2 * count));
                for (int i = 0; i < count; i++)
                {
                    reply.Add((byte)(Registers[address + i] >> 8));
                    reply.Add((byte)Registers[address + i]);
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                    Registers[address + i] = request[7 + 2 * i] << 8 | request[8 + 2 * i];
                if (address >= FileRegister)
                    WriteFileArea(address, count);
                reply.AddRange(request[2..6]);
            }
            int crc = Crc16.Compute(reply, reply.Count);
            reply.Add((byte)crc);
            reply.Add((byte)(crc >> 8));
            return reply.ToArray();
        }

        /// <summary>
        /// The upload steps the register by one per transaction, so a write at register R while
        /// bank B is set carries transaction slot B * 65280 + (R - 40257). Its registers, low byte
        /// first, go to that slot's offset of the output file.
        /// </summary>
        void WriteFileArea(int address, int count)
        {
            long slot = (long)Registers[BankRegister] * SlotsPerBank + address - FileRegister;
            long transactionBytes = 2L * (Registers[TransactionSizeRegister] | Registers[TransactionSizeRegister + 1] << 16);
            using FileStream file = new FileStream(output, FileMode.OpenOrCreate, FileAccess.Write);
            file.Position = slot * transactionBytes;
            for (int i = 0; i < count; i++)
            {
                file.WriteByte((byte)Registers[address + i]);
                file.WriteByte((byte)(Registers[address + i] >> 8));
            }
        }
    }
}

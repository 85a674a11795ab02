// Stand-in for the GalroRa.Modbus library: the CRC-16/MODBUS of an RTU frame, shared with the
// device stand-in in stubs/Device.
namespace GalroRa.Modbus
{
    using System.Collections.Generic;

    static class Crc16
    {
        /// <summary>
        /// CRC-16/MODBUS of the first <paramref name="length"/> bytes; a frame carries it low byte
        /// first.
        /// </summary>
        internal static int Compute(IList<byte> frame, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }
}

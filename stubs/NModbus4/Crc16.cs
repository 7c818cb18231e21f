// Part of the stand-in for the NModbus4 package (see ModbusSerialMaster.cs). The CRC-16/MODBUS
// of an RTU frame, shared with the stand-in device in stubs/ModbusDevice.
namespace Modbus
{
    internal static class Crc16
    {
        /// <summary>
        /// CRC-16/MODBUS of the first count bytes: start 0xFFFF, reflected polynomial 0xA001.
        /// </summary>
        public static ushort Compute(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        /// <summary>
        /// The frame followed by its CRC, low byte first.
        /// </summary>
        public static byte[] Append(byte[] body)
        {
            var frame = new byte[body.Length + 2];
            body.CopyTo(frame, 0);
            var crc = Compute(body, body.Length);
            frame[body.Length] = (byte)crc;
            frame[body.Length + 1] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>
        /// True when the last two bytes are the CRC of the rest, low byte first.
        /// </summary>
        public static bool IsValid(byte[] frame)
        {
            return frame.Length >= 4
                && Compute(frame, frame.Length - 2) == (frame[^2] | frame[^1] << 8);
        }
    }
}

// Stand-in for NModbus4's ModbusSerialMaster: the NuGet registry here does not serve NModbus4.
// It holds only the members that EvreNo calls and does the real Modbus RTU work on the port it is
// given: it writes the request frame, reads the reply frame with the port's own timeout and
// checks it.
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace Modbus.Device
{
    public class ModbusSerialMaster
    {
        private const byte ReadHoldingRegistersCode = 0x03;
        private const byte WriteSingleRegisterCode = 0x06;
        private const byte WriteMultipleRegistersCode = 0x10;
        private const byte ExceptionFlag = 0x80;

        private readonly SerialPort _serialPort;

        private ModbusSerialMaster(SerialPort serialPort)
        {
            _serialPort = serialPort;
        }

        /// <summary>
        /// The port must already be open.
        /// </summary>
        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(serialPort);
        }

        #region - Requests -

        public ushort[] ReadHoldingRegisters(byte slaveAddress,
                                             ushort startAddress,
                                             ushort numberOfPoints)
        {
            var reply = Transact(slaveAddress, ReadHoldingRegistersCode,
                                 new byte[] { (byte)(startAddress >> 8), (byte)startAddress,
                                              (byte)(numberOfPoints >> 8), (byte)numberOfPoints });
            if (reply[2] != numberOfPoints * 2)
                throw new IOException("The reply holds " + reply[2] / 2 + " registers instead of "
                                      + numberOfPoints + ".");
            var registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
            return registers;
        }

        public void WriteSingleRegister(byte slaveAddress,
                                        ushort registerAddress,
                                        ushort value)
        {
            var data = new byte[] { (byte)(registerAddress >> 8), (byte)registerAddress,
                                    (byte)(value >> 8), (byte)value };
            CheckEcho(Transact(slaveAddress, WriteSingleRegisterCode, data), data);
        }

        public void WriteMultipleRegisters(byte slaveAddress,
                                           ushort startAddress,
                                           ushort[] data)
        {
            var request = new byte[5 + 2 * data.Length];
            request[0] = (byte)(startAddress >> 8);
            request[1] = (byte)startAddress;
            request[2] = (byte)(data.Length >> 8);
            request[3] = (byte)data.Length;
            request[4] = (byte)(2 * data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                request[5 + 2 * i] = (byte)(data[i] >> 8);
                request[6 + 2 * i] = (byte)data[i];
            }
            // The reply repeats the start address and the quantity.
            CheckEcho(Transact(slaveAddress, WriteMultipleRegistersCode, request), request);
        }

        #endregion

        #region - Frames -

        /// <summary>
        /// Sends [slave, function, data, CRC] and returns the whole checked reply frame.
        /// </summary>
        private byte[] Transact(byte slaveAddress, byte functionCode, byte[] data)
        {
            var body = new byte[2 + data.Length];
            body[0] = slaveAddress;
            body[1] = functionCode;
            data.CopyTo(body, 2);
            var request = Crc16.Append(body);
            _serialPort.Write(request, 0, request.Length);

            var reply = new List<byte>();
            Receive(reply, 2);
            if (reply[1] == (functionCode | ExceptionFlag))
                Receive(reply, 3);
            else if (reply[1] == ReadHoldingRegistersCode)
            {
                Receive(reply, 1);
                Receive(reply, reply[2] + 2);
            }
            else
                Receive(reply, 6);

            var frame = reply.ToArray();
            if (!Crc16.IsValid(frame))
                throw new IOException("The reply has a bad CRC.");
            if (frame[0] != slaveAddress)
                throw new IOException("The reply comes from slave " + frame[0]
                                      + " instead of " + slaveAddress + ".");
            if (frame[1] == (functionCode | ExceptionFlag))
                throw new IOException("The slave answered with Modbus exception code "
                                      + frame[2] + ".");
            if (frame[1] != functionCode)
                throw new IOException("The reply has function code " + frame[1]
                                      + " instead of " + functionCode + ".");
            return frame;
        }

        /// <summary>
        /// Blocks until count more bytes have arrived, or the port's read timeout passes, or the
        /// port is closed.
        /// </summary>
        private void Receive(List<byte> reply, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
                read += _serialPort.Read(buffer, read, count - read);
            reply.AddRange(buffer);
        }

        /// <summary>
        /// A write reply repeats the first four bytes of the request.
        /// </summary>
        private static void CheckEcho(byte[] reply, byte[] request)
        {
            for (int i = 0; i < 4; i++)
                if (reply[2 + i] != request[i])
                    throw new IOException("The reply does not repeat the request.");
        }

        #endregion
    }
}

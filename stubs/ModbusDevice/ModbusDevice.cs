// Stand-in for the Modbus RTU slave device that EvreNo drives: it keeps holding registers 0 to 99
// in memory (all 0 at start) and answers requests for its slave address on a serial port at
// 57600 baud, 8N1. Run: dotnet run --project stubs/ModbusDevice -- PORT [SLAVE]
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Modbus;

namespace EvreNo
{
    public class ModbusDevice
    {
        private const int RegisterCount = 100;
        /// <summary>
        /// Milliseconds of silence that end a request frame.
        /// </summary>
        private const int FrameGap = 50;
        private const byte ExceptionFlag = 0x80;
        private const byte IllegalFunction = 0x01;
        private const byte IllegalDataAddress = 0x02;

        private readonly ushort[] _registers = new ushort[RegisterCount];
        private readonly SerialPort _serialPort;
        private readonly byte _slaveAddress;
        private Thread _serveThread;
        private volatile bool _stopped;

        public ModbusDevice(string portName, byte slaveAddress)
        {
            _serialPort = new SerialPort(portName, 57600, Parity.None, 8, StopBits.One);
            _slaveAddress = slaveAddress;
        }

        public static void Main(string[] args)
        {
            var slaveAddress = args.Length > 1 ? byte.Parse(args[1]) : (byte)1;
            new ModbusDevice(args[0], slaveAddress).Start();
            Console.WriteLine("Modbus device stand-in: slave " + slaveAddress + " on " + args[0]
                              + ". Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        #region - Start/Stop -

        public void Start()
        {
            _serialPort.Open();
            _serveThread = new Thread(Serve);
            _serveThread.IsBackground = true;
            _serveThread.Start();
        }

        public void Stop()
        {
            _stopped = true;
            _serialPort.Close();
            _serveThread.Join();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var reply = Answer(ReadFrame());
                    if (reply != null)
                        _serialPort.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception) when (_stopped) { /* Stop closed the port */ }
        }

        /// <summary>
        /// Waits for a first byte, then takes bytes until the line stays silent for FrameGap. The
        /// silence is watched with Sleep and BytesToRead, as a read timeout runs on the thread pool's
        /// timer and comes late when the pool is busy.
        /// </summary>
        private byte[] ReadFrame()
        {
            var frame = new List<byte>();
            frame.Add((byte)_serialPort.ReadByte());
            int available;
            do
            {
                Thread.Sleep(FrameGap);
                available = _serialPort.BytesToRead;
                for (int i = 0; i < available; i++)
                    frame.Add((byte)_serialPort.ReadByte());
            }
            while (available > 0);
            return frame.ToArray();
        }

        #endregion

        #region - Answer -

        /// <summary>
        /// Returns the reply frame, or null to stay silent: on a bad CRC, a frame for another
        /// slave, or a request too short for its function.
        /// </summary>
        private byte[] Answer(byte[] request)
        {
            if (!Crc16.IsValid(request) || request[0] != _slaveAddress)
                return null;
            var function = request[1];
            if (function != 0x03 && function != 0x06 && function != 0x10)
                return Crc16.Append(new byte[] { _slaveAddress, (byte)(function | ExceptionFlag),
                                                 IllegalFunction });
            if (request.Length < 8)
                return null;
            int address = request[2] << 8 | request[3];
            int quantity = function == 0x06 ? 1 : request[4] << 8 | request[5];
            if (address + quantity > RegisterCount)
                return Crc16.Append(new byte[] { _slaveAddress, (byte)(function | ExceptionFlag),
                                                 IllegalDataAddress });
            switch (function)
            {
                case 0x03:
                    var reply = new byte[3 + 2 * quantity];
                    reply[0] = _slaveAddress;
                    reply[1] = function;
                    reply[2] = (byte)(2 * quantity);
                    for (int i = 0; i < quantity; i++)
                    {
                        reply[3 + 2 * i] = (byte)(_registers[address + i] >> 8);
                        reply[4 + 2 * i] = (byte)_registers[address + i];
                    }
                    return Crc16.Append(reply);
                case 0x06:
                    _registers[address] = (ushort)(request[4] << 8 | request[5]);
                    return request;
                default:
                    if (request.Length < 9 + 2 * quantity)
                        return null;
                    for (int i = 0; i < quantity; i++)
                        _registers[address + i] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
                    return Crc16.Append(request[..6]);
            }
        }

        #endregion
    }
}

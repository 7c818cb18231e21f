/*
 * Implements IModbusCommands as a Modbus RTU master over a serial port, using ModbusSerialMaster
 * from Modbus.Device. Connect opens the port and creates the master, and Disconnect closes the
 * port. Status gates every read and write: while it is Disconnected, each one throws without
 * touching the port. Byte and UInt16 values occupy one holding register, while UInt32 and Int32
 * values occupy two consecutive registers, high 16 bits first, converted by the
 * TransmissionConvert helpers. Failures are rethrown as ApplicationException, with text that
 * starts with the application prefix and, for reads and writes, a bracketed summary from
 * GenLogMessage.
 */
using Modbus.Device;
using System;
using System.IO.Ports;

namespace EvreNo
{
    class ModbusSerialRtuCommands : IModbusCommands
    {
        private const string AppName = "EvreNo: \n";

        /// <summary>
        /// Tracked only by this class: Connect sets Connected after opening and Disconnect sets
        /// Disconnected after closing. Nothing else updates it.
        /// </summary>
        public enum ConnectionStatusType
        {
            Connected,
            Disconnected
        }

        /// <summary>
        /// Created anew on each successful Connect and bound to the current SerialPort; used only
        /// while Status is Connected.
        /// </summary>
        private ModbusSerialMaster _modbusSerialMaster;

        public ConnectionStatusType Status { get; private set; }

        /// <summary>
        /// Public setter, private getter: callers can swap the port object but cannot read it back.
        /// </summary>
        public SerialPort SerialPort { private get; set; }

        /// <summary>
        /// Takes the given port with its existing settings and leaves it closed.
        /// </summary>
        public ModbusSerialRtuCommands(SerialPort serialPort)
        {
            SerialPort = serialPort;
            Status = ConnectionStatusType.Disconnected;
        }

        /// <summary>
        /// Builds a port at 57600 baud with no parity, 8 data bits and one stop bit; it stays
        /// closed until Connect.
        /// </summary>
        public ModbusSerialRtuCommands(string portName)
        {
            SerialPort = new SerialPort(portName,
                                        57600,
                                        Parity.None,
                                        8,
                                        StopBits.One);
            Status = ConnectionStatusType.Disconnected;
        }
      
        #region - Connect -

        /// <summary>
        /// Only a Disconnected instance can connect, so calling Connect twice throws rather than
        /// doing nothing. A failure while opening the port or creating the master becomes the
        /// generic unavailable error, and Status is not set to Connected.
        /// </summary>
        public void Connect()
        {
            if (Status == ConnectionStatusType.Disconnected)
                try
                {
                    SerialPort.Open();
                    _modbusSerialMaster = ModbusSerialMaster.CreateRtu(SerialPort);
                    Status = ConnectionStatusType.Connected;
                }
                catch (Exception) /* hide complex e */
                {
                    throw new ApplicationException(AppName
                            + "The serial port is unavailable. Connect failed.");
                }
            else
                throw new ApplicationException(AppName
                        + "The modbus connection already connected.");
        }

        #endregion

        #region - Disconnect -

        /// <summary>
        /// Closes without checking Status. Status becomes Disconnected only if Close returns
        /// normally; otherwise the error is wrapped.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                SerialPort.Close();
                Status = ConnectionStatusType.Disconnected;
            }
            catch (Exception)
            {
                throw new ApplicationException(AppName
                        + "The serial port is unavailable. Disconnect failed.");
            }
        }

        #endregion

        #region - WriteValue -

        /// <summary>
        /// Sends one register via WriteSingleRegister, with the byte widened to 16 bits, so 200 is
        /// written as 0x00C8.
        /// </summary>
        public void WriteByteValueToHoldingRegisters(byte slaveAddress, 
                                                     ushort registerAddress,
                                                     byte value)
        {
            if (Status == ConnectionStatusType.Connected)
            {
                try
                {
                    _modbusSerialMaster.WriteSingleRegister(slaveAddress, 
                                                            registerAddress, 
                                                            value);
                }
                catch (Exception)
                {
                    // The library's exception is dropped; only the fixed text and GenLogMessage's
                    // summary reach the caller.
                    throw new ApplicationException(AppName
                        + "Could not write value to register. "
                        + GenLogMessage(slaveAddress, registerAddress, value, 
                                        "Byte"));
                }
            }
            else throw new ApplicationException(AppName
                                    + "ModbusDriver is not connected. Use "
                                    + "Connect() method.");
        }

        public void WriteUInt16ValueToHoldingRegisters(byte slaveAddress,
                                                       ushort registerAddress,
                                                       ushort value)
        {
            if (Status == ConnectionStatusType.Connected)
            {
                try
                {
                    _modbusSerialMaster.WriteSingleRegister(slaveAddress, 
                                                            registerAddress, 
                                                            value);
                }
                catch (Exception)
                {
                    throw new ApplicationException(AppName
                        + "Could not write value to register. "
                        + GenLogMessage(slaveAddress, registerAddress, value, 
                                        "UInt16"));
                }
            }
            else throw new ApplicationException(AppName
                                    + "ModbusDriver is not connected. Use "
                                    + "Connect() method.");
        }

        /// <summary>
        /// Sends both halves in one write-multiple-registers request, the high word at
        /// registerAddress and the low word at registerAddress + 1. For example, 70000 goes out as
        /// {1, 4464}.
        /// </summary>
        public void WriteUInt32ValueToHoldingRegisters(byte slaveAddress,
                                                       ushort registerAddress,
                                                       uint value)
        {
            if (Status == ConnectionStatusType.Connected)
            {
                try
                {
                    _modbusSerialMaster.WriteMultipleRegisters(slaveAddress,
                                                        registerAddress,
                                                        UInt32ToTwoRegister(value));
                }
                catch (Exception)
                {
                    throw new ApplicationException(AppName
                        + "Could not write value to two register. "
                        + GenLogMessage(slaveAddress, registerAddress, value, 
                                        "UInt32"));
                }
            }
            else throw new ApplicationException(AppName
                                    + "ModbusDriver is not connected. Use "
                                    + "Connect() method.");
        }

        /// <summary>
        /// Uses the same two-word layout via the value's 32-bit pattern, so -2 is sent as {65535,
        /// 65534}.
        /// </summary>
        public void WriteInt32ValueToHoldingRegisters(byte slaveAddress,
                                                       ushort registerAddress,
                                                       int value)
        {
            if (Status == ConnectionStatusType.Connected)
            {
                try
                {
                    _modbusSerialMaster.WriteMultipleRegisters(slaveAddress,
                                                        registerAddress,
                                                        Int32ToTwoRegister(value));
                }
                catch (Exception)
                {
                    throw new ApplicationException(AppName
                        + "Could not write value to two register. "
                        + GenLogMessage(slaveAddress, registerAddress, value, 
                                        "Int32"));
                }
            }
            else throw new ApplicationException(AppName
                                    + "ModbusDriver is not connected. Use "
                                    + "Connect() method.");
        }
        #endregion

        #region - ReadValue -

        /// <summary>
        /// Reads one register and keeps only its low 8 bits through the unchecked cast, so a
        /// register holding 0x0134 yields 0x34. Unlike the other reads, its error text also appends
        /// the library's exception message.
        /// </summary>
        public byte ReadByteValueFromHoldingRegisters(byte slaveAddress,
                                                      ushort registerAddress)
        {
            if (Status == ConnectionStatusType.Connected)
            {
                byte value;
                try
                {
                    var inRegs = _modbusSerialMaster.ReadHoldingRegisters(
                                                            slaveAddress, 
                                                            registerAddress, 
                                                            1);
                    value = (byte)inRegs[0];
                }
                catch (Exception ex)
                {
                    throw new ApplicationException(AppName
                        + "Could not read from register. "
                        + GenLogMessage(slaveAddress, registerAddress, "Byte")
                        + ex.Message);
                }
                return value;
            }
            else throw new ApplicationException(AppName
                                    + "ModbusDriver is not connected. Use "
                                    + "Connect() method.");
        }

        /// <summary>
        /// Returns the single register unchanged.
        /// </summary>
        public ushort ReadUInt16ValueFromHoldingRegisters(byte slaveAddress,
                                                          ushort registerAddress)
        {
            if (Status == ConnectionStatusType.Connected)
            {
                ushort value;
                try
                { 
                    var inRegs = _modbusSerialMaster.ReadHoldingRegisters(
                                                            slaveAddress, 
                                                            registerAddress, 
                                                            1);
                    value = inRegs[0];
                }
                catch (Exception)
                {
                    throw new ApplicationException(AppName
                        + "Could not read from register. "
                        + GenLogMessage(slaveAddress, registerAddress, "UInt16"));
                }
                return value;
            }
            else throw new ApplicationException(AppName
                                    + "ModbusDriver is not connected. Use "
                                    + "Connect() method.");
        }

        /// <summary>
        /// Reads two registers in one request and joins them, high word first.
        /// </summary>
        public uint ReadUInt32ValueFromHoldingRegisters(byte slaveAddress,
                                           ushort registerAddress)
        {
            if (Status == ConnectionStatusType.Connected)
            {
                uint value;
                try
                { 
                    var inRegs = _modbusSerialMaster.ReadHoldingRegisters(
                                                            slaveAddress, 
                                                            registerAddress, 
                                                            2);
                    value = TwoRegisterToUInt32(inRegs);
                }
                catch (Exception)
                {
                    throw new ApplicationException(AppName
                        + "Could not read from register. "
                        + GenLogMessage(slaveAddress, registerAddress, "UInt32"));
                }
                return value;
            }
            else throw new ApplicationException(AppName
                                    + "ModbusDriver is not connected. Use "
                                    + "Connect() method.");
        }

        /// <summary>
        /// Reads the same two registers as the UInt32 case and reinterprets the 32 bits as two's
        /// complement.
        /// </summary>
        public int ReadInt32ValueFromHoldingRegisters(byte slaveAddress,
                                                      ushort registerAddress)
        {
            if (Status == ConnectionStatusType.Connected)
            {
                int value;
                try
                {
                    var inRegs = _modbusSerialMaster.ReadHoldingRegisters(
                                                            slaveAddress, 
                                                            registerAddress, 
                                                            2);
                    value = TwoRegisterToInt32(inRegs);
                }
                catch (Exception)
                {
                    throw new ApplicationException(AppName
                        + "Could not read from register. "
                        + GenLogMessage(slaveAddress, registerAddress, "Int32"));
                }
                return value;
            }
            else throw new ApplicationException(AppName
                                    + "ModbusDriver is not connected. Use "
                                    + "Connect() method.");
        }
        #endregion

        #region - TransmissionConvert -

        /// <summary>
        /// registers[0] is the high word: {1, 4464} gives 1 * 65536 + 4464 = 70000. The 65536u
        /// literal makes the arithmetic uint, and the largest result, 65535 * 65536 + 65535 =
        /// 4294967295, fits exactly. The array must hold at least two elements.
        /// </summary>
        private static UInt32 TwoRegisterToUInt32(ushort[] registers)
        {
            return registers[0] * 65536u + registers[1];
        }

        /// <summary>
        /// Splits the value into its high and low 16 bits. For 70000 that is 70000 / 65536 = 1 and
        /// 70000 % 65536 = 4464, giving {1, 4464}. Values up to 65535 take the else branch, which
        /// gives the same result, so 500 becomes {0, 500}.
        /// </summary>
        private static ushort[] UInt32ToTwoRegister(UInt32 value)
        {
            ushort[] registers = new ushort[2];
            if (value > ushort.MaxValue)
            {
                registers[0] = (ushort)(value / 65536);
                registers[1] = (ushort)(value % 65536); 
            }
            else
            {
                registers[0] = 0;
                registers[1] = (ushort)value;
            }
            return registers;
        }

        /// <summary>
        /// Reinterprets the bits as signed through a binary-string round trip. Convert.ToString has
        /// no uint overload, so the value widens to long and prints as at most 32 unsigned binary
        /// digits. Convert.ToInt32 with base 2 reads a full 32-digit string as two's complement. So
        /// 4294967294, which prints as 31 ones followed by a zero, becomes -2, while 5 prints as
        /// 101 and stays 5.
        /// </summary>
        private static Int32 TwoRegisterToInt32(ushort[] registers)
        {
            var unsignedValue = TwoRegisterToUInt32(registers);
            string binSignedValue = Convert.ToString(unsignedValue, 2);
            return Convert.ToInt32(binSignedValue, 2);
        }

        /// <summary>
        /// Reverses the round trip: Convert.ToString of a negative int in base 2 gives its 32-digit
        /// two's complement pattern, which ToUInt32 reads as unsigned. So -2 becomes 4294967294 and
        /// then {65535, 65534}, while 0 prints as 0 and gives {0, 0}.
        /// </summary>
        private static ushort[] Int32ToTwoRegister(Int32 signedValue)
        {
            string binSignedValue = Convert.ToString(signedValue, 2);
            uint unsignedValue = Convert.ToUInt32(binSignedValue, 2);
            return UInt32ToTwoRegister(unsignedValue);
        }

        #endregion

        #region - GenLogMessage -

        /// <summary>
        /// Write variant. The value is taken as long so that byte, ushort, uint and int all fit; a
        /// failed UInt32 write of 70000 to slave 1, register 10 reads Info: [value: 70000 | slave
        /// address: 1 | register address 10 | type: UInt32].
        /// </summary>
        private static string GenLogMessage(byte slaveAddress, 
                                            ushort registerAddress, 
                                            long value,
                                            string valueType)
        {
            var message = "Info: " +
                            "[value: {0} | slave address: {1} | " +
                            "register address {2} | type: {3}]";
            return String.Format(message,
                                 value, 
                                 slaveAddress, 
                                 registerAddress, 
                                 valueType);
        }

        /// <summary>
        /// Read variant: the same layout without a value field.
        /// </summary>
        private static string GenLogMessage(byte slaveAddress, 
                                            ushort registerAddress,
                                            string valueType)
        {
                var message = "Info: " +
                                "[slave address: {0} | " +
                                "register address {1} | type: {2}]";
            return String.Format(message, 
                                 slaveAddress,
                                 registerAddress, 
                                 valueType);
        }
        #endregion
    }
}

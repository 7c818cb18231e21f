/*
 * Wraps an IModbusCommands object so that each holding-register read or write runs on a background
 * thread, and the caller waits at most TimeOut milliseconds for it. Each public Read or Write
 * packs its arguments into a RegisterData. StartAsyncReading or StartAsyncWriting then starts a
 * worker, which dispatches on ValueType to the typed command under a lock. The worker stores any
 * exception in _errorStatus and passes a read result back through _readingResult as a long. After
 * the join, a stored error is rethrown as ApplicationException, and a timeout reopens the port and
 * throws the not-responding message. Connect must be called first, because the serial commands
 * object refuses reads and writes while disconnected.
 */
using System;
using System.Threading;

namespace EvreNo
{
    public class ModbusDriver
	{
		private const string AppName = "EvreNo: \n";
        /// <summary>
        /// Message of the ApplicationException raised by GenerateDeviceIsNotResponding when a
        /// worker does not finish within TimeOut.
        /// </summary>
        private const string DeviceIsNotRespondingMessage = AppName
                          + "The device is not responding."
                          + " Please check: \n 1. The chosen port. \n 2. Connect"
                          + " the device to the port. \n 3. Activate the device."
                          + " \n You must then reconnect the device.";

        /// <summary>
        /// Replaced as a whole when PortName is set. Connect, Disconnect and every read and write
        /// go through whichever instance is current.
        /// </summary>
        private IModbusCommands _modbusCommands;
		/// <summary>
		/// Shared between caller and worker: the caller clears it before each start, the worker
		/// sets it on failure, and the caller checks it after the join. It is a mutable struct held
		/// in a field, so NewError and ErrorClear change this field in place.
		/// </summary>
		private ErrorStatus _errorStatus;
		/// <summary>
		/// Read worker's output, widened to long so all four value types fit. StartAsyncReading
		/// zeroes it before each start and returns it after a successful join.
		/// </summary>
		private long _readingResult;
		/// <summary>
		/// Milliseconds passed to Thread.Join. A timed-out call waits once in StartAsync and once
		/// more in GenerateDeviceIsNotResponding, so with the default 1000 the caller can block
		/// about 2000 ms plus the reconnect before the exception.
		/// </summary>
		private int _timeOut = 1000;
        private string _portName;

		public int TimeOut
		{
			get { return _timeOut; }
			set { _timeOut = value; }
		}

		/// <summary>
		/// Write-only. It closes the current port and builds a new serial commands object for the
		/// name. That object starts Disconnected, so Connect must be called again before the next
		/// read or write. If its constructor throws, the field keeps the old, already closed
		/// instance and the caller gets the couldn't-change-port error.
		/// </summary>
		public string PortName 
        {
            set
            {
                _portName = value;
                try { Disconnect(); }
                catch { /*hide e because don't need to check connection */ }
                try { _modbusCommands = new ModbusSerialRtuCommands(_portName); }
                catch { throw new ApplicationException(
                                            AppName + "Couldn't change port."); }
            }
        }

        /// <summary>
        /// Selects which typed command the workers call and which cast is applied to the long value
        /// going in and out.
        /// </summary>
        private enum ValueTypes
        {
            Byte,
            UInt16,
            UInt32,
            Int32
        }

        /// <summary>
        /// Carries a worker's exception message across to the waiting caller thread.
        /// </summary>
        private struct ErrorStatus
        {
            public bool IsError { get; private set; }
            public string Message { get; private set; }

            public void NewError(string message)
            {
                IsError = true;
                Message = message;
            }
            public void ErrorClear()
            {
                IsError = false;
                Message = string.Empty;
            }
        }

        /// <summary>
        /// Bundles the arguments for the single object parameter of Thread.Start. Being a struct,
        /// it is boxed there and unboxed by the worker.
        /// </summary>
        private struct RegisterData
        {
            public byte DeviceAddress { get; private set; }
            public ushort RegisterAddress { get; private set; }
            public long Value { get; private set; }
            public ValueTypes ValueType { get; private set; }

            /// <summary>
            /// value defaults to 0, which the read wrappers rely on, since ReadFromRegister ignores
            /// Value.
            /// </summary>
            public RegisterData(byte deviceAddress,
                                ushort registerAddress,
                                ValueTypes valueType,                                
                                long value = 0)
                : this()
            {
               DeviceAddress = deviceAddress;
                RegisterAddress = registerAddress;
                ValueType = valueType;
                Value = value;
            }
        }

        /// <summary>
        /// Only creates the serial commands object; the port stays closed until Connect is called.
        /// </summary>
        public ModbusDriver(string portName)
        {
            _modbusCommands = new ModbusSerialRtuCommands(portName);
            _errorStatus = new ErrorStatus();
        }

        public void Connect()
        { 
            // Runs directly on the caller's thread, without the timeout or the lock used by reads
            // and writes. A second Connect while connected throws the already-connected error.
            _modbusCommands.Connect();
        }

        public void Disconnect()
        {
           _modbusCommands.Disconnect();
        }

        /// <summary>
        /// Each write wrapper widens its value into RegisterData.Value, a long, then blocks until
        /// the worker finishes, fails or times out.
        /// </summary>
        public void WriteByte_HoldingRegisters(byte slaveAddress,
                                               ushort registerAddress,
                                               byte value)
        {
            var registerData = new RegisterData(slaveAddress, 
                                                registerAddress, 
                                                ValueTypes.Byte, 
                                                value);
            StartAsyncWriting(registerData);
        }

        public void WriteUInt16_HoldingRegisters(byte slaveAddress, 
                                                 ushort registerAddress, 
                                                 ushort value)
        {
            var registerData = new RegisterData(slaveAddress, 
                                                registerAddress, 
                                                ValueTypes.UInt16, value);
            StartAsyncWriting(registerData);
        }

        public void WriteUInt32_HoldingRegisters(byte slaveAddress, 
                                                 ushort registerAddress,
                                                 UInt32 value)
        {
            var registerData = new RegisterData(slaveAddress, 
                                                registerAddress, 
                                                ValueTypes.UInt32, value);
            StartAsyncWriting(registerData);
        }

        public void WriteInt32_HoldingRegisters(byte slaveAddress, 
                                                ushort registerAddress, 
                                                Int32 value)
        {
            var registerData = new RegisterData(slaveAddress, 
                                                registerAddress, 
                                                ValueTypes.Int32, value);
            StartAsyncWriting(registerData);
        }

        /// <summary>
        /// Each read wrapper casts the long back to its own type. The worker stored a value of that
        /// same type, so the cast restores it unchanged; for example, an Int32 of -5 comes back as
        /// -5.
        /// </summary>
        public byte ReadByte_HoldingRegisters(byte slaveAddress, 
                                              ushort registerAddress)
        {
            var registerData = new RegisterData(slaveAddress, 
                                                registerAddress, 
                                                ValueTypes.Byte);
            return (byte)StartAsyncReading(registerData);
        }

        public ushort ReadUInt16_HoldingRegisters(byte slaveAddress, 
                                                 ushort registerAddress)
        {
            var registerData = new RegisterData(slaveAddress, 
                                                registerAddress, 
                                                ValueTypes.UInt16);
            return (ushort)StartAsyncReading(registerData);
        }

        public UInt32 ReadUInt32_HoldingRegisters(byte slaveAddress, 
                                                  ushort registerAddress)
        {
            var registerData = new RegisterData(slaveAddress, 
                                                registerAddress,
                                                ValueTypes.UInt32);
            return (UInt32)StartAsyncReading(registerData);
        }

        public int ReadInt32_HoldingRegisters(byte slaveAddress, 
                                              ushort registerAddress)
        {
            var registerData = new RegisterData(slaveAddress, 
                                                registerAddress, 
                                                ValueTypes.Int32);
            return (int)StartAsyncReading(registerData);
        }

        #region - HelperMethods -

        #region - WriteToRegister -

        /// <summary>
        /// Narrows writeValue back to the command's type. The public wrappers only store values of
        /// the matching type, so the casts lose nothing. A ValueTypes value outside the four cases
        /// matches no branch and writes nothing.
        /// </summary>
        private void WriteToRegister(ValueTypes valueType,
                                    byte deviceAddress,
                                    ushort registerAddress,
                                    long writeValue)
        {
            // Serializes all register traffic on this driver, so a worker still running after a
            // timeout and the worker of the next call never issue requests at the same time.
            lock (this)
            {
                switch (valueType)
                {
                    case ValueTypes.Byte:
                        _modbusCommands.WriteByteValueToHoldingRegisters(deviceAddress, 
                                                            registerAddress,
                                                            (byte)writeValue);
                        break;
                    case ValueTypes.UInt16:
                        _modbusCommands.WriteUInt16ValueToHoldingRegisters(deviceAddress, 
                                                            registerAddress,
                                                            (ushort)writeValue);
                        break;
                    case ValueTypes.UInt32:
                        _modbusCommands.WriteUInt32ValueToHoldingRegisters(deviceAddress, 
                                                            registerAddress, 
                                                            (UInt32)writeValue);
                        break;
                    case ValueTypes.Int32:
                        _modbusCommands.WriteInt32ValueToHoldingRegisters(deviceAddress, 
                                                            registerAddress, 
                                                            (Int32)writeValue);
                        break;
                }
            }
        }

        private void WriteToRegister(RegisterData registerData)
        {
            WriteToRegister(registerData.ValueType,
                            registerData.DeviceAddress,
                            registerData.RegisterAddress,
                            registerData.Value);
        }

        #endregion

        #region - ReadFromRegister -

        /// <summary>
        /// Widens each typed result to long, which holds both UInt32 values up to 4294967295 and
        /// negative Int32 values. An unmatched valueType returns 0.
        /// </summary>
        private long ReadFromRegister(ValueTypes valueType,
                                      byte deviceAddress,
                                      ushort registerAddress)
        {
            long result = 0;
            lock (this)
            {
                switch (valueType)
                {
                    case ValueTypes.Byte:
                        result = _modbusCommands.ReadByteValueFromHoldingRegisters(deviceAddress, registerAddress);
                        break;
                    case ValueTypes.UInt16:
                        result = _modbusCommands.ReadUInt16ValueFromHoldingRegisters(deviceAddress, registerAddress);
                        break;
                    case ValueTypes.UInt32:
                        result = _modbusCommands.ReadUInt32ValueFromHoldingRegisters(deviceAddress, registerAddress);
                        break;
                    case ValueTypes.Int32:
                        result = _modbusCommands.ReadInt32ValueFromHoldingRegisters(deviceAddress, registerAddress);
                        break;
                }
            }
            return result;
        }

        private long ReadFromRegister(RegisterData registerData)
        {
            return ReadFromRegister(registerData.ValueType,
                                 registerData.DeviceAddress,
                                 registerData.RegisterAddress);
        }

        #endregion

        #region - StartAsync -

        /// <summary>
        /// The error is cleared before the worker starts, so a failure from an earlier call cannot
        /// be rethrown here. The error check comes before the timeout check, so a worker that
        /// failed within the wait surfaces its own message rather than the not-responding one.
        /// </summary>
        private void StartAsyncWriting(RegisterData registerData)
        {
            _errorStatus.ErrorClear();
            Thread writeThread = new Thread(AsyncWriting);
            // A background thread, so an unfinished worker does not keep the process alive.
            writeThread.IsBackground = true;
            writeThread.Start(registerData);
            // True only if the worker ended within TimeOut milliseconds.
            bool isJoin = writeThread.Join(TimeOut);
            if (_errorStatus.IsError)
                throw new ApplicationException(_errorStatus.Message);
            if (isJoin == false)
            {
                GenerateDeviceIsNotResponding(writeThread);
                writeThread.Abort();
            }
        }

        /// <summary>
        /// Any exception from the command layer, including the not-connected one, is caught and
        /// stored rather than left on the thread, where an unhandled exception would end the
        /// process.
        /// </summary>
        private void AsyncWriting(object data)
        {
            var registerData = (RegisterData)data;
            try
            {
                WriteToRegister(registerData);
            }
            catch (Exception ex)
            {
                _errorStatus.NewError(ex.Message);
            }
        }

        /// <summary>
        /// Follows the same sequence as StartAsyncWriting, plus _readingResult is zeroed before the
        /// start and returned only after the worker joined without error.
        /// </summary>
        private long StartAsyncReading(RegisterData registerData)
        {
            _errorStatus.ErrorClear();
            _readingResult = 0;
            Thread readThread = new Thread(AsyncReading);
            readThread.IsBackground = true;
            readThread.Start(registerData);
            bool isJoin = readThread.Join(TimeOut);
            if (_errorStatus.IsError)
                throw new ApplicationException(_errorStatus.Message);
            if (isJoin == false)
            {
                GenerateDeviceIsNotResponding(readThread);
                readThread.Abort();
            }
            return _readingResult;
        }

        /// <summary>
        /// Publishes the result through the shared field, which the caller reads only after Join
        /// returned true.
        /// </summary>
        private void AsyncReading(object data)
        {
            var registerData = (RegisterData)data;
            try
            {
                _readingResult = ReadFromRegister(registerData);
            }
            catch (Exception ex)
            {
                _errorStatus.NewError(ex.Message);
            }
        }
        #endregion

        #region - ConnectionErrorResult -

        /// <summary>
        /// Disconnect and Connect run before the throw, so the caller receives the error with the
        /// port already reopened. If either one throws, that exception is raised instead of the
        /// message. Closing the port ends the worker's blocked call; the worker is awaited so that
        /// its late error cannot reach the next call.
        /// </summary>
        private void GenerateDeviceIsNotResponding(Thread worker)
        {
            Disconnect();
            worker.Join(TimeOut);
            Connect();
            throw new ApplicationException(DeviceIsNotRespondingMessage);

        }

        #endregion

        #endregion
    }
}

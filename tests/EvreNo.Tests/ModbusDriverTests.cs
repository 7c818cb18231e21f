using System;
using System.Collections.Generic;
using Xunit;

namespace EvreNo
{
    /// <summary>
    /// Each public operation of the driver, through ModbusDriver to the stand-in device over socat.
    /// </summary>
    public class ModbusDriverTests : IClassFixture<SerialLines>, IDisposable
    {
        private const byte Slave = SerialLines.SlaveAddress;

        private readonly SerialLines _lines;
        /// <summary>
        /// xUnit builds a new instance for each test, so this list holds only the current test's
        /// drivers.
        /// </summary>
        private readonly List<ModbusDriver> _drivers = new List<ModbusDriver>();

        public ModbusDriverTests(SerialLines lines)
        {
            _lines = lines;
        }

        /// <summary>
        /// Drivers are closed after each test, even a failed one, so that no open port is left to
        /// take the next test's replies.
        /// </summary>
        private ModbusDriver NewDriver(string portName)
        {
            var driver = new ModbusDriver(portName);
            _drivers.Add(driver);
            return driver;
        }

        public void Dispose()
        {
            // An ApplicationException from one Disconnect is swallowed so the loop still reaches
            // the remaining drivers.
            foreach (var driver in _drivers)
                try { driver.Disconnect(); }
                catch (ApplicationException) { }
        }

        [Fact]
        public void ConnectDisconnectAndConnectAgain_SecondConnectAndMissingPortThrow()
        {
            var driver = NewDriver(_lines.PortName);
            driver.Connect();
            driver.Disconnect();
            // A Connect after Disconnect succeeds; only the one that follows, on a driver that is
            // already connected, must fail.
            driver.Connect();
            var again = Assert.Throws<ApplicationException>(() => driver.Connect());
            Assert.Contains("already connected", again.Message);

            // SerialLines names its links with a random Guid, so this path matches no line and
            // Connect has no port to open.
            var missing = NewDriver("/tmp/ttyEvreNoTest-missing");
            var failed = Assert.Throws<ApplicationException>(() => missing.Connect());
            Assert.Contains("The serial port is unavailable. Connect failed.", failed.Message);
        }

        [Fact]
        public void OneRegister_ReadsBackWhatWasWritten_ByteKeepsLow8Bits()
        {
            var driver = NewDriver(_lines.PortName);
            driver.Connect();
            // Register 10 gets 0x0123, which needs more than 8 bits, and register 11 gets 200,
            // which fits in one byte.
            driver.WriteUInt16_HoldingRegisters(Slave, 10, 0x0123);
            driver.WriteByte_HoldingRegisters(Slave, 11, 200);

            Assert.Equal(0x0123, driver.ReadUInt16_HoldingRegisters(Slave, 10));
            // Reading a byte from 0x0123 gives 0x23, so only the low 8 bits are kept.
            Assert.Equal(0x23, driver.ReadByte_HoldingRegisters(Slave, 10));
            Assert.Equal(200, driver.ReadByte_HoldingRegisters(Slave, 11));
            Assert.Equal(200, driver.ReadUInt16_HoldingRegisters(Slave, 11));
        }

        [Fact]
        public void ThirtyTwoBitValues_SpanTwoRegisters_HighWordFirst()
        {
            var driver = NewDriver(_lines.PortName);
            driver.Connect();
            // 70000 is 1 × 65536 + 4464, so register 20 holds the high word 1 and register 21
            // holds the low word 4464.
            driver.WriteUInt32_HoldingRegisters(Slave, 20, 70000);
            Assert.Equal(1, driver.ReadUInt16_HoldingRegisters(Slave, 20));
            Assert.Equal(4464, driver.ReadUInt16_HoldingRegisters(Slave, 21));
            Assert.Equal(70000u, driver.ReadUInt32_HoldingRegisters(Slave, 20));

            driver.WriteInt32_HoldingRegisters(Slave, 30, -2);
            Assert.Equal(-2, driver.ReadInt32_HoldingRegisters(Slave, 30));
            // As a 32-bit pattern, -2 is 0xFFFFFFFE, which reads as 4294967294 unsigned; both
            // reads see the same two registers.
            Assert.Equal(4294967294u, driver.ReadUInt32_HoldingRegisters(Slave, 30));
        }

        [Fact]
        public void CallsBeforeConnect_Throw()
        {
            var driver = NewDriver(_lines.PortName);
            // Reads and writes are both expected to fail before Connect, with the message starting
            // with the "EvreNo: " prefix.
            var read = Assert.Throws<ApplicationException>(
                () => driver.ReadUInt16_HoldingRegisters(Slave, 0));
            var write = Assert.Throws<ApplicationException>(
                () => driver.WriteUInt16_HoldingRegisters(Slave, 0, 1));
            Assert.StartsWith("EvreNo: ", read.Message);
            Assert.Contains("ModbusDriver is not connected", read.Message);
            Assert.Contains("ModbusDriver is not connected", write.Message);
        }

        [Fact]
        public void SilentDevice_ThrowsNotResponding_AndThePortIsReopened()
        {
            var driver = NewDriver(_lines.PortName);
            driver.Connect();
            // The device ignores frames for any other slave address, so the read for slave 9 gets
            // no reply and fails once the 300 timeout passes.
            driver.TimeOut = 300;
            var silent = Assert.Throws<ApplicationException>(
                () => driver.ReadUInt16_HoldingRegisters(9, 0));
            Assert.Contains("The device is not responding", silent.Message);

            // The write and read that follow on the same driver must still succeed after the
            // timeout.
            driver.TimeOut = 2000;
            driver.WriteUInt16_HoldingRegisters(Slave, 40, 42);
            Assert.Equal(42, driver.ReadUInt16_HoldingRegisters(Slave, 40));
        }

        [Fact]
        public void DeviceRefusal_ThrowsReadAndWriteErrors()
        {
            var driver = NewDriver(_lines.PortName);
            driver.Connect();
            // The device keeps registers 0 to 99, so address 100 plus one register passes 100 and
            // the device answers with an illegal data address exception instead of data.
            var read = Assert.Throws<ApplicationException>(
                () => driver.ReadUInt16_HoldingRegisters(Slave, 100));
            var write = Assert.Throws<ApplicationException>(
                () => driver.WriteUInt16_HoldingRegisters(Slave, 100, 1));
            Assert.Contains("Could not read from register. Info: [", read.Message);
            Assert.Contains("Could not write value to register. Info: [", write.Message);
        }

        [Fact]
        public void ChangingThePort_TalksToTheOtherDevice()
        {
            var driver = NewDriver(_lines.PortName);
            driver.Connect();
            driver.WriteUInt16_HoldingRegisters(Slave, 5, 111);

            // The second line has its own device whose registers start at 0, so register 5 reads 0
            // there although 111 went to the first device. Connect is expected to succeed after
            // the port change without a Disconnect.
            driver.PortName = _lines.SecondPortName;
            driver.Connect();
            Assert.Equal(0, driver.ReadUInt16_HoldingRegisters(Slave, 5));
            driver.WriteUInt16_HoldingRegisters(Slave, 5, 222);
            Assert.Equal(222, driver.ReadUInt16_HoldingRegisters(Slave, 5));
        }
    }
}

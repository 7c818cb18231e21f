// Writes a value of each type to the device's holding registers, reads each back and prints both.
// Run: dotnet run --project example -- PORT [SLAVE]
using System;

namespace EvreNo
{
    class Program
    {
        static int Main(string[] args)
        {
            var slaveAddress = args.Length > 1 ? byte.Parse(args[1]) : (byte)1;
            try
            {
                var driver = new ModbusDriver(args[0]);
                driver.Connect();
                // The values go to registers 0, 1, 2 to 3 and 4 to 5, because each 32-bit value
                // takes two registers.
                driver.WriteByte_HoldingRegisters(slaveAddress, 0, 200);
                driver.WriteUInt16_HoldingRegisters(slaveAddress, 1, 4660);
                driver.WriteUInt32_HoldingRegisters(slaveAddress, 2, 70000);
                driver.WriteInt32_HoldingRegisters(slaveAddress, 4, -2);
                // Print takes long, so the byte, ushort, uint and int results all widen to one
                // type.
                Print("Byte", 0, 200, driver.ReadByte_HoldingRegisters(slaveAddress, 0));
                Print("UInt16", 1, 4660, driver.ReadUInt16_HoldingRegisters(slaveAddress, 1));
                Print("UInt32", 2, 70000, driver.ReadUInt32_HoldingRegisters(slaveAddress, 2));
                Print("Int32", 4, -2, driver.ReadInt32_HoldingRegisters(slaveAddress, 4));
                driver.Disconnect();
                return 0;
            }
            catch (ApplicationException ex)
            {
                // The driver's errors seen in the tests are ApplicationException, and the program
                // then exits with code 1.
                Console.WriteLine(ex.Message);
                return 1;
            }
        }

        private static void Print(string type, int register, long written, long read)
        {
            Console.WriteLine("{0} at register {1}: wrote {2}, read {3}", type, register, written, read);
        }
    }
}

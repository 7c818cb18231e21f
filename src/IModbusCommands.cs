/*
 * Declares what a Modbus transport must offer: opening and closing the link, and writing or
 * reading one value in a slave's holding registers as a byte, a 16-bit or a 32-bit number. In
 * ModbusDriver, reads and writes reach it from worker threads inside a lock, while Connect and
 * Disconnect run on the caller's thread.
 */
using System;

namespace EvreNo
{
    interface IModbusCommands
    {
        //Open/Close connection
        void Connect();
        void Disconnect();
        //Write
        void WriteByteValueToHoldingRegisters(byte slaveAddress, 
                                              ushort registerAddress, 
                                              byte value);
        void WriteUInt16ValueToHoldingRegisters(byte slaveAddress, 
                                                ushort registerAddress,
                                                ushort value);
        /// <summary>
        /// In ModbusSerialRtuCommands, the 32-bit members use two consecutive registers starting at
        /// registerAddress, with the high 16 bits first.
        /// </summary>
        void WriteUInt32ValueToHoldingRegisters(byte slaveAddress,
                                                ushort registerAddress,
                                                UInt32 value);
        void WriteInt32ValueToHoldingRegisters(byte slaveAddress,
                                               ushort registerAddress,
                                               int value);
        //Read
        byte ReadByteValueFromHoldingRegisters(byte slaveAddress, 
                                               ushort registerAddress);
        ushort ReadUInt16ValueFromHoldingRegisters(byte slaveAddress, 
                                                   ushort registerAddress);
        UInt32 ReadUInt32ValueFromHoldingRegisters(byte slaveAddress, 
                                                   ushort registerAddress);
        int ReadInt32ValueFromHoldingRegisters(byte slaveAddress, 
                                               ushort registerAddress);
    }
}

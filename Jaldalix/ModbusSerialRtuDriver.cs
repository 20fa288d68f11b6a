/*
 * Reads and writes Modbus holding registers over a serial port in RTU mode, and reports each
 * outcome through LogWriter. Connect must run first, because it wraps the current SerialPort in
 * the master that every read and write uses. Failures in reads and writes are caught and logged
 * rather than thrown. Byte and 16-bit values take one register, and 32-bit values span two, high
 * word first, split and joined by the private helpers. WriteToRegister and ReadFromRegister
 * dispatch on ValueTypes, taking either explicit arguments or a RegisterData record.
 */
using Modbus.Device;
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;

namespace Jaldalix
{
	public class ModbusSerialRtuDriver : ILog //класс для работы с Serial RTU
	{
		/// <summary>
		/// Connect creates this from the current port, and it is null until then, so any read or
		/// write made earlier fails inside its try block and is only logged.
		/// </summary>
		ModbusSerialMaster _modbusSerialMaster;

		/// <summary>
		/// Every status line of the driver passes through here: messages containing the quoted text
		/// are dropped and all others go to LogWriter.
		/// </summary>
		public string LogMessage
		{
			set
			{
				if (!value.Contains("Порт закрыт"))
				{
					LogWriter.LogMessage = value;
				}
			}
		}

		SerialPort _serialPort = new SerialPort();

		public ModbusSerialRtuDriver(SerialPort serialPort)
		{
			_serialPort = serialPort;

			// Sets only the calling thread's UI culture, so localized text such as exception
			// messages that later reach the log is in English on that thread.
			Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
		}

		/// <summary>
		/// An existing master keeps using the old port, so Connect must be called again for the new
		/// one to take effect.
		/// </summary>
		public SerialPort SerialPort { set { _serialPort = value; } } //установка порта

		public void Connect()
		{
			try
			{
				_modbusSerialMaster = ModbusSerialMaster.CreateRtu(_serialPort);
				LogMessage = "Connected.";
			}
			catch (Exception e)
			{
				LogMessage = "Error: " + e.Message;
			}

		}

		/// <summary>
		/// The decimal is truncated toward zero, and a value outside the Int32 range throws
		/// OverflowException here, which is not caught.
		/// </summary>
		public void Test(decimal value)
		{
			var registers = Int32ToTwoRegister((int)value);
			var roundTrip = TwoRegisterToInt32(registers);

			LogMessage = roundTrip.ToString();
		}

		/// <summary>
		/// Describes one register access; the shorter constructors set Id and Value to 0.
		/// </summary>
		public struct RegisterData
		{
			public RegisterData(int id, byte deviceAddress, ushort registerAddress, ValueTypes valueType, long value)
			{
				DeviceAddress = deviceAddress;
				RegisterAddress = registerAddress;
				ValueType = valueType;
				Value = value;
				Id = id;
			}

			public RegisterData(int id, byte deviceAddress, ushort registerAddress, ValueTypes valueType) : this(id, deviceAddress, registerAddress, valueType, 0) { }

			public RegisterData(byte deviceAddress, ushort registerAddress, ValueTypes valueType) : this(0, deviceAddress, registerAddress, valueType, 0) { }

			public RegisterData(byte deviceAddress, ushort registerAddress, ValueTypes valueType, long value) : this(0, deviceAddress, registerAddress, valueType, value) { }

			public byte DeviceAddress; //адрес слейва
			public int Id;  //тестовый id
			public ushort RegisterAddress;  //адрес регистра
			public long Value; //значение
			public ValueTypes ValueType; //тип значения
		}

		public void WriteByteValueToHoldingRegisters(byte slaveAddress, ushort registerAddress, byte value)
		{
			try
			{
				// The byte is widened to 16 bits, so the register's high byte is written as 0.
				_modbusSerialMaster.WriteSingleRegister(slaveAddress, registerAddress, value);
				LogMessage = "Write byte value to single register - OK.";
			}
			catch (Exception e)
			{
				LogMessage = e.Message;
			}
		}

		public void WriteUInt16ValueToHoldingRegisters(byte slaveAddress, ushort registerAddress, ushort value)
		{
			try
			{
				_modbusSerialMaster.WriteSingleRegister(slaveAddress, registerAddress, value);
				LogMessage = "Write 16-bit unsigned value to single register - OK.";
			}
			catch (Exception e)
			{
				LogMessage = e.Message;
			}
		}

		public void WriteUInt32ValueToHoldingRegisters(byte slaveAddress, ushort registerAddress, UInt32 value)
		{
			try
			{
				_modbusSerialMaster.WriteMultipleRegisters(slaveAddress, registerAddress, UInt32ToTwoRegister(value));
				LogMessage = "Write 32-bit unsigned value to two registers - OK.";
			}
			catch (Exception e)
			{
				LogMessage = e.Message;
			}
		}

		public void WriteInt32ValueToHoldingRegisters(byte slaveAddress, ushort registerAddress, Int32 value)
		{
			try
			{
				// The value is sent as its two's-complement pattern, so -1 becomes 0xFFFF, 0xFFFF.
				_modbusSerialMaster.WriteMultipleRegisters(slaveAddress, registerAddress, Int32ToTwoRegister(value));
				LogMessage = "Write 32-bit signed value to two registers - OK.";
			}
			catch (Exception e)
			{
				LogMessage = e.Message;
			}
		}

		public byte ReadByteValueFromHoldingRegisters(byte slaveAddress, ushort registerAddress)
		{
			// If the read fails, this zero-filled array remains, so the method returns 0 after
			// logging the error.
			ushort[] registers = new ushort[1];
			try
			{
				registers = _modbusSerialMaster.ReadHoldingRegisters(slaveAddress, registerAddress, 1);
				LogMessage = "Read byte value from single register - OK.";
			}
			catch (Exception e)
			{
				LogMessage = e.Message;
			}

			// Only the low 8 bits are kept, so 0x0123 reads as 0x23.
			return (byte)registers[0];
		}

		public ushort ReadUInt16ValueFromHoldingRegisters(byte slaveAddress, ushort registerAddress)
		{
			ushort[] registers = new ushort[1];
			try
			{
				registers = _modbusSerialMaster.ReadHoldingRegisters(slaveAddress, registerAddress, 1);
				LogMessage = "Read 16-bit unsigned value from single register - OK.";
			}
			catch (Exception e)
			{
				LogMessage = e.Message;
			}

			return registers[0];
		}

		public UInt32 ReadUInt32ValueFromHoldingRegisters(byte slaveAddress, ushort registerAddress)
		{
			ushort[] registers = new ushort[2];
			try
			{
				registers = _modbusSerialMaster.ReadHoldingRegisters(slaveAddress, registerAddress, 2);
				LogMessage = "Read 32-bit unsigned value from two registers - OK.";
			}
			catch (Exception e)
			{
				LogMessage = e.Message;
			}
			// If the read fails, both words stay 0 and the result is 0.
			return TwoRegisterToUInt32(registers);
		}

		public Int32 ReadInt32ValueFromHoldingRegisters(byte slaveAddress, ushort registerAddress)
		{
			ushort[] registers = new ushort[2];
			try
			{
				registers = _modbusSerialMaster.ReadHoldingRegisters(slaveAddress, registerAddress, 2);
				LogMessage = "Read 32-bit signed value from two registers - OK.";
			}
			catch (Exception e)
			{
				LogMessage = e.Message;
			}

			return TwoRegisterToInt32(registers);
		}

		UInt32 TwoRegisterToUInt32(ushort[] registers)
		{
			// The first register is the high word, so [1, 4464] gives 1 * 65536 + 4464 = 70000.
			return registers[0] * 0x10000u + registers[1];
		}

		ushort[] UInt32ToTwoRegister(UInt32 value)
		{
			ushort[] registers = new ushort[2];
			// Both branches split the same way, because for values up to 65535 the division also
			// gives a high word of 0.
			if (value > ushort.MaxValue)
			{
				// For example, 70000 splits into 70000 / 65536 = 1 and 70000 % 65536 = 4464.
				registers[0] = (ushort)(value / 0x10000);
				registers[1] = (ushort)(value % 0x10000);
			}
			else
			{
				registers[0] = 0;
				registers[1] = (ushort)value;
			}

			return registers;
		}

		int TwoRegisterToInt32(ushort[] registers)
		{
			var value = TwoRegisterToUInt32(registers);
			// Convert.ToInt32 with base 2 reads a full 32-digit pattern as two's complement, so
			// 0xFFFFFFFF becomes -1 while 70000 stays 70000.
			var binValue = Convert.ToString(value, 2);
			return Convert.ToInt32(binValue, 2);
		}

		ushort[] Int32ToTwoRegister(Int32 signedValue)
		{
			// For negative values, base 2 gives the two's-complement pattern; -1 becomes 32 ones,
			// which ToUInt32 reads as 4294967295.
			var binValue = Convert.ToString(signedValue, 2);
			var value = Convert.ToUInt32(binValue, 2);
			return UInt32ToTwoRegister(value);
		}

		public enum ValueTypes
		{
			Byte,
			UInt16,
			UInt32,
			Int32
		}

		/// <summary>
		/// In an unchecked context the long is narrowed with wraparound, so 300 written as Byte
		/// becomes 44. A type not in the switch writes nothing.
		/// </summary>
		public void WriteToRegister(ValueTypes valueType, byte deviceAddress, ushort registerAddress, long writeValue)
		{
			switch (valueType)
			{
				case ValueTypes.Byte:
					WriteByteValueToHoldingRegisters(deviceAddress, registerAddress, (byte)writeValue);
					break;
				case ValueTypes.UInt16:
					WriteUInt16ValueToHoldingRegisters(deviceAddress, registerAddress, (UInt16)writeValue);
					break;
				case ValueTypes.UInt32:
					WriteUInt32ValueToHoldingRegisters(deviceAddress, registerAddress, (UInt32)writeValue);
					break;
				case ValueTypes.Int32:
					WriteInt32ValueToHoldingRegisters(deviceAddress, registerAddress, (Int32)writeValue);
					break;
				default:
					break;

			}

		}

		public long ReadFromRegister(ValueTypes valueType, byte deviceAddress, ushort registerAddress)
		{
			// This stays 0 for a type not covered by the switch.
			long readValue = 0;

			switch (valueType)
			{
				case ValueTypes.Byte:
					readValue = ReadByteValueFromHoldingRegisters(deviceAddress, registerAddress);
					break;
				case ValueTypes.UInt16:
					readValue = ReadUInt16ValueFromHoldingRegisters(deviceAddress, registerAddress);
					break;
				case ValueTypes.UInt32:
					readValue = ReadUInt32ValueFromHoldingRegisters(deviceAddress, registerAddress);
					break;
				case ValueTypes.Int32:
					readValue = ReadInt32ValueFromHoldingRegisters(deviceAddress, registerAddress);
					break;

			}

			return readValue;
		}

		public void WriteToRegister(RegisterData registerData)
		{
			WriteToRegister(registerData.ValueType, registerData.DeviceAddress, registerData.RegisterAddress, registerData.Value);
		}

		public long ReadFromRegister(RegisterData registerData)
		{
			return ReadFromRegister(registerData.ValueType, registerData.DeviceAddress, registerData.RegisterAddress);
		}

	}
}

// Stand-in for NModbus4's Modbus.Device.ModbusSerialMaster, which no package registry here serves:
// only the members that ModbusSerialRtuDriver calls, doing Modbus RTU on the given SerialPort.
using System;
using System.IO;
using System.IO.Ports;

namespace Modbus.Device
{
    public class ModbusSerialMaster
    {
        private readonly SerialPort _serialPort;

        private ModbusSerialMaster(SerialPort serialPort)
        {
            _serialPort = serialPort;
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(serialPort);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] reply = Request(slaveAddress, 3, startAddress, numberOfPoints, null);
            if (reply[2] != numberOfPoints * 2)
            {
                throw new IOException("Bad Modbus reply: " + reply[2] + " data bytes for " + numberOfPoints + " registers.");
            }
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
            {
                registers[i] = (ushort)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
            }
            return registers;
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            Request(slaveAddress, 6, registerAddress, value, null);
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            Request(slaveAddress, 16, startAddress, (ushort)data.Length, data);
        }

        /// <summary>
        /// Sends one frame (address, function, two 16-bit fields, the optional registers of
        /// function 16, CRC) and returns the checked reply.
        /// </summary>
        private byte[] Request(byte slaveAddress, byte function, ushort first, ushort second, ushort[] data)
        {
            int count = data == null ? 0 : data.Length;
            byte[] frame = new byte[(data == null ? 8 : 9) + 2 * count];
            frame[0] = slaveAddress;
            frame[1] = function;
            frame[2] = (byte)(first >> 8);
            frame[3] = (byte)first;
            frame[4] = (byte)(second >> 8);
            frame[5] = (byte)second;
            if (data != null)
            {
                frame[6] = (byte)(2 * count);
                for (int i = 0; i < count; i++)
                {
                    frame[7 + 2 * i] = (byte)(data[i] >> 8);
                    frame[8 + 2 * i] = (byte)data[i];
                }
            }
            AppendCrc(frame);
            _serialPort.DiscardInBuffer();
            _serialPort.Write(frame, 0, frame.Length);

            // Address and function come first; they tell the length of the rest.
            byte[] head = Read(_serialPort, 2, null);
            int length = (head[1] & 0x80) != 0 ? 5 : function != 3 ? 8 : 0;
            if (length == 0)
            {
                head = Read(_serialPort, 3, head);
                length = 5 + head[2];
            }
            byte[] reply = Read(_serialPort, length, head);
            if (!CrcMatches(reply))
            {
                throw new IOException("Bad Modbus reply: CRC mismatch.");
            }
            if (reply[0] != slaveAddress || (reply[1] & 0x7F) != function)
            {
                throw new IOException("Bad Modbus reply: slave " + reply[0] + ", function " + reply[1] + ".");
            }
            if (reply[1] != function)
            {
                throw new IOException("Modbus exception reply: function " + function + ", exception code " + reply[2] + ".");
            }
            return reply;
        }

        /// <summary>
        /// Reads until the buffer holds length bytes; the port's ReadTimeout bounds each byte.
        /// </summary>
        internal static byte[] Read(SerialPort serialPort, int length, byte[] start)
        {
            byte[] buffer = new byte[length];
            int done = start == null ? 0 : start.Length;
            if (start != null)
            {
                Array.Copy(start, buffer, done);
            }
            while (done < length)
            {
                done += serialPort.Read(buffer, done, length - done);
            }
            return buffer;
        }

        /// <summary>
        /// Whether the last two bytes hold the Modbus CRC-16 of the rest.
        /// </summary>
        internal static bool CrcMatches(byte[] frame)
        {
            byte[] check = (byte[])frame.Clone();
            AppendCrc(check);
            return check[frame.Length - 2] == frame[frame.Length - 2] && check[frame.Length - 1] == frame[frame.Length - 1];
        }

        /// <summary>
        /// Writes the Modbus CRC-16 of all but the last two bytes into those two, low byte first.
        /// </summary>
        public static void AppendCrc(byte[] frame)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < frame.Length - 2; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)((crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1);
                }
            }
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
        }
    }
}

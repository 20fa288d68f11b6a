// Stand-in for the Modbus RTU device and for the robot controller, on the device end of a pty pair:
//   mono Stubs.exe device COM1.device 1   answers functions 3, 6 and 16 for slave 1 from its own registers;
//   mono Stubs.exe echo COM2.device       echoes every character it receives, as the controller does.
using System;
using System.IO.Ports;
using Modbus.Device;

namespace Stubs
{
    public static class Device
    {
        public static void Main(string[] args)
        {
            SerialPort port = new SerialPort(args[1]);
            port.Open();
            while (args[0] == "echo")
            {
                port.Write(new[] { (byte)port.ReadByte() }, 0, 1);
            }
            byte slave = byte.Parse(args[2]);
            ushort[] registers = new ushort[0x10000];
            while (true)
            {
                byte[] frame = ModbusSerialMaster.Read(port, 2, null);
                byte function = frame[1];
                if (function == 16)
                {
                    frame = ModbusSerialMaster.Read(port, 7, frame);
                    frame = ModbusSerialMaster.Read(port, 9 + frame[6], frame);
                }
                else if (function == 3 || function == 6)
                {
                    frame = ModbusSerialMaster.Read(port, 8, frame);
                }
                else
                {
                    port.DiscardInBuffer();
                    continue;
                }
                if (frame[0] != slave || !ModbusSerialMaster.CrcMatches(frame))
                {
                    continue;
                }
                int start = frame[2] << 8 | frame[3];
                int second = frame[4] << 8 | frame[5];
                byte[] reply = new byte[function == 3 ? 5 + 2 * second : 8];
                Array.Copy(frame, reply, function == 3 ? 2 : 6);
                if (function == 3)
                {
                    reply[2] = (byte)(2 * second);
                }
                try
                {
                    for (int i = 0; i < (function == 6 ? 1 : second); i++)
                    {
                        if (function == 3)
                        {
                            reply[3 + 2 * i] = (byte)(registers[start + i] >> 8);
                            reply[4 + 2 * i] = (byte)registers[start + i];
                        }
                        else
                        {
                            registers[start + i] = (ushort)(function == 6 ? second : frame[7 + 2 * i] << 8 | frame[8 + 2 * i]);
                        }
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    // Illegal data address: past the end of the register table.
                    reply = new byte[] { slave, (byte)(function | 0x80), 2, 0, 0 };
                }
                ModbusSerialMaster.AppendCrc(reply);
                port.Write(reply, 0, reply.Length);
            }
        }
    }
}

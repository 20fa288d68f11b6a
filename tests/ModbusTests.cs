/*
 * Tests ModbusSerialRtuDriver against a device answering slave 1 on COM1, opening the port
 * directly. LogWriter messages are collected; the log is cleared after Connect so each test sees
 * only its own. Dispose unsubscribes the static event and closes the port.
 */
using System.Collections.Generic;
using System.IO.Ports;
using Jaldalix;
using Xunit;
using static Jaldalix.ModbusSerialRtuDriver;

namespace Tests
{
    [Collection("Serial line")]
    public class ModbusTests : System.IDisposable
    {
        private readonly SerialPort _port = new SerialPort("COM1") { ReadTimeout = 1000, WriteTimeout = 1000 };
        private readonly ModbusSerialRtuDriver _driver;
        private readonly List<string> _log = new List<string>();

        public ModbusTests()
        {
            LogWriter.LogInfoChanged += Collect;
            _port.Open();
            _driver = new ModbusSerialRtuDriver(_port);
            _driver.Connect();
            _log.Clear();
        }

        private void Collect(object sender, StringChangedEvent args)
        {
            _log.Add(args.InfoString);
        }

        public void Dispose()
        {
            LogWriter.LogInfoChanged -= Collect;
            _port.Close();
        }

        [Theory]
        [InlineData(ValueTypes.Byte, 10, 200)]
        [InlineData(ValueTypes.UInt16, 11, 65000)]
        [InlineData(ValueTypes.UInt32, 12, 70000)]
        [InlineData(ValueTypes.Int32, 14, -70000)]
        public void WrittenValueIsReadBack(ValueTypes type, ushort address, long value)
        {
            _driver.WriteToRegister(new RegisterData(1, address, type, value));
            Assert.Equal(value, _driver.ReadFromRegister(new RegisterData(1, address, type)));
            Assert.All(_log, message => Assert.EndsWith("- OK.", message));
        }

        [Fact]
        public void UnansweredReadGivesZeroAndLogsTheError()
        {
            _port.ReadTimeout = 200;
            // Slave 7 does not answer; the shortened timeout keeps the wait brief, and the read
            // gives 0 and logs only the timeout message.
            Assert.Equal(0, _driver.ReadFromRegister(new RegisterData(7, 10, ValueTypes.UInt16)));
            Assert.Equal(new[] { new System.TimeoutException().Message }, _log);
        }

        [Fact]
        public void TestLogsTheRoundTrip()
        {
            _driver.Test(-2);
            Assert.Equal(new[] { "-2" }, _log);
        }

        [Fact]
        public void LogWriterHandsOnMessagesAndDriverDropsClosedPort()
        {
            // Of the three messages, the one the driver receives about a closed port must not
            // reach the log.
            LogWriter.LogMessage = "one";
            ((ILog)_driver).LogMessage = "Порт закрыт.";
            ((ILog)_driver).LogMessage = "two";
            Assert.Equal(new[] { "one", "two" }, _log);
        }
    }
}

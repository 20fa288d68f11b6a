using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace Tests
{
    [CollectionDefinition("Serial line")]
    public class SerialLineCollection : ICollectionFixture<SerialLine> { }

    /// <summary>
    /// Makes a temporary working folder for the whole run with three pty pairs from socat:
    /// COM1 to the Modbus device stand-in (slave 1), COM2 to the echoing controller stand-in and
    /// COM3 to nobody; each pair's other end is NAME.device.
    /// </summary>
    public class SerialLine : IDisposable
    {
        private readonly List<Process> _processes = new List<Process>();
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "jaldalix-" + Guid.NewGuid());

        public SerialLine()
        {
            Directory.CreateDirectory(_folder);
            Environment.CurrentDirectory = _folder;
            foreach (string name in new[] { "COM1", "COM2", "COM3" })
            {
                Start("socat", "pty,raw,echo=0,link=" + name + " pty,raw,echo=0,link=" + name + ".device");
                while (!File.Exists(name + ".device"))
                {
                    Thread.Sleep(20);
                }
            }
            string stubs = typeof(Stubs.Device).Assembly.Location;
            Start("mono", stubs + " device COM1.device 1");
            Start("mono", stubs + " echo COM2.device");
            // The stand-ins are up when mono has opened their ports.
            Thread.Sleep(1500);
        }

        private void Start(string program, string arguments)
        {
            _processes.Add(Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = _folder }));
        }

        /// <summary>
        /// Plays the controller on COM3: echoes each character, but answers reply once the
        /// characters received read after, until they end with until.
        /// </summary>
        public static string PlayController(string after, string reply, string until, Action send)
        {
            string received = "";
            using (SerialPort controller = new SerialPort("COM3.device") { ReadTimeout = 3000 })
            {
                controller.Open();
                controller.DiscardInBuffer();
                send();
                while (!received.EndsWith(until))
                {
                    string got = ((char)controller.ReadChar()).ToString();
                    received += got;
                    controller.Write(received == after ? reply : got);
                }
            }
            return received;
        }

        public void Dispose()
        {
            foreach (Process process in _processes)
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(_folder, true);
        }
    }
}

// Stand-in for the SerialPort.DataReceived notification that Mono 6.8 declares but never raises:
// on Mono only, it raises the event through Mono's internal OnDataReceived while bytes wait.
using System;
using System.IO.Ports;
using System.Reflection;
using System.Threading;

namespace Stubs
{
    public static class DataReceivedPump
    {
        /// <summary>
        /// Watches the open port on a background thread until the port is closed.
        /// </summary>
        public static void Start(SerialPort port)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            MethodInfo raise = typeof(SerialPort).GetMethod("OnDataReceived", flags, null, new[] { typeof(SerialDataReceivedEventArgs) }, null);
            if (Type.GetType("Mono.Runtime") == null || raise == null)
            {
                return;
            }
            object[] args = { Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), flags, null, new object[] { SerialData.Chars }, null) };
            Thread watch = new Thread(() =>
            {
                try
                {
                    while (port.IsOpen)
                    {
                        if (port.BytesToRead > 0)
                        {
                            raise.Invoke(port, args);
                        }
                        else
                        {
                            Thread.Sleep(5);
                        }
                    }
                }
                catch (Exception)
                {
                    // The port was closed under the watch.
                }
            });
            watch.IsBackground = true;
            watch.Start();
        }
    }
}

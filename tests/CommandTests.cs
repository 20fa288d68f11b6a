/*
 * Tests the port controls on live serial lines: COM2 is expected to echo every character, COM3 to
 * be played by SerialLine.PlayController or left silent, and COM9 to be unopenable. The "Serial
 * line" collection keeps these tests from running in parallel with the other classes that share
 * the ports. Log messages are gathered from port events under a lock, since those events may come
 * from other threads.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using DalveRio;
using Stubs;
using Xunit;

namespace Tests
{
    [Collection("Serial line")]
    public class CommandTests
    {
        private readonly List<string> _log = new List<string>();

        private T Logged<T>(T control) where T : SerialPortControl
        {
            control.LogInfoChanged += (sender, args) => { lock (_log) _log.Add(args.InfoString); };
            return control;
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms, about five seconds, and returns without failing; the
        /// assertion that follows reports a timeout.
        /// </summary>
        private static void Wait(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
            {
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void FindComPointsAtADetectedPort()
        {
            // Expected names are the detected ports with the last character cut from any name
            // holding a character that is neither a digit nor one of C, O, M: "COM4a" becomes
            // "COM4".
            List<string> names = SerialPort.GetPortNames()
                .Select(name => name.Any(c => !char.IsNumber(c) && "COM".IndexOf(c) < 0) ? name.Substring(0, name.Length - 1) : name).ToList();
            SerialPortControl control = new SerialPortControl();
            string raised = null;
            control.NoPort += (sender, args) => raised = "NoPort";
            control.AnotherPortIsAvalible += (sender, args) => raised = "AnotherPortIsAvalible";
            control.PortIsAvailable += (sender, args) => raised = "PortIsAvailable";

            // COM99 is taken to be absent, so FindCom falls back to the first detected port, or
            // raises NoPort when there is none.
            Assert.Equal(names, control.FindCom("COM99"));
            if (names.Count == 0)
            {
                Assert.Equal("NoPort", raised);
                return;
            }
            Assert.Equal("AnotherPortIsAvalible", raised);
            Assert.Equal(names[0], control.PortName);
            // A detected name raises PortIsAvailable and keeps that name.
            control.FindCom(names.Last());
            Assert.Equal("PortIsAvailable", raised);
            Assert.Equal(names.Last(), control.PortName);
        }

        [Fact]
        public void OpenAndCloseAreLogged()
        {
            SerialPortControl control = Logged(new SerialPortControl("COM3", 57600));
            Assert.True(control.OpenCom());
            Assert.True(control.CloseCom());
            control.PortName = "COM9";
            Assert.False(control.OpenCom());
            // The log must hold exactly these three messages, in this order.
            Assert.Equal(new[] { "Port COM3 is opened.", "Port COM3 is closed.", "Error. Unable to open the port COM9." }, _log);
        }

        [Fact]
        public void SendWaitsForEachEcho()
        {
            CommandSenderSerialPortControl control = new CommandSenderSerialPortControl("COM2", 57600);
            List<int> progress = new List<int>();
            string terminal = "";
            control.PercentageChanged += (sender, args) => progress.Add(args.InfoInt);
            control.TerminalInfoChanged += (sender, args) => terminal += args.InfoString;
            Assert.True(control.OpenCom());
            DataReceivedPump.Start(control.SerialPort);

            // Two commands give reports of 50 and 100, and the terminal shows a rule line followed
            // by the echoed text.
            control.SendCommand("AB>CD>");
            Wait(() => progress.Count == 2);
            Assert.Equal("\n  -----------\nAB>CD>", terminal);

            // A send started from the last report of another runs on when that one ends.
            control.PercentageChanged += (sender, args) => { if (progress.Count == 3) control.SendCommand("GH>"); };
            // Handlers run in subscription order, so the added one sees a count of 3 on this
            // send's only report and starts "GH>" from inside it; a fourth report of 100 shows
            // that send ran after this one.
            control.SendCommand("AB>");
            Wait(() => progress.Count == 4);
            control.CloseCom();
            Assert.Equal(new[] { 50, 100, 100, 100 }, progress);
        }

        [Fact]
        public void ErrorReplyRaisesCommandFailedAndSendsReset()
        {
            CommandSenderSerialPortControl control = Logged(new CommandSenderSerialPortControl("COM3", 57600));
            bool failed = false;
            int reports = 0;
            control.CommandFailed += (sender, args) => failed = true;
            control.PercentageChanged += (sender, args) => reports++;
            // The controller sees "AB>" and answers with the error reply; the received "AB>FN>"
            // shows "CD>" was never sent and "FN>" followed instead.
            string received = SerialLine.PlayController("AB>", "e6", "FN>", () =>
            {
                control.OpenCom();
                DataReceivedPump.Start(control.SerialPort);
                control.SendCommand("AB>CD>");
            });
            Assert.Equal("AB>FN>", received);
            Assert.True(failed);
            Assert.Contains("Ошибка интерпретации команды.", _log);

            // An error reply to the last command fails the send as well.
            Wait(() => reports == 2);
            // Waiting first keeps late events from the previous send from setting the flag after
            // it is cleared.
            failed = false;
            Assert.Equal("AB>CD>FN>", SerialLine.PlayController("AB>CD>", "e6", "FN>", () => control.SendCommand("AB>CD>")));
            Assert.True(failed);

            // The controller's successful end is no error.
            Wait(() => reports == 5);
            failed = false;
            Assert.Equal("AB>CD>", SerialLine.PlayController("AB>", "end", "CD>", () => control.SendCommand("AB>CD>")));
            Wait(() => reports == 7);
            control.CloseCom();
            Assert.False(failed);
            Assert.Contains("Программа контроллера успешно завершена.", _log);
        }

        [Fact]
        public void NoEchoTimesOutAndAbortWithoutSendSaysSo()
        {
            CommandSenderSerialPortControl control = Logged(new CommandSenderSerialPortControl("COM3", 57600));
            // With the timeout shortened and no controller on COM3, the send ends without an echo.
            // Calling AbortSend before opening logs its no-transmission message first.
            control.Timeout = 200;
            control.AbortSend();
            control.OpenCom();
            DataReceivedPump.Start(control.SerialPort);

            control.SendCommand("AB>");
            // Four messages arrive before closing; the close adds the fifth.
            Wait(() => _log.Count == 4);
            control.CloseCom();
            Assert.Equal(new[] { "Передача не ведется.", "Port COM3 is opened.", "Прерывание передачи.", "Время ожидания истекло. Отмена передачи.", "Port COM3 is closed." }, _log);
        }
    }
}

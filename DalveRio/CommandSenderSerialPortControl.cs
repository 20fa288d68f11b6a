/*
 * Sends commands one character at a time on a background thread, waiting for the device's reply to
 * each character before sending the next. SendCommand splits and terminates the commands and
 * starts a worker thread. For each character the worker writes it, optionally starts a one-shot
 * timeout timer, and then blocks on comDataReceived. The serial DataReceived handler appends the
 * reply, publishes it to TerminalMessage, latches Error, signals the worker and stops the timer.
 * If the timer elapses, the worker is aborted. Once an error is latched, CommandFailed is raised
 * and ResetCommand is sent. The port must already be open, because a failed write aborts the
 * transfer.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Timers;

namespace DalveRio
{
    public class CommandSenderSerialPortControl : SerialPortControl
    {
        public event StringChangedHandler TerminalInfoChanged;
        public event IntChangedHandler PercentageChanged;
        public event EventHandler CommandFailed;

        /// <summary>
        /// Used only to split the input of SendCommand(string); the terminator appended to each
        /// command is always '&gt;'.
        /// </summary>
        public char Separator { get; set; }
        public string ResetCommand { get; set; }

        /// <summary>
        /// Refers only to the most recently started worker, which is the only thread AbortSend can
        /// stop.
        /// </summary>
        private Thread _cycle;

        private string _readExisting;
        /// <summary>
        /// Collects every reply for the lifetime of the object; nothing here clears it.
        /// </summary>
        private string _readAllExisting;
        private string _terminalMessage;
        private int _sentPercentage;
        private bool _error;

        /// <summary>
        /// A manual-reset event, so a reply that arrives before the worker reaches WaitOne is not
        /// lost; the worker resets it after each wait.
        /// </summary>
        private ManualResetEvent comDataReceived = new ManualResetEvent(false);
        
        /// <summary>
        /// The 500 ms given here is replaced by 1000 in Load, and AutoReset is off, so each arming
        /// fires at most once.
        /// </summary>
        private System.Timers.Timer _timeoutTimer = new System.Timers.Timer(500);

        public bool AbortByTimeout { get; set; }
        public bool RepeatOnError { get; set; }

        /// <summary>
        /// The interval is in milliseconds and counts from each character written.
        /// </summary>
        public double Timeout { get { return _timeoutTimer.Interval; } set { _timeoutTimer.Interval = value; } }

        public string TerminalMessage
        {
            get
            {
                return _terminalMessage;
            }
            set
            {
                _terminalMessage = value;
                if (TerminalInfoChanged != null)
                {
                    TerminalInfoChanged(this, new StringChangedEvent(value));
                }
            }
        }

        /// <summary>
        /// Holds the integer percentage of commands completed, from 0 to 100.
        /// </summary>
        public int SentPercentage
        {
            get
            {
                return _sentPercentage;
            }
            set
            {
                _sentPercentage = value;
                if (PercentageChanged != null)
                {
                    PercentageChanged(this, new IntChangedEvent(value));
                }
            }
        }

        public string ReadAllExisting
        {
            get
            {
                return _readAllExisting;
            }
        }

        public bool Error
        {
            get
            {
                return _error;
            }
            // Latches: assigning false is ignored, so a single error reply stays flagged for the
            // rest of the transfer until ErrorClear runs.
            set
            {
                if (value)
                {
                    _error = value;
                }
            }
        }

        public CommandSenderSerialPortControl()
        {
            Load();
        }
        public CommandSenderSerialPortControl(string portName, int baundRate) : base(portName, baundRate)
        {
            Load();
        }
        public CommandSenderSerialPortControl(string portName, int baundRate, int readTimeout, int writeTimeout)
            : base(portName, baundRate, readTimeout, writeTimeout)
        {
            Load();
        }

        /// <summary>
        /// The handlers are attached to the SerialPort instance current at construction time.
        /// </summary>
        private void Load()
        {
            Separator = '>';
            ResetCommand = "FN>";
            RepeatOnError = true;
            Timeout = 1000;
            AbortByTimeout = true;

            _timeoutTimer.AutoReset = false;

            SerialPort.DataReceived += SerialPortDataReceived;
            _timeoutTimer.Elapsed += AbortSendByTimeOut;
        }

        /// <summary>
        /// Returns at once; a second call while a transfer runs starts another worker, and _cycle
        /// then points to the newer one.
        /// </summary>
        public void SendCommand(List<string> codeList)
        {
            _cycle = new Thread(SendListOfStringToCom);
            _cycle.Start(codeList);
        }
        public void SendCommand(string codeInString)
        {
            // With Separator ';', "A;B;;" gives "A>" and "B>"; RemoveEmptyEntries drops the empty
            // piece between separators.
            List<string> list = new List<string>(codeInString.Split(new char[] {Separator}, StringSplitOptions.RemoveEmptyEntries));

            for (int i = 0; i < list.Count; i++)
            {
                list[i] += '>';
            }

            SendCommand(list);
        }

        public void SendCommand(string[] codeArray)
        {
            SendCommand(new List<string>(codeArray));
        }

        public void AbortSend()
        {
            try
            {
                // If no transfer has ever started, _cycle is null and the catch logs the second
                // message instead.
                _cycle.Abort();
                LogMessage = "Прерывание передачи.";
            }
            catch (Exception)
            {
                LogMessage = "Передача не ведется.";
            }
        }

        private void SendCharToCom(char ch)
        {
            char[] outData = {ch};
            try
            {
                SerialPort.Write(outData, 0, 1);
            }
            catch (Exception exception)
            {
                // A failed write logs the exception and ends the transfer.
                LogMessage = "Ошибка: " + exception.Message;
                AbortSend();
            }

        }

        private void SendCharToCom(char ch, bool timeout)
        {
            SendCharToCom(ch);
            if (timeout)
            {
                // Armed after the write so the timeout counts from when the character went out;
                // SerialPortDataReceived disarms it.
                _timeoutTimer.Enabled = true;
            }
        }

        private void SendListOfStringToCom(object codeList)
        {
            if (codeList == null) { codeList = ""; AbortSend();}
            int sentCommands = 0;
            int commandCount = (codeList as List<string>).Count;
            // Also runs for the nested reset transfer, so the check after that loop sees only the
            // replies to the reset.
            ErrorClear();
            TerminalMessage = "\n  -----------\n";
            // Discards any signal left over from replies that arrived before this transfer.
            comDataReceived.Reset();

            foreach (string code in ((List<string>)codeList))
            {
                // An error is acted on before the next command is sent, and after the last one
                // below. Replies to the reset command still pass through ErrorChecking.
                if (Error)
                {
                    if (CommandFailed != null)
                    {
                        CommandFailed(this, new EventArgs());
                    }
                    // The nested call ends in Thread.CurrentThread.Abort, so control never returns
                    // here to the break.
                    SendListOfStringToCom(new List<string> { ResetCommand });
                    break;
                }
                var codeChars = code.ToCharArray();


                SendCharToCom(codeChars[0], AbortByTimeout);

                // Each later character waits for one DataReceived event; a reply split over two
                // events lets the next character go out after the first piece.
                for (int i = 1; i < codeChars.Length; i++)
                {
                    comDataReceived.WaitOne();
                    comDataReceived.Reset();
                    SendCharToCom(codeChars[i], AbortByTimeout);
                }
                comDataReceived.WaitOne();
                


                comDataReceived.Reset();
                sentCommands++;
                // For 3 commands this gives 33, 66 and 100; an empty list skips the loop, so no
                // division by zero occurs.
                SentPercentage = sentCommands * 100 / commandCount;
            }
            // An error reply to the reset command itself is only logged.
            if (Error && ((List<string>)codeList).LastOrDefault() != ResetCommand)
            {
                if (CommandFailed != null)
                {
                    CommandFailed(this, new EventArgs());
                }
                SendListOfStringToCom(new List<string> { ResetCommand });
            }
            // Ends the worker by aborting itself, so nothing after this line runs. A newer
            // transfer in _cycle is left running.
            Thread.CurrentThread.Abort();
        }


        private void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on a thread owned by SerialPort; ReadExisting returns whatever has arrived,
            // which may be part of a reply.
            _readExisting = SerialPort.ReadExisting();
            _readAllExisting += _readExisting;

            TerminalMessage = _readExisting;

            // Set before the signal so the worker sees the error before it sends the next command.
            Error = ErrorChecking(_readExisting);
            comDataReceived.Set();

            if (AbortByTimeout)
            {
                _timeoutTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Any reply containing a lowercase 'e' returns true, except one containing "end", the
        /// program's successful end. The other branches only choose the log text. A chunk split
        /// mid-code, such as "e" then "6", is checked piece by piece.
        /// </summary>
        private bool ErrorChecking(string readExisting)
        {
            if (readExisting.Contains("e"))
            {
                // Order matters: "e6" is checked before "end", and "end" before the other codes,
                // so "end e3" returns false while "e6 end" returns true.
                if (readExisting.Contains("e6"))
                {
                    LogMessage = "Ошибка интерпретации команды.";
                }
                else if (readExisting.Contains("end"))
                {
                    LogMessage = "Программа контроллера успешно завершена.";
                    return false;
                }
                else if (readExisting.Contains("e3"))
                {
                    LogMessage = "Ошибка кода исполнительной программы, проверьте корректность командного файла.";
                }
                else if (readExisting.Contains("e5"))
                {
                    LogMessage = "Ошибка чтения данных из COM-порта. Проверьте кабель.";
                }
                else if (readExisting.Contains("e9"))
                {
                    LogMessage = "Ошибка интерпретации команды.";
                }
                return true;
            }
            return false;
        }

        private void ErrorClear()
        {
            // Writes the field directly because the Error setter ignores false.
            _error = false;
        }

        private void AbortSendByTimeOut(object source, ElapsedEventArgs e)
        {
            // Runs on a timer thread and stops the worker blocked in WaitOne; the timeout message
            // then replaces the one logged by AbortSend.
            AbortSend();
            LogMessage = "Время ожидания истекло. Отмена передачи.";
        }
    }

}

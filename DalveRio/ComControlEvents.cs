/*
 * Wraps one System.IO.Ports.SerialPort held in _serialPort and turns its setup and opening into
 * calls that log instead of throwing. Every setting property reads and writes that single
 * instance, so the field initializer's defaults apply until a constructor overrides them. FindCom
 * lists the system's ports, normalizes their names, chooses the requested port or the first one
 * found, and raises one of three events. OpenCom and CloseCom catch any exception and return
 * false. Each outcome is reported through LogMessage, whose setter raises LogInfoChanged.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Timers;

namespace DalveRio
{
    public delegate void StringChangedHandler(object sender, StringChangedEvent args);
    public delegate void IntChangedHandler(object sender, IntChangedEvent args);

    /// <summary>
    /// Carries the text for LogInfoChanged and, in the subclass, for TerminalInfoChanged.
    /// </summary>
    public class StringChangedEvent : EventArgs
    {
        public string InfoString { get; set; }
        public StringChangedEvent(string infoString)
        {
            InfoString = infoString;
        }
    }

    /// <summary>
    /// Carries the value for the subclass's PercentageChanged event.
    /// </summary>
    public class IntChangedEvent : EventArgs
    {
        public int InfoInt { get; set; }
        public IntChangedEvent(int infoInt)
        {
            InfoInt = infoInt;
        }
    }

    public class SerialPortControl
    {

        /// <summary>
        /// Each FindCom call raises exactly one of these three events: no ports found, requested
        /// port missing, or requested port present.
        /// </summary>
        public event EventHandler NoPort;
        public event EventHandler AnotherPortIsAvalible;
        public event EventHandler PortIsAvailable;
        public event StringChangedHandler LogInfoChanged;

        /// <summary>
        /// These forward to whichever SerialPort _serialPort holds at the moment of the call, so
        /// replacing it through the SerialPort property redirects all of them.
        /// </summary>
        public string PortName { get { return _serialPort.PortName; } set { _serialPort.PortName = value; } }
        public int BaudRate { get { return _serialPort.BaudRate; } set { _serialPort.BaudRate = value; } }
        public StopBits StopBits { get { return _serialPort.StopBits; } set { _serialPort.StopBits = value; } }
        public Parity Parity { get { return _serialPort.Parity; } set { _serialPort.Parity = value; } }
        public int DataBits { get { return _serialPort.DataBits; } set { _serialPort.DataBits = value; } }
        public int ReadTimeout { get { return _serialPort.ReadTimeout; } set { _serialPort.ReadTimeout = value; } }
        public int WriteTimeout { get { return _serialPort.WriteTimeout; } set { _serialPort.WriteTimeout = value; } }

        private string _logMessage;
        /// <summary>
        /// The setter raises LogInfoChanged synchronously on the calling thread, which in the
        /// subclass can be the worker, serial event or timer thread.
        /// </summary>
        public string LogMessage
        {
            get
            {
                return _logMessage;
            }
            set
            {
                _logMessage = value;
                if (LogInfoChanged != null)
                {
                    LogInfoChanged(this, new StringChangedEvent(value));
                }
            }
        }


        /// <summary>
        /// Even parity and 8 data bits stay in effect unless the five-argument constructor replaces
        /// them; the constructors always overwrite name and baud rate.
        /// </summary>
        private SerialPort _serialPort = new SerialPort("COM1", 57600, Parity.Even, 8);
        private List<string> _availablePortsNames = new List<string>();
        /// <summary>
        /// Holds the constructor's port name until FindCom finds at least one port; when none are
        /// found it keeps its old contents.
        /// </summary>
        public List<string> AvailablePortsNames
        {
            get
            {
                return _availablePortsNames;
            }
            private set
            {
                _availablePortsNames = value;
            }
        }
        /// <summary>
        /// Assigning a new instance does not move event handlers that were attached to the old one,
        /// such as the subclass's DataReceived handler.
        /// </summary>
        public SerialPort SerialPort
        {
            get
            {
                return _serialPort;
            }
            set
            {
                _serialPort = value;
            }
        }

        public SerialPortControl()
            : this("COM1", 57600)
        {

        }

        /// <summary>
        /// With SerialPort.InfiniteTimeout, reads and writes block until they complete.
        /// </summary>
        public SerialPortControl(string portName, int baundRate)
        {
            PortName = portName;
            BaudRate = baundRate;
            
            ReadTimeout = SerialPort.InfiniteTimeout;
            WriteTimeout = SerialPort.InfiniteTimeout;

            // Seeds the list so AvailablePortsNames is not empty before FindCom has run.
            AvailablePortsNames.Add(PortName);
        }
        /// <summary>
        /// The timeouts, in milliseconds, overwrite the infinite values that the chained
        /// constructor has just set.
        /// </summary>
        public SerialPortControl(string portName, int baundRate, int readTimeout, int writeTimeout) : this(portName, baundRate)
        {
            ReadTimeout = readTimeout;
            WriteTimeout = writeTimeout;
        }
        public SerialPortControl(string portName, int baundRate, Parity parity, int dataBits, StopBits stopBits) : this(portName, baundRate)
        {
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
            
        }

        /// <summary>
        /// Prefers COM1 and otherwise falls back to the first detected port.
        /// </summary>
        public List<string> FindCom()
        {
            return FindCom("COM1"); 
        }

        public List<string> FindCom(string selectedPort)
        {
            List<string> avalibleComPortsNames = new List<string>();
            string[] comPortsNames = SerialPort.GetPortNames();

            foreach (string name in comPortsNames)
            {
                bool hasNonDigit = false;
                foreach (char ch in name)
                {
                    // A name holding any character other than a digit or 'C', 'O', 'M' loses only
                    // its last character, so "COM3x" becomes "COM3" while "COM12" is kept.
                    if (!Char.IsNumber(ch) && ch != 'C' && ch != 'O' && ch != 'M')
                    {
                        hasNonDigit = true;
                    }
                }
                avalibleComPortsNames.Add(hasNonDigit ? name.Substring(0, name.Length - 1) : name);

                // The property is rebuilt after every name, so it ends as a copy of the full
                // normalized list.
                AvailablePortsNames = new List<string>(avalibleComPortsNames);
            }
            if (avalibleComPortsNames.Count == 0)
            {
                LogMessage = "On the computer has not detected any COM-port. Check the COM-port and the drivers are installed correctly.";
                if (NoPort != null)
                {
                    NoPort(this, new EventArgs());
                }
            }
            else
            {
                bool isSameCom = false;
                foreach (string item in avalibleComPortsNames)
                {
                    // The comparison is exact and case-sensitive against the normalized names.
                    if (item == selectedPort)
                    {
                        isSameCom = true;
                    }
                }
                if (isSameCom)
                {
                    // This writes through to the SerialPort, so calling FindCom while the port is
                    // open throws here rather than switching ports.
                    PortName = selectedPort;
                    if (PortIsAvailable != null)
                    {
                        PortIsAvailable(this, new EventArgs());
                    }
                }
                else
                {
                    LogMessage = "The selected COM-port does not exist. Installed the first available port.";
                    // The event fires before PortName changes, so handlers still see the old name;
                    // with ports COM3 and COM4 and COM1 requested, PortName then becomes COM3.
                    if (AnotherPortIsAvalible != null)
                    {
                        AnotherPortIsAvalible(this, new EventArgs());
                    }
                    PortName = avalibleComPortsNames[0];
                }
            }
            // Returns the normalized names, or an empty list when there are no ports.
            return avalibleComPortsNames;
        }

        public bool OpenCom()
        {
            // Any failure, such as a missing, busy or already open port, is logged and reported as
            // false.
            try
            {
                _serialPort.PortName = PortName;
                _serialPort.Open();
                LogMessage = "Port " + _serialPort.PortName + " is opened.";
                return true;
            }
            catch (Exception)
            {
                LogMessage = "Error. Unable to open the port " + _serialPort.PortName + ".";
                return false;
            }
        }

        public bool CloseCom()
        {
            try
            {
                _serialPort.Close();
                LogMessage = "Port " + _serialPort.PortName + " is closed.";
                return true;
            }
            catch (Exception)
            {
                LogMessage = "Error. Unable to close the port " + _serialPort.PortName + ".";
                return false;
            }
        }




    }
}

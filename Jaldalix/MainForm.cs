/*
 * Builds a window with two serial ports: one drives register reads and writes through a Modbus
 * driver, the other sends the editor's text as commands and shows what comes back in a terminal.
 * Settings from Options.xml fill the 18 register slots at start and are copied back on closing.
 * Messages from both ports, the driver and LogWriter go into one log box through OnUi, since they
 * may arrive on other threads. A failed command is found by counting progress reports since Send
 * and finding the matching separator in the editor text.
 */
using System;
using System.IO;
using System.Windows.Forms;
using DalveRio;
using Stubs;
using static Jaldalix.ModbusSerialRtuDriver;

namespace Jaldalix
{
	/// <summary>
	/// The main window: the Modbus port with its 18 register slots, the controller port with the
	/// command editor and terminal, and one log for both.
	/// </summary>
	public class MainForm : Form
	{
		const int slotCount = 18;

		/// <summary>
		/// Loaded from Options.xml in the working directory only if that file exists, otherwise
		/// defaults; the slot loop indexes its arrays 0 to 17, so they must hold at least 18
		/// entries.
		/// </summary>
		readonly Options _options = File.Exists("Options.xml") ? new Options().Load() : new Options();
		readonly SerialPortControl _modbusPort = new SerialPortControl("COM1", 57600, 500, 500);
		readonly CommandSenderSerialPortControl _commandPort = new CommandSenderSerialPortControl();
		readonly ModbusSerialRtuDriver _driver;

		readonly RichTextBox _log, _editor, _terminal;
		readonly ComboBox _modbusPortBox, _commandPortBox;
		readonly NumericUpDown _deviceAddress, _testValue;
		readonly CheckBox _automaticReading, _saveOnExit;
		readonly TextBox _command;
		readonly Label _caret;
		readonly ProgressBar _progress;
		readonly TextBox[] _labels = new TextBox[slotCount], _readValues = new TextBox[slotCount];
		readonly NumericUpDown[] _addresses = new NumericUpDown[slotCount], _writeValues = new NumericUpDown[slotCount];
		readonly ComboBox[] _types = new ComboBox[slotCount];
		/// <summary>
		/// Reset by Send and raised once per PercentageChanged; MarkFailedCommand takes it as the
		/// 1-based number of the command that failed.
		/// </summary>
		int _reports; //progress reports since Send

		public MainForm()
		{
			Text = "Jaldalix";
			ClientSize = new System.Drawing.Size(1200, 770);
			// Created before any handler is subscribed, because Log writes into it and the port
			// controls may report while the rest of the window is being built.
			_log = Add(new RichTextBox { ReadOnly = true }, "log", 10, 620, 1180, 140);
			// LogWriter is static, so this handler is removed again in OnFormClosing.
			LogWriter.LogInfoChanged += OnLogWriter;
			_modbusPort.LogInfoChanged += (sender, args) => Log(args.InfoString);
			_commandPort.LogInfoChanged += (sender, args) => Log(args.InfoString);
			_driver = new ModbusSerialRtuDriver(_modbusPort.SerialPort);

			// Modbus port, device, options and test
			_modbusPortBox = Add(new ComboBox(), "modbusPortBox", 10, 10, 90);
			_modbusPortBox.Items.AddRange(_modbusPort.FindCom(_options.PortName).ToArray());
			_modbusPortBox.Text = _options.PortName;
			// The port name is taken from the box at click time, before opening; Connect runs
			// after OpenCom.
			AddButton("Open", "modbusOpen", 105, 10, (sender, args) =>
			{
				_modbusPort.PortName = _modbusPortBox.Text;
				_modbusPort.OpenCom();
				_driver.Connect();
			});
			AddButton("Close", "modbusClose", 170, 10, (sender, args) => _modbusPort.CloseCom());
			Add(new Label { Text = "Device" }, "deviceLabel", 240, 13, 50);
			// Capped at 255 so the later cast to byte cannot wrap.
			_deviceAddress = Add(new NumericUpDown { Maximum = byte.MaxValue, Value = _options.DeviceAddress }, "deviceAddress", 290, 10, 60);
			_automaticReading = Add(new CheckBox { Text = "Automatic reading", Checked = _options.AutomaticReading }, "automaticReading", 360, 10, 140);
			_saveOnExit = Add(new CheckBox { Text = "Save changes on exit", Checked = _options.SaveChangesOnExit }, "saveOnExit", 505, 10, 160);
			_testValue = Add(new NumericUpDown { Minimum = int.MinValue, Maximum = int.MaxValue }, "testValue", 10, 40, 120);
			AddButton("Test", "test", 135, 40, (sender, args) => _driver.Test(_testValue.Value));

			// 3 lines by 6 columns of register slots
			string[] typeNames = Enum.GetNames(typeof(ValueTypes));
			for (int i = 0; i < slotCount; i++)
			{
				// Slot i sits in column i % 6 and row i / 6: slot 7 gives x = 10 + 125 = 135 and y
				// = 75 + 180 = 255. The copy in slot is needed because the lambdas below would
				// otherwise all see the loop's final value of i, 18.
				int slot = i, x = 10 + i % 6 * 125, y = 75 + i / 6 * 180;
				_labels[i] = Add(new TextBox { Text = _options.Labels[i] }, "label" + i, x, y, 120);
				_addresses[i] = Add(new NumericUpDown { Maximum = ushort.MaxValue, Value = _options.Address[i] }, "address" + i, x, y + 25, 120);
				_types[i] = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, "type" + i, x, y + 50, 120);
				_types[i].Items.AddRange(typeNames);
				// A saved type name that is not in the list gives IndexOf -1, so the slot falls
				// back to the first type. The index is cast straight to ValueTypes on read and
				// write.
				_types[i].SelectedIndex = Math.Max(0, Array.IndexOf(typeNames, _options.Types[i]));
				// Shown as text; OnFormClosing parses it back with long.Parse.
				_readValues[i] = Add(new TextBox { ReadOnly = true, Text = _options.ReadValues[i].ToString() }, "read" + i, x, y + 75, 120);
				// The range spans both signed and unsigned 32-bit values; the value is passed to
				// the driver as long.
				_writeValues[i] = Add(new NumericUpDown { Minimum = int.MinValue, Maximum = uint.MaxValue, Value = _options.WriteValues[i] }, "write" + i, x, y + 100, 120);
				// Width is set after AddButton's default of 60 so both buttons fit in the
				// 120-pixel column.
				AddButton("Read", "readButton" + i, x, y + 125, (sender, args) => ReadSlot(slot)).Width = 58;
				AddButton("Write", "writeButton" + i, x + 62, y + 125, (sender, args) => _driver.WriteToRegister(
					new RegisterData(slot, (byte)_deviceAddress.Value, (ushort)_addresses[slot].Value, (ValueTypes)_types[slot].SelectedIndex, (long)_writeValues[slot].Value))).Width = 58;
			}
			// A Windows Forms timer ticks on the window's thread, so ReadSlot can set the text
			// boxes directly; each tick reads all 18 slots one after another, but only while the
			// box is checked and the port is open.
			Timer automaticReading = new Timer { Interval = 1000, Enabled = true };
			automaticReading.Tick += (sender, args) =>
			{
				if (_automaticReading.Checked && _modbusPort.SerialPort.IsOpen)
				{
					for (int i = 0; i < slotCount; i++)
					{
						ReadSlot(i);
					}
				}
			};

			// Controller port, command editor and terminal
			_commandPortBox = Add(new ComboBox(), "commandPortBox", 780, 10, 90);
			_commandPortBox.Items.AddRange(_commandPort.FindCom().ToArray());
			_commandPortBox.Text = _commandPort.PortName;
			AddButton("Open", "commandOpen", 875, 10, (sender, args) =>
			{
				_commandPort.PortName = _commandPortBox.Text;
				// The pump is started only after a successful open and runs until the port closes,
				// so each reopen starts a new one.
				if (_commandPort.OpenCom())
				{
					DataReceivedPump.Start(_commandPort.SerialPort);
				}
			});
			AddButton("Close", "commandClose", 940, 10, (sender, args) => _commandPort.CloseCom());
			_editor = Add(new RichTextBox(), "editor", 780, 40, 410, 250);
			// Both helpers count from 0, so 1 is added for display.
			_editor.SelectionChanged += (sender, args) => _caret.Text = "Line " + (TextCommands.GetCurrentLine(_editor) + 1) + ", column " + (TextCommands.GetCurrentCursorPositions(_editor) + 1);
			_command = Add(new TextBox(), "command", 780, 297, 200);
			AddButton("Insert", "insert", 985, 295, (sender, args) => TextCommands.TextInsert(_editor, _command.Text));
			_caret = Add(new Label { Text = "Line 1, column 1" }, "caret", 1060, 300, 130);
			// Colours are reset to clear an earlier failure mark, and the count and bar are zeroed
			// before sending, because this send's reports arrive afterwards.
			AddButton("Send", "send", 780, 325, (sender, args) =>
			{
				TextCommands.WhiteBlackColor(_editor);
				_reports = 0;
				_progress.Value = 0;
				_commandPort.SendCommand(_editor.Text);
			});
			AddButton("Abort", "abort", 845, 325, (sender, args) => _commandPort.AbortSend());
			_progress = Add(new ProgressBar(), "progress", 910, 327, 280);
			_terminal = Add(new RichTextBox { ReadOnly = true }, "terminal", 780, 355, 410, 255);
			// Reports may come from another thread; counting on the window's thread keeps _reports
			// in queue order with the CommandFailed handler, so MarkFailedCommand sees every
			// report queued before the failure.
			_commandPort.PercentageChanged += (sender, args) => OnUi(() =>
			{
				_progress.Value = args.InfoInt;
				_reports++;
			});
			_commandPort.TerminalInfoChanged += (sender, args) => OnUi(() => _terminal.AppendText(args.InfoString));
			_commandPort.CommandFailed += (sender, args) => OnUi(MarkFailedCommand);
		}

		/// <summary>
		/// A height of 0 keeps the control's own default height.
		/// </summary>
		T Add<T>(T control, string name, int x, int y, int width, int height = 0) where T : Control
		{
			control.Name = name;
			control.SetBounds(x, y, width, height > 0 ? height : control.Height);
			Controls.Add(control);
			return control;
		}

		Button AddButton(string text, string name, int x, int y, EventHandler click)
		{
			Button button = Add(new Button { Text = text }, name, x, y, 60);
			button.Click += click;
			return button;
		}

		void ReadSlot(int i)
		{
			_readValues[i].Text = _driver.ReadFromRegister(new RegisterData(i, (byte)_deviceAddress.Value, (ushort)_addresses[i].Value, (ValueTypes)_types[i].SelectedIndex)).ToString();
		}

		/// <summary>
		/// Runs the action on the window's thread; port, worker and timer threads call it too.
		/// </summary>
		void OnUi(Action action)
		{
			// BeginInvoke queues the action without waiting, so the calling thread is not held up
			// by the window.
			if (InvokeRequired)
			{
				BeginInvoke(action);
			}
			else
			{
				action();
			}
		}

		void Log(string message)
		{
			OnUi(() =>
			{
				_log.AppendText(message + "\n");
				TextCommands.ScrollToEnd(_log);
			});
		}

		/// <summary>
		/// A named method rather than a lambda, so it can be unsubscribed on closing.
		/// </summary>
		void OnLogWriter(object sender, StringChangedEvent args)
		{
			Log(args.InfoString);
		}

		/// <summary>
		/// The failed command is the one whose progress was reported last: it is marked on the
		/// editor line that holds its separator.
		/// </summary>
		void MarkFailedCommand()
		{
			string text = _editor.Text;
			for (int p = 0, start = 0, found = 0; p < text.Length; p++)
			{
				if (text[p] != _commandPort.Separator)
				{
					continue;
				}
				if (p > start && ++found == _reports)
				{
					TextCommands.ColorLine(_editor, _editor.GetLineFromCharIndex(p));
					return;
				}
				start = p + 1;
			}
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			for (int i = 0; i < slotCount; i++)
			{
				_options.Labels[i] = _labels[i].Text;
				_options.Address[i] = (int)_addresses[i].Value;
				// Types are stored by name and matched back by name when the form loads.
				_options.Types[i] = _types[i].Text;
				// The read box holds either the loaded value or a driver result, both written with
				// ToString.
				_options.ReadValues[i] = (int)long.Parse(_readValues[i].Text);
				// The cast keeps the low 32 bits: 4294967295 is stored as -1.
				_options.WriteValues[i] = (int)(long)_writeValues[i].Value;
			}
			_options.PortName = _modbusPortBox.Text;
			_options.DeviceAddress = (int)_deviceAddress.Value;
			_options.AutomaticReading = _automaticReading.Checked;
			_options.SaveChangesOnExit = _saveOnExit.Checked;
			// Options are updated in memory either way; only the file write depends on the box.
			if (_saveOnExit.Checked)
			{
				_options.Save();
			}
			LogWriter.LogInfoChanged -= OnLogWriter;
			base.OnFormClosing(e);
		}
	}
}

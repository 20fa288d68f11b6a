/*
 * Drives a shown MainForm in-process. The constructor saves Options.xml with values for slot 7
 * before building the form, so the form starts from them. Click and Wait pump window messages so
 * that work queued through BeginInvoke from port threads reaches the controls. The tests expect a
 * device answering slave 1 on COM1, an echo on COM2 and a played controller on COM3.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Jaldalix;
using Xunit;

namespace Tests
{
    [Collection("Serial line")]
    public class MainFormTests : IDisposable
    {
        private readonly MainForm _form;

        public MainFormTests()
        {
            // SaveChangesOnExit is on, so closing the form in Dispose writes the form's values
            // back to Options.xml.
            Options options = new Options { SaveChangesOnExit = true };
            options.Labels[7] = "Speed";
            options.Address[7] = 20;
            options.Types[7] = "Int32";
            options.WriteValues[7] = -5;
            options.Save();
            _form = new MainForm();
            _form.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            if (!_form.IsDisposed)
            {
                _form.Close();
            }
        }

        /// <summary>
        /// Searches nested controls by the names the form gave them and takes the first match.
        /// </summary>
        private T Find<T>(string name) where T : Control
        {
            return (T)_form.Controls.Find(name, true)[0];
        }

        private void Click(string name)
        {
            Find<Button>(name).PerformClick();
            Application.DoEvents();
        }

        /// <summary>
        /// Unlike the poll in CommandTests, this one also pumps messages so queued UI updates run
        /// while waiting.
        /// </summary>
        private static void Wait(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
            {
                Thread.Sleep(50);
                Application.DoEvents();
            }
        }

        [Fact]
        public void SlotsShowOptionsAndAreSavedOnExit()
        {
            Assert.Equal("Speed", Find<TextBox>("label7").Text);
            Assert.Equal(20, Find<NumericUpDown>("address7").Value);
            Assert.Equal("Int32", Find<ComboBox>("type7").Text);
            Assert.Equal(-5, Find<NumericUpDown>("write7").Value);
            Find<NumericUpDown>("write7").Value = 123;
            // Closing saves the options and disposes the form, so Dispose skips its own Close.
            _form.Close();
            Assert.Equal(123, new Options().Load().WriteValues[7]);
        }

        [Fact]
        public void SlotWritesAndReadsTheDevice()
        {
            Find<ComboBox>("modbusPortBox").Text = "COM1";
            Find<NumericUpDown>("deviceAddress").Value = 1;
            // UInt32 lets 70000, more than 16 bits, round-trip through the device.
            Find<ComboBox>("type7").SelectedItem = "UInt32";
            Find<NumericUpDown>("write7").Value = 70000;
            Click("modbusOpen");
            Click("writeButton7");
            Click("readButton7");
            Click("modbusClose");
            Assert.Equal("70000", Find<TextBox>("read7").Text);
        }

        [Fact]
        public void SendReachesFullProgress()
        {
            Find<ComboBox>("commandPortBox").Text = "COM2";
            Click("commandOpen");
            Find<RichTextBox>("editor").Text = "AB>\nCD>";
            Click("send");
            Wait(() => Find<ProgressBar>("progress").Value == 100);
            Click("commandClose");
            Assert.Equal(100, Find<ProgressBar>("progress").Value);
            Assert.EndsWith("AB>\nCD>", Find<RichTextBox>("terminal").Text);
        }

        [Fact]
        public void FailedCommandLineIsMarked()
        {
            RichTextBox editor = Find<RichTextBox>("editor");
            editor.Text = "AB>\nCD>\nEF>";
            SerialLine.PlayController("AB>\nCD>", "e6", "FN>", () =>
            {
                Find<ComboBox>("commandPortBox").Text = "COM3";
                Click("commandOpen");
                Click("send");
            });
            Wait(() => editor.SelectedText == "CD>");
            Click("commandClose");
            Assert.Equal("CD>", editor.SelectedText);
            Assert.Equal(Color.Pink, editor.SelectionBackColor);
        }
    }
}

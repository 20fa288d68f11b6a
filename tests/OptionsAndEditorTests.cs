/*
 * Checks that options saved to Options.xml load back and save again to the same file text, and
 * exercises the TextCommands helpers on a shown RichTextBox.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Jaldalix;
using Xunit;

namespace Tests
{
    [Collection("Serial line")]
    public class OptionsAndEditorTests
    {
        [Fact]
        public void SavedOptionsLoadBack()
        {
            Options options = new Options { PortName = "COM7", DeviceAddress = 3, AutomaticReading = true, SaveChangesOnExit = true };
            options.Labels[17] = "Speed";
            options.Address[17] = 40;
            options.Types[17] = "Int32";
            options.ReadValues[17] = -5;
            options.WriteValues[17] = 70000;
            options.Save();
            // The saved file text is kept so the second save can be compared with it.
            string saved = File.ReadAllText("Options.xml");
            Options loaded = new Options().Load();
            Assert.Equal("Speed", loaded.Labels[17]);
            loaded.Save();
            Assert.Equal(saved, File.ReadAllText("Options.xml"));
        }

        [Fact]
        public void TextCommandsMarkFindScrollAndInsert()
        {
            using (Form form = new Form())
            {
                RichTextBox box = new RichTextBox { Dock = DockStyle.Fill, Text = "AB>\nCDEF>\n" };
                form.Controls.Add(box);
                // The form is shown, activated and pumped so the box has a window handle and
                // selection calls take effect.
                form.Show();
                form.Activate();
                Application.DoEvents();

                TextCommands.ColorLine(box, 1);
                Assert.Equal("CDEF>", box.SelectedText);
                Assert.Equal(Color.Pink, box.SelectionBackColor);
                TextCommands.WhiteBlackColor(box);
                box.Select(6, 0);
                Assert.Equal(Color.White, box.SelectionBackColor);
                Assert.Equal(1, TextCommands.GetCurrentLine(box));
                Assert.Equal(2, TextCommands.GetCurrentCursorPositions(box));

                TextCommands.ScrollToEnd(box);
                Assert.Equal(box.TextLength, box.SelectionStart);
                // ScrollToEnd left the caret at the end, so the text is inserted after the final
                // newline.
                TextCommands.TextInsert(box, "FN1");
                Application.DoEvents();
                Assert.Equal("AB>\nCDEF>\nFN1", box.Text);
            }
        }
    }
}

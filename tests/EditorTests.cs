using System.Drawing;
using System.Windows.Forms;
using Jaldalix;
using Xunit;

namespace Tests
{
    [Collection("Serial line")]
    public class EditorTests
    {
        [Fact]
        public void TextCommandsMarkFindScrollAndInsert()
        {
            using (Form form = new Form())
            {
                RichTextBox box = new RichTextBox { Dock = DockStyle.Fill, Text = "AB>\nCDEF>\n" };
                form.Controls.Add(box);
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
                TextCommands.TextInsert(box, "FN1");
                Application.DoEvents();
                Assert.Equal("AB>\nCDEF>\nFN1", box.Text);
            }
        }
    }
}

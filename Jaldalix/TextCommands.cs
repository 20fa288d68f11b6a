/*
 * Helpers that select, color and navigate lines of a RichTextBox and type commands into it with
 * simulated keystrokes.
 */
using System.Drawing;
using System.Windows.Forms;
namespace Jaldalix
{
	public static class TextCommands
	{
		/// <summary>
		/// The line index is zero-based, and an index past the last line makes the Lines lookup
		/// throw.
		/// </summary>
		public static void SelectLine(RichTextBox richTextBox, int line)
		{
			int start = richTextBox.GetFirstCharIndexFromLine(line);
			int length = richTextBox.Lines[line].Length;
			richTextBox.Select(start, length);
		}

		/// <summary>
		/// The colored line stays selected afterwards.
		/// </summary>
		public static void ColorLine(RichTextBox richTextBox, int line, Color color)
		{
			SelectLine(richTextBox, line);
			richTextBox.SelectionBackColor = color;
			richTextBox.Refresh();
		}

		public static void ColorLine(RichTextBox richTextBox, int line)
		{
			ColorLine(richTextBox, line, Color.Pink);
		}

		public static void WhiteBlackColor(RichTextBox richTextBox)
		{
			richTextBox.SelectAll();
			richTextBox.SelectionBackColor = Color.White;

		}

		public static int GetCurrentCursorPositions(RichTextBox richTextBox)
		{
			return richTextBox.SelectionStart - richTextBox.GetFirstCharIndexOfCurrentLine(); //# by default it starts 0
		}

		public static int GetCurrentLine(RichTextBox richTextBox)
		{
			return richTextBox.GetLineFromCharIndex(richTextBox.SelectionStart);
		}

		/// <summary>
		/// The keystrokes go to the focused control, so the box is focused first. A line break is
		/// sent only when more than two characters come before the caret after End.
		/// </summary>
		public static void TextInsert(RichTextBox richTextBox, string command)
		{
			richTextBox.Focus();
			SendKeys.SendWait("{END}");
			if (GetCurrentCursorPositions(richTextBox) > 2) {SendKeys.SendWait("\n");}
			// Parentheses are special in SendKeys and must be sent escaped as {(} and {)}.
			if (command.Contains("(") || command.Contains(")"))
			{ SendKeys.SendWait(command.Replace("(", "{(}").Replace(")", "{)}")); }
			else { SendKeys.SendWait(command); }

		}

		public static void ScrollToEnd(RichTextBox richTextBox)
		{
			richTextBox.Focus();
			// A start beyond the text length puts the caret after the last character.
			richTextBox.Select(int.MaxValue, 0);
			richTextBox.ScrollToCaret();
		}
	}
}

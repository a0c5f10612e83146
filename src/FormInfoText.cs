/*
 * Writes a list of strings into a read-only rich text box, styling each line by its first
 * character. A line starting with "#" becomes a bold heading in the accent colour, set off by
 * blank lines. A line starting with "-" becomes an indented bullet, and any other line is plain
 * text. Copy Text puts the plain text on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MidiControl
{
    // A read-only, colour-highlighted text window.
    public class FormInfoText : Form
    {
        public FormInfoText(string title, List<string> lines)
        {
            Ui.DialogDefaults(this, title, 760, 620, true);

            RichTextBox box = new RichTextBox
            {
                Location = new Point(10, 10),
                Size = new Size(740, 562),
                ReadOnly = true,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(box);

            // Both fonts are created once and shared by every appended line.
            Font bold = new Font("Microsoft Sans Serif", 11.5f, FontStyle.Bold);
            Font normal = new Font("Microsoft Sans Serif", 9.75f);

            foreach (string l in lines)
            {
                // The caret moves to the end before the selection font and colour are set, so the
                // next AppendText takes on that formatting.
                box.SelectionStart = box.TextLength;
                // The "#" test comes first. An empty string falls through to plain text and adds a
                // blank line.
                if (l.StartsWith("#"))
                {
                    box.SelectionFont = bold;
                    box.SelectionColor = Ui.Accent;
                    // Substring(1) drops the marker, so "#Setup" becomes "\nSetup\n".
                    box.AppendText("\n" + l.Substring(1) + "\n");
                }
                else if (l.StartsWith("-"))
                {
                    box.SelectionFont = normal;
                    box.SelectionColor = Color.Black;
                    // For example, "-Tempo" becomes "   •  Tempo".
                    box.AppendText("   •  " + l.Substring(1) + "\n");
                }
                else
                {
                    box.SelectionFont = normal;
                    box.SelectionColor = Color.Black;
                    box.AppendText(l + "\n");
                }
            }
            // Puts the caret back at the start of the text after the appends.
            box.SelectionStart = 0;

            Button copyText = Ui.Button(this, "Copy Text", 10, 582, 120, (s, e) =>
            {
                // Clipboard failures are swallowed, so a failed copy does nothing visible.
                try { Clipboard.SetText(box.Text); } catch (Exception) { }
            }, 24);
            copyText.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;

            Button close = Ui.Button(this, "Close", 630, 582, 120, (s, e) => Close(), 24);
            close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CancelButton = close;
            ButtonStyler.ApplyToTextButtons(this);
        }
    }
}

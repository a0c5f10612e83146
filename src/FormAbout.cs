using System;
using System.Drawing;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>About: the program's name and version as the main window's title gives them, and its maker.</summary>
    public class FormAbout : Form
    {
        /// <summary>Set by the caller: opens the version history.</summary>
        public Action ShowVersionHistory;

        public FormAbout()
        {
            Ui.DialogDefaults(this, "About AxeFXIIControl", 440, 200, false);
            Label name = Ui.Label(this, "AxeFXIIControl", 16, 16, Ui.Heading, Ui.Accent);
            Label version = Ui.Label(this, "", 16, 44, Ui.Bold);
            Ui.Label(this, "Brightwater Labs", 16, 66);
            Ui.Label(this, "Controls a Fractal Audio Axe-Fx II / II XL / II XL+ over MIDI.", 16, 100, null, Color.Gray);
            Ui.Button(this, "Version History...", 16, 160, 150, delegate { if (ShowVersionHistory != null) ShowVersionHistory(); });
            Button close = Ui.Button(this, "Close", 304, 160, 120, delegate { Close(); });
            AcceptButton = close;
            CancelButton = close;
            ButtonStyler.ApplyToTextButtons(this);
            // "Axe-Fx II Workbench (AxeFXIIControl),  V1.0,  October 2026"
            Load += delegate
            {
                if (Owner == null) return;
                string[] parts = Owner.Text.Split(new[] { ",  " }, StringSplitOptions.None);
                name.Text = parts[0];
                version.Text = string.Join(",  ", parts, 1, parts.Length - 1);
            };
        }
    }
}

/*
 * Confirmation dialog shown before Axe-Edit is launched. It only explains the handover of the MIDI
 * ports and reports the user's choice: the start button closes it with DialogResult.OK, and Cancel
 * or Escape closes it with DialogResult.Cancel. After it closes, the caller can read DontShowAgain
 * to learn whether the check box was ticked. The autoConnect argument changes just one sentence of
 * the explanation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>
    /// Explains what starting Axe-Edit does to the Workbench's own connection
    /// and where Axe-Edit.exe is looked for. Two independent programs can't
    /// share one MIDI port, so the Workbench closes its connection while
    /// Axe-Edit is open and reopens it afterwards.
    /// </summary>
    public class FormAxeEditInfo : Form
    {
        /// <summary>
        /// Reads the check box directly, so it reports whatever state the box was left in when the
        /// dialog closed, whichever button was used.
        /// </summary>
        public bool DontShowAgain { get { return dontShow.Checked; } }

        /// <summary>
        /// Kept as a field rather than a constructor local so DontShowAgain can still reach the box
        /// after construction.
        /// </summary>
        private readonly CheckBox dontShow = new CheckBox();

        public FormAxeEditInfo(bool autoConnect)
        {
            Ui.DialogDefaults(this, "Start Axe-Edit", 600, 470);

            var icon = new PictureBox { Image = ToolbarIcons.AxeEdit(), Location = new Point(14, 14), Size = new Size(32, 32) };
            Controls.Add(icon);
            Ui.Label(this, "Axe-Edit and the Workbench take turns with the Axe-Fx II", 56, 20, Ui.Heading, Ui.Accent);
            // Step 3 of the text depends on autoConnect: true says the Workbench reconnects and
            // re-reads the preset by itself, false tells the user to press Connect.
            var body = new Label
            {
                Location = new Point(14, 56), Size = new Size(572, 336),
                Font = new Font("Microsoft Sans Serif", 9.25f),
                Text =
                    "Axe-Edit is Fractal Audio's own editor - a separate program. " +
                    "The Workbench starts it for you, but it opens in its own window." +
                    "\n\n" +
                    "Only one program at a time can use the Axe-Fx II's USB MIDI ports, so:" +
                    "\n\n" +
                    "1.  The Workbench disconnects from the Axe-Fx II and closes its MIDI In and Out ports. Its live controls are greyed out while Axe-Edit is open." +
                    "\n\n" +
                    "2.  Axe-Edit starts and connects to the Axe-Fx II as usual." +
                    "\n\n" +
                    "3.  When you close Axe-Edit, the Workbench reopens the same MIDI ports" +
                    (autoConnect ? ", reconnects and re-reads the current preset by itself." : ". Then press Connect (auto-connect is off under Options).") +
                    "\n\n" +
                    "Remember to STORE your edits in Axe-Edit before closing it. If you renamed or changed presets, use Preset Search > Read Range to update the Workbench's saved preset list." +
                    "\n\n" +
                    "The first time, the Workbench looks for Axe-Edit in the usual install folder (Program Files > Fractal Audio); if it isn't there you'll be asked where Axe-Edit.exe is. You can change it under Options."
            };
            Controls.Add(body);
            dontShow.Text = "Don't show this message again";
            dontShow.Location = new Point(14, 402);
            dontShow.AutoSize = true;
            Controls.Add(dontShow);

            var ok = Ui.Button(this, "Start Axe-Edit", 336, 432, 120,
                (s, e) => { DialogResult = DialogResult.OK; Close(); });
            var cancel = Ui.Button(this, "Cancel", 466, 432, 120,
                (s, e) => { DialogResult = DialogResult.Cancel; Close(); });
            // Enter clicks Start Axe-Edit and Escape clicks Cancel, so the keyboard gives the same
            // DialogResult as the mouse.
            AcceptButton = ok;
            CancelButton = cancel;
            // Runs after both buttons have been added, so they are on the form when the styler is
            // applied.
            ButtonStyler.ApplyToTextButtons(this);
        }
    }
}

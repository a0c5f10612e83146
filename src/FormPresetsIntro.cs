/*
 * Two text-heavy dialogs that only collect a decision; neither reads presets nor saves anything
 * itself. FormPresetsIntro describes a full preset read or resync before it starts and closes with
 * OK or Cancel, and the caller decides what to do from DialogResult. FormSetlistNotes edits a
 * setlist's notes in a resizable window. When it closes with OK, the caller reads the edited text
 * back through NotesText.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>
    /// Shown before "Resync All" so the user knows this is slow and what it
    /// does to the unit before starting it.
    /// </summary>
    public class FormPresetsIntro : Form
    {
        /// <summary>
        /// firstTime switches the window title, the heading and the OK button caption between a
        /// first read and a resync. presetCount and model are only joined into the text, so a count
        /// of zero or an empty model is displayed as given.
        /// </summary>
        public FormPresetsIntro(int presetCount, string model, bool firstTime)
        {
            Ui.DialogDefaults(this, firstTime ? "Read Your Presets" : "Resync All Presets", 620, 470);
            var icon = new PictureBox { Image = ToolbarIcons.Presets(), Location = new Point(14, 14), Size = new Size(32, 32) };
            Controls.Add(icon);
            Ui.Label(this, firstTime ? "Store your Axe-Fx II preset names on this computer" : "Read every preset again",
                56, 20, Ui.Heading, Ui.Accent);

            var body = new Label
            {
                Location = new Point(14, 56), Size = new Size(592, 128),
                Font = new Font("Microsoft Sans Serif", 9.25f, FontStyle.Bold),
                ForeColor = Color.FromArgb(60, 60, 60),
                Text =
                    "This reads the name, amps, cab, drive and blocks of every preset on your " + model +
                    " and stores them on this computer, so the Workbench can show, search and drag presets instantly " +
                    "without asking the unit each time." +
                    "\n\n" +
                    "This local preset list is separate from Axe-Edit's. It is a snapshot: if you change presets later " +
                    "in Axe-Edit or on the Axe-Fx II front panel, the list can get out of sync. Resync all presets or an individual preset (on next screen) as needed."
            };
            Controls.Add(body);

            // The 15-25 minute estimate is fixed text and does not scale with presetCount.
            var more = new Label
            {
                Location = new Point(14, 184), Size = new Size(592, 236),
                Font = new Font("Microsoft Sans Serif", 9.25f),
                Text =
                    "Reading all " + presetCount + " presets takes about 15-25 minutes. The Axe-Fx II can only report on " +
                    "the preset that is loaded, so the Workbench loads every preset in turn and reads it." +
                    "\n\n" +
                    "  •  Unsaved changes to the current preset will be lost - STORE them first." +
                    "\n" +
                    "  •  Output 1 is muted while reading (OUT 1 VOLUME CC) and set back to full afterwards." +
                    "\n" +
                    "  •  The live controls are paused until it's done." + "\n" +
                    "      You can Cancel at any time, then keep (merge) or disregard the presets read so far." + "\n" +
                    "  •  The list is saved in AxeFXIIControlSettings.config;" + "\n" +
                    "      afterwards the Workbench returns to the preset you are on now." +
                    "\n\n" +
                    "Tip: after a few edits you don't need a full resync - select the changed presets in the Presets " +
                    "window and press Resync Selected. Presets the Workbench loads while you play are also updated " +
                    "automatically."
            };
            Controls.Add(more);

            var go = Ui.Button(this, firstTime ? "Read All Presets" : "Resync All", 336, 430, 130,
                (s, e) => { DialogResult = DialogResult.OK; Close(); });
            // Not Now returns DialogResult.Cancel, the same result as Escape through CancelButton
            // below.
            var cancel = Ui.Button(this, "Not Now", 476, 430, 130,
                (s, e) => { DialogResult = DialogResult.Cancel; Close(); });
            AcceptButton = go;
            CancelButton = cancel;
            ButtonStyler.ApplyToTextButtons(this);
        }
    }

    /// <summary>A plain multi-line box for a setlist's notes - venue, start
    /// time, tunings, band reminders. The text is read back through
    /// <see cref="NotesText"/> when the dialog is saved.</summary>
    public class FormSetlistNotes : Form
    {
        /// <summary>
        /// Returns the box's current text, including edits made before Cancel was pressed, so check
        /// DialogResult before using it.
        /// </summary>
        public string NotesText { get { return box.Text; } }

        /// <summary>
        /// A field so NotesText can read it after the constructor returns.
        /// </summary>
        private readonly TextBox box = new TextBox();

        public FormSetlistNotes(string setlistName, string notes)
        {
            // sizable together with the 480 by 360 minimum lets the window grow without shrinking
            // below a usable layout; the anchors below make the controls follow the resize.
            Ui.DialogDefaults(this, "Setlist Notes - " + setlistName, 640, 520, sizable: true);
            MinimumSize = new Size(480, 360);
            Ui.Label(this, "Notes for \"" + setlistName + "\"", 12, 12, Ui.Heading, Ui.Accent);
            Ui.Label(this, "Venue, start time, tunings, band reminders... Saved in setlistnotes.txt in the program folder.",
                12, 36, null, Color.Gray);
            box.Location = new Point(12, 58);
            box.Size = new Size(616, 410);
            // Anchored on all four sides, the box stretches with the window, while the two buttons
            // anchored bottom-right stay in the corner.
            box.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            box.Multiline = true;
            // Enter inserts a line break instead of closing the dialog; no AcceptButton is set on
            // this form. AcceptsTab likewise keeps Tab as a character instead of moving focus.
            box.AcceptsReturn = true;
            box.AcceptsTab = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.Font = new Font("Microsoft Sans Serif", 10.5f);
            // A null notes argument opens an empty box.
            box.Text = notes ?? "";
            Controls.Add(box);
            var ok = Ui.Button(this, "Save", 378, 480, 120,
                (s, e) => { DialogResult = DialogResult.OK; Close(); });
            ok.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            var cancel = Ui.Button(this, "Cancel", 508, 480, 120,
                (s, e) => { DialogResult = DialogResult.Cancel; Close(); });
            cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CancelButton = cancel;
            ButtonStyler.ApplyToTextButtons(this);
            // Done in Shown rather than in the constructor because focus only takes once the
            // window is visible. The caret goes to the end of the text so typing appends to the
            // existing notes.
            Shown += (s, e) => { box.SelectionStart = box.TextLength; box.Focus(); };
        }
    }
}

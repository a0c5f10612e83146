/*
 * Two option dialogs. FormOptions fills its controls from an AxeFxLink and the constructor
 * arguments. Its OK handler writes the SysEx preference, PC offset and reply timeout back to the
 * link. The other four values are not stored here: the caller reads them through the read-only
 * properties after the dialog returns. FormVersionHistory loads a text file from a given folder
 * into a read-only box, and ShowOnStartup reports its checkbox.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>
    /// Application options. The link settings are written back on OK; the remaining values are read from the
    /// properties and persisted by the caller.
    /// </summary>
    public class FormOptions : Form
    {
        /// <summary>
        /// The link is read for initial values and written only in the OK handler, so Cancel or
        /// closing the window leaves it unchanged.
        /// </summary>
        private readonly AxeFxLink link;
        private readonly CheckBox history = new CheckBox();
        private readonly CheckBox auto = new CheckBox();
        private readonly TextBox axePath = new TextBox();
        private readonly CheckBox axeInfo = new CheckBox();
        private readonly RadioButton sysex = new RadioButton();
        private readonly RadioButton cc = new RadioButton();
        /// <summary>
        /// Assigned in the constructor from Ui.Number, so they are readonly without an initializer.
        /// </summary>
        private readonly NumericUpDown offset, timeout;

        /// <summary>
        /// Each property reads its control at call time, so it reflects the user's edits whichever
        /// button closed the dialog; the caller should check DialogResult before using the values.
        /// </summary>
        public bool ShowVersionHistory { get { return history.Checked; } }
        public bool AutoConnect { get { return auto.Checked; } }
        /// <summary>
        /// Trimmed, so a path of only spaces comes back empty, which the hint below treats as
        /// "search the usual install folder".
        /// </summary>
        public string AxeEditPath { get { return axePath.Text.Trim(); } }
        public bool ShowAxeEditInfo { get { return axeInfo.Checked; } }

        public FormOptions(AxeFxLink link, bool showHistory, bool autoConnect, string axeEditPath, bool showAxeEditInfo)
        {
            this.link = link;
            Ui.DialogDefaults(this, "Options", 560, 450, false);

            GroupBox how = Ui.Group(this, "Scenes, block bypass and X/Y are sent as", 12, 10, 536, 84);
            sysex.Text = "SysEx when connected (recommended - doesn't depend on the CC assignments)";
            sysex.Location = new Point(12, 24);
            sysex.AutoSize = true;
            cc.Text = "Always MIDI CC (uses the CC Map)";
            cc.Location = new Point(12, 50);
            cc.AutoSize = true;
            how.Controls.Add(sysex);
            how.Controls.Add(cc);
            sysex.Checked = link.PreferSysEx;
            // The two radio buttons mirror one bool; OK reads only sysex.Checked, and cc being
            // checked simply means false.
            cc.Checked = !link.PreferSysEx;
            Ui.NormalFonts(how);

            Ui.Label(this, "The unit's MIDI PC OFFSET (I/O > MIDI):", 12, 110);
            offset = Ui.Number(this, 260, 107, 60, 0, 255, link.UnitPcOffset);
            Ui.Label(this, "The app subtracts it when it selects a preset.", 330, 110);

            Ui.Label(this, "Wait for a SysEx reply (ms):", 12, 140);
            timeout = Ui.Number(this, 260, 137, 60, 200, 5000, link.RequestTimeoutMs);
            Ui.Label(this, "Raise it for slow 5-pin MIDI interfaces.", 330, 140);

            auto.Text = "Connect automatically at startup";
            auto.Location = new Point(12, 176);
            auto.AutoSize = true;
            auto.Checked = autoConnect;
            Controls.Add(auto);
            history.Text = "Show version history on startup";
            history.Location = new Point(12, 202);
            history.AutoSize = true;
            history.Checked = showHistory;
            Controls.Add(history);

            Ui.Label(this, "Axe-Edit (Axe-Fx II editor):", 12, 240, Ui.Bold);
            axePath.Location = new Point(12, 260);
            axePath.Size = new Size(440, 21);
            // A null path becomes empty so Text is never assigned null.
            axePath.Text = axeEditPath ?? "";
            Controls.Add(axePath);
            Ui.Button(this, "Browse...", 458, 258, 90, (s, e) =>
            {
                // The using block disposes the dialog after it is shown, and the path box changes
                // only when the user confirms a file.
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Title = "Where is Axe-Edit.exe?";
                // Two filter entries: files matching Axe-Edit*.exe first, any .exe second.
                dlg.Filter = "Axe-Edit|Axe-Edit*.exe|Programs (*.exe)|*.exe";
                using (dlg) { if (dlg.ShowDialog(this) == DialogResult.OK) axePath.Text = dlg.FileName; }
            });
            Ui.Label(this, "Leave blank to search the usual install folder the next time you press Axe-Edit.", 12, 286, null, Color.Gray);
            axeInfo.Text = "Explain the Axe-Edit hand-over before starting it";
            axeInfo.Location = new Point(12, 306);
            axeInfo.AutoSize = true;
            axeInfo.Checked = showAxeEditInfo;
            Controls.Add(axeInfo);

            // Shown for information only; the byte order is captured when the dialog opens and
            // cannot be edited here.
            Ui.Label(this, "Preset-number byte order (detected automatically): " + (link.PresetMsbFirst ? "MSB first" : "LSB first"), 12, 346, null, Color.Gray);
            Ui.Label(this, "Settings are saved in AxeFXIIControlSettings.config in the program folder.", 12, 366, null, Color.Gray);

            Button ok = Ui.Button(this, "OK", 300, 410, 120, (s, e) =>
            {
                // Only this handler writes to the link.
                link.PreferSysEx = sysex.Checked;
                // NumericUpDown.Value is a decimal; the cast to int drops any fraction.
                link.UnitPcOffset = (int)offset.Value;
                link.RequestTimeoutMs = (int)timeout.Value;
                DialogResult = DialogResult.OK;
                Close();
            });
            Button cancel = Ui.Button(this, "Cancel", 428, 410, 120, (s, e) => { DialogResult = DialogResult.Cancel; Close(); });
            // These make Enter and Esc run the OK and Cancel handlers.
            AcceptButton = ok;
            CancelButton = cancel;
            // Runs last so that every button added above already exists.
            ButtonStyler.ApplyToTextButtons(this);
        }
    }

    /// <summary>
    /// The version-history window: the full text of AxeFXIIVersionHistory.txt in a read-only box, with a
    /// "show on startup" checkbox and a Close button.
    /// </summary>
    public class FormVersionHistory : Form
    {
        /// <summary>
        /// Combined with the folder passed to the constructor in ReadHistory.
        /// </summary>
        public const string FileName = "AxeFXIIVersionHistory.txt";

        public bool ShowOnStartup { get { return checkShowOnStartup.Checked; } }

        private readonly TextBox textHistory = new TextBox();
        private readonly CheckBox checkShowOnStartup = new CheckBox();
        private readonly Button buttonClose = new Button();

        public FormVersionHistory(string folder, bool showOnStartup)
        {
            Text = "Axe-Fx II Workbench - Version History";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(620, 520);
            MinimumSize = new Size(420, 300);
            Font = new Font("Microsoft Sans Serif", 8.25f);

            textHistory.Multiline = true;
            textHistory.ReadOnly = true;
            textHistory.ScrollBars = ScrollBars.Both;
            textHistory.WordWrap = false;
            textHistory.BackColor = Color.White;
            textHistory.Font = new Font("Consolas", 9.5f);
            textHistory.Location = new Point(10, 10);
            // Sized from the client area: 620 x 520 gives a 600 x 466 box at (10,10), leaving 44
            // px below it for the checkbox and button; the four-way anchor keeps those gaps on
            // resize.
            textHistory.Size = new Size(ClientSize.Width - 20, ClientSize.Height - 54);
            textHistory.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            textHistory.TabStop = false;
            textHistory.Text = ReadHistory(folder);
            Controls.Add(textHistory);

            checkShowOnStartup.Text = "Show version history on startup";
            checkShowOnStartup.AutoSize = true;
            checkShowOnStartup.Checked = showOnStartup;
            // 520 - 34 = 486, inside the 44 px strip below the text box.
            checkShowOnStartup.Location = new Point(10, ClientSize.Height - 34);
            checkShowOnStartup.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(checkShowOnStartup);

            buttonClose.Text = "Close";
            buttonClose.Size = new Size(120, 22);
            // 620 - 130 = 490, so the 120 px button ends at 610 with a 10 px right margin.
            buttonClose.Location = new Point(ClientSize.Width - 130, ClientSize.Height - 34);
            buttonClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            // Setting DialogResult on the button closes a modal dialog with no click handler, and
            // Accept/Cancel both point here, so Enter and Esc also close it.
            buttonClose.DialogResult = DialogResult.OK;
            Controls.Add(buttonClose);
            AcceptButton = buttonClose;
            CancelButton = buttonClose;
            ButtonStyler.ApplyToTextButtons(this);

            // After the form appears, clear any selection in the text box and give Close the
            // focus, so the history is not shown highlighted.
            Shown += (s, e) => { textHistory.SelectionStart = 0; textHistory.SelectionLength = 0; buttonClose.Focus(); };
        }

        /// <summary>
        /// Never throws: returns the file text, or a message containing the path when the file is
        /// missing or cannot be read.
        /// </summary>
        private static string ReadHistory(string folder)
        {
            // A null folder is treated as empty, so the path is just the file name, resolved
            // against the current directory.
            string path = System.IO.Path.Combine(folder ?? "", FileName);
            try
            {
                // First collapse CRLF to LF, then expand every LF to CRLF, so LF-only and mixed
                // files display with proper line breaks; the reverse order would turn CRLF into
                // CRCRLF.
                if (System.IO.File.Exists(path)) return System.IO.File.ReadAllText(path).Replace("\r\n", "\n").Replace("\n", "\r\n");
                return "The version history file was not found:\r\n\r\n" + path;
            }
            catch (Exception ex) { return "Could not read the version history file:\r\n\r\n" + path + "\r\n\r\n" + ex.Message; }
        }
    }
}

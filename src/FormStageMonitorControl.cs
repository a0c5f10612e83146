/*
 * A non-modal control window for the stage monitor. Layout settings go to host.MonitorSettings and
 * are persisted through Save. Live items go to host.MonitorState and are only touched, not saved:
 * the test pattern, the message and the set timer. The filling flag stops change handlers from
 * writing back while Fill copies stored values into the controls. When Windows display settings
 * change, the screen list is rebuilt on the UI thread. The Open button toggles one
 * FormStageMonitor, and that window's FormClosed clears the reference.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MidiControl
{
    /// <summary>
    /// Settings and controls for the stage monitor: monitor/display, backing visuals, and live message / timer / setlist display.
    /// All values live in the host's MonitorSettings/MonitorState and are saved with the app.
    /// </summary>
    public class FormStageMonitorControl : Form
    {
        private readonly IAxeFxHost host;
        /// <summary>
        /// Null when no monitor is open; the Monitor property also treats a disposed form as none.
        /// </summary>
        private FormStageMonitor monitor;

        /// <summary>
        /// Read through the host on every use rather than cached.
        /// </summary>
        private StageMonitorSettings S => host.MonitorSettings;
        private StageMonitorState State => host.MonitorState;

        private readonly ComboBox screenBox = new ComboBox();
        private readonly Label screenInfo = new Label();
        private readonly TrackBar textSize = new TrackBar();
        private readonly Label textLabel = new Label();
        private readonly RadioButton dark = new RadioButton();
        private readonly RadioButton contrast = new RadioButton();
        private readonly CheckBox burn = new CheckBox();
        private readonly CheckBox blocks = new CheckBox();
        private readonly CheckBox notes = new CheckBox();
        private readonly CheckBox timer = new CheckBox();
        private readonly CheckBox clock = new CheckBox();
        private readonly CheckBox pattern = new CheckBox();
        private readonly ComboBox tunerBox = new ComboBox();
        private readonly TextBox message = new TextBox();
        private readonly Label labelStatus = new Label();
        private readonly Button openButton;
        private readonly NumericUpDown margin;
        private readonly NumericUpDown overview;
        /// <summary>
        /// True only inside Fill, so handlers that save skip writing while stored values are
        /// loaded.
        /// </summary>
        private bool filling;

        /// <param name="host">App surface for the shared stage-monitor settings/state (MonitorSettings, MonitorState, Player).</param>
        public FormStageMonitorControl(IAxeFxHost host)
        {
            this.host = host;
            Ui.DialogDefaults(this, "Stage Monitor", 620, 600, false);
            ShowInTaskbar = true;

            GroupBox display = Ui.Group(this, "Display", 12, 8, 596, 102);
            Ui.Label(display, "Screen:", 12, 28);
            screenBox.DropDownStyle = ComboBoxStyle.DropDownList;
            screenBox.Location = new Point(64, 25);
            screenBox.Size = new Size(300, 21);
            // SelectionChangeCommitted fires only on a user choice, not when FillScreens sets
            // SelectedIndex, so rebuilding the list saves nothing. The bounds check guards against
            // the screen count having dropped since the list was filled.
            screenBox.SelectionChangeCommitted += (s, e) =>
            {
                Screen[] screens = Screen.AllScreens;
                if (screenBox.SelectedIndex >= 0 && screenBox.SelectedIndex < screens.Length)
                {
                    S.ScreenName = screens[screenBox.SelectedIndex].DeviceName;
                    Save();
                    // Moves an already open monitor to the new screen right away.
                    if (monitor != null && !monitor.IsDisposed) monitor.PlaceOnScreen();
                }
            };
            display.Controls.Add(screenBox);
            Ui.Button(display, "Identify Screens", 372, 24, 130, (s, e) => FormScreenNumber.ShowAll(this));
            openButton = Ui.Button(display, "Open", 508, 24, 80, (s, e) => ToggleMonitor());
            screenInfo.Location = new Point(12, 56);
            screenInfo.Size = new Size(576, 40);
            screenInfo.ForeColor = Color.Gray;
            display.Controls.Add(screenInfo);
            Ui.NormalFonts(display);

            GroupBox look = Ui.Group(this, "Look", 12, 116, 596, 150);
            Ui.Label(look, "Text size:", 12, 30);
            textSize.Minimum = 60;
            textSize.Maximum = 160;
            textSize.TickFrequency = 10;
            textSize.SmallChange = 5;
            textSize.LargeChange = 10;
            textSize.Location = new Point(76, 22);
            textSize.Size = new Size(260, 45);
            textSize.ValueChanged += (s, e) =>
            {
                // The percentage label updates before the filling check, so it also follows values
                // set by Fill.
                textLabel.Text = textSize.Value + "%";
                if (filling) return;
                S.TextScale = textSize.Value;
                Save();
            };
            look.Controls.Add(textSize);
            textLabel.Location = new Point(340, 30);
            textLabel.AutoSize = true;
            look.Controls.Add(textLabel);

            dark.Text = "Dark stage theme";
            dark.Location = new Point(400, 24);
            dark.AutoSize = true;
            look.Controls.Add(dark);
            contrast.Text = "High contrast (daylight)";
            contrast.Location = new Point(400, 48);
            contrast.AutoSize = true;
            look.Controls.Add(contrast);
            // Both radios share this logic and store contrast.Checked. Switching fires
            // CheckedChanged on both, so the same value is saved twice.
            dark.CheckedChanged += (s, e) => { if (!filling) { S.HighContrast = contrast.Checked; Save(); } };
            contrast.CheckedChanged += (s, e) => { if (!filling) { S.HighContrast = contrast.Checked; Save(); } };

            Ui.Label(look, "TV safe margin (%):", 12, 78);
            margin = Ui.Number(look, 130, 75, 50, 0, 5, 0);
            margin.ValueChanged += (s, e) => { if (!filling) { S.SafeMargin = (int)margin.Value; Save(); } };
            burn.Text = "Burn-in protection (for OLED TVs)";
            burn.Location = new Point(200, 77);
            burn.AutoSize = true;
            look.Controls.Add(burn);
            burn.CheckedChanged += (s, e) => { if (!filling) { S.BurnInShift = burn.Checked; Save(); } };

            Ui.Label(look, "Tuner:", 12, 112);
            tunerBox.DropDownStyle = ComboBoxStyle.DropDownList;
            tunerBox.Location = new Point(56, 109);
            tunerBox.Size = new Size(190, 21);
            tunerBox.Items.AddRange(new object[] { "Strip across the bottom", "Full screen", "Off" });
            // User-only event, so no filling check. Index 1 is "full", 2 is "off", and anything
            // else is "strip"; Fill maps back the same way, with unknown strings showing as strip.
            tunerBox.SelectionChangeCommitted += (s, e) => { S.TunerMode = tunerBox.SelectedIndex == 1 ? "full" : tunerBox.SelectedIndex == 2 ? "off" : "strip"; Save(); };
            look.Controls.Add(tunerBox);
            pattern.Text = "Test pattern";
            pattern.Location = new Point(270, 111);
            pattern.AutoSize = true;
            look.Controls.Add(pattern);
            // The test pattern is live state only: touched, not saved.
            pattern.CheckedChanged += (s, e) => { State.TestPattern = pattern.Checked; State.Touch(); };
            Ui.NormalFonts(look);

            GroupBox show = Ui.Group(this, "Show", 12, 272, 596, 80);
            blocks.Text = "Block tiles (drive, delay, reverb...)";
            blocks.Location = new Point(12, 24);
            blocks.AutoSize = true;
            show.Controls.Add(blocks);
            notes.Text = "Song notes (lyrics / chord cues)";
            notes.Location = new Point(300, 24);
            notes.AutoSize = true;
            show.Controls.Add(notes);
            timer.Text = "Set timer";
            timer.Location = new Point(12, 50);
            timer.AutoSize = true;
            show.Controls.Add(timer);
            clock.Text = "Clock";
            clock.Location = new Point(120, 50);
            clock.AutoSize = true;
            show.Controls.Add(clock);
            Ui.Label(show, "Setlist overview closes after (s):", 300, 51);
            overview = Ui.Number(show, 490, 48, 50, 3, 60, 8);
            // One handler for all five Show controls copies every value each time any of them
            // changes.
            EventHandler showChanged = (s, e) =>
            {
                if (filling) return;
                S.ShowBlocks = blocks.Checked; S.ShowNotes = notes.Checked; S.ShowTimer = timer.Checked;
                S.ShowClock = clock.Checked; S.OverviewSeconds = (int)overview.Value;
                Save();
            };
            blocks.CheckedChanged += showChanged; notes.CheckedChanged += showChanged; timer.CheckedChanged += showChanged;
            clock.CheckedChanged += showChanged; overview.ValueChanged += showChanged;
            Ui.NormalFonts(show);

            GroupBox gig = Ui.Group(this, "During the gig", 12, 358, 596, 170);
            Ui.Label(gig, "Message to the stage:", 12, 28);
            message.Location = new Point(140, 25);
            message.Size = new Size(300, 21);
            message.MaxLength = 60;
            // Enter sends the message; SuppressKeyPress keeps the key from reaching the
            // single-line box.
            message.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { SendMessage(); e.SuppressKeyPress = true; } };
            gig.Controls.Add(message);
            Ui.Button(gig, "Show", 446, 24, 66, (s, e) => SendMessage());
            Ui.Button(gig, "Clear", 518, 24, 66, (s, e) => { message.Text = ""; State.Message = ""; State.Touch(); labelStatus.Text = "Message cleared."; });
            // A non-null SetStarted starts the timer; Stop Timer sets it back to null.
            Ui.Button(gig, "Start Set Timer", 12, 60, 130, (s, e) => { State.SetStarted = DateTime.Now; State.Touch(); labelStatus.Text = "Set timer started."; });
            Ui.Button(gig, "Stop Timer", 150, 60, 100, (s, e) => { State.SetStarted = null; State.Touch(); labelStatus.Text = "Set timer stopped."; });
            Ui.Button(gig, "Setlist View", 258, 60, 150, (s, e) => host.Player.ToggleSetlistView());
            Ui.Button(gig, "Reset Played Songs", 416, 60, 168, (s, e) => { host.Player.ResetPlayed(); labelStatus.Text = "Played / skipped marks cleared."; });
            Label hint = new Label();
            hint.Location = new Point(12, 96);
            hint.Size = new Size(572, 70);
            hint.ForeColor = Color.FromArgb(80, 86, 98);
            hint.Text = "Pedalboard (Foot Control): \"Setlist view on / off\" shows the setlist name and every song with its presets until you press it again. " +
                        "\"Setlist overview with cursor\", \"cursor up / down\" and \"Go\" browse without changing your sound, then load. Keys on the monitor: L = setlist view, S = overview, Up / Down = cursor, Enter = Go, Esc = close.";
            gig.Controls.Add(hint);
            Ui.NormalFonts(gig);

            labelStatus.Location = new Point(12, 536);
            labelStatus.Size = new Size(470, 34);
            labelStatus.ForeColor = Ui.Message;
            Controls.Add(labelStatus);
            Button close = Ui.Button(this, "Close", 488, 562, 120, (s, e) => Close());
            CancelButton = close;
            ButtonStyler.ApplyToTextButtons(this);

            // Called after every control exists, because Fill sets all of them.
            Fill();
            // DisplaySettingsChanged is a static event, so the handler is removed on FormClosed;
            // otherwise the closed form would stay referenced and keep being called.
            SystemEvents.DisplaySettingsChanged += OnDisplays;
            FormClosed += (s, e) => SystemEvents.DisplaySettingsChanged -= OnDisplays;
        }

        public FormStageMonitor Monitor { get { return monitor != null && !monitor.IsDisposed ? monitor : null; } }

        private void OnDisplays(object sender, EventArgs e)
        {
            // The event can arrive off the UI thread, so FillScreens is queued with BeginInvoke.
            // Exceptions are swallowed, for example when the form has no window handle.
            try { BeginInvoke((Action)FillScreens); }
            catch (Exception) { }
        }

        private void Fill()
        {
            filling = true;
            FillScreens();
            // Clamped to the track bar range, because setting Value outside 60..160 throws: 200
            // becomes 160 and 0 becomes 60.
            textSize.Value = Math.Max(60, Math.Min(160, S.TextScale));
            textLabel.Text = textSize.Value + "%";
            dark.Checked = !S.HighContrast;
            contrast.Checked = S.HighContrast;
            margin.Value = S.SafeMargin;
            burn.Checked = S.BurnInShift;
            tunerBox.SelectedIndex = S.TunerMode == "full" ? 1 : S.TunerMode == "off" ? 2 : 0;
            blocks.Checked = S.ShowBlocks; notes.Checked = S.ShowNotes; timer.Checked = S.ShowTimer; clock.Checked = S.ShowClock;
            overview.Value = S.OverviewSeconds;
            pattern.Checked = State.TestPattern;
            message.Text = State.Message;
            // Cleared before UpdateOpenButton, so later user edits are saved again.
            filling = false;
            UpdateOpenButton();
        }

        /// <summary>
        /// Called from Fill and from OnDisplays. Setting SelectedIndex here does not raise
        /// SelectionChangeCommitted, so the stored screen name is not overwritten.
        /// </summary>
        private void FillScreens()
        {
            screenBox.Items.Clear();
            Screen[] screens = Screen.AllScreens;
            Screen chosen = S.FindScreen();
            for (int i = 0; i < screens.Length; i++)
            {
                // Entries look like "2:  DISPLAY2   1920 x 1080", in the same order as
                // Screen.AllScreens, so an index maps straight back to a screen.
                screenBox.Items.Add((i + 1) + ":  " + screens[i].DeviceName.Replace("\\\\.\\", "") + "   " +
                    screens[i].Bounds.Width + " x " + screens[i].Bounds.Height + (screens[i].Primary ? "   (main)" : ""));
                if (chosen != null && screens[i].DeviceName == chosen.DeviceName) screenBox.SelectedIndex = i;
            }
            // If no screen matches the stored one, the first entry is shown selected; S.ScreenName
            // only changes if the user picks a screen.
            if (screenBox.SelectedIndex < 0 && screenBox.Items.Count > 0) screenBox.SelectedIndex = 0;
            screenInfo.Text = screens.Length < 2
                ? "Only one screen found. The monitor opens as a preview window. Connect the second monitor or TV and set Windows to \"Extend\" (press Win+P)."
                : "Pick the stage screen. For a TV use its PC or Game mode (no cropping, no picture delay) and turn off its eco auto power-off.";
        }

        /// <summary>
        /// Persists all settings through the host and also touches State, as the live-only changes
        /// do.
        /// </summary>
        private void Save() { host.SaveSettings(); State.Touch(); }

        private void SendMessage()
        {
            // Trimmed, so a message of only spaces clears the display, and the status line says
            // "Message cleared."
            State.Message = message.Text.Trim();
            State.Touch();
            labelStatus.Text = State.Message.Length > 0 ? "Showing \"" + State.Message + "\" on the stage monitor." : "Message cleared.";
        }

        public void ToggleMonitor()
        {
            // The Monitor property returns null for a disposed form, so a monitor closed elsewhere
            // is reopened rather than closed twice.
            if (Monitor != null) { monitor.Close(); monitor = null; }
            else
            {
                // Opens under this window's owner when there is one, otherwise under this window.
                monitor = FormStageMonitor.Open(host, Owner ?? this);
                // Clears the field however the monitor closes, for example by Esc on the monitor.
                // The IsDisposed check covers this control window having closed first.
                monitor.FormClosed += (s, e) => { monitor = null; if (!IsDisposed) UpdateOpenButton(); };
                labelStatus.Text = monitor.Preview
                    ? "Opened as a preview window (no second screen)."
                    : "Stage monitor open. Press Esc on it (or Close here) to close it.";
            }
            // Runs after both branches; after Close above, the field is already null, so the
            // button reads "Open".
            UpdateOpenButton();
        }

        private void UpdateOpenButton()
        {
            openButton.Text = Monitor != null ? "Close" : "Open";
        }
    }
}

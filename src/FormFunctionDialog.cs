/*
 * Shows one Axe-Fx II function in a dialog: a header, the description, an optional note, numbered
 * front-panel steps with a copy button, then a MIDI panel whose controls depend on fn.Action, a
 * status line and a Close button. BuildMidi hands the panel to exactly one Build method, which
 * adds controls and wires delegates. Each delegate first calls NeedOutput or NeedConnection, then
 * calls Link and passes the returned error, or null on success, to Result for the status line. The
 * tuner and looper builders subscribe to Link events and store the matching removal in
 * unsubscribe, which FormClosed runs. Queries and raw SysEx split their work between the two
 * delegates given to Link.RunBackground.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MidiControl
{
    public class FormFunctionDialog : Form
    {
        /// <summary>
        /// host supplies Link, Cache and OpenScreen; fn is the function this dialog describes and
        /// drives.
        /// </summary>
        private readonly IAxeFxHost host;
        private readonly AxeFxFunction fn;
        /// <summary>
        /// Set only by BuildTuner or BuildLooper. BuildMidi calls a single builder, so at most one
        /// removal is ever stored here.
        /// </summary>
        private Action unsubscribe;

        /// <summary>
        /// Read through host on every access, so each delegate uses whatever link the host holds at
        /// the moment it runs.
        /// </summary>
        private AxeFxLink Link { get { return host.Link; } }

        private void SetStatus(string s)
        {
            labelStatus.Text = s ?? "";
        }

        /// <summary>
        /// Link methods return an error text, or null when they succeed. Result("No reply", "Tuner
        /// on.") shows "No reply", while Result(null, "Tuner on.") shows "Tuner on.".
        /// </summary>
        private void Result(string error, string ok)
        {
            SetStatus(error ?? ok);
        }

        public FormFunctionDialog(IAxeFxHost host, AxeFxFunction fn)
        {
            this.host = host;
            this.fn = fn;

            // The 760x660 size is only a starting point; ClientSize is recomputed from y once
            // every section is placed.
            Ui.DialogDefaults(this, "Axe-Fx II Function " + fn.Number + " - " + fn.Title, 760, 660);
            // y is a running vertical cursor: each section is placed at y, then y grows by the
            // section's height plus a small gap.
            int y = 10;

            Label head = Ui.Label(this, fn.Number + ".  " + fn.Title, 12, y, new Font("Microsoft Sans Serif", 12, FontStyle.Bold), Ui.Accent);
            y += 28;
            // The Owner's Manual part is appended only when ManualRef is non-empty.
            Ui.Label(this, "Category: " + fn.Category + "        Front panel: " + fn.Location +
                (string.IsNullOrEmpty(fn.ManualRef) ? "" : "        Owner's Manual: " + fn.ManualRef), 14, y);
            y += 22;
            // The label has a fixed 56-pixel height, and y moves 58 to leave a 2-pixel gap.
            Label desc = new Label { Text = fn.Description, Location = new Point(14, y), Size = new Size(732, 56), Font = Ui.Normal };
            Controls.Add(desc);
            y += 58;
            // The note strip and its 40 pixels of height are added only for functions that have a
            // note, so every later section moves up when there is none.
            if (!string.IsNullOrEmpty(fn.Note))
            {
                Label note = new Label
                {
                    Text = "Note:  " + fn.Note,
                    Location = new Point(12, y),
                    Size = new Size(736, 34),
                    BackColor = Color.FromArgb(255, 244, 200),
                    ForeColor = Color.FromArgb(110, 70, 0),
                    Padding = new Padding(4),
                    Font = Ui.Normal
                };
                Controls.Add(note);
                y += 40;
            }

            GroupBox gSteps = Ui.Group(this, "Front-panel steps (Axe-Fx II faceplate)", 12, y, 736, 214);
            TextBox stepText = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White,
                Location = new Point(10, 20),
                Size = new Size(716, 156),
                Font = new Font("Microsoft Sans Serif", 9),
                TabStop = false
            };
            List<string> lines = new List<string>();
            // A null Steps array is treated as empty. Numbering starts at 1, so steps {"A","B"}
            // become "1.  A" and "2.  B".
            for (int i = 0; i < (fn.Steps ?? new string[0]).Length; i++) lines.Add((i + 1) + ".  " + fn.Steps[i]);
            // A blank line separates consecutive steps in the read-only box.
            stepText.Text = string.Join("\r\n\r\n", lines);
            gSteps.Controls.Add(stepText);
            Button copy = Ui.Button(gSteps, "Copy Steps", 606, 182, 120, delegate
            {
                try
                {
                    // The copied text is the number and title, the front-panel location, a blank
                    // line, and then the numbered steps. A clipboard failure is caught and shown
                    // in the status line.
                    Clipboard.SetText(fn.Number + ". " + fn.Title + "\r\n" + fn.Location + "\r\n\r\n" + stepText.Text);
                    SetStatus("Steps copied to the clipboard.");
                }
                catch (Exception ex) { SetStatus("Could not copy: " + ex.Message); }
            });
            // 214 for the group box plus an 8-pixel gap.
            y += 222;

            // The caption depends on HasMidi, but BuildMidi is still called; for FnAction.None it
            // fills the panel with an explanation.
            GroupBox gMidi = Ui.Group(this, fn.HasMidi ? "Do it over MIDI from the computer" : "MIDI", 12, y, 736, 170);
            Panel midi = new Panel { Location = new Point(8, 18), Size = new Size(720, 146) };
            gMidi.Controls.Add(midi);
            BuildMidi(midi);
            y += 178;

            // labelStatus is created by its field initializer, which runs before this constructor
            // body. That is why SetStatus works here and in every delegate.
            labelStatus.Location = new Point(12, y + 4);
            labelStatus.Size = new Size(600, 34);
            labelStatus.ForeColor = Ui.Message;
            Controls.Add(labelStatus);

            // Close is also the CancelButton, so pressing Escape closes the dialog.
            Button close = Ui.Button(this, "Close", 628, y + 8, 120, delegate { Close(); });
            CancelButton = close;
            // The final height comes from the cursor, so a dialog without a note is 40 pixels
            // shorter.
            ClientSize = new Size(760, y + 46);

            // Fonts and button styling are applied after every control, including the MIDI
            // panel's, has been created, so all of them are covered.
            Ui.NormalFonts(gSteps);
            Ui.NormalFonts(gMidi);
            ButtonStyler.ApplyToTextButtons(this);

            // Detaches the tuner or looper handler from Link. Without this, Link would keep
            // calling a handler that writes to this closed form's labels.
            FormClosed += delegate { if (unsubscribe != null) unsubscribe(); };
            // Focus goes to Close when the dialog opens.
            Shown += delegate { close.Focus(); };
        }

        private readonly Label labelStatus = new Label();
        private readonly ToolTip tips = new ToolTip();

        // ---------------------------------------------------------------- MIDI part

        private string ChannelText
        {
            get { return "MIDI channel " + Link.MidiChannel; }
        }

        /// <summary>
        /// Looks up the CC number for key in Link.Map; a negative number means unassigned. With CC
        /// 15 on channel 1, the text is the function's name followed by ": CC #15 on MIDI channel
        /// 1". With -1 the middle part reads "no CC assigned". The raw key is used as the name when
        /// AxeFxData knows no function for it.
        /// </summary>
        private string CcText(string key)
        {
            int cc = Link.Map.Get(key);
            CcFunction f = AxeFxData.Function(key);
            return (f != null ? f.Name : key) + ": " + (cc >= 0 ? "CC #" + cc : "no CC assigned") + " on " + ChannelText;
        }

        /// <summary>
        /// Checked before every plain MIDI send. The scanner check comes first, so nothing is sent
        /// while presets are being read, even if the output is open. On false it has already set
        /// the status, and the caller simply returns.
        /// </summary>
        private bool NeedOutput()
        {
            if (PresetScanner.Running)
            {
                SetStatus("Presets are being read - wait for it to finish (or Cancel it in the main window).");
                return false;
            }
            if (!Link.IsOutputOpen) { SetStatus("Select the Axe-Fx II MIDI Out device in the main window first."); return false; }
            return true;
        }

        /// <summary>
        /// Used for actions that need a SysEx reply or a SysEx write: tempo, queries, preset name
        /// and raw messages.
        /// </summary>
        private bool NeedConnection()
        {
            if (!Link.IsConnected)
            {
                SetStatus("This needs two-way SysEx: select MIDI In and Out in the main window and press Connect.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// An action value not listed here leaves the MIDI panel empty.
        /// </summary>
        private void BuildMidi(Panel p)
        {
            switch (fn.Action)
            {
                case FnAction.None: BuildNone(p); break;
                case FnAction.CcToggle: BuildCcToggle(p, fn.Arg); break;
                case FnAction.CcTrigger: BuildCcTrigger(p, fn.Arg); break;
                case FnAction.CcValue: BuildCcValue(p, fn.Arg); break;
                case FnAction.Preset: BuildPreset(p); break;
                case FnAction.Scene: BuildScene(p); break;
                case FnAction.BlockBypass: BuildBlock(p, false); break;
                case FnAction.BlockXY: BuildBlock(p, true); break;
                case FnAction.Tempo: BuildTempo(p); break;
                case FnAction.Tuner: BuildTuner(p); break;
                case FnAction.ExtController: BuildExt(p); break;
                case FnAction.Looper: BuildLooper(p); break;
                case FnAction.Query: BuildQuery(p, fn.Arg); break;
                case FnAction.PresetName: BuildPresetName(p); break;
                case FnAction.OpenScreen: BuildOpenScreen(p, fn.Arg); break;
                case FnAction.RawSysEx: BuildRaw(p); break;
                case FnAction.VolumeStep: BuildVolumeStep(p); break;
                case FnAction.ProgramChange: BuildProgramChange(p); break;
            }
        }

        private void BuildNone(Panel p)
        {
            Ui.Label(p, "There is no MIDI command for this function - it is set on the Axe-Fx II's front panel", 4, 8, Ui.Bold);
            Ui.Label(p, "(follow the steps above), or in Axe-Edit. I/O and GLOBAL settings are system settings: they apply", 4, 30);
            Ui.Label(p, "to every preset immediately and are included in a Fractal-Bot SYSTEM backup.", 4, 48);
        }

        private void BuildCcToggle(Panel p, string key)
        {
            Ui.Label(p, CcText(key), 4, 8, Ui.Bold);
            Ui.Button(p, "On (127)", 4, 36, 140, delegate
            {
                if (!NeedOutput()) return;
                // Sends the value 127 for On; the label below notes that 64-127 counts as ON.
                Result(Link.SendFunction(key, 127), "Sent " + CcText(key) + " = 127.");
            });
            Ui.Button(p, "Off (0)", 154, 36, 140, delegate
            {
                if (!NeedOutput()) return;
                Result(Link.SendFunction(key, 0), "Sent " + CcText(key) + " = 0.");
            });
            Ui.Label(p, "Values 0-63 = OFF, 64-127 = ON. Change the CC number in the CC Map window if your unit uses another.", 4, 76);
            Ui.Button(p, "CC Map...", 4, 100, 140, delegate { host.OpenScreen("ccmap"); });
        }

        private void BuildCcTrigger(Panel p, string key)
        {
            Ui.Label(p, CcText(key), 4, 8, Ui.Bold);
            Ui.Button(p, "Send (127)", 4, 36, 140, delegate
            {
                if (!NeedOutput()) return;
                Result(Link.SendFunction(key, 127), "Sent " + CcText(key) + " = 127.");
            });
        }

        /// <summary>
        /// current is captured by the Send, MouseUp and combo delegates, so changing the combo
        /// changes which level later sends go to. Only the three volume keys get the combo; any
        /// other key sends to itself.
        /// </summary>
        private void BuildCcValue(Panel p, string key)
        {
            // the volume functions: a selector of which level
            string[] choices = null;
            if (key == "inputVolume" || key == "out1Volume" || key == "out2Volume")
                choices = new string[] { "inputVolume", "out1Volume", "out2Volume" };

            string current = key;
            ComboBox combo = null;
            if (choices != null)
            {
                combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(4, 6), Size = new Size(200, 21) };
                foreach (string c in choices) combo.Items.Add(AxeFxData.Function(c).Name);
                // The initial selection is set before the SelectedIndexChanged handler is attached
                // below, so no change event fires during setup.
                combo.SelectedIndex = Array.IndexOf(choices, key);
                p.Controls.Add(combo);
            }
            Label info = Ui.Label(p, CcText(key), choices != null ? 214 : 4, 9, Ui.Bold);

            // Starts at 127 to match the "127" value label beside it.
            TrackBar bar = new TrackBar { Minimum = 0, Maximum = 127, Value = 127, TickFrequency = 8, Location = new Point(4, 36), Size = new Size(520, 45) };
            p.Controls.Add(bar);
            Label val = Ui.Label(p, "127", 534, 44, Ui.Bold);
            Ui.Button(p, "Send", 590, 40, 120, delegate
            {
                if (!NeedOutput()) return;
                Result(Link.SendFunction(current, bar.Value), "Sent " + CcText(current) + " = " + bar.Value + ".");
            });

            bar.ValueChanged += delegate { val.Text = bar.Value.ToString(); };
            bar.MouseUp += delegate
            {
                // The IsOutputOpen test comes first, so releasing the slider with no output open
                // neither sends nor overwrites the status with a warning. With the output open but
                // a scan running, NeedOutput still reports the scan.
                if (Link.IsOutputOpen && NeedOutput()) Result(Link.SendFunction(current, bar.Value), "Sent " + CcText(current) + " = " + bar.Value + ".");
            };
            if (combo != null)
                combo.SelectedIndexChanged += delegate
                {
                    // Choosing the second entry sets current to "out1Volume", and the info label
                    // is updated to that level's CC.
                    current = choices[combo.SelectedIndex];
                    info.Text = CcText(current);
                };

            Ui.Label(p, "Moving the slider sends when you let go. 127 = maximum.", 4, 92);
        }

        private void BuildPreset(Panel p)
        {
            // The upper bound is PresetCount - 1; a count of 384 gives the range 0-383.
            int max = Link.PresetCount - 1;
            Ui.Label(p, "Preset (0-" + max + "):", 4, 10);
            // Math.Max starts the box at 0 when CurrentPreset is negative.
            NumericUpDown num = Ui.Number(p, 104, 7, 70, 0, max, Math.Max(0, Link.CurrentPreset));
            Label info = Ui.Label(p, "", 300, 10, Ui.Bold);
            // Builds the bank letter, bank number and program for the chosen preset from
            // AxeFxData. The quoted name is added only when the cache holds a non-empty name for
            // it.
            Action show = delegate
            {
                int n = (int)num.Value;
                CachedPreset c = host.Cache.Find(n);
                info.Text = "Bank " + AxeFxData.BankLetter(n) + " (CC#0 = " + AxeFxData.BankOf(n) + "), Program " + AxeFxData.ProgramOf(n) +
                    (c != null && c.Name.Length > 0 ? "   \"" + c.Name + "\"" : "");
            };
            num.ValueChanged += delegate { show(); };
            show();
            // The step buttons clamp at 0 and max and load either way, so pressing -1 at preset 0
            // reloads preset 0. Changing the value runs show through ValueChanged before the load.
            Ui.Button(p, "-1", 182, 6, 50, delegate { if (num.Value > 0) num.Value--; LoadPreset((int)num.Value); });
            Ui.Button(p, "+1", 238, 6, 50, delegate { if (num.Value < max) num.Value++; LoadPreset((int)num.Value); });
            Ui.Button(p, "Load Preset", 4, 40, 140, delegate { LoadPreset((int)num.Value); });
            Ui.Label(p, "Sends Bank Select (CC#0) then Program Change on " + ChannelText + ". I/O > MIDI > PROG CHANGE must be ON.", 4, 80);
            // The offset note appears only when the unit's PC offset is non-zero.
            if (Link.UnitPcOffset != 0)
                Ui.Label(p, "The app subtracts your unit's MIDI PC OFFSET (" + Link.UnitPcOffset + ").", 4, 100);
        }

        private void LoadPreset(int preset)
        {
            if (!NeedOutput()) return;
            Result(Link.SelectPreset(preset), "Preset " + preset + " selected.");
        }

        private void BuildScene(Panel p)
        {
            // The wording follows the connection state when the dialog is built and is not updated
            // afterwards.
            Ui.Label(p, Link.IsConnected ? "Scene is set by SysEx (GET/SET_SCENE_NUMBER)." : CcText("sceneSelect") + "  (value = scene - 1)", 4, 6, Ui.Bold);
            List<LedButton> buttons = new List<LedButton>();
            for (int n = 1; n <= 8; n++)
            {
                // A for-loop variable is shared by all iterations. Without this copy, every click
                // delegate would see the final value of n, which is 9.
                int scene = n;
                // The lit button reflects CurrentScene at build time only.
                LedButton b = new LedButton { Text = "Scene " + n, Location = new Point(4 + (n - 1) * 88, 30), Size = new Size(82, 44), Active = Link.CurrentScene == n };
                b.Click += delegate
                {
                    if (!NeedOutput()) return;
                    string err = Link.SelectScene(scene);
                    Result(err, "Scene " + scene + " selected.");
                    // The LEDs change only when SelectScene succeeds, and then only the clicked
                    // button stays lit.
                    if (err == null) foreach (LedButton w in buttons) w.Active = object.ReferenceEquals(w, b);
                };
                buttons.Add(b);
                p.Controls.Add(b);
            }
            // Increment and decrement are sent as CCs and do not change the LED buttons.
            Ui.Button(p, "Scene - 1", 4, 86, 120, delegate { if (NeedOutput()) Result(Link.SendFunction("sceneDecr", 127), "Scene decrement sent."); });
            Ui.Button(p, "Scene + 1", 130, 86, 120, delegate { if (NeedOutput()) Result(Link.SendFunction("sceneIncr", 127), "Scene increment sent."); });
            Ui.Button(p, "Scene Matrix...", 590, 86, 120, delegate { host.OpenScreen("matrix"); });
        }

        private void BuildBlock(Panel p, bool xy)
        {
            Ui.Label(p, "Block:", 4, 10);
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(50, 7), Size = new Size(220, 21) };
            p.Controls.Add(combo);
            // Lists the XY-capable blocks or the bypassable blocks, depending on the mode.
            List<AxeFxBlockInfo> all = xy ? AxeFxData.XYBlocks() : AxeFxData.BypassBlocks();
            // Collects the Ids of the blocks that Link currently holds for the preset.
            HashSet<int> inPreset = new HashSet<int>(Link.Blocks.Select(delegate(AxeFxBlockState b) { return b.Id; }));
            // Blocks in the current preset come first, then the rest, each group in AxeFxData's
            // order. With all = [A, B, C] and only C in the preset, the list is C, A, B.
            List<AxeFxBlockInfo> list = all.Where(delegate(AxeFxBlockInfo b) { return inPreset.Contains(b.Id); })
                .Concat(all.Where(delegate(AxeFxBlockInfo b) { return !inPreset.Contains(b.Id); })).ToList();
            foreach (AxeFxBlockInfo b in list) combo.Items.Add(b);
            // An empty list leaves no selection; show then clears the state label.
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            Label state = Ui.Label(p, "", 280, 10, Ui.Bold);

            Action show = delegate
            {
                AxeFxBlockInfo i = combo.SelectedItem as AxeFxBlockInfo;
                if (i == null) { state.Text = ""; return; }
                // The state is read from the Link.Blocks list. After a button click, show runs
                // again and displays whatever Link has stored by then.
                AxeFxBlockState s = Link.Blocks.FirstOrDefault(delegate(AxeFxBlockState x) { return x.Id == i.Id; });
                // CC map keys are "xy." or "byp." followed by the block Id.
                string cc = xy ? CcText("xy." + i.Id) : CcText("byp." + i.Id);
                // A block missing from Link.Blocks gets "Not in the current preset." only while
                // connected; otherwise only the CC text is shown.
                state.Text = (s == null ? (Link.IsConnected ? "Not in the current preset.  " : "") :
                    (xy ? (s.IsX ? "Now: X.  " : "Now: Y.  ") : (s.Engaged ? "Now: engaged.  " : "Now: bypassed.  "))) + cc;
            };
            combo.SelectedIndexChanged += delegate { show(); };
            show();

            if (xy)
            {
                Ui.Button(p, "X", 4, 40, 140, delegate
                {
                    AxeFxBlockInfo i = combo.SelectedItem as AxeFxBlockInfo;
                    // show runs after the call even if Result reported an error.
                    if (i != null && NeedOutput()) { Result(Link.SetXY(i.Id, false), i.Name + " set to X."); show(); }
                });
                Ui.Button(p, "Y", 154, 40, 140, delegate
                {
                    AxeFxBlockInfo i = combo.SelectedItem as AxeFxBlockInfo;
                    if (i != null && NeedOutput()) { Result(Link.SetXY(i.Id, true), i.Name + " set to Y."); show(); }
                });
            }
            else
            {
                Ui.Button(p, "Engage", 4, 40, 140, delegate
                {
                    AxeFxBlockInfo i = combo.SelectedItem as AxeFxBlockInfo;
                    if (i != null && NeedOutput()) { Result(Link.SetBypass(i.Id, false), i.Name + " engaged."); show(); }
                });
                Ui.Button(p, "Bypass", 154, 40, 140, delegate
                {
                    AxeFxBlockInfo i = combo.SelectedItem as AxeFxBlockInfo;
                    if (i != null && NeedOutput()) { Result(Link.SetBypass(i.Id, true), i.Name + " bypassed."); show(); }
                });
            }
            // Chosen once at build time from the connection state.
            Ui.Label(p, Link.IsConnected ? "Connected: sent by SysEx" + (xy ? " (GET/SET_BLOCK_XY)." : " (parameter 255 of the block)." ) :
                "Not connected: sent as the block's CC (CC Map). Connect for SysEx and to see the current state.", 4, 80);
            Ui.Label(p, "STORE the preset on the unit to keep the state (it is also stored per scene).", 4, 100);
        }

        private void BuildTempo(Panel p)
        {
            Ui.Label(p, "Tempo (BPM):", 4, 10);
            // The tempo box runs from 30 to 250 BPM and starts at 120.
            NumericUpDown num = Ui.Number(p, 90, 7, 70, 30, 250, 120);
            // Set Tempo needs a two-way connection, while Tap needs only the MIDI output.
            Ui.Button(p, "Set Tempo", 170, 6, 120, delegate { if (NeedConnection()) Result(Link.SetTempo((int)num.Value), "Tempo set to " + num.Value + " BPM."); });
            Ui.Button(p, "Tap", 300, 6, 120, delegate { if (NeedOutput()) Result(Link.TapTempo(), "Tap sent (" + CcText("tempo") + ")."); });
            Ui.Label(p, "Set Tempo uses SysEx (Controllers block, parameter 32). Tap uses the TAP TEMPO CC - any value is a tap.", 4, 46);
            Ui.Label(p, "If the preset's TEMPO TO USE is PRESET, loading the preset sets its own saved tempo again.", 4, 66);
        }

        private void BuildTuner(Panel p)
        {
            Ui.Label(p, CcText("tuner"), 4, 8, Ui.Bold);
            Label read = Ui.Label(p, "", 320, 36, Ui.Big);
            Ui.Button(p, "Tuner On", 4, 36, 140, delegate { if (NeedOutput()) Result(Link.SetTuner(true), "Tuner on."); });
            Ui.Button(p, "Tuner Off", 154, 36, 140, delegate { if (NeedOutput()) { Result(Link.SetTuner(false), "Tuner off."); read.Text = ""; } });
            Ui.Label(p, "While connected, the unit's tuner readout is shown here (I/O > MIDI > SEND REALTIME SYSEX = ALL or TUNER).", 4, 92);
            // The cents value is centred on 63: 63 shows "+0", 60 shows "-3" and 70 shows "+7".
            Action<int, int, int> handler = delegate(int note, int str, int cents)
            {
                read.Text = FormAxeFxMain.NoteName(note) + "   " + (cents - 63 >= 0 ? "+" : "") + (cents - 63);
            };
            Link.TunerData += handler;
            // The removal runs on FormClosed.
            unsubscribe = delegate { Link.TunerData -= handler; };
        }

        private void BuildExt(Panel p)
        {
            Ui.Label(p, "External Controller:", 4, 10);
            ComboBox combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(118, 7), Size = new Size(70, 21) };
            // Entries 1-12 map to keys "ext1"-"ext12" through SelectedIndex + 1 in key.
            for (int i = 1; i <= 12; i++) combo.Items.Add(i.ToString());
            combo.SelectedIndex = 0;
            p.Controls.Add(combo);
            Label info = Ui.Label(p, CcText("ext1"), 200, 10, Ui.Bold);
            TrackBar bar = new TrackBar { Minimum = 0, Maximum = 127, Value = 0, TickFrequency = 8, Location = new Point(4, 36), Size = new Size(520, 45) };
            p.Controls.Add(bar);
            Label val = Ui.Label(p, "0", 534, 44, Ui.Bold);

            Func<string> key = delegate { return "ext" + (combo.SelectedIndex + 1); };
            combo.SelectedIndexChanged += delegate { info.Text = CcText(key()); };
            // Unlike the volume slider, this one sends on every value change, including keyboard
            // and wheel steps, so dragging streams values like a pedal. Silently skipped when no
            // output is open.
            bar.ValueChanged += delegate
            {
                val.Text = bar.Value.ToString();
                if (Link.IsOutputOpen && NeedOutput()) Result(Link.SendFunction(key(), bar.Value), "Sent " + CcText(key()) + " = " + bar.Value + ".");
            };
            Ui.Button(p, "Send", 590, 40, 120, delegate
            {
                if (!NeedOutput()) return;
                Result(Link.SendFunction(key(), bar.Value), "Sent " + CcText(key()) + " = " + bar.Value + ".");
            });
            Ui.Label(p, "The slider sends continuously, like a pedal. The External Controller only does something where a preset has a", 4, 88);
            Ui.Label(p, "modifier with it as SOURCE (EXTRN 1-12).", 4, 104);
        }

        private void BuildLooper(Panel p)
        {
            // keys and names are parallel arrays of the same length, indexed together below.
            string[] keys = { "looperRecord", "looperPlay", "looperOnce", "looperDub", "looperRev", "looperHalf", "looperUndo" };
            string[] names = { "Record", "Play", "Once", "Dub", "Reverse", "Half", "Undo" };
            for (int i = 0; i < keys.Length; i++)
            {
                // A per-iteration copy, so each button's delegate sends its own key.
                string k = keys[i];
                Ui.Button(p, names[i], 4 + i * 100, 8, 94, delegate { if (NeedOutput()) Result(Link.SendFunction(k, 127), "Sent " + CcText(k) + "."); });
            }
            Ui.Button(p, "Looper Bypass On", 4, 42, 140, delegate { if (NeedOutput()) Result(Link.SendFunction("looperBypass", 127), "Looper engaged."); });
            Ui.Button(p, "Looper Bypass Off", 154, 42, 140, delegate { if (NeedOutput()) Result(Link.SendFunction("looperBypass", 0), "Looper bypassed."); });
            Label st = Ui.Label(p, "", 310, 46, Ui.Bold);
            Ui.Label(p, "Factory CCs: Record 28, Play 29, Once 30, Dub 31, Reverse 32, Bypass 33, Half 120, Undo 121.", 4, 82);
            Ui.Label(p, "The preset needs a LOOPER block. While connected the looper status is shown here.", 4, 100);
            // Shows the text for the status bits and the reported position as a percentage.
            Action<int, int> handler = delegate(int bits, int pos) { st.Text = FormAxeFxMain.LooperText(bits) + "   " + pos + "%"; };
            Link.LooperStatus += handler;
            unsubscribe = delegate { Link.LooperStatus -= handler; };
        }

        private void BuildQuery(Panel p, string what)
        {
            // Any other value gets the caption "Read"; since no branch below matches it, a click
            // fills the box with an empty string.
            string caption = what == "firmware" ? "Read Firmware Version" :
                what == "cpu" ? "Read CPU Usage" :
                what == "channel" ? "Read MIDI Channel" :
                what == "presetname" ? "Read Preset Name" :
                what == "edited" ? "Read Edited Status" :
                what == "blocks" ? "Read Blocks in Preset" : "Read";
            TextBox result = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Location = new Point(220, 6), Size = new Size(490, 96), Font = Ui.Mono };
            p.Controls.Add(result);
            Button b = Ui.Button(p, caption, 4, 6, 200, null);
            b.Click += delegate
            {
                if (!NeedConnection()) return;
                // The button stays disabled until the second delegate re-enables it, so one click
                // cannot start overlapping reads.
                b.Enabled = false;
                string text = "";
                // The two delegates share text: the first fills it, and the second shows it,
                // re-enables the button and clears the status.
                Link.RunBackground(delegate
                {
                    string err;
                    if (what == "firmware")
                    {
                        string v = Link.GetFirmware(out err);
                        text = v != null ? "Firmware " + v + "  (" + AxeFxSysEx.ModelName(Link.SysEx.Model) + ")" : err;
                    }
                    else if (what == "cpu")
                    {
                        int v = Link.GetCpu(out err);
                        text = v >= 0 ? "CPU usage: " + v + "%" : err;
                    }
                    else if (what == "channel")
                    {
                        int raw;
                        // A negative raw value means no reply. A positive ch is shown directly.
                        // Otherwise the raw value is ambiguous, so both readings are offered: raw
                        // 3 reads "channel 4 or 3".
                        int ch = Link.ReadUnitChannel(out raw);
                        text = raw < 0 ? "No reply." :
                            ch > 0 ? "The Axe-Fx II is on MIDI channel " + ch + " (the Workbench uses " + Link.MidiChannel + ")." :
                            "The unit reports channel value " + raw + " (channel " + (raw + 1) + " or " + raw + "). Press Test MIDI in the main " +
                            "window once to confirm - after that the channel is shown directly.";
                    }
                    else if (what == "presetname")
                    {
                        // Three reads run in sequence and share err; the text depends only on
                        // whether the name came back.
                        int n = Link.GetPresetNumber(out err);
                        string name = Link.GetPresetName(out err);
                        int scene = Link.GetScene(out err);
                        text = name == null ? err : "Preset " + n + ": " + name + "\r\nScene " + scene;
                    }
                    else if (what == "edited")
                    {
                        int e = Link.GetEdited(out err);
                        text = e < 0 ? err : (e == 1 ? "Edited - the preset has unsaved changes." : "Not edited.");
                    }
                    else if (what == "blocks")
                    {
                        List<AxeFxBlockState> blocks = Link.GetBlocks(out err);
                        if (blocks == null) text = err;
                        else if (blocks.Count == 0) text = "No blocks.";
                        else text = string.Join("\r\n", blocks.Select(delegate(AxeFxBlockState x)
                        {
                            // Names are padded to 20 characters so the state column lines up. The
                            // X/Y column appears only for XY-capable blocks.
                            return x.Name.PadRight(20) + (x.Engaged ? "engaged " : "bypassed") +
                                (x.Info != null && x.Info.XY ? (x.IsX ? "  X" : "  Y") : "");
                        }));
                        // Stores the fresh list in Link.Blocks, so later readers of Link.Blocks
                        // see it.
                        if (blocks != null) Link.Blocks = blocks;
                    }
                }, delegate
                {
                    b.Enabled = true;
                    result.Text = text ?? "";
                    SetStatus("");
                });
            };
            Ui.Label(p, "Reads the value over SysEx (needs MIDI In + Connect).", 4, 110);
        }

        private void BuildPresetName(Panel p)
        {
            Ui.Label(p, "New name (max 23):", 4, 10);
            // MaxLength caps typed input at 23 characters. The box starts with the current preset
            // name, or empty when none is known.
            TextBox name = new TextBox { Location = new Point(118, 7), Size = new Size(240, 21), MaxLength = 23, Text = Link.CurrentPresetName ?? "" };
            p.Controls.Add(name);
            Ui.Button(p, "Send Name", 370, 6, 120, delegate
            {
                if (!NeedConnection()) return;
                Result(Link.SetPresetName(name.Text), "Name sent. STORE the preset on the unit to keep it (STORE, ENTER, ENTER).");
            });
            // Sending changes only the unit's edit buffer, which is why the status asks for a
            // STORE.
            Ui.Label(p, "Uses SET_PRESET_NAME (SysEx 0x09, community-documented). Check the name on the unit, then STORE.", 4, 46);
        }

        private void BuildOpenScreen(Panel p, string screen)
        {
            // Maps the screen key to a caption: "search" and "presets" both become "Presets", and
            // any unknown key falls back to "Live Control".
            string what = screen == "setlists" ? "Setlists" :
                screen == "search" || screen == "presets" ? "Presets" :
                screen == "foot" ? "Foot Controller" :
                screen == "matrix" ? "Scene Matrix" :
                screen == "ccmap" ? "CC Map" :
                screen == "axeedit" ? "Axe-Edit" : screen == "stage" ? "Stage Monitor" : "Live Control";
            Ui.Label(p, screen == "axeedit" ? "Start Fractal Audio's Axe-Edit (the Workbench hands the MIDI ports over and reconnects afterwards):" :
                "AxeFXIIControl has a window for this:", 4, 10, Ui.Bold);
            // This dialog closes before the host opens the requested screen.
            Ui.Button(p, "Open " + what + "...", 4, 36, 200, delegate { Close(); host.OpenScreen(screen); });
        }

        private void BuildRaw(Panel p)
        {
            // When checked, the user types only the function ID and data, and SysEx.Build adds the
            // header and checksum. The default "08" becomes function 0x08 with no data bytes.
            CheckBox wrap = new CheckBox
            {
                Text = "Add header F0 00 01 74 <model> and checksum + F7 (type the function ID and data only)",
                Location = new Point(4, 4),
                AutoSize = true,
                Checked = true
            };
            p.Controls.Add(wrap);
            TextBox hex = new TextBox { Location = new Point(4, 28), Size = new Size(580, 21), Font = Ui.Mono, Text = "08" };
            p.Controls.Add(hex);
            TextBox reply = new TextBox { Location = new Point(4, 58), Size = new Size(706, 54), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Font = Ui.Mono };
            p.Controls.Add(reply);
            Func<byte[]> build = delegate
            {
                byte[] tokens = AxeFxSysEx.ParseHex(hex.Text);
                // Returns null after setting a status for empty or unparsable input.
                if (tokens == null || tokens.Length == 0) { SetStatus("Type hex bytes, e.g. 08  or  0F."); return null; }
                if (wrap.Checked) return Link.SysEx.Build(tokens[0], tokens.Skip(1).ToArray());
                // Unwrapped input must already be a complete message from F0 to F7.
                if (tokens[0] != 0xF0 || tokens[tokens.Length - 1] != 0xF7) { SetStatus("A complete message starts with F0 and ends with F7."); return null; }
                return tokens;
            };
            Ui.Button(p, "Send + Wait", 594, 27, 116, delegate
            {
                byte[] msg = build();
                // build runs before the connection check, so input errors are reported even when
                // not connected.
                if (msg == null || !NeedConnection()) return;
                string r = null, err2 = null;
                Link.RunBackground(delegate
                {
                    // SendRaw gets 1500 as its wait and returns the reply message, or null with
                    // err2 set.
                    AxeFxMessage m = Link.SendRaw(msg, 1500, out err2);
                    r = m != null ? m.ToString() : null;
                }, delegate { reply.Text = "Sent:  " + AxeFxSysEx.ToHex(msg) + "\r\nReply: " + (r ?? err2); });
            });
            Ui.Label(p, "Example: 08 = firmware version, 0F = preset name, 14 = preset number, 13 = CPU. See the Fractal wiki \"MIDI SysEx\" page.", 4, 118);
        }

        private void BuildVolumeStep(Panel p)
        {
            // These two buttons go through Step, which asks for confirmation before sending.
            Ui.Label(p, "VOLUME INCR / DECR change the preset's MAIN level by 1 dB and SAVE the preset - including any other", 4, 6, Ui.Bold);
            Ui.Label(p, "unsaved changes (bypass states, parameter edits). Use with care.", 4, 24, Ui.Bold);
            Ui.Button(p, "Volume + 1 dB (saves!)", 4, 50, 180, delegate { Step("volumeIncr", "+1 dB"); });
            Ui.Button(p, "Volume - 1 dB (saves!)", 194, 50, 180, delegate { Step("volumeDecr", "-1 dB"); });
            Ui.Label(p, CcText("volumeIncr") + "   /   " + CcText("volumeDecr"), 4, 90);
        }

        /// <summary>
        /// The output is checked before the prompt, so no question is asked when nothing could be
        /// sent. Cancel sends nothing.
        /// </summary>
        private void Step(string key, string what)
        {
            if (!NeedOutput()) return;
            if (MessageBox.Show(this, "Change the current preset's MAIN level " + what + " and SAVE the preset?\n\nAny other unsaved changes to the preset are saved too.",
                "Volume Step", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            Result(Link.SendFunction(key, 127), "Sent " + CcText(key) + ".");
        }

        private void BuildProgramChange(Panel p)
        {
            Ui.Label(p, "Program Change (0-127):", 4, 10);
            NumericUpDown num = Ui.Number(p, 140, 7, 70, 0, 127, 0);
            // Sends a bare Program Change from 0 to 127, without the Bank Select that LoadPreset
            // adds.
            Ui.Button(p, "Send PC Only", 220, 6, 140, delegate { if (NeedOutput()) Result(Link.SendPC((int)num.Value), "Program Change " + num.Value + " sent on " + ChannelText + "."); });
            Ui.Label(p, "Sends only a Program Change (no Bank Select) - use it to test a custom PC map. The unit keeps the last", 4, 46);
            Ui.Label(p, "Bank Select it received. To load a preset by number use #1 Load a preset.", 4, 64);
        }
    }
}

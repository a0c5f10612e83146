/*
 * Main window of a MIDI control app for an Axe-Fx II unit. It builds its live panel in code, opens
 * the MIDI ports, runs the SysEx connect handshake through the link's background runner, and keeps
 * the preset labels, scene and block buttons, tuner and looper in step with events raised by the
 * AxeFxLink. Port state drives a chain of calls: FillDeviceLists and OpenOutput/OpenInput open the
 * ports, then TryAutoConnect either connects or starts a one-second retry loop, and OnConnected
 * syncs the model and the MIDI channel. Launching Axe-Edit releases every port, and a timer
 * reacquires them once that process exits. Settings and the preset cache are kept in an XML config
 * file next to the executable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>
    /// Host window for every child screen: through IAxeFxHost it hands out the shared link, preset
    /// cache, setlists, player and notes, and it takes status messages back through ShowMessage.
    /// </summary>
    public class FormAxeFxMain : Form, IAxeFxHost
    {
        /// <summary>
        /// The single connection to the unit. Child screens, the setlist player and the foot
        /// controller all reach it through the Link property, so every send and every receive event
        /// goes through this one object.
        /// </summary>
        readonly AxeFxLink link = new AxeFxLink();
        PresetCache cache = new PresetCache();
        /// <summary>
        /// Replaced in FormAxeFxMain_Load by SetlistLibrary.Load, so anything that reads Setlists
        /// before Load sees this empty library instead of the saved one.
        /// </summary>
        SetlistLibrary setlists = new SetlistLibrary();
        /// <summary>
        /// Created in the constructor with this window as host; they depend on the properties
        /// below, which is why those are public.
        /// </summary>
        SetlistPlayer player;
        SetlistNotes notes;
        FootController foot;
        /// <summary>
        /// One field per modeless child window. OpenScreen reuses the window while it is alive and
        /// builds a new one once the old one is null or disposed.
        /// </summary>
        FormSetlists formSetlists;
        FormPresets formPresets;
        FormFootController formFoot;
        FormSceneMatrix formMatrix;
        FormSettings formSettings;
        FormMidiLog formLog;
        FormExtControllers formExt;
        FormStageMonitorControl formStage;
        /// <summary>
        /// Base folder for every file the window touches: the config, the help PDF, the icon,
        /// setlists, notes and the old or factory preset files.
        /// </summary>
        string programFolder = AppDomain.CurrentDomain.BaseDirectory;
        const string HelpPdfName = "AxeFXIIControlHelp.pdf";
        const string BuyMeACoffeeUrl = "https://www.buymeacoffee.com/workbench-support";
        readonly StageMonitorSettings monitorSettings = new StageMonitorSettings();
        readonly StageMonitorState monitorState = new StageMonitorState();
        readonly ToolStrip toolStripMain = new ToolStrip();
        readonly Panel panelConn = new Panel(), panelMenu = new Panel(), panelMain = new Panel();
        readonly ComboBox comboOut = new ComboBox(), comboIn = new ComboBox(), comboModel = new ComboBox();
        readonly Label labelConnection = new Label();
        readonly Label labelPresetNumber = new Label(), labelBank = new Label(), labelPresetName = new Label();
        readonly Label labelEdited = new Label(), labelCpu = new Label();
        readonly ComboBox comboPreset = new ComboBox();
        /// <summary>
        /// Debounce for keyboard picks in the preset list: a load happens only after 700 ms without
        /// a new selection.
        /// </summary>
        readonly Timer presetPickTimer = new Timer { Interval = 700 };
        /// <summary>
        /// Raised while code changes comboPreset itself, so the selection handler does not treat
        /// that change as a user pick and load a preset.
        /// </summary>
        bool fillingPresetCombo;
        readonly List<LedButton> sceneButtons = new List<LedButton>();
        readonly FlowLayoutPanel blockPanel = new FlowLayoutPanel();
        readonly Label labelBlocksHint = new Label();
        /// <summary>
        /// Block ids in the order the block buttons were last built. UpdateBlocks compares against
        /// this list to decide whether to rebuild the buttons or only repaint them.
        /// </summary>
        List<int> shownBlockIds = new List<int>();
        readonly Panel tempoLed = new Panel();
        /// <summary>
        /// How long the tempo LED stays lit after a beat: 90 ms, then the Tick handler dims it
        /// again.
        /// </summary>
        readonly Timer tempoLedTimer = new Timer { Interval = 90 };
        readonly Label labelTunerNote = new Label();
        readonly Panel tunerBar = new Panel();
        /// <summary>
        /// Last tuner reading on the 0..127 scale that TunerBar_Paint draws; 63 is the centre, and
        /// -1 means no reading, so the marker is hidden.
        /// </summary>
        int tunerCents = -1;
        /// <summary>
        /// When no tuner data arrives for 1500 ms, the display is cleared back to "--" with no
        /// marker.
        /// </summary>
        readonly Timer tunerTimeout = new Timer { Interval = 1500 };
        readonly List<LedButton> looperButtons = new List<LedButton>();
        readonly ProgressBar looperProgress = new ProgressBar();
        readonly Label labelLooper = new Label();
        readonly Label labelMessage = new Label();
        readonly Label labelPresetCount = new Label();
        /// <summary>
        /// Controls that are switched off together while presets are scanned, during the MIDI test,
        /// or while Axe-Edit holds the ports.
        /// </summary>
        readonly List<Control> liveControls = new List<Control>();
        /// <summary>
        /// Filled by MidiDeviceAbstract.ConfigMidiDevices; only the output list is read here, while
        /// input names come from AxeFxSysEx.
        /// </summary>
        readonly ArrayList midiInDevices = new ArrayList(), midiOutDevices = new ArrayList();
        MidiOutDevice outputDevice;
        /// <summary>
        /// Port names remembered across runs and across a handoff to Axe-Edit. An empty name means
        /// none was chosen, and FillDeviceLists then picks the first name containing "AXE".
        /// </summary>
        string lastMidiDevice = "", lastMidiInDevice = "";
        readonly ToolTip tips = new ToolTip { AutoPopDelay = 15000 };
        /// <summary>
        /// Status polling every 2.5 s while this window owns the ports; it is stopped in
        /// ReleasePorts and restarted in ReacquirePorts.
        /// </summary>
        readonly Timer pollTimer = new Timer { Interval = 2500 };
        readonly Timer retryTimer = new Timer { Interval = 1000 };
        /// <summary>
        /// Retry-loop state. retrying is true while the one-second loop runs, and attemptBusy is
        /// true while a background attempt is in flight, so ticks never overlap attempts.
        /// failedWithPortsOpen counts failures that happened with both ports open; it triggers a
        /// forced port reset.
        /// </summary>
        bool retrying;
        bool attemptBusy;
        DateTime retryStart;
        int retryAttempts;
        int failedWithPortsOpen;
        static readonly TimeSpan RetryLimit = TimeSpan.FromMinutes(5);
        /// <summary>
        /// User options. LoadSettings reads them, SaveSettings writes them, and ShowOptions edits
        /// them. The three booleans default to true unless the config holds "false".
        /// </summary>
        bool showVersionHistoryOnStartup = true;
        bool autoConnect = true;
        bool autoMidiTestDone;
        string axeEditPath = "";
        bool showAxeEditInfo = true;
        /// <summary>
        /// The Axe-Edit process being watched. It is non-null only between a launch and its Exited
        /// callback, and AxeEditRunning is derived from it.
        /// </summary>
        System.Diagnostics.Process axeEditProcess;
        int reacquireTries;
        /// <summary>
        /// Drives the reacquire attempts after Axe-Edit exits. OnAxeEditExited first sets it to
        /// 1500 ms, and ReacquireTick then uses 2000 ms between tries.
        /// </summary>
        readonly Timer reacquireTimer = new Timer { Interval = 2000 };
        /// <summary>
        /// Channel reported by the unit on connect, with -1 meaning unknown. unitChannelRaw is the
        /// value before conversion, and CheckUnitChannel uses it when no usable channel came back.
        /// </summary>
        int unitChannel = -1, unitChannelRaw = -1;

        public AxeFxLink Link { get { return link; } }
        public PresetCache Cache { get { return cache; } }
        public SetlistLibrary Setlists { get { return setlists; } }
        public string ProgramFolder { get { return programFolder; } }
        public SetlistPlayer Player { get { return player; } }
        public SetlistNotes Notes { get { return notes; } }
        public StageMonitorSettings MonitorSettings { get { return monitorSettings; } }
        public StageMonitorState MonitorState { get { return monitorState; } }

        /// <summary>
        /// File name of the settings file. OpenSettingsConfiguration creates it next to the exe
        /// when it is missing.
        /// </summary>
        const string configFileName = "AxeFXIIControlSettings.config";

        /// <summary>
        /// Order matters here: the link gets its synchronization context first, then the helpers
        /// that need this host, then the controls, and only then are the event handlers hooked,
        /// because those handlers write straight into the controls built above.
        /// </summary>
        public FormAxeFxMain()
        {
            // Current is null until a WinForms message loop or control installs a context, so a
            // new WindowsFormsSynchronizationContext is made in that case; the link posts its
            // events through it.
            link.AttachUi(System.Threading.SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext());
            player = new SetlistPlayer(this);
            notes = new SetlistNotes(programFolder);
            foot = new FootController(this);
            // keep the local cache correct when anything else reads a preset name
            link.PresetRead += OnPresetRead;

            Text = "Axe-Fx II Workbench (AxeFXIIControl),  V1.0,  October 2026";
            ClientSize = new Size(1044, 704);
            // the connection bar and live panel need ~1063 px - don't let the window shrink the layout apart
            MinimumSize = new Size(1060, 743);
            StartPosition = FormStartPosition.CenterScreen;
            Font = Ui.Normal;
            BackColor = Ui.Panel;
            // Lets ProcessCmdKey see PgUp/PgDn and F1-F8 on this form no matter which child
            // control has focus.
            KeyPreview = true;

            // Creates the panels, toolbar, connection bar and live groups, including nudChannel
            // and buttonConnect, which LoadSettings and the retry code use later.
            BuildPanels();
            SetupToolbar();
            BuildConnectionBar();
            BuildPresetPanel();
            BuildBlocks();
            BuildTempoTuner();
            BuildLooper();
            labelMessage.ForeColor = Ui.Message;
            // Runs after every builder so that all the text buttons created above get the shared
            // style.
            ButtonStyler.ApplyToTextButtons(this);

            link.StateChanged += UpdateLive;
            // Player messages are not shown while the Setlists window has focus, so they don't
            // overwrite the status line while that window is in use.
            player.Message += delegate(string m)
            {
                if (formSetlists == null || formSetlists.IsDisposed || !formSetlists.ContainsFocus) labelMessage.Text = m;
            };
            link.Status += delegate(string s) { labelMessage.Text = s; };
            // Each beat lights the LED and restarts the 90 ms timer, so the LED goes dark 90 ms
            // after the last beat.
            link.TempoBeat += delegate
            {
                // UI thread only: keep the LED lit briefly
                tempoLed.BackColor = Color.FromArgb(255, 60, 40);
                tempoLedTimer.Stop();
                tempoLedTimer.Start();
            };
            tempoLedTimer.Tick += delegate { tempoLedTimer.Stop(); tempoLed.BackColor = Color.FromArgb(70, 20, 20); };
            link.TunerData += OnTuner;
            // Fires only when no tuner data has arrived for 1500 ms, because OnTuner restarts this
            // timer each time.
            tunerTimeout.Tick += delegate { tunerTimeout.Stop(); tunerCents = -1; labelTunerNote.Text = "--"; tunerBar.Invalidate(); };
            link.LooperStatus += OnLooper;
            pollTimer.Tick += delegate { link.PollStatus(); };
            reacquireTimer.Tick += delegate { ReacquireTick(); };
            retryTimer.Tick += delegate { RetryTick(); };
            Load += FormAxeFxMain_Load;
            // BeginInvoke lets the window finish showing before the modal version history opens
            // over it.
            Shown += delegate { if (showVersionHistoryOnStartup) BeginInvoke((Action)ShowVersionHistory); };
            FormClosing += FormAxeFxMain_FormClosing;
        }

        // ---------- layout ----------

        void BuildPanels()
        {
            // The left column holds the connection panel on top and the toolbar panel under it;
            // the main panel fills the rest and grows with the window through its anchors.
            panelConn.Location = new Point(4, 4); panelConn.Size = new Size(218, 196);
            panelMenu.Location = new Point(4, 204); panelMenu.Size = new Size(218, 496);
            panelMenu.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            panelMain.Location = new Point(226, 4); panelMain.Size = new Size(814, 696);
            panelMain.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            foreach (Panel p in new[] { panelConn, panelMenu, panelMain })
            {
                p.BackColor = Ui.Panel;
                // Each panel draws its own 2-px border inset by one pixel.
                p.Paint += delegate(object s, PaintEventArgs e)
                {
                    Panel pl = (Panel)s;
                    using (Pen pen = new Pen(Color.FromArgb(150, 156, 168), 2))
                    {
                        e.Graphics.DrawRectangle(pen, 1, 1, pl.Width - 2, pl.Height - 2);
                    }
                };
                // Repaints the whole panel on resize so that the old border line does not stay on
                // screen.
                p.Resize += delegate(object s, EventArgs e) { ((Panel)s).Invalidate(); };
                Controls.Add(p);
            }
        }

        void SetupToolbar()
        {
            // Two-column table layout: with the default button width of 98 plus margins, the tool
            // buttons sit in two columns inside the 218-px menu panel.
            toolStripMain.AutoSize = false;
            toolStripMain.Dock = DockStyle.Fill;
            toolStripMain.GripStyle = ToolStripGripStyle.Hidden;
            toolStripMain.ImageScalingSize = new Size(32, 32);
            toolStripMain.LayoutStyle = ToolStripLayoutStyle.Table;
            ((TableLayoutSettings)toolStripMain.LayoutSettings).ColumnCount = 2;
            toolStripMain.BackColor = Ui.Panel;
            toolStripMain.RenderMode = ToolStripRenderMode.System;
            toolStripMain.Padding = new Padding(8, 10, 4, 4);
            toolStripMain.Size = new Size(216, 764);
            AddTool("Presets", ToolbarIcons.Presets(),
                "The local preset list: read it once, search it, load presets, resync it after changes in Axe-Edit or on the unit.",
                delegate { OpenScreen("presets"); });
            AddTool("Setlists", ToolbarIcons.Setlists(),
                "Songs (preset + scene sections + tempo) in setlists, and a full-screen Perform view.",
                delegate { OpenScreen("setlists"); });
            AddTool("Stage Monitor", ToolbarIcons.StageMonitor(),
                "AXE Stage Monitor: a big, full-screen display for a second monitor or TV - song, section, next, preset, tuner, setlist overview - readable from 10 feet.",
                delegate { OpenScreen("stage"); });
            AddTool("Scene Matrix", ToolbarIcons.SceneMatrix(),
                "All 8 scenes of the current preset on one screen: bypass and X/Y per block.",
                delegate { OpenScreen("matrix"); });
            AddTool("Foot Control", ToolbarIcons.FootController(),
                "Behringer FCB1010 / MFC-101 / any MIDI pedal: map footswitches and expression pedals to songs, sections, scenes, tap tempo, blocks...",
                delegate { OpenScreen("foot"); });
            AddTool("Controllers", ToolbarIcons.Sliders(),
                "External Controllers 1-12 as faders, in their own window (CC 16-27 by default).",
                delegate { OpenScreen("sliders"); });
            AddTool("Settings", ToolbarIcons.Settings(),
                "Every Axe-Fx II function, numbered by importance and searchable: front-panel steps and MIDI controls.",
                delegate { OpenScreen("settings"); });
            AddTool("CC Map", ToolbarIcons.CcMap(),
                "The MIDI CC numbers the app sends (match them to I/O > CTRL on the unit).",
                delegate { OpenScreen("ccmap"); });
            AddTool("Axe-Edit", ToolbarIcons.AxeEdit(),
                "Start Fractal Audio's Axe-Edit. The Workbench hands the Axe-Fx II MIDI ports to it, and reconnects when Axe-Edit closes.",
                delegate { LaunchAxeEdit(); });
            AddTool("MIDI Log", ToolbarIcons.MidiLog(),
                "Every MIDI message sent and received.",
                delegate { OpenScreen("log"); });
            AddTool("Options", ToolbarIcons.Options(), "App options: SysEx or CC control, PC offset, timeouts.",
                delegate { ShowOptions(); });
            AddTool("Help", ToolbarIcons.Help(), "Open the AxeFXIIControl help (PDF).",
                delegate { ShowHelp(); });
            AddTool("About", ToolbarIcons.About(), "About AxeFXIIControl (and a button for the version history).",
                delegate { ShowAbout(); });
            AddTool("Buy Coffee", ToolbarIcons.Coffee(), "Support Brightwater Labs.",
                delegate { OpenUrl(BuyMeACoffeeUrl); });
            panelMenu.Padding = new Padding(3);
            panelMenu.Controls.Add(toolStripMain);
        }

        /// <summary>
        /// Adds one icon-over-text button. The width defaults to 98, which fits two per row in the
        /// table layout set up above.
        /// </summary>
        void AddTool(string text, Image icon, string tip, EventHandler click, int width = 98)
        {
            ToolStripButton b = new ToolStripButton();
            b.AutoSize = false;
            b.Font = new Font("Microsoft Sans Serif", 8F, FontStyle.Bold);
            b.ImageScaling = ToolStripItemImageScaling.None;
            b.Image = icon;
            b.Margin = new Padding(2, 2, 2, 4);
            b.Size = new Size(width, 60);
            b.Text = text;
            b.TextImageRelation = TextImageRelation.ImageAboveText;
            b.ToolTipText = tip;
            b.Click += click;
            toolStripMain.Items.Add(b);
        }

        void BuildConnectionBar()
        {
            Panel p = panelConn;
            // The status label at the top of the connection bar. UpdateConnectionLabel and
            // ShowRetryCounter rewrite its text and colour.
            labelConnection.Location = new Point(8, 8); labelConnection.Size = new Size(204, 32);
            labelConnection.Font = Ui.Bold; labelConnection.ForeColor = Color.Gray;
            labelConnection.Text = "Not connected"; labelConnection.TextAlign = ContentAlignment.MiddleLeft;
            p.Controls.Add(labelConnection);

            Ui.Label(p, "MIDI Out:", 8, 47, Ui.Bold);
            comboOut.DropDownStyle = ComboBoxStyle.DropDownList;
            comboOut.Location = new Point(70, 44); comboOut.Size = new Size(140, 21);
            comboOut.DropDownWidth = 260;
            // Picking a port opens it straight away and then lets TryAutoConnect either connect or
            // start the retry loop.
            comboOut.SelectionChangeCommitted += delegate { OpenOutput((string)comboOut.SelectedItem); TryAutoConnect(); };
            p.Controls.Add(comboOut);
            tips.SetToolTip(comboOut, "The MIDI port the Workbench sends to - normally \"AXE-FX II MIDI Out\" (USB).");

            Ui.Label(p, "MIDI In:", 8, 74, Ui.Bold);
            comboIn.DropDownStyle = ComboBoxStyle.DropDownList;
            comboIn.Location = new Point(70, 71); comboIn.Size = new Size(140, 21);
            comboIn.DropDownWidth = 260;
            comboIn.SelectionChangeCommitted += delegate { OpenInput((string)comboIn.SelectedItem); TryAutoConnect(); };
            p.Controls.Add(comboIn);
            tips.SetToolTip(comboIn, "The MIDI port the Workbench listens on - normally \"AXE-FX II MIDI In\" (USB). Needed for names, block states, tuner and scenes.");

            Ui.Label(p, "Model:", 8, 101, Ui.Bold);
            comboModel.DropDownStyle = ComboBoxStyle.DropDownList;
            comboModel.Location = new Point(70, 98); comboModel.Size = new Size(140, 21);
            comboModel.Items.AddRange(new object[] { "Axe-Fx II XL+", "Axe-Fx II XL", "Axe-Fx II (Mk I/II)" });
            // Index 0 here is XL+, which is the first entry of the byte array in ApplyModel; the
            // two orders must stay the same.
            comboModel.SelectedIndex = 0;
            comboModel.SelectionChangeCommitted += delegate { ApplyModel(); };
            p.Controls.Add(comboModel);

            Ui.Label(p, "Channel:", 8, 128, Ui.Bold);
            // nudChannel exists only from this point on, so LoadSettings, which writes to it, has
            // to run after BuildConnectionBar.
            nudChannel = Ui.Number(p, 70, 125, 48, 1, 16, 1);
            // Every change of the Channel box goes to the link at once, including changes made by
            // LoadSettings, CheckUnitChannel and the MIDI test.
            nudChannel.ValueChanged += delegate { link.MidiChannel = (int)nudChannel.Value; };
            buttonTestMidi = Ui.Button(p, "Test MIDI", 126, 124, 86, delegate { TestMidi(); }, 23);
            tips.SetToolTip(buttonTestMidi, "Test MIDI: checks that the Axe-Fx II really follows the Workbench's Program Changes, and finds its MIDI channel.\n\n" +
                "Why: the Workbench changes presets with Bank Select + Program Change. The unit ignores them when its\n" +
                "I/O > MIDI > MIDI CHANNEL doesn't match the Channel box (and isn't OMNI), when PROG CHANGE is OFF or\n" +
                "MAPPING MODE is CUSTOM - while SysEx (names, blocks, scenes) keeps working, so the problem is easy to miss.\n\n" +
                "How: it loads the next preset with a Program Change on the Workbench's channel and asks the unit (SysEx)\n" +
                "which preset is loaded. If that didn't work it tries channels 1-16, sets the Channel box to the one the unit\n" +
                "follows, and then loads your original preset again. If no channel works it tells you which settings to check.\n\n" +
                "Note: it changes presets for a few seconds - unsaved edits to the current preset will be lost (STORE first).\n" +
                "Needs a connection (MIDI In + Out, Connect).");
            tips.SetToolTip(nudChannel, "Must match I/O > MIDI > MIDI CHANNEL on the Axe-Fx II (used for Program Change and CC messages).");

            Button btnDev = Ui.Button(p, "Refresh", 8, 158, 64, delegate
            {
                // ReopenPorts returns true only when both the output and the input ended up open.
                bool ok = ReopenPorts(false);
                labelMessage.Text = ok ? "MIDI devices refreshed - Axe-Fx II ports open." : "MIDI devices refreshed - the Axe-Fx II's ports weren't found (is it switched on?).";
                TryAutoConnect();
            }, 24);
            tips.SetToolTip(btnDev, "Refresh: re-reads the list of MIDI devices and opens the selected MIDI In and Out again.\n" +
                "Use it after plugging in the Axe-Fx II's USB cable, switching the unit on, or closing\nAxe-Edit / Fractal-Bot. Your selected MIDI In and Out are kept if they're still present.");
            Button btnDetect = Ui.Button(p, "Detect", 76, 158, 58, delegate { DetectModel(); }, 24);
            tips.SetToolTip(btnDetect, "Detect: asks the unit which model it is.\nSends a firmware request with the XL+, XL and original Axe-Fx II model bytes in turn and\nsets Model to the one that answers, then connects. Needs both MIDI In and MIDI Out.");
            buttonConnect = Ui.Button(p, "Connect", 138, 158, 74, delegate
            {
                // While the retry loop runs, the same button acts as Stop; its caption is set by
                // StartRetry and UpdateConnectionLabel.
                if (retrying) { StopRetry(); labelMessage.Text = "Stopped trying to connect."; }
                else Connect();
            }, 24);
            tips.SetToolTip(buttonConnect, "Connect / Reconnect: the SysEx handshake with the Axe-Fx II.\nNeeded for two-way control - preset names, block states, scenes, tuner and tempo.\n" +
                "Reconnect (shown once connected) repeats it, e.g. after the unit was switched off and on,\nand re-reads the current preset. If the unit doesn't answer, the other model bytes are tried.\n" +
                "If the Axe-Fx II is switched off, the Workbench keeps trying every second for 5 minutes\n(the button shows Stop while it tries).");
        }

        void BuildPresetPanel()
        {
            // Dark preset panel: number, bank line, EDITED and CPU labels, the name, the up/down
            // buttons and the preset list.
            Panel p = new Panel { Location = new Point(8, 8), Size = new Size(380, 168), BackColor = Ui.Dark };
            panelMain.Controls.Add(p);

            labelPresetNumber.Location = new Point(10, 8); labelPresetNumber.Size = new Size(120, 52);
            labelPresetNumber.Font = Ui.Huge; labelPresetNumber.ForeColor = Ui.Amber;
            labelPresetNumber.Text = "---";
            p.Controls.Add(labelPresetNumber);

            labelBank.Location = new Point(134, 14); labelBank.Size = new Size(190, 18);
            labelBank.ForeColor = Color.FromArgb(160, 170, 190);
            p.Controls.Add(labelBank);
            labelEdited.Location = new Point(134, 36); labelEdited.Size = new Size(110, 18);
            labelEdited.Font = Ui.Bold; labelEdited.ForeColor = Color.FromArgb(90, 95, 110);
            labelEdited.Text = "EDITED"; p.Controls.Add(labelEdited);
            tips.SetToolTip(labelEdited, "Lit when the preset has unsaved changes (STORE on the unit to save).");
            labelCpu.Location = new Point(250, 36); labelCpu.Size = new Size(76, 18);
            labelCpu.ForeColor = Color.FromArgb(160, 170, 190);
            p.Controls.Add(labelCpu);

            labelPresetName.Location = new Point(10, 62); labelPresetName.Size = new Size(364, 34);
            labelPresetName.Font = Ui.Big; labelPresetName.ForeColor = Color.White;
            labelPresetName.AutoEllipsis = true; labelPresetName.Text = "(connect to read)";
            p.Controls.Add(labelPresetName);

            // StepPreset clamps to the valid range, so ▲ on the last preset and ▼ on preset 0 both
            // stay where they are.
            buttonPresetUp = Ui.Button(p, "▲", 334, 8, 38, delegate { StepPreset(1); }, 22);
            buttonPresetDown = Ui.Button(p, "▼", 334, 32, 38, delegate { StepPreset(-1); }, 22);
            tips.SetToolTip(buttonPresetUp, "Next preset: loads the preset one number higher (e.g. 25 -> 26).\nKeyboard: Page Down.");
            tips.SetToolTip(buttonPresetDown, "Previous preset: loads the preset one number lower (e.g. 25 -> 24).\nKeyboard: Page Up.");

            comboPreset.DropDownStyle = ComboBoxStyle.DropDownList;
            comboPreset.Location = new Point(10, 104); comboPreset.Size = new Size(364, 24);
            comboPreset.Font = new Font("Microsoft Sans Serif", 10F);
            comboPreset.MaxDropDownItems = 24;
            comboPreset.IntegralHeight = false;
            comboPreset.DropDownHeight = 420;
            comboPreset.SelectionChangeCommitted += delegate
            {
                if (fillingPresetCombo || comboPreset.SelectedIndex < 0) return;
                // USB keyboard typing can fire several selection changes in a row (SelectionChangeCommitted
                // repeats per key); restarting this timer on each one means a fast-typed number (e.g. "206")
                // lands on its final value, once it has been still for 700 ms, instead of briefly passing
                // through every intermediate preset it matches along the way
                presetPickTimer.Stop();
                // While the list is dropped down nothing is started here; DropDownClosed does the
                // load when the list closes.
                if (!comboPreset.DroppedDown) presetPickTimer.Start();
            };
            comboPreset.DropDownClosed += delegate
            {
                presetPickTimer.Stop();
                // Loads the selection when the list closes, unless it is already the current
                // preset.
                if (comboPreset.SelectedIndex >= 0 && comboPreset.SelectedIndex != link.CurrentPreset) LoadPreset(comboPreset.SelectedIndex);
            };
            comboPreset.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Enter loads the pending pick at once and cancels the debounce; SuppressKeyPress
                // stops the key from reaching the combo.
                if (e.KeyCode == Keys.Return && comboPreset.SelectedIndex >= 0)
                {
                    presetPickTimer.Stop();
                    if (comboPreset.SelectedIndex != link.CurrentPreset) LoadPreset(comboPreset.SelectedIndex);
                    e.SuppressKeyPress = true;
                }
            };
            // Debounce expiry: the last selection made by typing gets loaded once, 700 ms after
            // the last key.
            presetPickTimer.Tick += delegate
            {
                presetPickTimer.Stop();
                if (comboPreset.SelectedIndex >= 0 && comboPreset.SelectedIndex != link.CurrentPreset) LoadPreset(comboPreset.SelectedIndex);
            };
            p.Controls.Add(comboPreset);
            tips.SetToolTip(comboPreset, "Choose a preset to load it (Bank Select + Program Change).\nNames come from the local preset list (Presets in the menu); presets not read yet show \"(not read)\".\nTip: click the list and type the preset number (e.g. 1 2 5) to jump to it.");

            labelPresetCount.Location = new Point(10, 141); labelPresetCount.Size = new Size(364, 18);
            labelPresetCount.ForeColor = Color.FromArgb(150, 160, 180);
            p.Controls.Add(labelPresetCount);
            // The whole preset panel is put in liveControls, so the preset list and the up/down
            // buttons are disabled together with the other live groups.
            liveControls.Add(p);

            GroupBox scenes = Ui.Group(panelMain, "Scenes", 8, 182, 380, 128);
            liveControls.Add(scenes);
            for (int i = 1; i <= 8; i++)
            {
                // Copied per pass so that each click handler captures its own scene number and not
                // the loop variable.
                int scene = i;
                LedButton b = new LedButton();
                b.Text = "Scene " + i;
                // Four buttons per row, 91 px apart and 50 px per row; for example scene 6 gives
                // (5%4)=1 and (5/4)=1, so it sits at (101, 72).
                b.Location = new Point(10 + ((i - 1) % 4) * 91, 22 + ((i - 1) / 4) * 50);
                b.Size = new Size(86, 44);
                b.ActiveColor = Color.FromArgb(40, 100, 200);
                b.Click += delegate { SelectScene(scene); };
                tips.SetToolTip(b, "Select scene " + i + " (F" + i + ").");
                sceneButtons.Add(b);
                scenes.Controls.Add(b);
            }
        }

        void BuildBlocks()
        {
            // Block buttons are not made here; UpdateBlocks fills blockPanel from link.Blocks, and
            // the hint label shows while there are none.
            GroupBox g = Ui.Group(panelMain, "Blocks   (click = engage / bypass,  right-click = X / Y)", 396, 8, 410, 680);
            g.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            liveControls.Add(g);
            blockPanel.Location = new Point(10, 22); blockPanel.Size = new Size(390, 566);
            blockPanel.AutoScroll = true;
            blockPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            g.Controls.Add(blockPanel);
            labelBlocksHint.Location = new Point(10, 592); labelBlocksHint.Size = new Size(390, 32);
            labelBlocksHint.Font = Ui.Normal;
            labelBlocksHint.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            labelBlocksHint.Text = "Connect (MIDI In + Out) to see the blocks of the loaded preset. Without MIDI In, use Settings > Engage / bypass a block (CC).";
            g.Controls.Add(labelBlocksHint);
            labelMessage.Location = new Point(10, 628); labelMessage.Size = new Size(280, 46);
            labelMessage.Font = Ui.Normal;
            labelMessage.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            g.Controls.Add(labelMessage);
            // Schedules a re-read with no delay when connected; otherwise it only shows a hint.
            Button refresh = Ui.Button(g, "Refresh", 296, 636, 104, delegate { if (link.IsConnected) link.ScheduleRefresh(0); else labelMessage.Text = "Connect first."; }, 24);
            refresh.Font = Ui.Normal;
            refresh.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            tips.SetToolTip(refresh, "Re-read the loaded preset from the Axe-Fx II: number, name, scene and every block's state.");
        }

        /// <summary>
        /// Built by the layout methods above instead of in field initializers, and used by the
        /// handlers and by LoadSettings.
        /// </summary>
        Button buttonPresetUp, buttonPresetDown;
        NumericUpDown nudChannel;
        Button buttonConnect;
        Button buttonTestMidi;
        NumericUpDown nudTempo;
        LedButton buttonTuner;

        void BuildTempoTuner()
        {
            GroupBox tempo = Ui.Group(panelMain, "Tempo", 8, 316, 380, 70);
            liveControls.Add(tempo);
            tempoLed.Location = new Point(12, 28); tempoLed.Size = new Size(22, 22);
            tempoLed.BackColor = Color.FromArgb(70, 20, 20);
            tempo.Controls.Add(tempoLed);
            tips.SetToolTip(tempoLed, "Flashes with the Axe-Fx II tempo (needs Connect and SEND REALTIME SYSEX = ALL or TEMPO).");
            Ui.Button(tempo, "Tap", 44, 26, 80, delegate
            {
                string err = link.TapTempo();
                if (err != null) labelMessage.Text = err;
            }, 24);
            Ui.Label(tempo, "BPM:", 140, 31);
            // BPM box from 30 to 250, starting at 120. Set Tempo sends its value over SysEx, so it
            // needs a connection, while Tap does not check for one here.
            nudTempo = Ui.Number(tempo, 176, 28, 56, 30, 250, 120);
            Ui.Button(tempo, "Set Tempo", 240, 26, 128, delegate
            {
                if (!link.IsConnected) { labelMessage.Text = "Set Tempo uses SysEx - Connect first (or use Tap)."; return; }
                string err = link.SetTempo((int)nudTempo.Value);
                labelMessage.Text = err ?? ("Tempo set to " + nudTempo.Value + " BPM.");
            }, 24);
            Ui.NormalFonts(tempo);

            GroupBox tuner = Ui.Group(panelMain, "Tuner", 8, 390, 380, 120);
            liveControls.Add(tuner);
            buttonTuner = new LedButton();
            buttonTuner.Text = "Tuner";
            buttonTuner.Location = new Point(12, 24); buttonTuner.Size = new Size(86, 44);
            buttonTuner.ActiveColor = Color.FromArgb(200, 120, 0);
            buttonTuner.Click += delegate
            {
                // The LED follows link.TunerOn after the call, so if the send fails the button
                // keeps showing the state the link reports.
                string err = link.SetTuner(!link.TunerOn);
                if (err != null) labelMessage.Text = err;
                buttonTuner.Active = link.TunerOn;
            };
            tips.SetToolTip(buttonTuner, "Tuner on/off (TUNER CC, factory #15).");
            tuner.Controls.Add(buttonTuner);
            labelTunerNote.Location = new Point(108, 20); labelTunerNote.Size = new Size(260, 50);
            labelTunerNote.Font = new Font("Microsoft Sans Serif", 26F, FontStyle.Bold);
            labelTunerNote.TextAlign = ContentAlignment.MiddleCenter;
            labelTunerNote.Text = "--";
            tuner.Controls.Add(labelTunerNote);
            tunerBar.Location = new Point(12, 76); tunerBar.Size = new Size(356, 32);
            tunerBar.BackColor = Color.FromArgb(40, 44, 52);
            tunerBar.Paint += TunerBar_Paint;
            tuner.Controls.Add(tunerBar);
        }

        void BuildLooper()
        {
            GroupBox loop = Ui.Group(panelMain, "Looper  (the preset needs a Looper block)", 8, 516, 380, 132);
            liveControls.Add(loop);
            // Parallel arrays: buttonFn[i] is the link function and buttonText[i] its caption. The
            // first seven buttons line up with the looper status bits that OnLooper reads.
            string[] buttonFn = { "looperRecord", "looperPlay", "looperOnce", "looperDub", "looperRev", "looperHalf", "looperUndo", "looperBypass" };
            string[] buttonText = { "Rec", "Play", "Once", "Dub", "Rev", "Half", "Undo", "On/Off" };
            for (int i = 0; i < buttonFn.Length; i++)
            {
                // Copied per pass so that each click handler sends its own function name.
                string fn = buttonFn[i];
                LedButton b = new LedButton();
                b.Text = buttonText[i];
                b.Location = new Point(10 + (i % 4) * 91, 22 + (i / 4) * 40);
                b.Size = new Size(86, 36);
                b.ActiveColor = Color.FromArgb(200, 45, 45);
                b.Click += delegate
                {
                    string err;
                    // On/Off keeps its own toggle state and sends 127 or 0 to match; every other
                    // button sends 127 on each click.
                    if (fn == "looperBypass") { b.Active = !b.Active; err = link.SendFunction(fn, b.Active ? 127 : 0); }
                    else err = link.SendFunction(fn, 127);
                    if (err != null) labelMessage.Text = err;
                };
                looperButtons.Add(b);
                loop.Controls.Add(b);
            }
            looperProgress.Location = new Point(10, 106); looperProgress.Size = new Size(200, 14);
            looperProgress.Maximum = 100;
            loop.Controls.Add(looperProgress);
            labelLooper.Location = new Point(216, 105); labelLooper.Size = new Size(160, 18);
            labelLooper.Font = Ui.Normal;
            loop.Controls.Add(labelLooper);
        }

        // ---------- start ----------

        void FormAxeFxMain_Load(object sender, EventArgs e)
        {
            // The icon is optional: a missing or unreadable .ico leaves the default icon and never
            // stops the load.
            try
            {
                string ico = System.IO.Path.Combine(programFolder, "AxeFXIIControl.ico");
                if (System.IO.File.Exists(ico)) Icon = new Icon(ico);
            }
            catch (Exception) { }
            // LoadSettings comes first: it sets the model and PresetCount, which FillPresetCombo
            // needs to build one entry per preset.
            LoadSettings();
            FillPresetCombo();
            // Replaces the empty library made by the field initializer.
            setlists = SetlistLibrary.Load(programFolder);
            foot.Load();
            FillDeviceLists();
            // The saved ports are reopened with messages turned on, then TryAutoConnect decides
            // whether to connect at once or start retrying.
            if (!string.IsNullOrEmpty(lastMidiDevice)) OpenOutput(lastMidiDevice, false);
            if (!string.IsNullOrEmpty(lastMidiInDevice)) OpenInput(lastMidiInDevice, false);
            UpdateConnectionLabel();
            UpdateLive();
            // Status polling starts before the first connect attempt.
            pollTimer.Start();
            TryAutoConnect();
        }

        void FormAxeFxMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is refused while a scan is running, so the scan and its partial results are
            // not cut off.
            if (PresetScanner.Running)
            {
                e.Cancel = true;
                labelMessage.Text = "Presets are being read - press Cancel in the Presets window first.";
                return;
            }
            // Setlists are saved first. If that fails, the user must agree to lose the changes;
            // otherwise the close is cancelled and the error stays on screen.
            string setlistError = SaveSetlists();
            if (setlistError != null && MessageBox.Show(this, setlistError + "\n\nClose anyway? The setlist changes will be lost.", "Setlists",
                                                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                e.Cancel = true;
                labelMessage.Text = setlistError;
                return;
            }
            // Stops watching Axe-Edit, so its Exited handler won't try to reacquire ports on a
            // window that is closing.
            if (axeEditProcess != null)
            {
                try { axeEditProcess.EnableRaisingEvents = false; } catch (Exception) { }
                axeEditProcess = null;
            }
            pollTimer.Stop();
            retryTimer.Stop();
            // Settings are saved before the link is disposed, so the values read from link, such
            // as the channel base and the PC offset, are still there.
            SaveSettings();
            try { foot.Close(); } catch (Exception) { }
            try { link.Dispose(); } catch (Exception) { }
            if (outputDevice != null) { try { outputDevice.MidiOutClose(); } catch (Exception) { } }
        }

        // ---------- MIDI ----------

        void FillDeviceLists()
        {
            // Re-enumerates the devices on each call, so ports that appeared or vanished since the
            // last call show up correctly.
            MidiDeviceAbstract.ConfigMidiDevices(midiInDevices, midiOutDevices);
            comboOut.Items.Clear();
            foreach (MidiOutDevice m in midiOutDevices) comboOut.Items.Add(m.deviceName);
            comboIn.Items.Clear();
            foreach (string n in AxeFxSysEx.GetInputDeviceNames()) comboIn.Items.Add(n);
            // With no saved choice, the first port whose upper-case name contains "AXE" becomes
            // the default; when none matches, the name stays empty.
            if (string.IsNullOrEmpty(lastMidiDevice))
                lastMidiDevice = comboOut.Items.Cast<string>().FirstOrDefault(n => n.ToUpperInvariant().Contains("AXE")) ?? "";
            if (string.IsNullOrEmpty(lastMidiInDevice))
                lastMidiInDevice = comboIn.Items.Cast<string>().FirstOrDefault(n => n.ToUpperInvariant().Contains("AXE")) ?? "";
            // A saved port that is not present now stays unselected, but its name is kept in
            // lastMidiDevice or lastMidiInDevice for a later Refresh.
            if (comboOut.Items.Contains(lastMidiDevice)) comboOut.SelectedItem = lastMidiDevice;
            if (comboIn.Items.Contains(lastMidiInDevice)) comboIn.SelectedItem = lastMidiInDevice;
        }

        void OpenOutput(string name, bool quiet = false)
        {
            // The current status text is kept so that a quiet call can put it back after the
            // messages below.
            string before = labelMessage.Text;
            // Any open output is closed and detached from the link first, so a failed or empty
            // open leaves no output at all rather than the old one.
            if (outputDevice != null) { try { outputDevice.MidiOutClose(); } catch (Exception) { } }
            outputDevice = null;
            link.SetOutput(null);
            if (string.IsNullOrEmpty(name)) { UpdateConnectionLabel(); return; }
            // Devices are enumerated again so the name is matched against what is present now, not
            // against the list made at startup.
            MidiDeviceAbstract.ConfigMidiDevices(midiInDevices, midiOutDevices);
            labelMessage.Text = "";
            foreach (MidiOutDevice m in midiOutDevices)
            {
                if (m.deviceName != name) continue;
                if (m.MidiOutOpen())
                {
                    outputDevice = m;
                    link.SetOutput(m);
                    lastMidiDevice = name;
                    labelMessage.Text = "MIDI Out device " + name + " opened.";
                }
                else labelMessage.Text = "Could not open MIDI Out device " + name + " (is another program using it? Close Axe-Edit or Fractal-Bot).";
                break;
            }
            // The not-found message is written only when the loop found no device with this name;
            // an open failure has already written its own text.
            if (outputDevice == null && labelMessage.Text.Length == 0) labelMessage.Text = "MIDI Out device " + name + " not found. Connect the Axe-Fx II (USB) and press Refresh.";
            if (quiet) labelMessage.Text = before;
            UpdateConnectionLabel();
        }

        void OpenInput(string name, bool quiet = false)
        {
            // An empty name closes the input instead of opening one.
            if (string.IsNullOrEmpty(name)) { link.CloseInput(); UpdateConnectionLabel(); return; }
            string err = link.OpenInput(name);
            if (err == null)
            {
                lastMidiInDevice = name;
                if (!quiet) labelMessage.Text = "MIDI In device " + name + " opened.";
            }
            else if (!quiet) labelMessage.Text = err + "  (Close Axe-Edit / Fractal-Bot if they are using it.)";
            UpdateConnectionLabel();
        }

        /// <summary>
        /// Normal reopen: keeps any port that is still open.
        /// </summary>
        bool ReopenPorts(bool quiet) { return ReopenPorts(quiet, false); }

        bool ReopenPorts(bool quiet, bool force)
        {
            // While Axe-Edit holds the ports nothing is touched, and false is returned.
            if (AxeEditRunning) return false;
            if (force)
            {
                // winmm locks can outlive the handle after a reset - close everything and start fresh
                link.CloseInput();
                link.SetOutput(null);
                if (outputDevice != null) { try { outputDevice.MidiOutClose(); } catch (Exception) { } outputDevice = null; }
            }
            // The combo selection wins over the saved name; the saved name is only used when
            // nothing is selected.
            string outName = comboOut.SelectedItem as string ?? lastMidiDevice;
            string inName = comboIn.SelectedItem as string ?? lastMidiInDevice;
            if (!string.IsNullOrEmpty(outName)) lastMidiDevice = outName;
            if (!string.IsNullOrEmpty(inName)) lastMidiInDevice = inName;
            FillDeviceLists();
            // Only a port that is closed gets reopened, and only if its name is in the fresh
            // device list.
            if (!link.IsOutputOpen && comboOut.Items.Contains(lastMidiDevice)) OpenOutput(lastMidiDevice, quiet);
            if (!link.IsInputOpen && comboIn.Items.Contains(lastMidiInDevice)) OpenInput(lastMidiInDevice, quiet);
            UpdateConnectionLabel();
            return link.IsOutputOpen && link.IsInputOpen;
        }

        // ---------- connect (background, so the UI never freezes) ----------

        void StartRetry()
        {
            // Ignored while already retrying, when connected, or while Axe-Edit holds the ports.
            // Otherwise the counters are reset and the Connect button turns into Stop.
            if (retrying || link.IsConnected || AxeEditRunning) return;
            retrying = true;
            retryStart = DateTime.Now;
            retryAttempts = 0;
            failedWithPortsOpen = 0;
            buttonConnect.Text = "Stop";
            retryTimer.Start();
            ShowRetryCounter();
        }

        void StopRetry()
        {
            retrying = false;
            retryTimer.Stop();
            UpdateConnectionLabel();
        }

        void ShowRetryCounter()
        {
            TimeSpan elapsed = DateTime.Now - retryStart;
            // Shows attempts and elapsed time; for example 95 s after the start reads "1:35 of
            // 5:00", since the minutes come from TotalMinutes and the seconds from the ":ss"
            // format.
            labelConnection.Text = "Connecting to Axe-Fx II...\nattempt " + retryAttempts + "   " + (int)elapsed.TotalMinutes + elapsed.ToString(@"\:ss") + " of " + (int)RetryLimit.TotalMinutes + ":00";
            labelConnection.ForeColor = Color.DarkOrange;
        }

        void RetryTick()
        {
            // A tick that arrives after StopRetry does nothing.
            if (!retrying) return;
            if (link.IsConnected) { StopRetry(); return; }
            // After five minutes the loop ends with a warning box and is not restarted until the
            // user presses Connect again.
            if (DateTime.Now - retryStart > RetryLimit)
            {
                StopRetry();
                labelMessage.Text = "Couldn't connect to the Axe-Fx II in 5 minutes.";
                MessageBox.Show(this, "The Workbench couldn't connect to the Axe-Fx II within 5 minutes (" + retryAttempts + " attempts).\n\n" +
                    "Check that the Axe-Fx II is switched on, its USB cable is connected, the Fractal Audio USB driver is installed, and that Axe-Edit or Fractal-Bot isn't using the MIDI ports. Then press Connect to try again.",
                    "Connection timed out", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ShowRetryCounter();
            // While an attempt is running, the link is busy or Axe-Edit holds the ports, the tick
            // only refreshes the counter, and the attempt number does not go up.
            if (attemptBusy || link.Busy || AxeEditRunning) return;
            retryAttempts++;
            // The ports can be wedged at the driver level (winmm) without Windows noticing - that's what a
            // power-cycle of the Axe-Fx with the app open looks like - so start closing them before Windows does.
            bool hardReset = failedWithPortsOpen >= 3;
            // For example, three failed handshakes with open ports make the next tick close both
            // ports and reopen them from scratch, and the count starts again from zero.
            if (hardReset) failedWithPortsOpen = 0;
            if (!ReopenPorts(true, hardReset))
            {
                labelMessage.Text = "Waiting for the Axe-Fx II's USB MIDI ports (is it switched on?)...";
                ShowRetryCounter();
                return;
            }
            labelMessage.Text = "Axe-Fx II MIDI ports found - saying hello...";
            ShowRetryCounter();
            attemptBusy = true;
            string err = null;
            // With one tick per second, attempts 10, 20, 30 and so on also try model detection
            // when the handshake fails.
            bool detect = (retryAttempts % 10) == 0;   // also look for a different model every ~10 s
            link.RunBackground(
                delegate
                {
                    // Runs away from the UI: the handshake, an optional model-detect retry, then a
                    // full refresh and a read of the unit's channel into the shared fields, which
                    // the completion delegate uses.
                    err = link.Connect();
                    if (err != null && detect)
                    {
                        byte m = link.DetectModel();
                        if (m != 0) { link.SysEx.Model = m; err = link.Connect(); }
                    }
                    if (err == null) { link.RefreshNow(); unitChannel = link.ReadUnitChannel(out unitChannelRaw); }
                },
                delegate
                {
                    // The completion delegate clears attemptBusy so the next tick can try again;
                    // on success it ends the loop and runs OnConnected.
                    attemptBusy = false;
                    if (err == null) { StopRetry(); OnConnected(); }
                    else
                    {
                        // Counts only failures that happened with both ports open, because
                        // ReopenPorts returned earlier when they weren't.
                        failedWithPortsOpen++;
                        if (retrying) ShowRetryCounter();
                    }
                });
        }

        void ApplyModel()
        {
            // Same order as the comboModel items. Math.Max turns an index of -1 (no selection)
            // into 0, which is XL+.
            byte[] models = { AxeFxSysEx.ModelAxeFxIIXLPlus, AxeFxSysEx.ModelAxeFxIIXL, AxeFxSysEx.ModelAxeFxII };
            byte m = models[Math.Max(0, comboModel.SelectedIndex)];
            link.SysEx.Model = m;
            // Only the original model gets PresetsII; both XL models share PresetsXL. The preset
            // list is rebuilt for the new count.
            link.PresetCount = m == AxeFxSysEx.ModelAxeFxII ? AxeFxData.PresetsII : AxeFxData.PresetsXL;
            FillPresetCombo();
        }

        void SetModelCombo(byte m)
        {
            // Any byte other than the XL or the original model byte maps to index 0, which is XL+.
            comboModel.SelectedIndex = m == AxeFxSysEx.ModelAxeFxII ? 2 : (m == AxeFxSysEx.ModelAxeFxIIXL ? 1 : 0);
            ApplyModel();
        }

        void TryAutoConnect()
        {
            // If both ports are open and idle, it connects quietly; if a port is missing, it
            // starts the retry loop, which keeps reopening ports. It does nothing with autoConnect
            // off.
            if (AxeEditRunning || retrying) return;
            if (autoConnect && link.IsOutputOpen && link.IsInputOpen && !link.IsConnected && !link.Busy) Connect(true);
            else if (autoConnect && !link.IsConnected && (!link.IsOutputOpen || !link.IsInputOpen)) StartRetry();
        }

        void Connect(bool quiet = false)
        {
            if (AxeEditRunning) { if (!quiet) labelMessage.Text = "Axe-Edit has the Axe-Fx II - close Axe-Edit and the Workbench reconnects by itself."; return; }
            if (retrying) return;
            // Tries to reopen the missing ports first; if they still aren't both open, the retry
            // loop takes over.
            if (!link.IsOutputOpen || !link.IsInputOpen) ReopenPorts(quiet);
            if (!link.IsOutputOpen || !link.IsInputOpen)
            {
                if (comboOut.Items.Count == 0 || comboIn.Items.Count == 0 || string.IsNullOrEmpty(lastMidiDevice) || string.IsNullOrEmpty(lastMidiInDevice))
                    labelMessage.Text = "The Axe-Fx II's MIDI ports weren't found - waiting for it (switch it on / connect USB)...";
                StartRetry();
                return;
            }
            // The button stays off until the completion delegate runs, so a second click can't
            // start a second handshake.
            buttonConnect.Enabled = false;
            labelConnection.Text = "Connecting...";
            labelConnection.ForeColor = Color.DarkOrange;
            string err = null;
            link.RunBackground(
                delegate
                {
                    // When the first handshake fails, the unit is asked which model it is and, if
                    // it answers, the handshake is repeated with that model byte.
                    err = link.Connect();
                    if (err != null)
                    {
                        byte m = link.DetectModel();   // the unit may be a different model than selected
                        if (m != 0) { link.SysEx.Model = m; err = link.Connect(); }
                    }
                    if (err == null) link.RefreshNow();
                    if (err == null) unitChannel = link.ReadUnitChannel(out unitChannelRaw);
                },
                delegate
                {
                    buttonConnect.Enabled = true;
                    if (err != null)
                    {
                        UpdateConnectionLabel();
                        // A failed connect does not end things here; it hands over to the retry
                        // loop.
                        labelMessage.Text = quiet ? "No answer from the Axe-Fx II yet - trying again every second..." : err + "  Trying again every second...";
                        StartRetry();
                    }
                    else OnConnected();
                });
        }

        void OnConnected()
        {
            // The combo is set from the model that actually answered, which may differ from the
            // one picked before.
            SetModelCombo(link.SysEx.Model);
            UpdateConnectionLabel();
            labelMessage.Text = "Connected to " + AxeFxSysEx.ModelName(link.SysEx.Model) + " - firmware " + link.FirmwareText + ".";
            CheckUnitChannel();
            // The silent MIDI test runs only once a test has not passed yet, the channel base is
            // unknown, the preset has no unsaved edits, and no scan or Axe-Edit is active, because
            // the test changes presets.
            if (!autoMidiTestDone && link.UnitChannelBase < 0 && !link.Edited && !PresetScanner.Running && !AxeEditRunning)
                RunMidiTest(true);
            UpdateLive();
        }

        /// <summary>The unit's own MIDI channel is the authority: recommend it and fix the Channel box if it differs.</summary>
        void CheckUnitChannel()
        {
            // With a valid channel from the unit, the box is set to it and saved. Otherwise a raw
            // value that matches neither the box nor the box minus one shows a hint; for example
            // raw 0 with box 1 gives no hint, raw 5 with box 1 does.
            int box = (int)nudChannel.Value;
            if (unitChannel > 0)
            {
                if (unitChannel != box)
                {
                    nudChannel.Value = unitChannel;
                    SaveSettings();
                    labelMessage.Text = "The Axe-Fx II is on MIDI channel " + unitChannel + " - the Channel box was " + box + " and has been set to " + unitChannel + ".";
                }
            }
            else if (unitChannelRaw >= 0 && unitChannelRaw != box && unitChannelRaw + 1 != box)
                labelMessage.Text = "The Axe-Fx II reports MIDI channel value " + unitChannelRaw + ", which doesn't look like the Channel box (" + box + "). Press Test MIDI to check which channel it follows.";
        }

        /// <summary>Real MIDI test: can the unit be told which preset to load, and on which MIDI channel.</summary>
        void TestMidi()
        {
            // The test needs a connection and must not run during a scan or while Axe-Edit holds
            // the unit, since it loads presets.
            if (!link.IsConnected) { labelMessage.Text = "Connect first - Test MIDI needs MIDI In and Out."; return; }
            if (PresetScanner.Running || AxeEditRunning) { labelMessage.Text = "Not now - presets are being read or Axe-Edit has the unit."; return; }
            DialogResult ok = MessageBox.Show(this,
                  "Test MIDI checks that the Axe-Fx II follows the Workbench's Program Changes and finds its MIDI channel.\n\n" +
                  "It loads the next preset on the unit (trying MIDI channels 1-16 if needed), then loads your current preset again. " +
                  "Unsaved changes to the current preset will be lost - STORE them first.\n\nRun the test now?",
                  "Test MIDI", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (ok != DialogResult.OK) return;
            RunMidiTest(false);
        }

        void RunMidiTest(bool silent)
        {
            // Test MIDI and all live controls stay off until the completion delegate runs.
            buttonTestMidi.Enabled = false;
            foreach (Control c in liveControls) c.Enabled = false;
            if (silent) labelMessage.Text = "Checking that the Axe-Fx II follows Program Change (first connection)...";
            string report = null;
            int found = 0;
            link.RunBackground(
                delegate
                {
                    // The progress callback is called from the background work, so each message is
                    // posted to the UI with BeginInvoke. found holds the channel that worked, and
                    // 0 means none did.
                    found = link.TestMidiChannel(delegate(string m)
                        { BeginInvoke((Action)delegate { labelMessage.Text = (silent ? "First-connection check: " : "") + m; }); },
                        out report);
                },
                delegate
                {
                    buttonTestMidi.Enabled = true;
                    // Controls come back on unless Axe-Edit took the ports while the test was
                    // running.
                    foreach (Control c in liveControls) c.Enabled = !AxeEditRunning;
                    if (found > 0 && nudChannel.Value != found) nudChannel.Value = found;
                    if (silent && found > 0) autoMidiTestDone = true;   // don't repeat the every-connection prompt once it worked
                    SaveSettings();
                    labelMessage.Text = report ?? "";
                    // A silent run shows a box only when no channel worked; a manual run always
                    // shows the report.
                    if (!silent || found == 0)
                        MessageBox.Show(this, (silent ? "First-connection check of the Axe-Fx II's MIDI settings:\n\n" : "") + (report ?? "Test finished."), "Test MIDI",
                            MessageBoxButtons.OK, found > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                });
        }

        void DetectModel()
        {
            // Detection needs both ports; after a find it sets the model and connects if not
            // connected yet.
            if (!link.IsOutputOpen || !link.IsInputOpen) { labelMessage.Text = "Select MIDI In and Out first."; return; }
            byte found = 0;
            link.RunBackground(delegate { found = link.DetectModel(); },
                delegate
                {
                    if (found == 0) labelMessage.Text = "No answer from an Axe-Fx II on these MIDI devices.";
                    else { SetModelCombo(found); labelMessage.Text = "Found an " + AxeFxSysEx.ModelName(found) + "."; if (!link.IsConnected) Connect(false); }
                });
        }

        void UpdateConnectionLabel()
        {
            // Checked in this order: retrying, then Axe-Edit running, then connected, then which
            // ports are open. The first match sets both the label and the Connect button caption.
            if (retrying && !link.IsConnected) { ShowRetryCounter(); buttonConnect.Text = "Stop"; }
            else if (AxeEditRunning) { labelConnection.Text = "Axe-Edit has\nthe Axe-Fx II"; labelConnection.ForeColor = Color.FromArgb(44, 86, 160); buttonConnect.Text = "Connect"; }
            else if (link.IsConnected) { labelConnection.Text = "Connected\nfirmware " + link.FirmwareText; labelConnection.ForeColor = Color.FromArgb(20, 130, 40); buttonConnect.Text = "Reconnect"; }
            else { labelConnection.Text = link.IsOutputOpen ? (link.IsInputOpen ? "Not connected" : "Out only (CC/PC)") : "No MIDI Out"; labelConnection.ForeColor = link.IsOutputOpen ? Color.DarkOrange : Color.Gray; buttonConnect.Text = "Connect"; }
        }

        // ---------- presets ----------

        void FillPresetCombo()
        {
            // The item index equals the preset number, which LoadPreset and SyncPresetCombo rely
            // on. The flag is held up while the items are rebuilt.
            fillingPresetCombo = true;
            comboPreset.BeginUpdate();
            comboPreset.Items.Clear();
            for (int i = 0; i < link.PresetCount; i++)
            {
                CachedPreset c = cache.Find(i);
                // For example, preset 7 with cached name "Clean" shows as "007   Clean"; a missing
                // entry or an empty name shows "(not read)".
                comboPreset.Items.Add(i.ToString("000") + "   " + (c != null && c.Name.Length > 0 ? c.Name : "(not read)"));
            }
            comboPreset.EndUpdate();
            fillingPresetCombo = false;
            SyncPresetCombo(link.CurrentPreset);
        }

        void SyncPresetCombo(int n)
        {
            // Moves the selection only when the list is closed and n is a valid index, so an open
            // drop-down is never changed under the user.
            if (!comboPreset.DroppedDown && n >= 0 && n < comboPreset.Items.Count && comboPreset.SelectedIndex != n)
            {
                fillingPresetCombo = true;
                comboPreset.SelectedIndex = n;
                fillingPresetCombo = false;
            }
        }

        void StepPreset(int delta)
        {
            // Steps from the preset the link reports; if that is unknown (-1), it steps from the
            // list selection or from 0. The result is clamped, so with 384 presets, 383 + 1 stays
            // at 383.
            int cur = link.CurrentPreset >= 0 ? link.CurrentPreset : Math.Max(0, comboPreset.SelectedIndex);
            int n = Math.Max(0, Math.Min(link.PresetCount - 1, cur + delta));
            LoadPreset(n);
        }

        void LoadPreset(int n)
        {
            // On an error nothing else changes; on success the list follows, the link is asked to
            // check that the unit really changed, and the display is redrawn.
            string err = link.SelectPreset(n);
            if (err != null) { labelMessage.Text = err; return; }
            SyncPresetCombo(n);
            link.VerifyPresetChange(n);
            CachedPreset c = cache.Find(n);
            labelMessage.Text = "Preset " + n + " selected" + (c != null ? " (" + c.Name + ")" : "") + ".";
            UpdateLive();
        }

        void SelectScene(int scene)
        {
            string err = link.SelectScene(scene);
            if (err != null) { labelMessage.Text = err; return; }
            // Lights only the button whose 1-based position matches the scene, and only once the
            // link accepted the send.
            foreach (LedButton b in sceneButtons) b.Active = sceneButtons.IndexOf(b) + 1 == scene;
        }

        // ---------- live display ----------

        void UpdateLive()
        {
            // Redraws the whole live panel from the link state, then the blocks and the connection
            // label.
            int n = link.CurrentPreset;
            labelPresetNumber.Text = n >= 0 ? n.ToString("000") : "---";
            // The bank letter and the program number come from AxeFxData; the scene part is added
            // only when CurrentScene is above 0.
            labelBank.Text = n >= 0 ? "Bank " + AxeFxData.BankLetter(n) + "  -  PC " + AxeFxData.ProgramOf(n) + (link.CurrentScene > 0 ? "  -  Scene " + link.CurrentScene : "") : "";
            string title = link.CurrentPresetName;
            // When the link has no name yet, the cached name is used instead.
            if (string.IsNullOrEmpty(title) && n >= 0) { CachedPreset c = cache.Find(n); if (c != null) title = c.Name; }
            labelPresetName.Text = string.IsNullOrEmpty(title) ? (link.IsConnected ? "" : "(connect to read)") : title;
            SyncPresetCombo(n);
            labelEdited.ForeColor = link.Edited ? Color.FromArgb(255, 80, 60) : Color.FromArgb(90, 95, 110);
            labelCpu.Text = link.CpuPercent >= 0 ? "CPU " + link.CpuPercent + "%" : "";
            // doubles as "presets already read" indicator
            if (!PresetScanner.Running)
                labelPresetCount.Text = cache.Presets.Count > 0 ? cache.Presets.Count + " presets read     PgUp/PgDn = preset,  F1-F8 = scene" : "Names not read - press Presets     PgUp/PgDn,  F1-F8";
            for (int i = 0; i < sceneButtons.Count; i++) sceneButtons[i].Active = link.CurrentScene == i + 1;
            UpdateBlocks();
            UpdateConnectionLabel();
        }

        void UpdateBlocks()
        {
            // Shows only blocks that can be bypassed or have no Info, sorted by name, so the
            // layout does not depend on the order in which the link reports them.
            List<AxeFxBlockState> shown = link.Blocks.Where(b => b.Info == null || b.Info.CanBypass).OrderBy(b => b.Name).ToList();
            List<int> ids = shown.Select(b => b.Id).ToList();
            // Buttons are rebuilt only when the set or order of ids changes; otherwise the
            // existing buttons are updated in place below.
            if (!ids.SequenceEqual(shownBlockIds))
            {
                blockPanel.SuspendLayout();
                blockPanel.Controls.Clear();
                foreach (AxeFxBlockState b in shown)
                {
                    LedButton lb = new LedButton();
                    lb.Size = new Size(116, 46);
                    lb.Margin = new Padding(0, 0, 6, 6);
                    // The block id is kept on the button, and both the update loop and the click
                    // handler look the block up by it.
                    lb.Data = b.Id;
                    lb.MouseUp += Block_MouseUp;
                    tips.SetToolTip(lb, "Click = engage / bypass" + (b.Info != null && b.Info.XY ? ",  right-click = switch X / Y" : ""));
                    blockPanel.Controls.Add(lb);
                }
                blockPanel.ResumeLayout();
                shownBlockIds = ids;
            }
            foreach (Control c in blockPanel.Controls)
            {
                LedButton lb = (LedButton)c;
                // Matched by id, since the button order equals the order of shown only right after
                // a rebuild.
                AxeFxBlockState b = shown.FirstOrDefault(x => x.Id == (int)lb.Data);
                if (b == null) continue;
                lb.Text = b.Name;
                lb.Active = b.Engaged;
                lb.SubText = b.Engaged ? "ON" : "bypassed";
                lb.Badge = b.Info != null && b.Info.XY ? (b.IsX ? "X" : "Y") : "";
                lb.Invalidate();
            }
            // The hint shows while no block buttons are present.
            labelBlocksHint.Visible = shown.Count == 0;
        }

        void Block_MouseUp(object sender, MouseEventArgs e)
        {
            // Acts on MouseUp so that right-click works as well as left-click.
            LedButton lb = (LedButton)sender;
            if (!lb.ClientRectangle.Contains(e.Location)) return;   // released outside the button
            int id = (int)lb.Data;
            // Looks up the live block state again, in case the block left the preset since the
            // button was made.
            AxeFxBlockState b = link.Blocks.FirstOrDefault(x => x.Id == id);
            if (b == null) return;
            string err;
            if (e.Button == MouseButtons.Right)
            {
                if (b.Info == null || !b.Info.XY) { labelMessage.Text = b.Name + " has no X/Y."; return; }
                // The current IsX value is passed to the link, which decides the switch from it;
                // the message shows the state as read here.
                err = link.SetXY(id, b.IsX);
                if (err == null) labelMessage.Text = b.Name + " -> " + (b.IsX ? "X" : "Y");
            }
            else if (e.Button == MouseButtons.Left)
            {
                // The current Engaged value is passed to the link, and the message reports Engaged
                // as it reads after the call.
                err = link.SetBypass(id, b.Engaged);
                if (err == null) labelMessage.Text = b.Name + (b.Engaged ? " engaged" : " bypassed") + ".";
            }
            else return;
            if (err != null) labelMessage.Text = err;
            // Redraws only the block buttons; the rest of the panel is left alone.
            UpdateBlocks();
        }

        /// <summary>The 12 note names for the tuner display (index 0 = A).</summary>
        public static string NoteName(int note)
        {
            string[] names = { "A", "Bb", "B", "C", "C#", "D", "Eb", "E", "F", "F#", "G", "Ab" };
            // For example 3 gives "C"; anything outside 0..11, such as -1 or 12, gives "?".
            return note >= 0 && note < names.Length ? names[note] : "?";
        }

        /// <summary>The looper status bits as the words the unit uses.</summary>
        public static string LooperText(int bits)
        {
            List<string> flags = new List<string>();
            // For example bits = 10 (2 + 8) gives "PLAY DUB", and 0 gives "stopped". Bit 128 and
            // higher are ignored.
            if ((bits & 1) != 0) flags.Add("REC");
            if ((bits & 2) != 0) flags.Add("PLAY");
            if ((bits & 4) != 0) flags.Add("ONCE");
            if ((bits & 8) != 0) flags.Add("DUB");
            if ((bits & 16) != 0) flags.Add("REV");
            if ((bits & 32) != 0) flags.Add("HALF");
            if ((bits & 64) != 0) flags.Add("UNDO");
            return flags.Count == 0 ? "stopped" : string.Join(" ", flags);
        }

        void OnTuner(int note, int str, int cents)
        {
            // The string index is clamped to 0..5 and shown 1-based, so str = 7 shows "string 6"
            // and -1 shows "string 1".
            labelTunerNote.Text = NoteName(note) + "   (string " + (Math.Max(0, Math.Min(5, str)) + 1) + ")";
            // Green when within 2 steps of the centre value 63, that is 61..65; orange otherwise.
            labelTunerNote.ForeColor = Math.Abs(cents - 63) <= 2 ? Color.FromArgb(20, 150, 40) : Color.FromArgb(200, 80, 0);
            tunerCents = cents;
            tunerBar.Invalidate();
            // Tuner data coming in means the tuner is on, so the button and the link flag are set
            // even if it was switched on from the unit.
            if (!buttonTuner.Active) { buttonTuner.Active = true; link.TunerOn = true; }
            tunerTimeout.Stop();
            tunerTimeout.Start();
        }

        void TunerBar_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = tunerBar.Width, h = tunerBar.Height;
            // Green centre line, then nine tick marks at each tenth of the width along the bottom
            // edge.
            using (Pen p = new Pen(Color.FromArgb(120, 200, 120), 2)) g.DrawLine(p, w / 2, 2, w / 2, h - 2);
            using (Pen p = new Pen(Color.FromArgb(90, 95, 110)))
            {
                for (int i = 1; i < 10; i++) g.DrawLine(p, i * w / 10, h - 8, i * w / 10, h - 2);
            }
            // No marker while there is no reading (-1).
            if (tunerCents < 0) return;
            // Maps 0..127 across the bar; for example with w = 356 and cents = 63, x ≈ 176.6, next
            // to the centre line at 178.
            float x = tunerCents / 127f * w;
            Color c = Math.Abs(tunerCents - 63) <= 2 ? Color.FromArgb(60, 230, 90) : Color.FromArgb(255, 150, 0);
            using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, x - 4, 3, 8, h - 6);
        }

        void OnLooper(int bits, int pos)
        {
            // The position is clamped to the progress bar's range of 0..100.
            looperProgress.Value = Math.Max(0, Math.Min(100, pos));
            labelLooper.Text = LooperText(bits);
            // The first seven looper buttons follow bits 1..64 in order (Rec, Play, Once, Dub,
            // Rev, Half, Undo); On/Off keeps its own toggle.
            int[] masks = { 1, 2, 4, 8, 16, 32, 64 };
            for (int i = 0; i < masks.Length && i < looperButtons.Count; i++) looperButtons[i].Active = (bits & masks[i]) != 0;
        }

        // ---------- keyboard ----------

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // the preset list is the whole point of the screen: while it has focus,
            // PgUp/PgDn step presets instead of cycling the combo's (unvisible) selection
            if (ActiveControl == comboPreset && !comboPreset.DroppedDown && (keyData == Keys.Prior || keyData == Keys.Next))
            {
                // drop a pending keyboard pick - the step wins
                presetPickTimer.Stop();
                StepPreset(keyData == Keys.Next ? 1 : -1);
                return true;
            }
            // Other editing controls keep their own keys, so typing in a text, number or combo box
            // is never taken as a preset or scene shortcut. comboPreset was already handled above.
            if (ActiveControl is TextBox || ActiveControl is NumericUpDown || ActiveControl is ComboBox) return base.ProcessCmdKey(ref msg, keyData);
            if (keyData == Keys.Prior) { StepPreset(-1); return true; }
            if (keyData == Keys.Next) { StepPreset(1); return true; }
            // F1..F8 map to scenes 1..8; for example F3 gives 3.
            if (keyData >= Keys.F1 && keyData <= Keys.F8) { SelectScene((int)keyData - (int)Keys.F1 + 1); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---------- screens ----------

        /// <summary>Opens or focuses a child screen by name (used by the menu, the Setlists screen and the foot controller).</summary>
        public void OpenScreen(string name)
        {
            // Each modeless window is kept as a single instance: a live one is restored and
            // focused, and a disposed one is built again. CC Map is modal and built anew each
            // time. Unknown names do nothing.
            switch (name)
            {
                case "live": Activate(); break;
                case "setlists":
                    if (formSetlists == null || formSetlists.IsDisposed) { formSetlists = new FormSetlists(this); formSetlists.Show(this); }
                    else { formSetlists.WindowState = FormWindowState.Normal; formSetlists.Activate(); }
                    break;
                case "presets":
                case "search":
                    OpenPresets();
                    break;
                case "foot":
                    if (formFoot == null || formFoot.IsDisposed) { formFoot = new FormFootController(this, foot); formFoot.Show(this); }
                    else { formFoot.WindowState = FormWindowState.Normal; formFoot.Activate(); }
                    break;
                case "matrix":
                    if (formMatrix == null || formMatrix.IsDisposed) { formMatrix = new FormSceneMatrix(this); formMatrix.Show(this); }
                    else { formMatrix.WindowState = FormWindowState.Normal; formMatrix.Activate(); }
                    break;
                case "settings":
                    if (formSettings == null || formSettings.IsDisposed) { formSettings = new FormSettings(this); formSettings.Show(this); }
                    else { formSettings.WindowState = FormWindowState.Normal; formSettings.Activate(); }
                    break;
                case "ccmap":
                    // Owned by the active form when there is one, so it can open over a child
                    // screen that asked for it.
                    using (FormCcMap f = new FormCcMap(this)) f.ShowDialog(Form.ActiveForm ?? this);
                    break;
                case "axeedit":
                    LaunchAxeEdit();
                    break;
                case "stage":
                    if (formStage == null || formStage.IsDisposed)
                    {
                        formStage = new FormStageMonitorControl(this);
                        formStage.Show(this);
                        // On a fresh open with more than one screen and no monitor shown yet, the
                        // full-screen monitor is switched on at once.
                        if (formStage.Monitor == null && Screen.AllScreens.Length > 1) formStage.ToggleMonitor();
                    }
                    else { formStage.WindowState = FormWindowState.Normal; formStage.Activate(); }
                    break;
                case "sliders":
                    if (formExt == null || formExt.IsDisposed)
                    {
                        formExt = new FormExtControllers(link);
                        // Placed over the main panel; if a scan is already running, the new window
                        // starts out disabled like the live controls.
                        formExt.Location = PointToScreen(new Point(228, 120));
                        formExt.Show(this);
                        if (PresetScanner.Running) formExt.SetBusy(true);
                    }
                    else { formExt.WindowState = FormWindowState.Normal; formExt.Activate(); }
                    break;
                case "log":
                    if (formLog == null || formLog.IsDisposed) { formLog = new FormMidiLog(link); formLog.Show(this); }
                    else { formLog.WindowState = FormWindowState.Normal; formLog.Activate(); }
                    break;
            }
        }

        /// <summary>IAxeFxHost: status line from a child screen.</summary>
        public void ShowMessage(string text)
        {
            labelMessage.Text = text;
        }

        void ShowOptions()
        {
            // Only OK copies the options back and saves them; Cancel leaves everything as it was.
            using (FormOptions f = new FormOptions(link, showVersionHistoryOnStartup, autoConnect, axeEditPath, showAxeEditInfo))
            {
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    showVersionHistoryOnStartup = f.ShowVersionHistory;
                    autoConnect = f.AutoConnect;
                    axeEditPath = f.AxeEditPath;
                    showAxeEditInfo = f.ShowAxeEditInfo;
                    SaveSettings();
                    labelMessage.Text = "Options saved.";
                }
            }
        }

        void ShowHelp()
        {
            string pdf = System.IO.Path.Combine(programFolder, HelpPdfName);
            // A missing PDF gets a message box, and the shell is not called at all.
            if (!System.IO.File.Exists(pdf))
            {
                MessageBox.Show("The help file wasn't found:\n\n" + pdf, "AxeFXIIControl Help");
                return;
            }
            try
            {
                System.Diagnostics.Process.Start(pdf);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the help file (is a PDF viewer installed?)\n\n" + ex.Message, "AxeFXIIControl Help");
            }
        }

        void ShowAbout()
        {
            using (FormAbout f = new FormAbout())
            {
                // The About box opens the version history itself as its owner, so that dialog
                // stacks over About.
                f.ShowVersionHistory = delegate { ShowVersionHistory(f); };
                f.ShowDialog(this);
            }
        }

        void ShowVersionHistory()
        {
            ShowVersionHistory(this);
        }

        void ShowVersionHistory(IWin32Window owner)
        {
            using (FormVersionHistory f = new FormVersionHistory(programFolder, showVersionHistoryOnStartup))
            {
                f.ShowDialog(owner);
                // The startup flag is saved only when the dialog changed it.
                if (f.ShowOnStartup != showVersionHistoryOnStartup)
                {
                    showVersionHistoryOnStartup = f.ShowOnStartup;
                    SaveSettings();
                }
            }
        }

        static void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not open the web browser:\n\n" + ex.Message + "\n\n" + url, "AxeFXIIControl");
            }
        }

        // ---------- Axe-Edit handoff (only one app at a time can use the Axe-Fx II MIDI ports) ----------

        bool AxeEditRunning
        {
            // True only while a watched process exists and has not exited; any error while asking
            // counts as not running.
            get { try { return axeEditProcess != null && !axeEditProcess.HasExited; } catch (Exception) { return false; } }
        }

        /// <summary>The Axe-Fx II editor itself (not its bigger sister, Axe-Edit III for the Axe-Fx III).</summary>
        static bool IsAxeEditII(string processOrFileName)
        {
            string n = (processOrFileName ?? "").ToLowerInvariant();
            // Lower-case match: "Axe-Edit.exe" passes, while "Axe-Edit III.exe" and "axe-edit
            // 3.exe" are refused.
            return n.StartsWith("axe-edit") && !n.Contains("iii") && !n.Contains(" 3");
        }

        string FindAxeEdit()
        {
            // A saved path that still exists wins; otherwise both Program Files folders are
            // searched under "Fractal Audio", and null means nothing was found.
            if (!string.IsNullOrEmpty(axeEditPath) && System.IO.File.Exists(axeEditPath)) return axeEditPath;
            List<string> roots = new List<string>();
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
            {
                string p = Environment.GetFolderPath(f);
                if (!string.IsNullOrEmpty(p)) roots.Add(System.IO.Path.Combine(p, "Fractal Audio"));
            }
            foreach (string root in roots.Distinct())
            {
                try
                {
                    if (!System.IO.Directory.Exists(root)) continue;
                    // Among the matching files the shortest full path is taken, so the copy
                    // nearest the root is preferred.
                    string found = System.IO.Directory.GetFiles(root, "Axe-Edit*.exe", System.IO.SearchOption.AllDirectories)
                        .Where(f => IsAxeEditII(System.IO.Path.GetFileName(f))).OrderBy(f => f.Length).FirstOrDefault();
                    if (found != null) return found;
                }
                catch (Exception) { }
            }
            return null;
        }

        string BrowseForAxeEdit()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Where is Axe-Edit.exe (the Axe-Fx II editor)?";
                dlg.Filter = "Axe-Edit|Axe-Edit*.exe|Programs (*.exe)|*.exe";
                string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                if (System.IO.Directory.Exists(System.IO.Path.Combine(pf, "Fractal Audio"))) dlg.InitialDirectory = System.IO.Path.Combine(pf, "Fractal Audio");
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
            }
        }

        void LaunchAxeEdit()
        {
            // A scan or a running Axe-Edit blocks the launch; after an optional info dialog, a
            // running copy is adopted or a new one is started.
            if (PresetScanner.Running) { labelMessage.Text = "Presets are being read - wait for it to finish (or Cancel it) before starting Axe-Edit."; return; }
            if (AxeEditRunning) { labelMessage.Text = "Axe-Edit is already running - the Workbench reconnects when it closes."; return; }
            if (showAxeEditInfo)
            {
                using (FormAxeEditInfo info = new FormAxeEditInfo(autoConnect))
                {
                    DialogResult r = info.ShowDialog(this);
                    if (info.DontShowAgain) { showAxeEditInfo = false; SaveSettings(); }
                    if (r != DialogResult.OK) return;
                }
            }
            // A copy that is already running is adopted instead of starting a second one;
            // processes that can't be queried are skipped.
            System.Diagnostics.Process p = null;
            try
            {
                // already open (e.g. started before this Workbench run) - just grab it
                p = System.Diagnostics.Process.GetProcesses().FirstOrDefault(x => { try { return IsAxeEditII(x.ProcessName); } catch (Exception) { return false; } });
            }
            catch (Exception) { }
            if (p == null)
            {
                // Asks for the file only when the search finds nothing; a new path is saved for
                // the next launch.
                string exe = FindAxeEdit() ?? BrowseForAxeEdit();
                if (exe == null) { labelMessage.Text = "Axe-Edit wasn't started (Axe-Edit.exe not found). You can set its location under Options."; return; }
                if (exe != axeEditPath) { axeEditPath = exe; SaveSettings(); }
                // Ports are released before the start so that the editor can open them; if the
                // start fails, they are taken back at once.
                ReleasePorts();
                try
                {
                    p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
                    { WorkingDirectory = System.IO.Path.GetDirectoryName(exe), UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    labelMessage.Text = "Could not start Axe-Edit: " + ex.Message;
                    ReacquirePorts();
                    return;
                }
                if (p == null)
                {
                    labelMessage.Text = "Axe-Edit didn't start.";
                    ReacquirePorts();
                    return;
                }
            }
            else ReleasePorts();
            axeEditProcess = p;
            try
            {
                // From here the exit is watched; the handler posts to the UI thread, and any error
                // while posting is swallowed.
                axeEditProcess.EnableRaisingEvents = true;
                axeEditProcess.Exited += delegate { try { BeginInvoke((Action)OnAxeEditExited); } catch (Exception) { } };
                if (axeEditProcess.HasExited) OnAxeEditExited();   // closed again before we could watch it (raced Axe-Edit's own start-up)
            }
            catch (Exception) { axeEditProcess = null; labelMessage.Text = "Axe-Edit started. When you close it, press Connect in the Workbench."; UpdateConnectionLabel(); return; }
            // On success the status line says how the ports come back, depending on autoConnect.
            labelMessage.Text = "Axe-Edit has the Axe-Fx II. Close Axe-Edit and the Workbench " + (autoConnect ? "reconnects by itself." : "re-opens its MIDI ports - then press Connect.");
            UpdateConnectionLabel();
        }

        /// <summary>Give the MIDI ports to Axe-Edit.</summary>
        void ReleasePorts()
        {
            // Stops the timers first so that no poll or reacquire runs against ports that are
            // being closed. Then it disconnects, closes both ports, and disables the controls that
            // need them.
            reacquireTimer.Stop();
            pollTimer.Stop();
            try { link.Disconnect(); } catch (Exception) { }
            link.CloseInput();
            link.SetOutput(null);
            if (outputDevice != null) { try { outputDevice.MidiOutClose(); } catch (Exception) { } }
            outputDevice = null;
            foreach (Control c in liveControls) c.Enabled = false;
            comboOut.Enabled = comboIn.Enabled = false;
            buttonTestMidi.Enabled = false;
            UpdateConnectionLabel();
        }

        void OnAxeEditExited()
        {
            // The first reacquire waits 1500 ms, and ReacquireTick then waits 2000 ms between
            // tries.
            axeEditProcess = null;
            labelMessage.Text = "Axe-Edit closed - reconnecting to the Axe-Fx II...";
            reacquireTries = 0;
            reacquireTimer.Stop();
            reacquireTimer.Interval = 1500;
            reacquireTimer.Start();
        }

        void ReacquireTick()
        {
            // Up to five tries in all: a failed try 1..4 schedules another in 2 s, and after try 5
            // only a final message is shown.
            reacquireTimer.Stop();
            reacquireTries++;
            ReacquirePorts();
            if ((!link.IsOutputOpen || !link.IsInputOpen) && reacquireTries < 5)
            {
                labelMessage.Text = "Waiting for Axe-Edit to release the MIDI ports (try " + reacquireTries + " of 5)...";
                reacquireTimer.Interval = 2000;
                reacquireTimer.Start();
            }
            else if (!link.IsOutputOpen || !link.IsInputOpen)
                labelMessage.Text = "Couldn't reopen the Axe-Fx II MIDI ports - is another program using them? Press Refresh, then Connect.";
        }

        void ReacquirePorts()
        {
            // Turns the controls back on and reopens the saved ports. If both open, it connects
            // quietly when autoConnect is set; otherwise it asks the user to press Connect.
            comboOut.Enabled = comboIn.Enabled = true;
            buttonTestMidi.Enabled = true;
            foreach (Control c in liveControls) c.Enabled = true;
            labelMessage.Text = "";
            if (!link.IsOutputOpen && !string.IsNullOrEmpty(lastMidiDevice)) OpenOutput(lastMidiDevice, false);
            if (!link.IsInputOpen && !string.IsNullOrEmpty(lastMidiInDevice)) OpenInput(lastMidiInDevice, false);
            pollTimer.Start();
            UpdateConnectionLabel();
            if (link.IsOutputOpen && link.IsInputOpen)
            {
                if (autoConnect) Connect(true);
                else labelMessage.Text = "Axe-Edit closed - MIDI ports reopened. Press Connect.";
            }
        }

        void OpenPresets()
        {
            if (formPresets != null && !formPresets.IsDisposed) { formPresets.WindowState = FormWindowState.Normal; formPresets.Activate(); return; }
            // With an empty cache an intro dialog comes first, and OK there starts a full read of
            // every preset as soon as the window opens.
            if (cache.Presets.Count == 0)
            {
                bool firstRead;
                using (FormPresetsIntro intro = new FormPresetsIntro(link.PresetCount, AxeFxSysEx.ModelName(link.SysEx.Model), true))
                    firstRead = intro.ShowDialog(this) == DialogResult.OK;
                formPresets = new FormPresets(this);
                formPresets.Show(this);
                if (firstRead) formPresets.ResyncAll(true);   // the first scan reads every preset, no questions asked
            }
            else { formPresets = new FormPresets(this); formPresets.Show(this); }
        }

        public void SetBusy(bool busy)
        {
            // Live controls stay off while busy or while Axe-Edit holds the ports; the slider
            // window is told as well.
            foreach (Control c in liveControls) c.Enabled = !busy && !AxeEditRunning;
            if (formExt != null && !formExt.IsDisposed) formExt.SetBusy(busy);
            // While busy the count line reads "Reading presets..."; when idle again, UpdateLive
            // rewrites it.
            labelPresetCount.Text = busy ? "Reading presets..." : labelPresetCount.Text;
            if (!busy) UpdateLive();
        }

        void OnPresetRead(int number, string name, List<AxeFxBlockState> blocks)
        {
            // Reads that arrive during a scan are ignored, as are reads with an invalid number or
            // an empty name; the scanner owns the cache while it runs.
            if (PresetScanner.Running || number < 0 || number >= link.PresetCount || string.IsNullOrEmpty(name)) return;
            // the same block codes the scanner uses, so both sources agree
            string codes = string.Join(" ", blocks.Select(b =>
            {
                // Each block becomes its Info.Code plus the last character of its Info.Name when
                // that character is a digit, so "X" for a block named "Amp 2" becomes "X2". A
                // block without Info becomes "#" plus its id.
                return b.Info != null ? b.Info.Code + (char.IsDigit(b.Info.Name[b.Info.Name.Length - 1]) ? b.Info.Name.Substring(b.Info.Name.Length - 1) : "") : "#" + b.Id;
            }));
            CachedPreset cached = cache.Find(number);
            if (cached == null)
            {
                if (cache.Presets.Count == 0) return;   // the user never built a local list
                cache.Put(new CachedPreset { Number = number, Name = name, Blocks = codes, Scanned = DateTime.Now });
            }
            else
            {
                if (cached.Name == name && cached.Blocks == codes) return;   // nothing new
                // A change in the block list clears the stored Amp1, Amp2, Cab1 and Drive1 fields;
                // a name change alone keeps them.
                bool structural = cached.Blocks != codes;
                cached.Name = name;
                cached.Blocks = codes;
                if (structural) cached.Amp1 = cached.Amp2 = cached.Cab1 = cached.Drive1 = "";
                cached.Scanned = DateTime.Now;
            }
            // Every change is saved at once, which also rebuilds the preset list.
            string err = SavePresetCache();
            labelMessage.Text = err ?? ("Preset " + number + " (" + name + ") updated in the local preset list.");
            UpdateLive();
        }

        public string FinishScan(PresetScanner scanner, IWin32Window owner)
        {
            // Merges the scan results into the cache and saves them, and returns the text to show;
            // a partial read is merged only when the user agrees.
            int n = scanner.Results.Count;
            string tail = scanner.ReturnedTo >= 0 ? " Returned to preset " + scanner.ReturnedTo + "." : "";

            // a cancelled or stopped read asks before its partial results are merged into the saved list
            if (scanner.Cancelled || scanner.Error != null)
            {
                string how = scanner.Cancelled ? "Reading was cancelled" : "Reading stopped (" + scanner.Error + ")";
                // An interrupted read with no results returns at once, and the cache stays
                // unchanged.
                if (n == 0) return how + " - no presets were read; the saved preset list is unchanged." + tail;
                DialogResult keep = MessageBox.Show(owner,
                    how + " after " + n + " of " + scanner.Total + " presets.\n\n" +
                    "Keep the " + n + " presets that were read and merge them with the presets already saved in the settings file (" +
                    cache.Presets.Count + " saved now)?\n\n" +
                    "Yes  -  keep them: they replace the saved entries with the same numbers; all other saved presets stay.\n" +
                    "No   -  disregard this read: the saved preset list stays exactly as it was.",
                    "Read Presets", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (keep != DialogResult.Yes)
                    return "Disregarded the " + n + " presets that were read - the saved preset list is unchanged." + tail;
            }
            cache.Merge(scanner.Results);
            // Entries numbered at or above the current PresetCount are dropped, for example after
            // a switch to a model with fewer presets.
            cache.Presets.RemoveAll(delegate(CachedPreset p) { return p.Number >= link.PresetCount; });
            // The model name is written when the cache is not the factory list, or when a
            // complete, error-free read covered every preset.
            if (!cache.IsFactory || (!scanner.Cancelled && scanner.Error == null && scanner.Total >= link.PresetCount))
                cache.Model = AxeFxSysEx.ModelName(link.SysEx.Model);
            string err = SavePresetCache();
            if (err != null) return err;
            return "Read " + n + " preset" + (n == 1 ? "" : "s") + (scanner.Failed > 0 ? " (" + scanner.Failed + " didn't answer)" : "") + " and saved them - " + cache.Presets.Count + " presets in the list." + tail;
        }

        /// <summary>Writes the preset list to AxeFXIIControlSettings.config.</summary>
        public string SavePresetCache()
        {
            try
            {
                // Writes the whole cache to appSettings and saves only modified sections, then
                // rebuilds the preset list on the UI thread. Errors come back as text instead of
                // being thrown.
                System.Configuration.Configuration config = OpenSettingsConfiguration();
                cache.Save(config.AppSettings);
                config.Save(System.Configuration.ConfigurationSaveMode.Modified);
                // Posted when the caller is on another thread, because FillPresetCombo touches
                // controls.
                if (InvokeRequired) BeginInvoke((Action)FillPresetCombo);
                else FillPresetCombo();
                return null;
            }
            catch (Exception ex)
            {
                return "Could not save the preset list to " + configFileName + ": " + ex.Message;
            }
        }

        // ---------- settings ----------
        // The Workbench's own configuration file, stored next to the exe.

        static string GetSetting(System.Configuration.AppSettingsSection section, string key)
        {
            System.Configuration.KeyValueConfigurationElement e = section.Settings[key];
            // A missing key reads as "", which callers treat as "use the default".
            return e == null ? "" : e.Value;
        }

        static void PutSetting(System.Configuration.AppSettingsSection section, string key, string value)
        {
            // Remove before Add, so each key ends up with exactly one value; a null value is
            // stored as "".
            section.Settings.Remove(key);
            section.Settings.Add(key, value ?? "");
        }

        System.Configuration.Configuration OpenSettingsConfiguration()
        {
            string path = System.IO.Path.Combine(programFolder, configFileName);
            // A missing file is first written as an empty appSettings skeleton, so the mapped
            // configuration always has a file to open and save.
            if (!System.IO.File.Exists(path)) System.IO.File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<configuration>\r\n  <appSettings>\r\n  </appSettings>\r\n</configuration>\r\n");
            System.Configuration.ExeConfigurationFileMap map = new System.Configuration.ExeConfigurationFileMap { ExeConfigFilename = path };
            return System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, System.Configuration.ConfigurationUserLevel.None);
        }

        /// <summary>
        /// Every value is checked before use: out-of-range or missing numbers keep the current
        /// value, and a missing model falls back to ApplyModel with the combo's current index.
        /// </summary>
        void LoadSettings()
        {
            try
            {
                System.Configuration.AppSettingsSection s = OpenSettingsConfiguration().AppSettings;
                lastMidiDevice = GetSetting(s, "lastMidiDevice");
                lastMidiInDevice = GetSetting(s, "lastMidiInDevice");
                showVersionHistoryOnStartup = !string.Equals(GetSetting(s, "showVersionHistoryOnStartup"), "false", StringComparison.OrdinalIgnoreCase);
                autoConnect = !string.Equals(GetSetting(s, "autoConnect"), "false", StringComparison.OrdinalIgnoreCase);
                axeEditPath = GetSetting(s, "axeEditPath");
                showAxeEditInfo = !string.Equals(GetSetting(s, "showAxeEditInfo"), "false", StringComparison.OrdinalIgnoreCase);
                int n;
                // The channel is used only when it is 1..16, and the base only when it is 0 or 1;
                // link.MidiChannel is then set from the box even when nothing was loaded.
                if (int.TryParse(GetSetting(s, "midiChannel"), out n) && n >= 1 && n <= 16) nudChannel.Value = n;
                if (int.TryParse(GetSetting(s, "unitChannelBase"), out n) && (n == 0 || n == 1)) link.UnitChannelBase = n;
                autoMidiTestDone = string.Equals(GetSetting(s, "autoMidiTestDone"), "true", StringComparison.OrdinalIgnoreCase);
                link.MidiChannel = (int)nudChannel.Value;
                // Only the three known model bytes are accepted; anything else applies the combo's
                // current choice.
                if (int.TryParse(GetSetting(s, "model"), out n) && (n == AxeFxSysEx.ModelAxeFxII || n == AxeFxSysEx.ModelAxeFxIIXL || n == AxeFxSysEx.ModelAxeFxIIXLPlus)) SetModelCombo((byte)n); else ApplyModel();
                if (int.TryParse(GetSetting(s, "unitPcOffset"), out n) && n >= 0 && n <= 255) link.UnitPcOffset = n;
                if (int.TryParse(GetSetting(s, "requestTimeoutMs"), out n) && n >= 200 && n <= 5000) link.RequestTimeoutMs = n;
                link.PreferSysEx = !string.Equals(GetSetting(s, "preferSysEx"), "false", StringComparison.OrdinalIgnoreCase);
                string swap = GetSetting(s, "presetMsbFirst");
                // presetMsbFirst is changed only when the key exists, so the link keeps its own
                // default otherwise.
                if (swap.Length > 0) link.PresetMsbFirst = !string.Equals(swap, "false", StringComparison.OrdinalIgnoreCase);
                link.Map.Load(s);
                monitorSettings.Load(s);
                cache.Load(s);
                // With nothing in the cache, an old preset file is imported first, then the
                // factory list is tried; whichever loads is saved at once.
                if (cache.Presets.Count == 0 && cache.ImportOldFile(programFolder)) SavePresetCache();
                if (cache.Presets.Count == 0 && cache.LoadFactory(programFolder)) SavePresetCache();
            }
            catch (Exception ex)
            {
                labelMessage.Text = "Could not read " + configFileName + ": " + ex.Message;
            }
        }

        public void SaveSettings()
        {
            try
            {
                // Writes every option, the CC map and the monitor settings into one appSettings
                // section, and shows an error in the status line instead of throwing.
                System.Configuration.Configuration config = OpenSettingsConfiguration();
                System.Configuration.AppSettingsSection s = config.AppSettings;
                PutSetting(s, "lastMidiDevice", lastMidiDevice);
                PutSetting(s, "lastMidiInDevice", lastMidiInDevice);
                PutSetting(s, "showVersionHistoryOnStartup", showVersionHistoryOnStartup ? "true" : "false");
                PutSetting(s, "autoConnect", autoConnect ? "true" : "false");
                PutSetting(s, "axeEditPath", axeEditPath);
                PutSetting(s, "showAxeEditInfo", showAxeEditInfo ? "true" : "false");
                PutSetting(s, "midiChannel", ((int)nudChannel.Value).ToString());
                PutSetting(s, "unitChannelBase", link.UnitChannelBase.ToString());
                PutSetting(s, "autoMidiTestDone", autoMidiTestDone ? "true" : "false");
                PutSetting(s, "model", link.SysEx.Model.ToString());
                PutSetting(s, "unitPcOffset", link.UnitPcOffset.ToString());
                PutSetting(s, "requestTimeoutMs", link.RequestTimeoutMs.ToString());
                PutSetting(s, "preferSysEx", link.PreferSysEx ? "true" : "false");
                PutSetting(s, "presetMsbFirst", link.PresetMsbFirst ? "true" : "false");
                link.Map.Save(s);
                monitorSettings.Save(s);
                config.Save(System.Configuration.ConfigurationSaveMode.Modified);
            }
            catch (Exception ex)
            {
                labelMessage.Text = "Could not save " + configFileName + ": " + ex.Message;
            }
        }

        public string SaveSetlists()
        {
            // Returns the library's error text, or null on success; FormAxeFxMain_FormClosing
            // depends on that.
            return setlists.Save(programFolder);
        }
    }
}

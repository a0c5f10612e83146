/*
 * Turns MIDI messages from foot controllers into rig and setlist actions. Each configured input
 * device is opened through DryWetMidi. Control Changes from the Axe-Fx II's own input arrive
 * through the link's SysEx connection instead. Both routes feed Post, which queues every message
 * to Handle on the owner's thread. Handle tracks bank selects and matches the message against each
 * binding's two trigger specs. Trigger then applies continuous scaling, short/long press timing or
 * a 60 ms repeat guard before Run performs the function on the link or the setlist player. Load
 * must run first: it reads the settings, opens the inputs through Apply and starts the two-second
 * reconnect timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;

namespace MidiControl
{
    /// <summary>
    /// Drives the rig (and the setlist player) from a MIDI foot controller or
    /// the Axe-Fx II's own MIDI input.
    ///
    /// Incoming Program Change, Control Change and Note messages are matched
    /// against the bindings in the settings; a match runs its function, and an
    /// unmatched message can be passed through to the Axe-Fx II.
    /// </summary>
    public class FootController
    {
        /// <summary>
        /// Settings file name, resolved against the host's program folder by Load and Save.
        /// </summary>
        public const string FileName = "AxeFXIIControlFootController.xml";
        public const string ProfileFolder = "FootProfiles";
        /// <summary>
        /// Serves two purposes: it is the device name given to messages from the Axe-Fx II's own
        /// input, and it is the Device value a trigger spec uses to listen only there. Messages
        /// carrying this name are never passed through, because they came from the Axe-Fx II
        /// itself.
        /// </summary>
        public const string AxeInput = "Axe-Fx II MIDI In";

        /// <summary>
        /// Receives one readable line per handled message, per reopened input and per long press.
        /// </summary>
        public event Action<string> Activity;
        /// <summary>
        /// Raised by Run with the binding before the action runs, even when a preset scan then
        /// blocks it.
        /// </summary>
        public event Action<FootBinding> Fired;
        /// <summary>
        /// While Learning, receives the device, type, 1-based channel, number, value, the computed
        /// bank (-1 when no bank select was seen) and whether that bank select arrived within the
        /// last second.
        /// </summary>
        public event Action<string, FootTrigger, int, int, int, int, bool> Raw;

        public FootSettings Settings = new FootSettings();

        /// <summary>
        /// Only successfully opened devices are added, keyed by the name they were opened with, so
        /// a missing key means the device still has to be opened.
        /// </summary>
        private readonly Dictionary<string, InputDevice> inputs = new Dictionary<string, InputDevice>();
        private readonly FormAxeFxMain owner;
        /// <summary>
        /// A WinForms timer, so ReopenMissing runs on the UI thread like Handle does.
        /// </summary>
        private readonly Timer reconnect = new Timer { Interval = 2000 };
        /// <summary>
        /// Keeps OnAxeCC from being subscribed twice or unsubscribed when it was never added.
        /// </summary>
        private bool axeHooked;
        /// <summary>
        /// Local toggle state that is not read back from the device; it starts false, so the first
        /// toggle sends 127.
        /// </summary>
        private bool globalBypass;
        /// <summary>
        /// Last bank MSB (CC 0) and LSB (CC 32) per Key(device, channel). A value is only
        /// overwritten, never cleared, so it still applies to later Program Changes on that device
        /// and channel.
        /// </summary>
        private readonly Dictionary<string, int> bankMsb = new Dictionary<string, int>();
        private readonly Dictionary<string, int> bankLsb = new Dictionary<string, int>();
        private readonly Dictionary<string, DateTime> bankTime = new Dictionary<string, DateTime>();
        /// <summary>
        /// Time each binding last fired, used for the 60 ms repeat guard in Trigger.
        /// </summary>
        private readonly Dictionary<FootBinding, DateTime> lastFire = new Dictionary<FootBinding, DateTime>();
        /// <summary>
        /// One long-press timer per binding, created on the first press and reused after that.
        /// </summary>
        private readonly Dictionary<FootBinding, Timer> longTimers = new Dictionary<FootBinding, Timer>();
        private readonly HashSet<FootBinding> longFired = new HashSet<FootBinding>();

        public FootController(FormAxeFxMain owner)
        {
            this.owner = owner;
            // Started by Load and stopped by Close; each tick retries devices that are configured
            // but not open.
            reconnect.Tick += delegate { ReopenMissing(); };
        }

        /// <summary>True while a trigger is being learned: incoming messages go to Raw instead of firing.</summary>
        public bool Learning;

        /// <summary>
        /// The owner form doubles as the host, giving access to the program folder and the setlist
        /// player.
        /// </summary>
        private IAxeFxHost Host { get { return owner; } }
        private AxeFxLink Link { get { return owner.Link; } }

        public IEnumerable<string> OpenInputs { get { return inputs.Keys; } }

        /// <summary>The functions that drive the setlist player.</summary>
        public static List<FootFunction> SetlistFunctions()
        {
            // Ten fixed functions, then 8 section and 16 song slots, which gives 34 in all. Slot
            // numbers are 1-based, and Run converts them.
            var f = new List<FootFunction>
            {
                F(FootAction.ToggleSetlistView), F(FootAction.NextSong), F(FootAction.PreviousSong),
                F(FootAction.NextSection), F(FootAction.PreviousSection), F(FootAction.ReloadSong),
                F(FootAction.ShowSetlist), F(FootAction.BrowseUp), F(FootAction.BrowseDown),
                F(FootAction.BrowseGo)
            };
            for (int i = 1; i <= 8; i++)
                f.Add(F(FootAction.Section, i, "Section " + i));
            for (int i = 1; i <= 16; i++)
                f.Add(F(FootAction.JumpToSong, i, "Jump to song " + i));
            return f;
        }

        /// <summary>Functions that do not need a setlist: the Axe-Fx II itself - scenes, presets,
        /// volumes, external controllers, looper and block switching.</summary>
        public static List<FootFunction> AxeFunctions()
        {
            // Unlike the setlist list, this one also includes a function per block returned by
            // AxeFxData, so its length depends on that data.
            var f = new List<FootFunction>
            {
                F(FootAction.TunerToggle), F(FootAction.TapTempo), F(FootAction.GlobalBypassToggle),
                F(FootAction.SceneUp), F(FootAction.SceneDown), F(FootAction.PresetUp), F(FootAction.PresetDown)
            };
            for (int i = 1; i <= 8; i++) f.Add(F(FootAction.Scene, i, "Scene " + i));
            f.Add(F(FootAction.InputVolume)); f.Add(F(FootAction.Out1Volume)); f.Add(F(FootAction.Out2Volume));
            // Param 1-12 picks the controller; Run clamps it to that range and forwards the
            // incoming pedal value.
            for (int i = 1; i <= 12; i++) f.Add(F(FootAction.ExtController, i, "External Controller " + i + " (pedal)"));
            foreach (var fn in new[] { FootAction.LooperRecord, FootAction.LooperPlay, FootAction.LooperOnce,
                                       FootAction.LooperDub, FootAction.LooperReverse, FootAction.LooperHalf,
                                       FootAction.LooperUndo })
                f.Add(F(fn));
            foreach (var b in AxeFxData.BypassBlocks())
                f.Add(F(FootAction.BlockBypassToggle, b.Id, b.Name + " engage / bypass"));
            foreach (var b in AxeFxData.XYBlocks())
                f.Add(F(FootAction.BlockXYToggle, b.Id, b.Name + " X / Y"));
            return f;
        }

        private static FootFunction F(FootAction a, int param = 0, string name = null)
        {
            // With no name given, the action's default display name is used.
            return new FootFunction { Action = a, Param = param, Name = name ?? FootMapping.ActionName(a) };
        }

        public void Load()
        {
            string path = Path.Combine(Host.ProgramFolder, FileName);
            // A missing or unreadable file gives default settings, so Apply always has a non-null
            // object.
            Settings = LoadFile(path) ?? new FootSettings();
            Apply();
            reconnect.Start();
        }

        /// <summary>Reads a settings or profile file. Null on any problem.</summary>
        public static FootSettings LoadFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                using (var fs = File.OpenRead(path))
                {
                    var st = (FootSettings)new XmlSerializer(typeof(FootSettings)).Deserialize(fs);
                    if (st == null) return null;
                    // Guarded against a file that omits these sections; a null here would make
                    // every use of the settings throw, far from the cause.
                    if (st.Devices == null) st.Devices = new List<string>();
                    if (st.Bindings == null) st.Bindings = new List<FootBinding>();
                    if (st.Mappings == null) st.Mappings = new List<FootMapping>();
                    // Runs after the null guards, so Migrate sees complete lists.
                    st.Migrate();
                    return st;
                }
            }
            catch (Exception) { return null; }
        }

        public string Save()
        {
            return SaveFile(Path.Combine(Host.ProgramFolder, FileName));
        }

        public string SaveFile(string path)
        {
            try
            {
                // Drops bindings that have no trigger and no long action. This also changes the
                // Settings held in memory, not just the file.
                Settings.Bindings.RemoveAll(b => !b.Assigned && b.LongAction == FootAction.None);
                using (var fs = File.Create(path))
                    new XmlSerializer(typeof(FootSettings)).Serialize(fs, Settings);
                // Null means success; otherwise the caller gets a message to show.
                return null;
            }
            catch (Exception ex) { return "Could not save " + Path.GetFileName(path) + ": " + ex.Message; }
        }

        // === Inputs ===

        /// <summary>
        /// Opens or closes the inputs to match the settings. The Axe-Fx II's own
        /// input is handled separately, through the link's SysEx connection,
        /// which already has that port open.
        /// </summary>
        public string Apply()
        {
            // Rebuilds from scratch, so devices removed from the settings are closed and the
            // remaining ones are reopened.
            CloseInputs();
            var failures = new List<string>();
            if (Settings.Enabled)
            {
                // Distinct avoids attempting the same name twice; OpenInput also skips a name that
                // is already open.
                foreach (var name in Settings.Devices.Distinct())
                {
                    string why = OpenInput(name);
                    if (why != null) failures.Add(why);
                }
            }
            bool want = Settings.Enabled && Settings.ListenOnAxeInput;
            // Listening on the Axe-Fx II's input is a subscription to the link's CC event, not a
            // device open, so it is switched on its own flag.
            if (want && !axeHooked) { Link.SysEx.ControlChangeReceived += OnAxeCC; axeHooked = true; }
            if (!want  &&  axeHooked) { Link.SysEx.ControlChangeReceived -= OnAxeCC; axeHooked = false; }
            // Per-device failure messages are joined with two spaces; null means every device
            // opened or input is disabled.
            return failures.Count > 0 ? string.Join("  ", failures) : null;
        }

        private string OpenInput(string name)
        {
            if (inputs.ContainsKey(name)) return null;
            // The port already used by the link's SysEx connection is refused with a message
            // rather than opened a second time.
            if (Link.SysEx.InputDeviceName == name)
                return "'" + name + "' is the Axe-Fx II's own MIDI In - use the \"" + AxeInput + "\" option for it.";
            InputDevice dev = null;
            try
            {
                dev = InputDevice.GetByName(name);
                // The lambda captures name, so every event carries the device name that bindings
                // match against.
                dev.EventReceived += (s, e) => OnEvent(name, e);
                dev.StartEventsListening();
                // Added only after listening starts, so a failed open leaves no entry and
                // ReopenMissing will retry it.
                inputs[name] = dev;
                return null;
            }
            catch (Exception ex) { dev?.Dispose(); return "'" + name + "' isn't available (" + ex.Message + ") - it is opened automatically when it appears."; }
        }

        private void ReopenMissing()
        {
            // Does nothing while foot control is disabled, even if devices are configured.
            if (!Settings.Enabled) return;
            // ToList copies the names first, because OpenInput adds entries to inputs while this
            // loop runs.
            foreach (var name in Settings.Devices.Distinct().ToList())
                if (!inputs.ContainsKey(name))
                {
                    // The device list is queried before each attempt. A device that is absent is
                    // skipped quietly instead of producing an error on every two-second tick.
                    var now = AxeFxSysEx.GetInputDeviceNames();
                    if (now.Contains(name) && OpenInput(name) == null)
                        Activity?.Invoke("MIDI In '" + name + "' opened.");
                }
        }

        private void CloseInputs()
        {
            // StopEventsListening before Dispose; a failure in either is ignored so
            // the remaining inputs are still closed.
            foreach (var d in inputs.Values)
            {
                try { if (d.IsListeningForEvents) d.StopEventsListening(); }
                catch (Exception) { }
                try { d.Dispose(); }
                catch (Exception) { }
            }
            inputs.Clear();
        }

        public void Close()
        {
            // The timer is stopped first so a tick cannot reopen devices that are being closed.
            reconnect.Stop();
            CloseInputs();
            if (axeHooked) { Link.SysEx.ControlChangeReceived -= OnAxeCC; axeHooked = false; }
        }

        // === Receiving ===

        private void OnEvent(string device, MidiEventReceivedEventArgs e)
        {
            try
            {
                var pc = e.Event as ProgramChangeEvent;
                // DryWetMidi channels are 0-based, while bindings use 1-16. A Program Change has
                // no value, so it is posted as 127 and counts as a press.
                if (pc != null) { Post(device, FootTrigger.ProgramChange, pc.Channel + 1, pc.ProgramNumber, 127); return; }
                var cc = e.Event as ControlChangeEvent;
                if (cc != null) { Post(device, FootTrigger.ControlChange, cc.Channel + 1, cc.ControlNumber, cc.ControlValue); return; }
                var on = e.Event as NoteOnEvent;
                // A Note On with velocity 0 is a release under the MIDI convention and is ignored;
                // Note Off events are not handled at all.
                if (on != null && on.Velocity > 0) Post(device, FootTrigger.Note, on.Channel + 1, on.NoteNumber, on.Velocity);
            }
            catch (Exception) { }
        }

        private void OnAxeCC(int channel0, int cc, int value)
        {
            // Bank select CCs from the Axe-Fx II's input are dropped here, so they never reach
            // Handle's bank tracking.
            if (cc == 0 || cc == 32) return;
            Post(AxeInput, FootTrigger.ControlChange, channel0 + 1, cc, value);
        }

        private void Post(string device, FootTrigger type, int channel, int number, int value)
        {
            // BeginInvoke queues Handle onto the owner's thread and returns at once. Bank state,
            // timers and the activity text are therefore updated there, not on the MIDI callback
            // thread. If the call throws, the message is dropped.
            try { owner.BeginInvoke(new Action(() => Handle(device, type, channel, number, value))); }
            catch (Exception) { }
        }

        /// <summary>
        /// For example, device "FCB" on channel 1 gives "FCB|1".
        /// </summary>
        private static string Key(string device, int ch) { return device + "|" + ch; }

        private void Handle(string device, FootTrigger type, int channel, int number, int value)
        {
            string key = Key(device, channel);

            // Bank selects are recorded and never matched against bindings.
            if (type == FootTrigger.ControlChange && (number == 0 || number == 32))
            {
                // Kept aside until a Program Change arrives, for a "bank + program" trigger.
                if (number == 0) bankMsb[key] = value; else bankLsb[key] = value;
                bankTime[key] = DateTime.Now;
                // When pass-through is on, bank selects are forwarded straight away, whether or
                // not the Program Change that follows turns out to match a binding.
                if (!Learning && Settings.PassThrough && device != AxeInput) Link.SendCC(number, value);
                return;
            }

            // A Program Change on a device that also sends bank select belongs with
            // the bank it came from - otherwise every preset on a high bank would
            // trigger the program numbered the same way on bank 0.
            int bank = -1;
            bool bankRecent = false;
            if (type == FootTrigger.ProgramChange && (bankMsb.ContainsKey(key) || bankLsb.ContainsKey(key)))
            {
                int m; bankMsb.TryGetValue(key, out m);
                int l; bankLsb.TryGetValue(key, out l);
                // The bank is 14-bit: MSB 1 with LSB 3 gives 1 * 128 + 3 = 131. A part that was
                // never received counts as 0, so an LSB of 3 on its own gives bank 3.
                bank = m * 128 + l;
                DateTime t;
                // Only the learn dialog uses this flag; matching uses the stored bank however old
                // it is.
                bankRecent = bankTime.TryGetValue(key, out t) && (DateTime.Now - t).TotalMilliseconds < 1000;
            }

            // While learning, nothing fires and nothing is passed through; the message goes only
            // to Raw.
            if (Learning)
            {
                if (Raw != null) Raw(device, type, channel, number, value, bank, bankRecent);
                return;
            }

            var fired = new List<string>();
            bool consumed = false;
            var hits = new List<KeyValuePair<FootBinding, FootTriggerSpec>>();
            // ToList iterates a copy, so a function run by a match cannot disturb the loop. Each
            // binding contributes at most one hit, T1 taking precedence over T2.
            foreach (var b in Settings.Bindings.ToList())
            {
                var hit = Match(b.T1, device, type, channel, number, bank) ? b.T1
                        : Match(b.T2, device, type, channel, number, bank) ? b.T2 : null;
                if (hit != null) hits.Add(new KeyValuePair<FootBinding, FootTriggerSpec>(b, hit));
            }
            // A bank-qualified program change outranks the "any bank" one it refines.
            if (hits.Any(h => h.Value.Type == FootTrigger.BankProgram))
                hits.RemoveAll(h => h.Value.Type == FootTrigger.ProgramChange);
            // All remaining hits fire, so two bindings on the same trigger both run.
            foreach (var h in hits)
            {
                // A hit counts as consumed even when Trigger returns null, for example on a
                // short/long press. That suppresses pass-through and produces the "(waiting for
                // release)" text.
                consumed = true;
                var txt = Trigger(h.Key, h.Value, value);
                if (txt != null) fired.Add(txt);
            }

            if (!consumed && Settings.PassThrough && device != AxeInput) PassThrough(type, number, value);

            if (Activity != null)
            {
                // For example, "Bank 131 + PC 5", "Note 60" or "CC 7 = 100".
                string what = type == FootTrigger.ProgramChange ? ((bank >= 0 ? "Bank " + bank + " + " : "") + "PC " + number)
                            : type == FootTrigger.Note ? "Note " + number
                            : "CC " + number + " = " + value;
                Activity((device == AxeInput ? "Axe" : device) + ": " + what + " ch" + channel +
                    "  ->  " + (fired.Count > 0 ? string.Join(", ", fired)
                                : consumed ? "(waiting for release)"
                                : (Settings.PassThrough && device != AxeInput) ? "passed through to the Axe-Fx II"
                                : "no function"));
            }
        }

        private static bool Match(FootTriggerSpec t, string device, FootTrigger type,
                                  int channel, int number, int bank)
        {
            if (t == null) return false;
            // An empty Device or a zero Channel acts as a wildcard, so a spec with neither set
            // matches that number from any device on any channel.
            if (!string.IsNullOrEmpty(t.Device) && t.Device != device) return false;
            if (t.Channel != 0 && t.Channel != channel) return false;
            if (t.Number != number) return false;
            // A bank-qualified spec matches only a Program Change whose computed bank equals its
            // own. Without any bank select the bank is -1.
            if (t.Type == FootTrigger.BankProgram) return type == FootTrigger.ProgramChange && bank == t.Bank;
            return t.Type == type;
        }

        private string Trigger(FootBinding b, FootTriggerSpec t, int value)
        {
            if (t.Type == FootTrigger.ControlChange && t.Mode == CcMode.Continuous)
            {
                // Scales the Min..Max range onto 0-127. With Min 20 and Max 100 the span is 80, so
                // an input of 60 gives 40 * 127 / 80 = 63 in integer math, or 64 when inverted. An
                // input of 10 goes negative and is clamped to 0. A Max not above Min uses a span
                // of 1.
                int span = Math.Max(1, b.Max - b.Min);
                int v = Math.Max(0, Math.Min(127, (value - b.Min) * 127 / span));
                if (b.Invert) v = 127 - v;
                // Continuous bindings skip the repeat guard, so every pedal movement is sent.
                return Run(b.Action, b.Param, v, b) ?? (Name(b) + " = " + v);
            }

            if (t.Type == FootTrigger.ControlChange && t.Mode == CcMode.Momentary)
            {
                // With a short/long pair, pressing starts a timer: releasing before it
                // runs out fires the short action, holding until it does fires the long one.
                if (b.LongAction != FootAction.None)
                {
                    // Values 64-127 count as pressed and 0-63 as released, following the usual
                    // footswitch CC convention.
                    if (value >= 64)
                    {
                        longFired.Remove(b);
                        Timer t2;
                        if (!longTimers.TryGetValue(b, out t2))
                        {
                            t2 = new Timer { Interval = 600 };
                            // Runs after 600 ms of holding; the long action gets param 0 and value
                            // 127.
                            t2.Tick += (s, e) => { t2.Stop(); longFired.Add(b);
                                var r = Run(b.LongAction, 0, 127, b);
                                if (Activity != null) Activity("Long press  ->  " + (r ?? FootMapping.ActionName(b.LongAction))); };
                            longTimers[b] = t2;
                        }
                        // Restarting on every press measures the hold from the latest press.
                        t2.Stop(); t2.Start();
                        return null;
                    }
                    Timer t3;
                    // If the timer is still running, the release came within 600 ms, so the short
                    // action fires and the long one is cancelled.
                    if (longTimers.TryGetValue(b, out t3) && t3.Enabled)
                    {
                        t3.Stop();
                        return Run(b.Action, b.Param, 127, b) ?? Name(b);
                    }
                    return null;   // released after the long press fired
                }

                // A plain momentary binding fires on press only and ignores the release.
                if (value < 64) return null;
            }

            DateTime last;
            // A second firing of the same binding within 60 ms is ignored. This applies to Program
            // Change, Note and momentary triggers.
            if (lastFire.TryGetValue(b, out last) && (DateTime.Now - last).TotalMilliseconds < 60)
                return null;
            lastFire[b] = DateTime.Now;
            return Run(b.Action, b.Param, 127, b) ?? Name(b);
        }

        private static string Name(FootBinding b)
        {
            // Both lists are rebuilt on every call to find the entry with the same action and
            // param. For example, Scene with param 3 yields "Scene 3".
            var f = SetlistFunctions().Concat(AxeFunctions()).FirstOrDefault(x => x.Action == b.Action && x.Param == b.Param);
            return f != null ? f.Name : FootMapping.ActionName(b.Action);
        }

        // An unmatched Program Change or Control Change is forwarded to the Axe-Fx II as it came in.
        private void PassThrough(FootTrigger type, int number, int value)
        {
            // A Note is never passed through.
            if (type == FootTrigger.ProgramChange) Link.SendPC(number);
            else if (type == FootTrigger.ControlChange) Link.SendCC(number, value);
        }

        /// <summary>Runs one function. Value is the 0-127 value that came in, used to scale expression pedals.</summary>
        public string Run(FootAction action, int param, int value, FootBinding source = null)
        {
            // A non-null result is shown in place of the function name in the activity line; null
            // means the name is shown.
            if (source != null && Fired != null) Fired(source);
            // Every action is blocked while PresetScanner reports a running scan.
            if (PresetScanner.Running) return "presets are being read";
            SetlistPlayer pl = Host.Player;

            switch (action)
            {
                case FootAction.None: return null;
                case FootAction.NextSong: pl.NextSong(); return null;
                case FootAction.PreviousSong: pl.PreviousSong(); return null;
                case FootAction.NextSection: pl.NextSection(); return null;
                case FootAction.PreviousSection: pl.PreviousSection(); return null;
                // Section numbers are 1-based in bindings and 0-based for the player; param 0 is
                // treated as section 1.
                case FootAction.Section: pl.GoSection(Math.Max(1, param) - 1); return null;
                case FootAction.ReloadSong: pl.Reload(); return null;
                case FootAction.Scene: return Link.SelectScene(Math.Max(1, Math.Min(8, param)));
                // Wraps from scene 8 to 1. A current scene outside 1-7, such as an unknown 0, also
                // goes to 1.
                case FootAction.SceneUp: return Link.SelectScene(Link.CurrentScene >= 1 && Link.CurrentScene < 8 ? Link.CurrentScene + 1 : 1);
                // Scene 1, or any value of 0 or below, wraps to 8.
                case FootAction.SceneDown: return Link.SelectScene(Link.CurrentScene <= 1 ? 8 : Link.CurrentScene - 1);
                // Stops at the last preset rather than wrapping. A negative current preset is
                // treated as 0, so the next preset is 1.
                case FootAction.PresetUp: return Link.SelectPreset(Math.Min(Link.PresetCount - 1, Math.Max(0, Link.CurrentPreset) + 1));
                // Stops at preset 0.
                case FootAction.PresetDown: return Link.SelectPreset(Math.Max(0, Link.CurrentPreset - 1));
                case FootAction.LoadPreset: return Link.SelectPreset(param);
                case FootAction.TapTempo: return Link.TapTempo();
                case FootAction.TunerToggle: return Link.SetTuner(!Link.TunerOn);
                case FootAction.GlobalBypassToggle: globalBypass = !globalBypass; return Link.SendFunction("bypass", globalBypass ? 127 : 0);
                case FootAction.BlockBypassToggle:
                {
                    // The second argument is true when the block reports Engaged or is not in
                    // Link.Blocks.
                    var b = Link.Blocks.FirstOrDefault(x => x.Id == param); return Link.SetBypass(param, b == null || b.Engaged);
                }
                case FootAction.BlockXYToggle:
                {
                    // The second argument is true when the block reports X or is not in
                    // Link.Blocks.
                    var b = Link.Blocks.FirstOrDefault(x => x.Id == param); return Link.SetXY(param, b == null || b.IsX);
                }
                // Builds a function key from "ext1" to "ext12". The incoming value is passed
                // unchanged, so continuous scaling from Trigger reaches the device.
                case FootAction.ExtController: return Link.SendFunction("ext" + Math.Max(1, Math.Min(12, param)), value);
                case FootAction.InputVolume: return Link.SendFunction("inputVolume", value);
                case FootAction.Out1Volume: return Link.SendFunction("out1Volume", value);
                case FootAction.Out2Volume: return Link.SendFunction("out2Volume", value);
                // Looper functions always send 127, whatever value came in.
                case FootAction.LooperRecord: return Link.SendFunction("looperRecord", 127);
                case FootAction.LooperPlay:   return Link.SendFunction("looperPlay",   127);
                case FootAction.LooperOnce:   return Link.SendFunction("looperOnce",   127);
                case FootAction.LooperDub:    return Link.SendFunction("looperDub",    127);
                case FootAction.LooperReverse:return Link.SendFunction("looperRev",    127);
                case FootAction.LooperHalf:   return Link.SendFunction("looperHalf",   127);
                case FootAction.LooperUndo:   return Link.SendFunction("looperUndo",   127);
                case FootAction.ShowSetlist: pl.ToggleOverview(); return null;
                case FootAction.ToggleSetlistView: pl.ToggleSetlistView(); return null;
                case FootAction.BrowseUp: pl.Browse(-1); return null;
                case FootAction.BrowseDown: pl.Browse(1); return null;
                case FootAction.BrowseGo: pl.BrowseGo(); return null;
                // Song numbers are 1-based; param 0 is treated as song 1.
                case FootAction.JumpToSong: pl.JumpToSong(Math.Max(1, param)); return null;
            }
            return null;
        }

        /// <summary>Every other binding the same trigger would fire.</summary>
        public List<FootBinding> Conflicts(FootBinding self, FootTriggerSpec t)
        {
            if (t == null) return new List<FootBinding>();
            // ReferenceEquals leaves out the binding being edited even when another binding holds
            // equal values. A binding is reported if the trigger matches either of its two specs.
            return Settings.Bindings.Where(b => !ReferenceEquals(b, self) && (t.SameAs(b.T1) || t.SameAs(b.T2))).ToList();
        }

        /// <summary>A non-null reason when a CC trigger on the Axe-Fx II's own input uses a CC
        /// the Axe-Fx II has assigned to one of its functions.</summary>
        public string AxeConflict(FootTriggerSpec t)
        {
            if (t == null || t.Device != AxeInput || t.Type != FootTrigger.ControlChange) return null;
            // Looks up, through the link's current CC map, whether any Axe-Fx II function is
            // assigned this CC number; the first one found is named.
            var key = AxeFxData.CcFunctions.FirstOrDefault(x => Link.Map.Get(x.Key) == t.Number);
            return key != null ? "the Axe-Fx II also uses CC " + t.Number + " (" + key.Name + ")" : null;
        }

        public static readonly string[] TemplateNames = new[]
        {
            "FCB1010 - setlist control (switches send Program Change)",
            "FCB1010 - live rig: 8 scenes + tap tempo + tuner",
            "MFC-101 / pedal on the Axe-Fx II MIDI IN (CC only)",
        };

        /// <summary>
        /// The index follows TemplateNames. Any other index returns an empty list.
        /// </summary>
        public static List<FootBinding> Template(int index)
        {
            var b = new List<FootBinding>();
            // Program Change bindings leave Device and Channel unset. Program numbers are 0-based,
            // so switch 1 sending program 0 maps to section 1.
            Func<FootAction, int, int, FootBinding> pc = (a, prm, n) => new FootBinding { Action = a, Param = prm, T1 = new FootTriggerSpec { Type = FootTrigger.ProgramChange, Number = n } };
            // CC bindings created here are continuous and keep FootBinding's own Min, Max and
            // Invert.
            Func<FootAction, int, int, FootBinding> cc = (a, prm, n) => new FootBinding { Action = a, Param = prm, T1 = new FootTriggerSpec { Type = FootTrigger.ControlChange, Number = n, Mode = CcMode.Continuous } };

            switch (index)
            {
                case 0:   // The FCB1010 set to send program changes.
                    for (int i = 0; i < 5; i++) b.Add(pc(FootAction.Section, i + 1, i));   // switches 1-5: sections 1-5
                    b.Add(pc(FootAction.PreviousSong, 0, 5)); b.Add(pc(FootAction.NextSong, 0, 6));
                    b.Add(pc(FootAction.PreviousSection, 0, 7)); b.Add(pc(FootAction.NextSection, 0, 8));
                    b.Add(pc(FootAction.TapTempo, 0, 9));
                    b.Add(cc(FootAction.ExtController, 1, 27));   // expression pedal -> external control 1
                    b.Add(cc(FootAction.Out1Volume, 0, 7));
                    break;
                case 1:   // The same board, used as a live rig rather than a player.
                    for (int i = 0; i < 8; i++) b.Add(pc(FootAction.Scene, i + 1, i));
                    b.Add(pc(FootAction.TapTempo, 0, 8));
                    b.Add(pc(FootAction.TunerToggle, 0, 9));
                    b.Add(cc(FootAction.ExtController, 1, 27));
                    b.Add(cc(FootAction.Out1Volume, 0, 7));
                    break;
                case 2:   // A floor pedal into the Axe-Fx II MIDI IN.
                    var ccs = new[] { 2, 3, 4, 9 };
                    var acts = new[] { FootAction.PreviousSong, FootAction.NextSong, FootAction.PreviousSection, FootAction.NextSection };
                    for (int i = 0; i < 4; i++)
                        b.Add(new FootBinding { Action = acts[i], T1 = new FootTriggerSpec { Device = AxeInput, Type = FootTrigger.ControlChange, Number = ccs[i] } });
                    break;
            }
            return b;
        }
    }
}

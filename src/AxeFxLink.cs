/*
 * Drives an Axe-Fx II over MIDI. Outgoing CC, Program Change and SysEx go straight to the output
 * device. Requests that need an answer go through the SysEx helper, which also delivers
 * unsolicited messages, incoming CCs and Program Changes to the handlers wired in the constructor.
 * The live-state fields are updated from replies, mostly by RefreshNow, which one shared timer
 * fires a short delay after a successful command through ScheduleRefresh. Events reach listeners
 * through Post on the captured synchronization context, and they are dropped while none is set.
 * Connect has to succeed first, because UseSysEx, RefreshNow and the preset read-backs all check
 * IsConnected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace MidiControl;

/// <summary>
/// Two-way conversation with the Axe-Fx II: it reads the unit's state (what is
/// loaded, which blocks are on, scene, CPU...) and controls it (switch a block,
/// change scene, load a preset, set tempo...) over MIDI SysEx, CC and Program Change.
///
/// Requests that wait for an answer can run on background threads; results
/// come back through events that are raised on the UI thread.
/// </summary>
public class AxeFxLink : IDisposable
{
    /// <summary>
    /// SendCC, SendPC and SendSysEx return an error string instead of sending when this is null or
    /// its handle is zero; SetOutput replaces it.
    /// </summary>
    MidiOutDevice output;                       // not disposed here
    /// <summary>
    /// Target of Post: captured in the constructor only when that thread has a WinForms context,
    /// otherwise null until AttachUi supplies one.
    /// </summary>
    SynchronizationContext ui;

    public readonly AxeFxSysEx SysEx = new AxeFxSysEx();
    public readonly CcMap Map = new CcMap();

    /// <summary>
    /// Ch0 clamps this to a 0-based channel for the status bytes, so a value outside 1..16 sends on
    /// channel 1 or 16 rather than failing; TestMidiChannel rewrites it.
    /// </summary>
    public int MidiChannel = 1;                 // 1..16
    /// <summary>
    /// Subtracted in SelectPreset and added back in OnProgramChange so app and unit numbering stay
    /// in step; e.g. offset 1 sends app preset 5 as unit preset 4.
    /// </summary>
    public int UnitPcOffset = 0;                // the unit's "MIDI PC OFFSET" menu setting
    public int PresetCount = AxeFxData.PresetsXL;
    /// <summary>
    /// Read only through UseSysEx, which also requires IsConnected.
    /// </summary>
    public bool PreferSysEx = true;             // false = use CC map (scenes/blocks work even if connection failed)
    /// <summary>
    /// Default wait for Ask, GetParameter and GetFirmware; Connect waits a fixed 1200 ms and
    /// DetectModel 800 ms instead.
    /// </summary>
    public int RequestTimeoutMs = 600;
    /// <summary>
    /// Learned at runtime: IsPresetLoaded and GetPresetNumber overwrite it when the two decodings
    /// differ and only one matches the expected preset.
    /// </summary>
    public bool PresetMsbFirst = true;          // how preset numbers are spelled in the SysEx
    public string FirmwareText { get; private set; } = "";

    // ---- live state, refreshed from the unit ----
    public int CurrentPreset = -1;
    public string CurrentPresetName = "";
    public int CurrentScene = 0;                // 1..8
    public bool Edited = false;
    public bool TunerOn = false;
    /// <summary>
    /// Replaced as a whole list by RefreshNow, while SetBypass and SetXY edit entries of the
    /// current list in place before the refresh arrives.
    /// </summary>
    public List<AxeFxBlockState> Blocks = new();
    /// <summary>
    /// Stays -1 until a PollStatus reply arrives.
    /// </summary>
    public int CpuPercent = -1;
    /// <summary>
    /// Raw first and second data bytes of the last looper status message seen in OnMessage.
    /// </summary>
    public int LooperBits = 0;
    public int LooperPosition = 0;

    // remembers the last preset we asked for, so the preset number the unit
    // reports can be cross-checked against it (byte order)
    int lastSelectedPreset = -1;
    /// <summary>
    /// Last Bank Select (CC 0) value received; OnProgramChange multiplies it by 128, and it starts
    /// at 0 so a lone Program Change maps into bank 0.
    /// </summary>
    int incomingBank = 0;
    /// <summary>
    /// Number of RunBackground threads still running, changed only with Interlocked so Busy reads
    /// correctly across threads.
    /// </summary>
    int busyCount = 0;
    /// <summary>
    /// Read and written only by the two SysEx retry loops, so the order that last worked is tried
    /// first.
    /// </summary>
    int presetSysExOrder = 0;                   // 0 unknown, 1 = MSB first, 2 = LSB first

    public bool IsOutputOpen => output != null && output.handle != IntPtr.Zero;
    public bool IsInputOpen => SysEx.IsInputOpen;
    /// <summary>
    /// Set only by a firmware reply in Connect; cleared at the start of Connect, on a null output,
    /// on opening or closing input, and by Disconnect.
    /// </summary>
    public bool IsConnected { get; private set; }
    public string OutputName => output != null ? output.deviceName : "";

    // how the unit reports its MIDI channel: -1 unknown, 0 = counts 0-15,
    // 1 = counts 1-16 (see ReadUnitChannel)
    public int UnitChannelBase = -1;

    public event Action StateChanged;
    public event Action<string> Status;
    public event Action<int, int, int> TunerData;            // note, string, cents
    public event Action TempoBeat;
    public event Action<int, int> LooperStatus;              // flag bits, position
    public event Action FrontPanelChanged;
    /// <summary>
    /// Raised by RefreshNow only when number, name and blocks were all read in the same pass.
    /// </summary>
    public event Action<int, string, List<AxeFxBlockState>> PresetRead;
    public event Action<string> MidiLog;                     // one line per MIDI message sent/received

    public AxeFxLink()
    {
        // The cast gives null unless the constructor runs on a thread with a WinForms context, and
        // then Post drops every event until AttachUi is called.
        ui = SynchronizationContext.Current as System.Windows.Forms.WindowsFormsSynchronizationContext;
        // These handlers update fields directly and reach listeners only through Post.
        SysEx.MessageReceived += OnMessage;
        SysEx.ControlChangeReceived += OnControlChange;
        SysEx.ProgramChangeReceived += OnProgramChange;
    }

    public void AttachUi(SynchronizationContext context)
    {
        // A null context keeps the previous one rather than turning events off.
        if (context != null) ui = context;
    }

    void Post(Action a)
    {
        // Copied to a local so a concurrent AttachUi can't change the context between the null
        // check and the Post.
        var ctx = ui;
        if (ctx == null) { Debug.WriteLine("AxeFxLink: no UI context attached - event dropped."); return; }
        ctx.Post(_ =>
        {
            // A subscriber exception is caught and written to debug output so it doesn't escape
            // into the context's message loop.
            try { a(); }
            catch (Exception ex) { Debug.WriteLine("AxeFxLink UI callback failed: " + ex); }
        }, null);
    }

    void Say(string s) => Post(() => Status?.Invoke(s));
    void Log(string s) => Post(() => MidiLog?.Invoke(s));

    // ---- connection ----
    public void SetOutput(MidiOutDevice device)
    {
        // A new non-null device leaves IsConnected as it was; only null clears it.
        output = device;
        if (device == null) IsConnected = false;
    }

    public string OpenInput(string name)
    {
        // Opening input drops the handshake, so Connect must run again before SysEx control and
        // refreshes resume.
        IsConnected = false;
        return SysEx.OpenInput(name);
    }

    public void CloseInput()
    {
        IsConnected = false;
        SysEx.CloseInput();
    }

    /// <summary>
    /// Zero when no device is set; Ask passes it to the request as is.
    /// </summary>
    nint OutHandle => output != null ? output.handle : IntPtr.Zero;

    // ============================================================ background work

    public bool Busy => busyCount > 0;

    /// <summary>
    /// Each call starts a new background thread. An exception becomes a Status message, and done is
    /// posted only after busyCount has been decremented.
    /// </summary>
    public void RunBackground(Action work, Action done = null)
    {
        Interlocked.Increment(ref busyCount);
        var t = new Thread(() =>
        {
            try { work(); }
            catch (Exception ex) { Say("Error: " + ex.Message); }
            finally
            {
                Interlocked.Decrement(ref busyCount);
                if (done != null) Post(done);
            }
        })
        { IsBackground = true };
        t.Start();
    }

    // ---- sending ----
    int Ch0 => Math.Max(0, Math.Min(15, MidiChannel - 1));

    public string SendCC(int cc, int value)
    {
        if (!IsOutputOpen) return "No MIDI Out device is open.";
        if (cc < 0 || cc > 127) return $"CC# {cc} is out of range.";
        // Short-message packing with status in the low byte, CC number next and value third; e.g.
        // channel 1, CC 34, value 127 gives 0x007F22B0. The value is masked to 7 bits, so 128 is
        // sent as 0.
        var message = (uint)((value & 0x7F) << 16 | (cc & 0x7F) << 8 | (0xB0 + Ch0));
        var result = output.SendCCMsg(message);
        Log($"OUT  CC {cc} = {value}  (ch {MidiChannel})" + (result != MidiDeviceAbstract.MMResult.NOERROR ? $"   (error {result})" : ""));
        return result == MidiDeviceAbstract.MMResult.NOERROR ? null : $"MIDI Out error sending CC {cc}: {result}";
    }

    public string SendPC(int program)
    {
        if (!IsOutputOpen) return "No MIDI Out device is open.";
        // Program is masked to 7 bits, so larger numbers must already be split into bank and
        // program as SelectPreset does; e.g. program 5 on channel 2 gives 0x05C1.
        var message = (uint)((program & 0x7F) << 8 | (0xC0 + Ch0));
        var result = output.SendCCMsg(message);
        Log($"OUT  PC {program}  (ch {MidiChannel})" + (result != MidiDeviceAbstract.MMResult.NOERROR ? $"   (error {result})" : ""));
        return result == MidiDeviceAbstract.MMResult.NOERROR ? null : $"MIDI Out error sending Program Change {program}: {result}";
    }

    public string SendFunction(string key, int value)
    {
        // A negative result means no CC is assigned; the message then uses the function's display
        // name when AxeFxData knows the key.
        int cc = Map.Get(key);
        if (cc < 0)
        {
            var f = AxeFxData.Function(key);
            return $"{f?.Name ?? key} has no CC# assigned (CC Map window).";
        }
        return SendCC(cc, value);
    }

    public string SendSysEx(byte[] message)
    {
        if (!IsOutputOpen) return "No MIDI Out device is open.";
        // Null on success, otherwise the error text, which is also appended to the log line.
        var e = AxeFxSysEx.SendLong(OutHandle, message);
        Log("OUT  " + AxeFxSysEx.ToHex(message) + (e != null ? $"   ({e})" : ""));
        return e;
    }

    /// <summary>
    /// Reply matching is left to the helper's default; the overload below takes a predicate for
    /// replies that must be picked out by content.
    /// </summary>
    AxeFxMessage Ask(byte[] message, out string error)
    {
        Log("OUT  " + AxeFxSysEx.ToHex(message));
        return SysEx.Request(OutHandle, message, RequestTimeoutMs, out error);
    }

    AxeFxMessage Ask(byte[] message, Func<AxeFxMessage, bool> match, int timeout, out string error)
    {
        Log("OUT  " + AxeFxSysEx.ToHex(message));
        return SysEx.Request(OutHandle, message, match, timeout, out error);
    }

    /// <summary>
    /// When false, scene, bypass and X/Y commands fall back to mapped CCs, which is why they still
    /// work without a handshake.
    /// </summary>
    bool UseSysEx => PreferSysEx && IsConnected;

    // "Get Model and Firmware version": returns the model byte as well
    public string Connect()
    {
        // Cleared first so a failed attempt leaves the link disconnected even if it was connected
        // before.
        IsConnected = false;
        if (!IsOutputOpen) return "Select the Axe-Fx II MIDI Out device first.";
        if (!IsInputOpen) return "Select the Axe-Fx II MIDI In device first (needed for two-way control).";

        var f = Ask(SysEx.Build(AxeFxSysEx.FnFirmwareVersion),
                    m => m.Function == AxeFxSysEx.FnFirmwareVersion, 1200, out var err);
        if (f == null) return err + " Check the MIDI devices and the Model setting (Detect).";

        // Major and minor from the first two data bytes, with the minor zero-padded; e.g. bytes 10
        // and 3 give "10.03".
        FirmwareText = f.Data.Length >= 2 ? $"{f.Data[0]}.{f.Data[1]:00}" : "?";
        IsConnected = true;
        // Sent without waiting for an answer; looper status messages are handled in OnMessage.
        SendSysEx(SysEx.Build(AxeFxSysEx.FnLooperStatus, 1));
        Say($"Connected to {AxeFxSysEx.ModelName(SysEx.Model)} - firmware {FirmwareText}.");
        return null;
    }

    // try the model bytes 07h, 06h and 03h - returns the one that answered
    public byte DetectModel()
    {
        var before = SysEx.Model;
        // Tried in this order, each with an 800 ms wait; the first reply wins, and SysEx.Model
        // stays set to the byte that got it.
        foreach (var m in new byte[] { AxeFxSysEx.ModelAxeFxIIXLPlus, AxeFxSysEx.ModelAxeFxIIXL, AxeFxSysEx.ModelAxeFxII })
        {
            SysEx.Model = m;
            var r = Ask(SysEx.Build(AxeFxSysEx.FnFirmwareVersion),
                        x => x.Function == AxeFxSysEx.FnFirmwareVersion, 800, out _);
            // The model byte in the reply is preferred over the one tried, unless the reply's is
            // zero.
            if (r != null) return r.Model != 0 ? r.Model : m;
        }
        // Nothing answered, so the previous model is restored and 0 is returned.
        SysEx.Model = before;
        return 0;
    }

    public void Disconnect()
    {
        if (IsConnected && IsOutputOpen)
        {
            // Sent only while connected and while the output is open.
            SendSysEx(SysEx.Build(AxeFxSysEx.FnDisconnect));
            Thread.Sleep(30);
        }
        IsConnected = false;
    }

    // ---- preset (classic and SysEx paths live side by side) ----
    public string SelectPreset(int preset)
    {
        // Range check in app numbering, before the offset is applied.
        if (preset < 0 || preset >= PresetCount) return $"Preset {preset} is out of range (0-{PresetCount - 1}).";
        int unitPreset = preset - UnitPcOffset;
        if (unitPreset < 0) return $"Preset {preset} can't be reached with MIDI PC OFFSET {UnitPcOffset}.";

        // Bank Select goes before the Program Change, as MIDI requires. Both values come from
        // AxeFxData's split of the offset-adjusted number.
        var e = SendCC(0, AxeFxData.BankOf(unitPreset));
        if (e != null) return e;
        e = SendPC(AxeFxData.ProgramOf(unitPreset));
        if (e != null) return e;

        // Recorded so GetPresetNumber can learn the byte order from it. CurrentPreset is set
        // before any reply, and the scheduled refresh corrects it.
        lastSelectedPreset = preset;
        CurrentPreset = preset;
        ScheduleRefresh(250);
        return null;
    }

    public bool IsPresetLoaded(int n, out int reported, out string error)
    {
        reported = -1;
        var r = Ask(SysEx.Build(AxeFxSysEx.FnPresetNumber), out error);
        if (r == null || r.Function != AxeFxSysEx.FnPresetNumber || r.Data.Length < 2) return false;
        // Both byte orders are decoded because the order isn't known up front; e.g. bytes 1 and 2
        // read 1*128+2=130 MSB-first or 1+2*128=257 LSB-first.
        int msb = ((r.Data[0] & 0x7F) << 7) | (r.Data[1] & 0x7F);
        int lsb = (r.Data[0] & 0x7F) | ((r.Data[1] & 0x7F) << 7);
        reported = PresetMsbFirst ? msb : lsb;
        // A match in either order counts. When the decodings differ, the matching order is stored
        // in PresetMsbFirst; when they agree (equal bytes), the flag is left alone.
        if (msb == n || lsb == n) { if (msb != lsb) PresetMsbFirst = (msb == n); reported = n; return true; }
        // On no match, reported keeps the decoding in the preferred order for the help message.
        return false;
    }

    byte[] BuildSetPreset(int n, bool msbFirst)
    {
        // Each byte carries 7 bits; e.g. n = 300 gives msb 2 and lsb 44.
        byte msb = (byte)((n >> 7) & 0x7F), lsb = (byte)(n & 0x7F);
        return SysEx.Build(AxeFxSysEx.FnSetPresetNumber, new[] { msbFirst ? msb : lsb, msbFirst ? lsb : msb });
    }

    // sends the Program Change and, when the unit doesn't answer to it, SysEx:
    // true once the preset is confirmed loaded
    public bool SelectPresetVerified(int n, int waitMs, out string error)
    {
        // A range or send error returns before any waiting.
        error = SelectPreset(n);
        if (error != null) return false;
        Thread.Sleep(waitMs);
        // Without a handshake nothing can be read back, so the Program Change is taken as having
        // worked.
        if (!IsConnected) return true;
        if (IsPresetLoaded(n, out int reported, out string askError)) return true;
        // the unit ignored the Program Change: try SysEx, starting with the byte order
        // that worked before
        foreach (var msbFirst in presetSysExOrder == 2 ? new[] { false, true } : new[] { true, false })
        {
            // After order 2 (LSB first) has worked, false is tried first; otherwise true is. Each
            // attempt waits waitMs before reading back.
            SendSysEx(BuildSetPreset(n, msbFirst));
            Thread.Sleep(waitMs);
            if (IsPresetLoaded(n, out reported, out askError))
            {
                // Stored so the next retry, here or in VerifyPresetChange, tries this order first.
                presetSysExOrder = msbFirst ? 1 : 2;
                CurrentPreset = n;
                return true;
            }
        }
        // reported comes from the last failed read-back.
        error = PresetChangeHelp(n, reported);
        return false;
    }

    // the unit's MIDI CHANNEL reported in 1-based form, -1 if unknown
    public int ReadUnitChannel(out int raw)
    {
        // raw is the unconverted reply byte, or -1 when nothing readable came back.
        var r = GetUnitMidiChannel(out var e);
        raw = r;
        if (r < 0) return -1;
        // UnitChannelBase comes from TestMidiChannel; e.g. raw 3 means channel 4 with base 0 and
        // channel 3 with base 1.
        if (UnitChannelBase == 0 && r <= 15) return r + 1;
        if (UnitChannelBase == 1 && r >= 1 && r <= 16) return r;
        return -1;                 // unknown base, or a value that doesn't identify a channel
    }

    // tries the Workbench's channel first, then every other one, each with a Program
    // Change of a different preset than the current one - returns the channel that
    // moved the Axe-Fx II, 0 if none did
    public int TestMidiChannel(Action<string> progress, out string report)
    {
        report = null;
        if (!IsConnected) { report = "Connect first - the test needs MIDI In and Out."; return 0; }

        // the other preset just needs to differ from the current one
        int start = GetPresetNumber(out var startErr);
        if (start < 0) { report = "The unit didn't report its preset number: " + startErr; return 0; }
        // Next preset up, or one down from the last preset; e.g. start 0 gives 1.
        int other = start + 1 < PresetCount ? start + 1 : start - 1;

        int working = 0, originalChannel = MidiChannel;
        // Blocks the refreshes that SelectPreset schedules so none reads the unit mid-test; the
        // finally clears it.
        SuppressAutoRefresh = true;
        try
        {
        // The current channel goes first, so a correct setup is confirmed with a single preset
        // change.
        var order = new List<int> { originalChannel };
        for (int ch = 1; ch <= 16; ch++) if (ch != originalChannel) order.Add(ch);
        foreach (int ch in order)
        {
            progress?.Invoke($"Testing MIDI channel {ch}...");
            MidiChannel = ch;
            var e = SelectPreset(other);
            // A send error stops the loop, and the non-null report later makes the method return
            // 0.
            if (e != null) { report = e; break; }
            Thread.Sleep(450);
            // The first channel whose change reads back as loaded ends the search.
            if (IsPresetLoaded(other, out _, out _)) { working = ch; break; }
        }
        // Keeps the channel that worked, otherwise restores the original.
        MidiChannel = working > 0 ? working : originalChannel;
        if (working > 0)
        {
            int raw = GetUnitMidiChannel(out _);
            // Compares the unit's own channel report with the known working channel; e.g. working
            // 5 and raw 4 gives base 0. If neither matches, the base stays unchanged.
            if (raw == working - 1) UnitChannelBase = 0;
            else if (raw == working) UnitChannelBase = 1;
        }
        // Puts the starting preset back, with SysEx retries if the Program Change isn't followed.
        SelectPresetVerified(start, 450, out _);
        }
        finally { SuppressAutoRefresh = false; }
        // Runs after SuppressAutoRefresh is cleared, so the app catches up with the restored
        // preset.
        ScheduleRefresh(200);
        if (report != null) return 0;

        if (working == originalChannel) report = $"OK - the Axe-Fx II follows Program Change on MIDI channel {working} (the Workbench's channel). Preset {start} was loaded again.";
        else if (working > 0) report = $"The Axe-Fx II follows MIDI channel {working}, not {originalChannel} - the Workbench's Channel box is now {working}. Preset {start} was loaded again.";
        else report = "The Axe-Fx II didn't follow a Program Change on any MIDI channel. On the unit check I/O > MIDI: PROG CHANGE = ON, MAPPING MODE = NONE, MIDI PC OFFSET = "
                    + UnitPcOffset + " (or set the same offset under Options). SysEx still works, so the Workbench will load presets by SysEx instead.";
        return working;
    }

    public string PresetChangeHelp(int n, int reported) =>
        $"The Axe-Fx II didn't change to preset {n}" + (reported >= 0 ? $" (it is still on preset {reported})" : "")
        + ". On the unit check I/O > MIDI: MIDI CHANNEL = " + MidiChannel + " (the Workbench's Channel box) or OMNI, PROG CHANGE = ON, MAPPING MODE = NONE, MIDI PC OFFSET = " + UnitPcOffset + " (or set the same offset under Options).";

    // checks the unit really got to preset n after a Program Change and retries
    // over SysEx when it didn't
    public void VerifyPresetChange(int n)
    {
        // Same retry scheme as SelectPresetVerified, but on a background thread with fixed 350 ms
        // waits. It reports through Status instead of a return value and is skipped while
        // PresetScanner.Running is set.
        if (!IsConnected || PresetScanner.Running) return;
        RunBackground(() =>
        {
            Thread.Sleep(350);
            if (IsPresetLoaded(n, out int reported, out var e)) return;
            foreach (var msbFirst in presetSysExOrder == 2 ? new[] { false, true } : new[] { true, false })
            {
                SendSysEx(BuildSetPreset(n, msbFirst));
                Thread.Sleep(350);
                if (IsPresetLoaded(n, out reported, out e)) { presetSysExOrder = msbFirst ? 1 : 2; CurrentPreset = n;
                    Say($"Preset {n} loaded by SysEx - the unit ignored the Program Change (check I/O > MIDI > MIDI CHANNEL / PROG CHANGE).");
                    ScheduleRefresh(100); return; }
            }
            Say(PresetChangeHelp(n, reported));
            ScheduleRefresh(100);
        });
    }

    // ---- scenes ----
    public string SelectScene(int scene)
    {
        // Scenes are 1-based here and 0-based on the wire; e.g. scene 3 is sent as 2 over SysEx
        // and as the CC value.
        if (scene < 1 || scene > 8) return "Scene must be 1-8.";
        var e = UseSysEx
            ? SendSysEx(SysEx.BuildScene(scene - 1))
            : SendFunction("sceneSelect", scene - 1);
        // Local state changes only when the send succeeded; the refresh then confirms it.
        if (e == null) { CurrentScene = scene; ScheduleRefresh(200); }
        return e;
    }

    // ---- blocks ----
    public string SetBypass(int blockId, bool bypassed)
    {
        // The two paths use opposite polarity: SysEx sends 1 for bypassed, while the CC sends 0
        // for bypassed and 127 for engaged.
        string e = UseSysEx
            ? SendSysEx(SysEx.BuildParameter(blockId, AxeFxSysEx.BypassParameterId, bypassed ? 1 : 0, set: true))
            : SendFunction("byp." + blockId, bypassed ? 0 : 127);
        if (e == null)
        {
            // Updates the cached block at once so the UI can show it before the refresh replaces
            // Blocks.
            var b = Blocks.FirstOrDefault(x => x.Id == blockId);
            if (b != null) b.Engaged = !bypassed;
            ScheduleRefresh(250);
        }
        return e;
    }

    public string SetXY(int blockId, bool y)
    {
        // The CC path sends 0 for Y and 127 for X, while SysEx takes the Y flag directly; IsX
        // becomes the opposite of y.
        string e = UseSysEx
            ? SendSysEx(SysEx.BuildXY(blockId, y, true))
            : SendFunction("xy." + blockId, y ? 0 : 127);
        if (e == null)
        {
            var b = Blocks.FirstOrDefault(x => x.Id == blockId);
            if (b != null) b.IsX = !y;
            ScheduleRefresh(400);
        }
        return e;
    }

    // ---- global ----
    public string SetTempo(int bpm)
    {
        // Clamped before sending, e.g. 300 becomes 250 and 10 becomes 30; unlike scenes and blocks
        // there is no CC fallback.
        bpm = Math.Max(30, Math.Min(250, bpm));
        if (!IsOutputOpen) return "No MIDI Out device is open.";
        return SendSysEx(SysEx.BuildParameter(AxeFxSysEx.ControllersBlockId, AxeFxSysEx.TempoParameterId, bpm, true));
    }

    public string TapTempo() => SendFunction("tempo", 127);

    public string SetTuner(bool on)
    {
        // The tuner is CC-only here; TunerOn changes only when the CC was sent.
        var e = SendFunction("tuner", on ? 127 : 0);
        if (e == null) TunerOn = on;
        return e;
    }

    // ---- preset meta ----
    public string SetPresetName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Type a name first.";
        if (name.Length > 23) name = name.Substring(0, 23);   // the unit keeps 23 characters
        var e = SendSysEx(SysEx.BuildPresetName(name));
        if (e == null) ScheduleRefresh(300);
        return e;
    }

    /// <summary>
    /// No range checks; errors can come only from SendSysEx.
    /// </summary>
    public string SetParameter(int blockId, int parameterId, int value)
        => SendSysEx(SysEx.BuildParameter(blockId, parameterId, value, set: true));

    // ============================================================ refresh

    public int GetPresetNumber(out string error)
    {
        var r = Ask(SysEx.Build(AxeFxSysEx.FnPresetNumber), out error);
        if (r == null || r.Function != AxeFxSysEx.FnPresetNumber || r.Data.Length < 2) return -1;

        int msb = ((r.Data[0] & 0x7F) << 7) | (r.Data[1] & 0x7F);
        int lsb = (r.Data[0] & 0x7F) | ((r.Data[1] & 0x7F) << 7);

        // figure out the unit's byte order by cross-checking with the preset we asked for
        if (lastSelectedPreset >= 0 && msb != lsb)
        {
            // The order that decodes to the preset last asked for wins; e.g. last 130 with bytes 1
            // and 2 gives msb 130 and lsb 257, so MSB first is kept. If both or neither match, the
            // flag stays.
            if (lsb == lastSelectedPreset && msb != lastSelectedPreset) PresetMsbFirst = false;
            else if (msb == lastSelectedPreset && lsb != lastSelectedPreset) PresetMsbFirst = true;
        }
        int n = PresetMsbFirst ? msb : lsb;
        // Outside the preset range in the preferred order, the other order is used without
        // changing PresetMsbFirst.
        if (n >= PresetCount) n = PresetMsbFirst ? lsb : msb;   // sanity
        return n;
    }

    public string GetPresetName(out string error)
    {
        var r = Ask(SysEx.Build(AxeFxSysEx.FnPresetName), out error);
        if (r == null || r.Function != AxeFxSysEx.FnPresetName) return null;
        return r.StringAt(0);
    }

    public int GetScene(out string error)
    {
        var r = Ask(SysEx.BuildScene(0x7F), out error);
        // Replies outside 0..7 give 0, which RefreshNow treats as "keep the current scene".
        if (r == null || r.Function != AxeFxSysEx.FnScene || r.Data.Length < 1) return 0;
        int scene = r.Data[0];
        return scene >= 0 && scene <= 7 ? scene + 1 : 0;
    }

    public List<AxeFxBlockState> GetBlocks(out string error)
    {
        var r = Ask(SysEx.Build(AxeFxSysEx.FnPresetBlocksData), out error);
        if (r == null || r.Function != AxeFxSysEx.FnPresetBlocksData) return null;
        return ParseBlocks(r.Data);
    }

    // 5 bytes of 7 bits per block: bit 0 engaged, bit 1 X, bits 8-15 bypass CC,
    // bits 16-23 X/Y CC, bits 24-31 block ID
    public static List<AxeFxBlockState> ParseBlocks(byte[] d)
    {
        var list = new List<AxeFxBlockState>();
        for (int p = 0; p + 5 <= d.Length; p += 5)
        {
            // Five 7-bit bytes are packed little-endian into one uint, with the fifth byte's upper
            // bits shifted out. Trailing bytes short of a full group are ignored.
            uint status = (uint)((d[p] & 0x7F)
                               | ((d[p + 1] & 0x7F) << 7)
                               | ((d[p + 2] & 0x7F) << 14)
                               | ((d[p + 3] & 0x7F) << 21)
                               | ((d[p + 4] & 0x7F) << 28));
            int id = (int)(status >> 24) & 0xFF;
            // Together with the next check, only IDs 100-199 are kept; e.g. status 0x6A000001
            // gives ID 106, engaged, in Y.
            if (id < 100 || id > 235) continue;
            if (id >= 200) continue;
            list.Add(new AxeFxBlockState
            {
                Id = id,
                Engaged = (status & 1) != 0,
                IsX = (status & 2) != 0,
                BypassCC = (int)(status >> 8) & 0xFF,
                XyCC = (int)(status >> 16) & 0xFF,
            });
        }
        return list;
    }

    // reads a block parameter's value and its label
    public int GetParameter(int blockId, int parameterId, out string label, out string error)
    {
        label = null;
        // the reply is matched on the block and parameter IDs
        var req = SysEx.BuildParameter(blockId, parameterId, 0, false);
        // Other parameter replies can arrive in between, so the predicate requires the block and
        // parameter IDs decoded from the first four data bytes to match.
        var r = Ask(req, m => m.Function == AxeFxSysEx.FnBlockParameter
                           && m.Data.Length >= 7
                           && AxeFxSysEx.Dec14(m.Data[0], m.Data[1]) == blockId
                           && AxeFxSysEx.Dec14(m.Data[2], m.Data[3]) == parameterId,
                    RequestTimeoutMs, out error);
        if (r == null) return -1;
        // Value from data bytes 4-6; the label text starts at byte 12 when present, otherwise it
        // is empty.
        int value = AxeFxSysEx.Dec16(r.Data[4], r.Data[5], r.Data[6]);
        label = r.Data.Length > 12 ? r.StringAt(12) : "";
        return value;
    }

    public int GetCpu(out string error)
    {
        var r = Ask(SysEx.Build(AxeFxSysEx.FnCpuUsage), out error);
        if (r == null || r.Function != AxeFxSysEx.FnCpuUsage || r.Data.Length < 1) return -1;
        return r.Data[0];
    }

    public int GetEdited(out string error)
    {
        var r = Ask(SysEx.Build(AxeFxSysEx.FnEditedStatus), out error);
        if (r == null || r.Function != AxeFxSysEx.FnEditedStatus || r.Data.Length < 1) return -1;
        // Raw byte; RefreshNow and PollStatus treat exactly 1 as edited.
        return r.Data[0];
    }

    public int GetUnitMidiChannel(out string error)
    {
        var r = Ask(SysEx.Build(AxeFxSysEx.FnMidiChannel), out error);
        if (r == null || r.Function != AxeFxSysEx.FnMidiChannel || r.Data.Length < 1) return -1;
        // Raw byte, converted to a channel number by ReadUnitChannel.
        return r.Data[0];
    }

    public string GetFirmware(out string error)
    {
        var r = Ask(SysEx.Build(AxeFxSysEx.FnFirmwareVersion), m => m.Function == AxeFxSysEx.FnFirmwareVersion, RequestTimeoutMs, out error);
        // Unlike Connect, this doesn't touch FirmwareText or IsConnected.
        if (r == null || r.Data.Length < 2) return null;
        return $"{r.Data[0]}.{r.Data[1]:00}";
    }

    // any request - the reply is whatever answers first
    public AxeFxMessage SendRaw(byte[] message, int timeoutMs, out string error)
        => Ask(message, m => true, timeoutMs, out error);

    // pull fresh status a moment after the user did something
    // set while a test is changing presets - automatic refreshes are skipped meanwhile
    public volatile bool SuppressAutoRefresh;

    public void ScheduleRefresh(int delayMs)
    {
        if (SuppressAutoRefresh) return;
        // Without a handshake there is nothing to read, so listeners only redraw from local state.
        if (!IsConnected) { Post(() => StateChanged?.Invoke()); return; }
        // Lazy creation raced with CompareExchange: a thread that loses disposes its own timer and
        // uses the winner's.
        if (refreshTimer == null) { var timer = new Timer(_ => RefreshNow()); if (Interlocked.CompareExchange(ref refreshTimer, timer, null) != null) timer.Dispose(); }
        // Change restarts the single shot, so a burst of commands collapses into one refresh
        // delayMs after the last.
        refreshTimer.Change(delayMs, Timeout.Infinite);
    }

    /// <summary>
    /// Created on the first ScheduleRefresh and disposed in Dispose; its callback runs RefreshNow
    /// on a thread-pool thread.
    /// </summary>
    Timer refreshTimer;
    /// <summary>
    /// 1 while a RefreshNow is in progress; PollStatus skips while it is set.
    /// </summary>
    int refreshing = 0;

    public void RefreshNow()
    {
        if (!IsConnected) return;
        // If a refresh is already running, this one is pushed back 300 ms instead of overlapping
        // it.
        if (Interlocked.Exchange(ref refreshing, 1) == 1) { ScheduleRefresh(300); return; }
        try
        {
            // The requests go one after another, each waiting for its reply; a failed read keeps
            // the previous value.
            int n = GetPresetNumber(out _);
            if (n >= 0) CurrentPreset = n;
            var name = GetPresetName(out _);
            if (name != null) CurrentPresetName = name;
            int scene = GetScene(out _);
            if (scene > 0) CurrentScene = scene;
            var blocks = GetBlocks(out _);
            if (blocks != null) Blocks = blocks;
            int edited = GetEdited(out _);
            if (edited >= 0) Edited = edited == 1;

            if (n >= 0 && name != null && blocks != null)
            {
                // The locals are passed rather than the fields, so the handler sees this pass's
                // values.
                Post(() => PresetRead?.Invoke(n, name, blocks));
            }

            Post(() => StateChanged?.Invoke());
        }
        finally { Interlocked.Exchange(ref refreshing, 0); }
    }

    // a quick poll of the cheap things (CPU + edited flag) - safe to call on a timer
    public void PollStatus()
    {
        // Skipped while other background work or a full refresh is running, so the poll doesn't
        // run alongside them.
        if (!IsConnected || Busy || refreshing == 1) return;
        RunBackground(() =>
        {
            int cpu = GetCpu(out _);
            if (cpu >= 0) CpuPercent = cpu;
            int edited = GetEdited(out _);
            if (edited >= 0) Edited = edited == 1;
        }, () => StateChanged?.Invoke());
    }

    // ---- unsolicited messages from the unit (tuner, tempo, looper, panel) ----
    void OnMessage(AxeFxMessage m)
    {
        switch (m.Function)
        {
            case AxeFxSysEx.FnTunerInfo:
                if (m.Data.Length >= 3)
                {
                    // Raw bytes are passed straight through, with no scaling.
                    int note = m.Data[0], str = m.Data[1], cents = m.Data[2];
                    Post(() => TunerData?.Invoke(note, str, cents));
                }
                break;
            case AxeFxSysEx.FnTempoBeat:
                Post(() => TempoBeat?.Invoke());
                break;
            case AxeFxSysEx.FnLooperStatus:
                if (m.Data.Length >= 2)
                {
                    // The fields are written on the delivering thread; the copies go to the event,
                    // so a later message can't change what a handler receives.
                    LooperBits = m.Data[0]; LooperPosition = m.Data[1];
                    int bits = LooperBits, pos = LooperPosition;
                    Post(() => LooperStatus?.Invoke(bits, pos));
                }
                break;
            case AxeFxSysEx.FnFrontPanelChange:
                // Front-panel edits change state the app doesn't track, so a refresh follows 150
                // ms later.
                Log("IN   " + m);
                Post(() => FrontPanelChanged?.Invoke());
                ScheduleRefresh(150);
                break;
            default:
                // Other functions are only logged.
                Log("IN   " + m);
                break;
        }
    }

    void OnControlChange(int channel, int cc, int value)
    {
        // Bank Select is only remembered; it takes effect with the next Program Change.
        if (cc == 0) incomingBank = value;
        Log($"IN   CC {cc} = {value}  (ch {channel + 1})");
    }

    void OnProgramChange(int channel, int program)
    {
        Log($"IN   PC {program}  (ch {channel + 1})");
        // a change made on the front panel or another controller comes back as a
        // Bank Select + Program Change pair: keep the app showing the right preset.
        int n = incomingBank * 128 + program + UnitPcOffset;
        // e.g. bank 1, program 10, offset 0 gives preset 138; numbers outside the preset range are
        // ignored.
        if (n >= 0 && n < PresetCount)
        {
            CurrentPreset = n;
            if (IsConnected) ScheduleRefresh(200);
            else Post(() => StateChanged?.Invoke());
        }
    }

    public void Dispose()
    {
        // Disconnect errors are swallowed, so the timer and SysEx input are still released.
        try { Disconnect(); } catch { }
        refreshTimer?.Dispose();
        SysEx.Dispose();
    }
}

/// <summary>
/// Block metadata as returned by AxeFxData.Block; ToString returns Name so lists display it.
/// </summary>
public class AxeFxBlockInfo
{
    public int Id;
    public string Name;
    public string Code;
    public bool CanBypass;
    public bool XY;
    public int BypassCC;
    public int XyCC;
    public override string ToString() => Name;
}

/// <summary>
/// One block's live status as decoded by ParseBlocks; Info is looked up on every read, and Name
/// falls back to "Block " plus the ID.
/// </summary>
public class AxeFxBlockState
{
    public int Id;
    public bool Engaged;
    public bool IsX;
    public int BypassCC;
    public int XyCC;

    public AxeFxBlockInfo Info => AxeFxData.Block(Id);
    public string Name => Info?.Name ?? ("Block " + Id);
}

public enum CcKind { Momentary, Toggle, Continuous, Select, Trigger }

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Melanchall.DryWetMidi.Core;
using Melanchall.DryWetMidi.Multimedia;

namespace MidiControl
{
    /// <summary>
    /// Fractal Audio Systems SysEx protocol for the Axe-Fx II / II XL / II XL+.
    /// Frame: F0 00 01 74 &lt;model&gt; &lt;function&gt; [data...] &lt;checksum&gt; F7
    /// (checksum = XOR of every byte from F0 up to the checksum byte, masked to 7 bits).
    /// Values use 7-bit "nibble" encoding: 14-bit values are sent LSB-first
    /// (low byte first), 16-bit values LSB-first with the top two bits in the
    /// third byte. Single 7-bit values and 7-bit ASCII strings go out as-is.
    /// </summary>
    public class AxeFxSysEx : IDisposable
    {
        /// <summary>
        /// Every frame is F0, these three bytes, the model, the function and the body.
        /// AxeFxMessage.Parse rejects inbound frames whose bytes 1-3 differ from this.
        /// </summary>
        public static readonly byte[] ManufacturerId = { 0x00, 0x01, 0x74 };

        public const byte ModelAxeFxII = 0x03;
        public const byte ModelAxeFxIIXL = 0x06;
        public const byte ModelAxeFxIIXLPlus = 0x07;

        // function IDs
        public const byte FnGetBlockParameters = 0x01;
        public const byte FnBlockParameter = 0x02;
        public const byte FnModifier = 0x07;
        public const byte FnFirmwareVersion = 0x08;
        public const byte FnSetPresetName = 0x09;
        public const byte FnTunerInfo = 0x0D;
        public const byte FnPresetBlocksData = 0x0E;
        public const byte FnPresetName = 0x0F;
        public const byte FnTempoBeat = 0x10;
        public const byte FnBlockXY = 0x11;
        public const byte FnCabName = 0x12;
        public const byte FnCpuUsage = 0x13;
        public const byte FnPresetNumber = 0x14;
        public const byte FnMidiChannel = 0x17;
        public const byte FnGridLayout = 0x20;
        public const byte FnFrontPanelChange = 0x21;
        public const byte FnLooperStatus = 0x23;
        public const byte FnScene = 0x29;
        public const byte FnEditedStatus = 0x2A;
        public const byte FnTypedParameter = 0x2E;
        public const byte FnBatchStart = 0x32;
        public const byte FnBatchComplete = 0x33;
        public const byte FnSetTargetBlock = 0x37;
        public const byte FnSetPresetNumber = 0x3C;
        public const byte FnDisconnect = 0x42;
        public const byte FnMultipurposeResponse = 0x64;

        // common parameter ids
        public const int BypassParameterId = 255;
        public const int ControllersBlockId = 141;
        public const int TempoParameterId = 32;

        private const int MIDIERR_STILLPLAYING = 65;

        /// <summary>
        /// Layout must match the winmm MIDIHDR exactly, because it is marshalled into unmanaged
        /// memory and handed to the driver. Marshal.SizeOf of this struct is the cbHdr passed to
        /// every winmm call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MIDIHDR
        {
            public IntPtr lpData;
            public int dwBufferLength;
            public int dwBytesRecorded;
            public IntPtr dwUser;
            public int dwFlags;
            public IntPtr lpNext;
            public IntPtr reserved;
            public int dwOffset;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public IntPtr[] dwReserved;
        }

        /// <summary>Human-readable model name from a SysEx model byte.</summary>
        public static string ModelName(byte model)
        {
            switch (model)
            {
                case ModelAxeFxII: return "Axe-Fx II";
                case ModelAxeFxIIXL: return "Axe-Fx II XL";
                case ModelAxeFxIIXLPlus: return "Axe-Fx II XL+";
                // Unknown model bytes are shown as hex, so 0x05 reads "model 0x05".
                default: return "model 0x" + model.ToString("X2");
            }
        }

        [DllImport("winmm.dll", SetLastError = false)]
        private static extern int midiOutPrepareHeader(IntPtr hMidiOut, IntPtr pHdr, int cbHdr);
        [DllImport("winmm.dll", SetLastError = false)]
        private static extern int midiOutLongMsg(IntPtr hMidiOut, IntPtr pHdr, int cbHdr);
        [DllImport("winmm.dll", SetLastError = false)]
        private static extern int midiOutUnprepareHeader(IntPtr hMidiOut, IntPtr pHdr, int cbHdr);

        /// <summary>Sends a raw MIDI stream to an already-open MIDI Out device.</summary>
        public static string SendLong(IntPtr outHandle, byte[] data)
        {
            if (outHandle == IntPtr.Zero) return "MIDI output device is not open.";
            // The lock is static, so sends from every instance and thread are serialized onto the
            // driver one at a time.
            lock (sendLock)
            {
                int hdrSize = Marshal.SizeOf(typeof(MIDIHDR));
                // The bytes are copied into unmanaged memory because the driver reads the buffer
                // after midiOutLongMsg returns, and a managed array could move or be collected.
                IntPtr dataPtr = Marshal.AllocHGlobal(data.Length);
                IntPtr hdrPtr = Marshal.AllocHGlobal(hdrSize);
                bool leak = true;   // buffers are freed in finally unless the driver still owns them
                try
                {
                    Marshal.Copy(data, 0, dataPtr, data.Length);
                    MIDIHDR hdr = new MIDIHDR();
                    hdr.lpData = dataPtr;
                    hdr.dwBufferLength = data.Length;
                    hdr.dwBytesRecorded = data.Length;
                    hdr.dwFlags = 0;
                    hdr.dwReserved = new IntPtr[8];
                    Marshal.StructureToPtr(hdr, hdrPtr, false);

                    int rc = midiOutPrepareHeader(outHandle, hdrPtr, hdrSize);
                    // Preparation failed, so the driver never took the buffers and the finally
                    // block frees them.
                    if (rc != 0) return "midiOutPrepareHeader failed (" + rc + ").";
                    rc = midiOutLongMsg(outHandle, hdrPtr, hdrSize);
                    if (rc != 0)
                    {
                        midiOutUnprepareHeader(outHandle, hdrPtr, hdrSize);
                        return "midiOutLongMsg failed (" + rc + ").";
                    }
                    // The driver may still be reading the memory; wait until Unprepare stops reporting
                    // STILL_PLAYING before releasing it. Bounded (~2 s): if the port is wedged we time out
                    // and leave this one send's buffers allocated instead of hanging the app.
                    for (int tries = 0; tries < 400; tries++)
                    {
                        rc = midiOutUnprepareHeader(outHandle, hdrPtr, hdrSize);
                        if (rc != MIDIERR_STILLPLAYING)
                            return rc == 0 ? null : "midiOutUnprepareHeader failed (" + rc + ").";
                        Thread.Sleep(5);
                    }
                    // The flag name is inverted: true means "free in finally". Setting it false
                    // keeps both blocks allocated, since the driver may still touch them after the
                    // timeout.
                    leak = false;  // still owned by the driver — never free it
                    return "Timed out sending SysEx to the MIDI output device.";
                }
                finally
                {
                    if (leak)
                    {
                        Marshal.FreeHGlobal(dataPtr);
                        Marshal.FreeHGlobal(hdrPtr);
                    }
                }
            }
        }
        private static readonly object sendLock = new object();

        /// <summary>XOR of the given bytes, masked to 7 bits.</summary>
        public static byte Checksum(IList<byte> bytes, int count)
        {
            int x = 0;
            for (int i = 0; i < count; i++)
                x = x ^ bytes[i];
            return (byte)(x & 0x7F);
        }

        /// <summary>
        /// This byte is written into every frame that Build produces. Set it to match the connected
        /// unit.
        /// </summary>
        public byte Model = ModelAxeFxIIXLPlus;

        /// <summary>
        /// The checksum covers F0 through the last body byte, and the F7 goes after it. A null body
        /// gives a frame with no data bytes.
        /// </summary>
        public byte[] Build(byte function, params byte[] body)
        {
            List<byte> msg = new List<byte>();
            msg.Add(0xF0);
            msg.AddRange(ManufacturerId);
            msg.Add(Model);
            msg.Add(function);
            if (body != null) msg.AddRange(body);
            msg.Add(Checksum(msg, msg.Count));
            msg.Add(0xF7);
            return msg.ToArray();
        }

        /// <summary>14-bit value, LSB first (low 7 bits first).</summary>
        public static byte[] Enc14(int v)
        {
            return new byte[] { (byte)(v & 0x7F), (byte)((v >> 7) & 0x7F) };
        }

        public static int Dec14(byte lo, byte hi)
        {
            return (lo & 0x7F) | ((hi & 0x7F) << 7);
        }

        /// <summary>16-bit value, LSB first with the top 2 bits in the third byte.</summary>
        public static byte[] Enc16(int v)
        {
            return new byte[] { (byte)(v & 0x7F), (byte)((v >> 7) & 0x7F), (byte)((v >> 14) & 0x03) };
        }

        public static int Dec16(byte b0, byte b1, byte b2)
        {
            return (b0 & 0x7F) | ((b1 & 0x7F) << 7) | ((b2 & 0x7F) << 14);
        }

        /// <summary>
        /// Function 0x02: blockId(14) paramId(14) value(16) set flag.
        /// </summary>
        public byte[] BuildParameter(int blockId, int parameterId, int value, bool set)
        {
            List<byte> d = new List<byte>();
            d.AddRange(Enc14(blockId));
            d.AddRange(Enc14(parameterId));
            d.AddRange(Enc16(value));
            // With the flag at 0 the frame asks for the value, and at 1 it writes the value.
            d.Add((byte)(set ? 1 : 0));
            return Build(FnBlockParameter, d.ToArray());
        }

        /// <summary>Function 0x11: retrieve (set=false) or switch (set=true) X/Y value of a block.</summary>
        public byte[] BuildXY(int blockId, bool y, bool set)
        {
            List<byte> d = new List<byte>();
            d.AddRange(Enc14(blockId));
            d.Add((byte)(y ? 1 : 0));
            d.Add((byte)(set ? 1 : 0));
            return Build(FnBlockXY, d.ToArray());
        }

        /// <summary>Function 0x29: switch to scene 0-7, or query the current scene by passing 8.</summary>
        public byte[] BuildScene(int scene0to7OrQuery)
        {
            // Only the low 7 bits are sent, so the value must be 0-127 to arrive unchanged.
            return Build(FnScene, new byte[] { (byte)(scene0to7OrQuery & 0x7F) });
        }

        /// <summary>Function 0x09: rename the current preset (non-printable characters become spaces).</summary>
        public byte[] BuildPresetName(string name)
        {
            List<byte> d = new List<byte>();
            string n = name ?? "";
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                // Anything outside printable ASCII 32-126, including accented letters, becomes a
                // space, so every char maps to exactly one byte.
                d.Add((byte)((c >= 32 && c < 127) ? c : 32));
            }
            return Build(FnSetPresetName, d.ToArray());
        }

        /// <summary>Parses "F0 00 01 74 ..." style hex text into bytes (null if invalid).</summary>
        public static byte[] ParseHex(string text)
        {
            List<byte> outList = new List<byte>();
            // "0x" is turned into a separator rather than deleted, so "0xF0,0x00" splits into "F0"
            // and "00".
            string cleaned = (text ?? "").Replace(",", " ").Replace("0x", " ").Replace("0X", " ");
            string[] parts = cleaned.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts)
            {
                // A token may hold several bytes ("F00001" gives F0 00 01), but an odd length is
                // rejected. Empty or whitespace-only text gives an empty array, not null.
                if (p.Length % 2 != 0) return null;
                for (int i = 0; i < p.Length; i += 2)
                {
                    try { outList.Add(Convert.ToByte(p.Substring(i, 2), 16)); }
                    catch { return null; }
                }
            }
            return outList.ToArray();
        }

        public static string ToHex(byte[] data)
        {
            if (data == null) return "";
            // BitConverter joins bytes with dashes ("F0-00-01"), and these are turned into spaces.
            return BitConverter.ToString(data).Replace("-", " ");
        }

        // ---------------------------------------------------------------
        // MIDI input (DryWetMidi)
        // ---------------------------------------------------------------

        private InputDevice inputDevice;

        public event Action<AxeFxMessage> MessageReceived;
        /// <summary>Inbound MIDI CC from the hardware: (channel0based, controllerNumber, value).</summary>
        public event Action<int, int, int> ControlChangeReceived;
        /// <summary>Inbound MIDI Program Change from the hardware: (channel0based, program).</summary>
        public event Action<int, int> ProgramChangeReceived;

        public bool IsInputOpen { get { return inputDevice != null; } }
        public string InputDeviceName { get; private set; }
        private readonly object waitLock = new object();
        private readonly object requestLock = new object();
        private readonly AutoResetEvent replyEvent = new AutoResetEvent(false);
        private Func<AxeFxMessage, bool> pendingMatch;
        private AxeFxMessage pendingReply;

        public static List<string> GetInputDeviceNames()
        {
            List<string> list = new List<string>();
            try
            {
                // Each device is disposed right after its name is read. Enumeration errors are
                // swallowed, so the caller may get an empty or partial list.
                foreach (InputDevice d in InputDevice.GetAll())
                {
                    list.Add(d.Name);
                    d.Dispose();
                }
            }
            catch { }
            return list;
        }

        /// <summary>Opens the MIDI input device with the given name. Returns error text or null on success.</summary>
        public string OpenInput(string name)
        {
            // Closing first means reopening never leaves a previous device listening and raising
            // events.
            CloseInput();
            if (string.IsNullOrWhiteSpace(name)) return "No MIDI In device selected.";
            try
            {
                inputDevice = InputDevice.GetByName(name);
                inputDevice.EventReceived += OnEventReceived;
                inputDevice.StartEventsListening();
                InputDeviceName = name;
                return null;
            }
            catch (Exception ex)
            {
                // This clears the half-opened device, so IsInputOpen stays false after a failure.
                CloseInput();
                return "Could not open MIDI In device '" + name + "': " + ex.Message;
            }
        }

        public void CloseInput()
        {
            InputDevice d = inputDevice;
            // The field is cleared before teardown, so IsInputOpen already reads false while the
            // device is being stopped.
            inputDevice = null;
            InputDeviceName = null;
            if (d == null) return;
            try
            {
                // The handler is detached before listening stops, so no further events reach this
                // instance.
                d.EventReceived -= OnEventReceived;
                if (d.IsListeningForEvents) d.StopEventsListening();
            }
            catch { }
            try { d.Dispose(); }
            catch { }
        }

        private void OnEventReceived(object sender, MidiEventReceivedEventArgs e)
        {
            try
            {
                // Surface inbound CC to the app.
                if (e.Event is Melanchall.DryWetMidi.Core.ControlChangeEvent cc)
                {
                    ControlChangeReceived?.Invoke(cc.Channel, cc.ControlNumber, cc.ControlValue);
                    return;
                }
                // Surface inbound Program Change to the app.
                if (e.Event is Melanchall.DryWetMidi.Core.ProgramChangeEvent pc)
                {
                    ProgramChangeReceived?.Invoke(pc.Channel, pc.ProgramNumber);
                    return;
                }
                SysExEvent sx = e.Event as SysExEvent;
                if (sx == null || sx.Data == null) return;
                List<byte> raw = new List<byte>(sx.Data);
                // The event data may lack the leading F0 or the trailing F7. Restoring both gives
                // the same offsets as an outbound frame, which Parse relies on.
                if (raw.Count == 0 || raw[0] != 0xF0) raw.Insert(0, 0xF0);
                if (raw[raw.Count - 1] != 0xF7) raw.Add(0xF7);
                AxeFxMessage m = AxeFxMessage.Parse(raw.ToArray());
                if (m == null) return;
                lock (waitLock)
                {
                    // Only the first matching message fills the slot. Later matches are ignored
                    // until Request clears it.
                    if (pendingMatch != null && pendingReply == null && pendingMatch(m))
                    {
                        pendingReply = m;
                        replyEvent.Set();
                    }
                }
                // This is raised outside waitLock, and it also fires for a message that just
                // answered a Request.
                if (MessageReceived != null) MessageReceived(m);
            }
            catch { }
        }

        /// <summary>
        /// Sends a SysEx message then waits briefly for a matching reply (parameter read-backs,
        /// version query). Returns null and sets error on timeout.
        /// </summary>
        public AxeFxMessage Request(IntPtr outHandle, byte[] message, Func<AxeFxMessage, bool> match, int timeoutMs, out string error)
        {
            error = null;
            if (!IsInputOpen) { error = "MIDI In device is not open."; return null; }
            // Serialize whole request/response transactions so overlapping queries can't take each other's replies.
            lock (requestLock)
            {
                // The matcher is installed before sending, so a reply that arrives immediately is
                // still caught.
                lock (waitLock)
                {
                    pendingMatch = match;
                    pendingReply = null;
                }
                // The reset discards any signal left over from an earlier reply, so it cannot
                // satisfy this wait.
                replyEvent.Reset();
                error = SendLong(outHandle, message);
                if (error != null)
                {
                    lock (waitLock) { pendingMatch = null; }
                    return null;
                }
                bool signaled = replyEvent.WaitOne(timeoutMs);
                lock (waitLock)
                {
                    AxeFxMessage reply = pendingReply;
                    pendingMatch = null;
                    pendingReply = null;
                    // Both checks are needed. A reply that lands just after the timeout is dropped
                    // here rather than leaking into the next request.
                    if (signaled && reply != null) return reply;
                }
                error = "No reply from the Axe-Fx II.";
                return null;
            }
        }

        /// <summary>Generic request: matches replies with the same function (or multipurpose 0x64 echoes).</summary>
        public AxeFxMessage Request(IntPtr outHandle, byte[] message, int timeoutMs, out string error)
        {
            // Index 5 is the function byte in frames from Build. A message that is too short
            // matches function 0.
            byte fn = message.Length > 5 ? message[5] : (byte)0;
            return Request(outHandle, message, m => m.Function == fn ||
                (m.Function == FnMultipurposeResponse && m.Data.Length > 0 && m.Data[0] == fn), timeoutMs, out error);
        }

        public void Dispose()
        {
            // Input is closed first, so the event handler is detached before the wait handle is
            // disposed.
            CloseInput();
            replyEvent.Dispose();
        }
    }

    /// <summary>A parsed inbound Axe-Fx SysEx message.</summary>
    public class AxeFxMessage
    {
        public byte Model;
        public byte Function;
        public byte[] Raw;
        /// <summary>
        /// The payload covers raw[6] through the checksum. The last byte of Data is the checksum,
        /// and F7 is excluded.
        /// </summary>
        public byte[] Data;   // payload after the function byte, up to (and including) the checksum

        public static AxeFxMessage Parse(byte[] raw)
        {
            // Seven bytes is the smallest frame: F0, three ID bytes, model, function and F7.
            if (raw == null || raw.Length < 7) return null;
            if (raw[0] != 0xF0) return null;
            if (raw[1] != AxeFxSysEx.ManufacturerId[0] || raw[2] != AxeFxSysEx.ManufacturerId[1] ||
                raw[3] != AxeFxSysEx.ManufacturerId[2]) return null;
            // The last byte is assumed to be F7 and is not checked.
            int end = raw.Length - 1;               // index of F7
            AxeFxMessage m = new AxeFxMessage();
            m.Raw = raw;
            m.Model = raw[4];
            m.Function = raw[5];
            int dataLen = Math.Max(0, end - 6);     // bytes between function and F7
            m.Data = new byte[dataLen];
            Array.Copy(raw, 6, m.Data, 0, dataLen);
            return m;
        }

        /// <summary>Reads a null-terminated 7-bit ASCII string starting at the given payload index.</summary>
        public string StringAt(int start)
        {
            // An empty string comes back when there is no payload or start is past the end.
            // Non-printable bytes are skipped, and the result is trimmed.
            if (Data == null || start >= Data.Length) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < Data.Length; i++)
            {
                byte b = Data[i];
                if (b == 0) break;
                if (b >= 32 && b < 127) sb.Append((char)b);
            }
            return sb.ToString().Trim();
        }

        public override string ToString()
        {
            return AxeFxSysEx.ToHex(Raw);
        }
    }
}

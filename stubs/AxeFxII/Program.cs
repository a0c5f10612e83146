// Stand-in for a Fractal Audio Axe-Fx II (and, with --pedal, for a MIDI foot controller such as an FCB1010).
// A console program: it listens on 127.0.0.1, writes its port file into the port folder (MIDI_PORTS_DIR,
// shared/NOTES.md) and answers MIDI like the unit as far as the Workbench reads it. One line per message
// received and per change of state; commands on standard input for what a player does on the unit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AxeFxIIStandIn
{
    class Block
    {
        public int Id, BypassCC, XyCC;
        public bool[] Engaged = new bool[8], IsX = new bool[8];
        public Block Copy() => new Block { Id = Id, BypassCC = BypassCC, XyCC = XyCC, Engaged = (bool[])Engaged.Clone(), IsX = (bool[])IsX.Clone() };
    }

    class Preset
    {
        public string Name = "";
        public List<Block> Blocks = new List<Block>();
        public Dictionary<int, string> Types = new Dictionary<int, string>();
        public Preset Copy() => new Preset { Name = Name, Blocks = Blocks.Select(b => b.Copy()).ToList(), Types = new Dictionary<int, string>(Types) };
    }

    /// <summary>One MIDI port: a TCP listener whose every connection is both directions.</summary>
    class Port
    {
        /// <summary>
        /// The MIDI link is a loopback TCP listener on a port the system picks, announced through a
        /// port file, where the real unit talks over a MIDI cable or USB.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly List<Socket> clients = new List<Socket>();
        public readonly string File;
        public Action<byte[]> Received;     // one whole MIDI message (running status resolved, realtime bytes skipped)

        public Port(string folder, string name)
        {
            listener.Start();
            Directory.CreateDirectory(folder);
            File = Path.Combine(folder, name);
            new Thread(() => { while (true) { Thread.Sleep(10); AcceptPending(); } }) { IsBackground = true }.Start();
        }

        /// <summary>Writes the port file, so callers find the port: only once Received is set, or the first message is lost.
        /// It is written hidden (a dot file) and then renamed, so no caller reads it before its number is in it.</summary>
        public void Open()
        {
            string hidden = Path.Combine(Path.GetDirectoryName(File), "." + Path.GetFileName(File));
            System.IO.File.WriteAllText(hidden, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            System.IO.File.Delete(File);
            System.IO.File.Move(hidden, File);
        }

        /// <summary>Takes the connections made so far (also before each send, so a port opened before a message hears it).</summary>
        void AcceptPending()
        {
            lock (clients)
                while (listener.Pending())
                {
                    Socket s = listener.AcceptSocket();
                    s.NoDelay = true;
                    clients.Add(s);
                    new Thread(() => Read(s)) { IsBackground = true }.Start();
                }
        }

        void Read(Socket s)
        {
            var buffer = new byte[4096];
            var msg = new List<byte>();
            int status = 0;
            bool sysex = false;
            try
            {
                int n;
                while ((n = s.Receive(buffer)) > 0)
                    for (int i = 0; i < n; i++)
                    {
                        byte b = buffer[i];
                        if (b >= 0xF8) continue;
                        if (b == 0xF0) { sysex = true; status = 0; msg.Clear(); msg.Add(b); continue; }
                        if (sysex)
                        {
                            if (b < 0x80) { msg.Add(b); continue; }
                            sysex = false;
                            if (b == 0xF7) { msg.Add(b); Received?.Invoke(msg.ToArray()); msg.Clear(); continue; }
                        }
                        if (b >= 0x80) { status = b < 0xF0 ? b : 0; msg.Clear(); continue; }
                        if (status == 0) continue;
                        if (msg.Count == 0) msg.Add((byte)status);
                        msg.Add(b);
                        if (msg.Count == ((status & 0xE0) == 0xC0 ? 2 : 3)) { Received?.Invoke(msg.ToArray()); msg.Clear(); }
                    }
            }
            catch (Exception) { }
            lock (clients) clients.Remove(s);
            s.Close();
        }

        /// <summary>Writes to every connection; a connection nobody reads (a MIDI Out port) drops what it can't take.</summary>
        public void Send(byte[] data)
        {
            AcceptPending();
            lock (clients)
                foreach (Socket s in clients)
                {
                    try { if (s.Poll(0, SelectMode.SelectWrite)) s.Send(data); }
                    catch (Exception) { }
                }
        }

        public void Close()
        {
            try { System.IO.File.Delete(File); } catch (Exception) { }
        }
    }

    class Unit
    {
        readonly object sync = new object();
        readonly Port port;
        readonly byte model;
        readonly int channel;                                 // 1..16
        readonly int count;
        readonly Dictionary<int, Preset> stored;
        readonly Dictionary<long, int> parameters = new Dictionary<long, int>();
        int number, scene, bank, tempo = 120, tunerNote, tunerString, tunerCents = 63, looperBits;
        bool edited, tuner, disconnected;
        Preset current;
        DateTime lastTap = DateTime.MinValue, nextBeat = DateTime.Now, nextTune = DateTime.Now, looperStart = DateTime.Now;

        public Unit(Port port, byte model, int channel, Dictionary<int, Preset> presets)
        {
            this.port = port; this.model = model; this.channel = channel; stored = presets;
            count = model == 3 ? 384 : 768;
            port.Received = Receive;
            Load(presets.Keys.DefaultIfEmpty(0).Min());
            new Thread(Clock) { IsBackground = true }.Start();
        }

        static void Say(string s) { Console.WriteLine(s); Console.Out.Flush(); }

        void Load(int n)
        {
            number = n;
            // Presets come only from the --presets file, and each load takes a fresh copy, so
            // edits are lost on the next load; unlike the real unit, nothing here ever stores an
            // edited preset back.
            current = stored.TryGetValue(n, out Preset p) ? p.Copy() : new Preset();
            scene = 0;
            edited = false;
            Say("preset " + n + " \"" + current.Name + "\" loaded, scene 1");
        }

        void Edit() { edited = true; }

        byte[] Build(byte fn, params byte[] body)
        {
            var m = new List<byte> { 0xF0, 0x00, 0x01, 0x74, model, fn };
            m.AddRange(body);
            m.Add(Checksum(m));
            m.Add(0xF7);
            return m.ToArray();
        }

        static byte Checksum(IList<byte> m) { int x = 0; foreach (byte b in m) x ^= b; return (byte)(x & 0x7F); }

        void Reply(byte fn, params byte[] body) => port.Send(Build(fn, body));

        static int D14(byte[] d, int i) => d[i] | (d[i + 1] << 7);

        void Receive(byte[] m)
        {
            lock (sync)
            {
                if (m[0] == 0xF0) SysEx(m);
                else if ((m[0] & 0x0F) + 1 != channel) Say("ignored " + Hex(m) + " (MIDI channel " + ((m[0] & 0x0F) + 1) + ", the unit is on " + channel + ")");
                else if ((m[0] & 0xF0) == 0xB0) ControlChange(m[1], m[2]);
                else if ((m[0] & 0xF0) == 0xC0)
                {
                    int n = bank * 128 + m[1];
                    Say("IN  PC " + m[1] + " (bank " + bank + ")");
                    if (n < count) Load(n);
                }
                else Say("IN  " + Hex(m));
            }
        }

        static string Hex(byte[] m) => BitConverter.ToString(m).Replace("-", " ");

        void ControlChange(int cc, int v)
        {
            Say("IN  CC " + cc + " = " + v);
            switch (cc)
            {
                case 0: bank = v; return;
                case 34: Scene(v % 8); return;
                case 123: Scene((scene + 1) % 8); return;
                case 124: Scene((scene + 7) % 8); return;
                case 15: tuner = v >= 64; Say("tuner " + (tuner ? "on" : "off")); return;
                case 14:
                    DateTime now = DateTime.Now;
                    double ms = (now - lastTap).TotalMilliseconds;
                    lastTap = now;
                    if (ms >= 240 && ms <= 2000) { tempo = (int)Math.Round(60000 / ms); Say("tempo " + tempo + " BPM (tap)"); }
                    return;
            }
            int[] looper = { 28, 29, 30, 31, 32, 120, 121, 33 };
            if (looper.Contains(cc)) { Looper(cc, v); return; }
            foreach (Block b in current.Blocks)
            {
                if (b.BypassCC == cc) { b.Engaged[scene] = v >= 64; Edit(); Say(Name(b) + (v >= 64 ? " engaged" : " bypassed")); }
                if (b.XyCC == cc) { b.IsX[scene] = v >= 64; Edit(); Say(Name(b) + (v >= 64 ? " X" : " Y")); }
            }
        }

        static string Name(Block b) => "block " + b.Id;

        void Scene(int s)
        {
            scene = Math.Max(0, Math.Min(7, s));
            Say("scene " + (scene + 1));
        }

        void Looper(int cc, int v)
        {
            const int Rec = 1, Play = 2, Once = 4, Dub = 8, Rev = 16, Half = 32, Undo = 64;
            switch (cc)
            {
                case 28: looperBits = (looperBits & Rec) != 0 ? (looperBits & ~Rec) | Play : (looperBits | Rec) & ~Play; looperStart = DateTime.Now; break;
                case 29: looperBits = (looperBits & (Rec | Play)) != 0 ? looperBits & ~(Rec | Play | Dub | Once) : looperBits | Play; looperStart = DateTime.Now; break;
                case 30: looperBits |= Once | Play; looperStart = DateTime.Now; break;
                case 31: looperBits ^= Dub; break;
                case 32: looperBits ^= Rev; break;
                case 120: looperBits ^= Half; break;
                case 121: looperBits ^= Undo; break;
                case 33: Say("looper " + (v >= 64 ? "engaged" : "bypassed")); return;
            }
            // The looper position is made up from the time since the last record or play press,
            // counted in tenths of a second and wrapping past 100, rather than taken from recorded
            // audio as on the real unit: 3.4 s after the press gives 34, and 12 s gives 120 % 101
            // = 19.
            int pos = (looperBits & (Rec | Play)) != 0 ? (int)((DateTime.Now - looperStart).TotalSeconds * 10) % 101 : 0;
            Say("looper bits " + looperBits + " position " + pos);
            Reply(0x23, (byte)looperBits, (byte)pos);
        }

        void SysEx(byte[] m)
        {
            if (m.Length < 8 || m[1] != 0x00 || m[2] != 0x01 || m[3] != 0x74 || m[4] != model
                || Checksum(m.Take(m.Length - 2).ToList()) != m[m.Length - 2])
            {
                Say("ignored SysEx " + Hex(m));
                return;
            }
            byte fn = m[5];
            byte[] d = m.Skip(6).Take(m.Length - 8).ToArray();
            Say("IN  SysEx " + fn.ToString("X2") + (d.Length > 0 ? " " + Hex(d) : ""));
            // Only the function bytes in this switch are acted on; any other well-formed SysEx is
            // logged and gets no reply.
            switch (fn)
            {
                case 0x08: disconnected = false; Reply(0x08, 20, 2, 0, 0, 0); break;
                case 0x14: Reply(0x14, (byte)((number >> 7) & 0x7F), (byte)(number & 0x7F)); break;
                case 0x0F: Reply(0x0F, Encoding.ASCII.GetBytes(current.Name).Concat(new byte[] { 0 }).ToArray()); break;
                case 0x29:
                    if (d.Length > 0 && d[0] <= 7) Scene(d[0]);
                    Reply(0x29, (byte)scene);
                    break;
                case 0x0E: Reply(0x0E, current.Blocks.SelectMany(Status).ToArray()); break;
                case 0x2A: Reply(0x2A, (byte)(edited ? 1 : 0)); break;
                case 0x13: Reply(0x13, (byte)Math.Min(95, 18 + 7 * current.Blocks.Count(b => b.Engaged[scene]))); break;
                case 0x17: Reply(0x17, (byte)(channel - 1)); break;
                case 0x02: if (d.Length >= 8) Parameter(D14(d, 0), D14(d, 2), d[4] | (d[5] << 7) | (d[6] << 14), d[7] == 1); break;
                case 0x11:
                    if (d.Length < 4) break;
                    Block xy = current.Blocks.FirstOrDefault(b => b.Id == D14(d, 0));
                    if (xy == null) break;
                    if (d[3] == 1) { xy.IsX[scene] = d[2] == 0; Edit(); Say(Name(xy) + (d[2] == 0 ? " X" : " Y")); }
                    Reply(0x11, d[0], d[1], (byte)(xy.IsX[scene] ? 0 : 1));
                    break;
                case 0x09:
                    current.Name = new string(d.Select(b => (char)b).ToArray()).TrimEnd();
                    if (current.Name.Length > 23) current.Name = current.Name.Substring(0, 23);
                    Edit();
                    Say("preset renamed \"" + current.Name + "\"");
                    break;
                case 0x3C: if (d.Length >= 2 && ((d[0] << 7) | d[1]) < count) Load((d[0] << 7) | d[1]); break;
                case 0x42: disconnected = true; Say("disconnected"); break;
            }
        }

        // 5 bytes of 7 bits: bit 0 engaged, bit 1 X, bits 8-15 bypass CC, 16-23 X/Y CC, 24-31 block id
        IEnumerable<byte> Status(Block b)
        {
            uint s = (b.Engaged[scene] ? 1u : 0) | (b.IsX[scene] ? 2u : 0) | ((uint)b.BypassCC << 8) | ((uint)b.XyCC << 16) | ((uint)b.Id << 24);
            for (int i = 0; i < 5; i++) yield return (byte)((s >> (7 * i)) & 0x7F);
        }

        void Parameter(int block, int param, int value, bool set)
        {
            Block b = current.Blocks.FirstOrDefault(x => x.Id == block);
            string label;
            if (param == 255 && b != null)
            {
                if (set) { b.Engaged[scene] = value == 0; Edit(); Say(Name(b) + (value == 0 ? " engaged" : " bypassed")); }
                value = b.Engaged[scene] ? 0 : 1;
                label = value == 0 ? "ON" : "BYPASS";
            }
            else if (block == 141 && param == 32)
            {
                if (set) { tempo = Math.Max(30, Math.Min(250, value)); Say("tempo " + tempo + " BPM"); }
                value = tempo;
                label = tempo + " BPM";
            }
            else
            {
                long key = ((long)block << 16) | (uint)param;
                if (set) { parameters[key] = value; Edit(); Say("block " + block + " parameter " + param + " = " + value); }
                parameters.TryGetValue(key, out value);
                // Any other parameter is only a stored number, 0 until set, with no range check
                // and no effect on any sound; its label is that number, or for parameter 0 the
                // type name from the presets file.
                label = param == 0 && current.Types.TryGetValue(block, out string type) ? type : value.ToString();
            }
            var body = new List<byte> { (byte)(block & 0x7F), (byte)(block >> 7), (byte)(param & 0x7F), (byte)(param >> 7),
                                        (byte)(value & 0x7F), (byte)((value >> 7) & 0x7F), (byte)((value >> 14) & 0x03), 0, 0, 0, 0, 0 };
            body.AddRange(Encoding.ASCII.GetBytes(label));
            body.Add(0);
            Reply(0x02, body.ToArray());
        }

        /// <summary>What the unit sends on its own: the tempo beat and, while the tuner is on, its readout.</summary>
        void Clock()
        {
            while (true)
            {
                Thread.Sleep(10);
                lock (sync)
                {
                    DateTime now = DateTime.Now;
                    if (disconnected) continue;
                    if (now >= nextBeat) { nextBeat = now.AddMilliseconds(60000.0 / tempo); Reply(0x10); }
                    // The tuner readout is whatever the tune command last set, not measured from
                    // an input signal; it repeats every 100 ms while the tuner is on.
                    if (tuner && now >= nextTune) { nextTune = now.AddMilliseconds(100); Reply(0x0D, (byte)tunerNote, (byte)tunerString, (byte)tunerCents); }
                }
            }
        }

        /// <summary>A command from standard input: what a player does on the unit itself.</summary>
        public void Command(string[] w)
        {
            lock (sync)
            {
                if (w[0] == "preset" && w.Length > 1 && int.TryParse(w[1], out int n) && n >= 0 && n < count)
                {
                    Load(n);
                    byte ch = (byte)(channel - 1);
                    port.Send(new byte[] { (byte)(0xB0 | ch), 0, (byte)(n / 128), (byte)(0xC0 | ch), (byte)(n % 128) });
                    Reply(0x21);
                }
                else if (w[0] == "scene" && w.Length > 1 && int.TryParse(w[1], out int s) && s >= 1 && s <= 8)
                {
                    Scene(s - 1);
                    Reply(0x21);
                }
                else if (w[0] == "tune" && w.Length > 3 && int.TryParse(w[1], out int note) && int.TryParse(w[2], out int str) && int.TryParse(w[3], out int cents))
                {
                    // Tuner readings are typed in, not played: the note wraps into 0..11, the
                    // 1-based string is clamped to index 0..5, and cents are stored offset by 63
                    // and clamped to 0..127, so "tune 14 7 -80" gives note 2, string index 5 and a
                    // stored value of 0.
                    tunerNote = ((note % 12) + 12) % 12; tunerString = Math.Max(0, Math.Min(5, str - 1)); tunerCents = Math.Max(0, Math.Min(127, 63 + cents));
                    Say("tuner reads note " + tunerNote + " string " + (tunerString + 1) + " cents " + (tunerCents - 63));
                }
                else Say("commands: preset N | scene N (1-8) | tune NOTE(0 = A) STRING(1-6) CENTS(-63..64) | quit");
            }
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            string folder = Environment.GetEnvironmentVariable("MIDI_PORTS_DIR");
            byte model = 7;
            int channel = 1;
            string presetsFile = null, pedal = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--model": model = byte.Parse(args[i + 1]); break;
                    case "--channel": channel = int.Parse(args[i + 1]); break;
                    case "--presets": presetsFile = args[i + 1]; break;
                    case "--pedal": pedal = args[i + 1]; break;
                    case "--ports": folder = args[i + 1]; break;
                }
            }
            if (string.IsNullOrEmpty(folder) || (model != 3 && model != 6 && model != 7) || channel < 1 || channel > 16)
            {
                Console.Error.WriteLine("usage: AxeFxII.exe [--model 7|6|3] [--channel 1-16] [--presets FILE] [--pedal NAME] [--ports DIR]   (or MIDI_PORTS_DIR)");
                return 2;
            }
            var port = new Port(folder, pedal ?? "AXE-FX II");
            Console.CancelKeyPress += (s, e) => port.Close();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => port.Close();
            Action<string[]> command;
            if (pedal != null)
            {
                // As a foot controller the port acts on nothing it receives, and it sends only
                // what the pc, cc and note commands build; a note is sent as a note on with no
                // matching note off.
                port.Received = m => { };
                command = w => Pedal(port, w);
                Console.WriteLine("pedal " + pedal + " on port file " + port.File + " - commands: pc N [CH] | cc N V [CH] | note N V [CH] | quit");
            }
            else
            {
                var unit = new Unit(port, model, channel, presetsFile != null ? ReadPresets(presetsFile) : new Dictionary<int, Preset>());
                command = unit.Command;
                Console.WriteLine("Axe-Fx II stand-in, model " + model + ", MIDI channel " + channel + ", port file " + port.File);
            }
            port.Open();
            Console.Out.Flush();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                if (w[0] == "quit") break;
                command(w);
            }
            if (line == null) Thread.Sleep(Timeout.Infinite);    // no console (started in the background): run until killed
            port.Close();
            return 0;
        }

        static void Pedal(Port port, string[] w)
        {
            int[] v = w.Skip(1).Select(x => int.TryParse(x, out int n) ? n : -1).ToArray();
            int data = w[0] == "pc" ? 1 : 2;
            int ch = v.Length > data ? v[data] : 1;
            byte status = (byte)((w[0] == "pc" ? 0xC0 : w[0] == "cc" ? 0xB0 : 0x90) | ((ch - 1) & 0x0F));
            if ((w[0] != "pc" && w[0] != "cc" && w[0] != "note") || v.Length < data || v.Take(data).Any(x => x < 0 || x > 127) || ch < 1 || ch > 16)
            {
                Console.WriteLine("commands: pc N [CH] | cc N V [CH] | note N V [CH] | quit");
                return;
            }
            byte[] m = data == 1 ? new[] { status, (byte)v[0] } : new[] { status, (byte)v[0], (byte)v[1] };
            port.Send(m);
            Console.WriteLine("sent " + BitConverter.ToString(m).Replace("-", " "));
        }

        // number <TAB> name <TAB> blocks <TAB> types; a block is id:engaged:xy:bypassCC:xyCC with engaged 1/0
        // and xy X/Y given once or per scene (8 characters); types are block=type name, separated by ';'
        static Dictionary<int, Preset> ReadPresets(string path)
        {
            var presets = new Dictionary<int, Preset>();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.StartsWith("#")) continue;
                string[] f = line.Split('\t');
                var p = new Preset { Name = f.Length > 1 ? f[1].Trim() : "" };
                foreach (string b in (f.Length > 2 ? f[2] : "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] x = b.Split(':');
                    var block = new Block { Id = int.Parse(x[0]) };
                    for (int s = 0; s < 8; s++)
                    {
                        block.Engaged[s] = x.Length < 2 || x[1][x[1].Length == 8 ? s : 0] == '1';
                        block.IsX[s] = x.Length < 3 || x[2][x[2].Length == 8 ? s : 0] != 'Y';
                    }
                    if (x.Length > 3) block.BypassCC = int.Parse(x[3]);
                    if (x.Length > 4) block.XyCC = int.Parse(x[4]);
                    p.Blocks.Add(block);
                }
                foreach (string t in (f.Length > 3 ? f[3] : "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = t.Split('=');
                    if (kv.Length == 2) p.Types[int.Parse(kv[0].Trim())] = kv[1].Trim();
                }
                presets[int.Parse(f[0])] = p;
            }
            return presets;
        }
    }
}

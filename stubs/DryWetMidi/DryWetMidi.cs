// Stand-in for Melanchall.DryWetMidi, which the NuGet registry here does not serve.
// Only the members the Workbench calls. Its MIDI In ports are the port folder named by
// MIDI_PORTS_DIR (shared/NOTES.md): each file is a port, its content the TCP port on
// 127.0.0.1 where that device listens; listening connects and turns the byte stream into events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Melanchall.DryWetMidi.Core;

namespace Melanchall.DryWetMidi.Core
{
    public abstract class MidiEvent { }

    public sealed class ControlChangeEvent : MidiEvent
    {
        /// <summary>
        /// Channel and the data values are plain bytes here, where DryWetMidi types them as
        /// FourBitNumber and SevenBitNumber.
        /// </summary>
        public byte Channel, ControlNumber, ControlValue;
    }

    public sealed class ProgramChangeEvent : MidiEvent
    {
        public byte Channel, ProgramNumber;
    }

    public sealed class NoteOnEvent : MidiEvent
    {
        public byte Channel, NoteNumber, Velocity;
    }

    /// <summary>A system exclusive message: the bytes after F0, up to and including F7.</summary>
    public sealed class SysExEvent : MidiEvent
    {
        /// <summary>
        /// SysExEvent is concrete here and carries Data itself; in DryWetMidi it is abstract, and a
        /// received message comes as a NormalSysExEvent.
        /// </summary>
        public byte[] Data;
    }
}

namespace Melanchall.DryWetMidi.Multimedia
{
    public sealed class MidiEventReceivedEventArgs : EventArgs
    {
        public MidiEventReceivedEventArgs(MidiEvent e) { Event = e; }
        public MidiEvent Event { get; }
    }

    public sealed class InputDevice : IDisposable
    {
        readonly string path;
        TcpClient client;
        Thread reader;

        InputDevice(string path) { this.path = path; Name = System.IO.Path.GetFileName(path); }

        public string Name { get; }
        public bool IsListeningForEvents { get; private set; }
        public event EventHandler<MidiEventReceivedEventArgs> EventReceived;

        /// <summary>
        /// The devices are the files in MIDI_PORTS_DIR, skipping dot files and sorted by ordinal
        /// name, not the system's MIDI inputs that DryWetMidi lists.
        /// </summary>
        static IEnumerable<string> Ports()
        {
            string dir = Environment.GetEnvironmentVariable("MIDI_PORTS_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new string[0];
            return Directory.GetFiles(dir).Where(f => !System.IO.Path.GetFileName(f).StartsWith(".")).OrderBy(f => System.IO.Path.GetFileName(f), StringComparer.Ordinal);
        }

        public static ICollection<InputDevice> GetAll() => Ports().Select(p => new InputDevice(p)).ToList();

        public static InputDevice GetByName(string name)
        {
            var p = Ports().FirstOrDefault(x => System.IO.Path.GetFileName(x) == name);
            if (p == null) throw new ArgumentException("There is no MIDI input device named '" + name + "'.", nameof(name));
            return new InputDevice(p);
        }

        public void StartEventsListening()
        {
            if (IsListeningForEvents) return;
            int port = int.Parse(File.ReadAllText(path).Trim());
            client = new TcpClient();
            client.Connect("127.0.0.1", port);
            var stream = client.GetStream();
            IsListeningForEvents = true;
            reader = new Thread(() => Read(stream)) { IsBackground = true, Name = "MIDI In " + Name };
            reader.Start();
        }

        public void StopEventsListening()
        {
            IsListeningForEvents = false;
            try { client?.Close(); } catch (Exception) { }
            client = null;
        }

        public void Dispose() => StopEventsListening();

        void Read(Stream stream)
        {
            var buffer = new byte[4096];
            var sysex = new List<byte>();
            bool inSysEx = false;
            int status = 0, need = 0;
            var data = new byte[2];
            int have = 0;
            try
            {
                int n;
                while (IsListeningForEvents && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        byte b = buffer[i];
                        if (b >= 0xF8) continue;                       // realtime bytes may come anywhere
                        if (b == 0xF0) { inSysEx = true; sysex.Clear(); status = 0; continue; }
                        if (inSysEx)
                        {
                            if (b < 0x80) { sysex.Add(b); continue; }
                            inSysEx = false;
                            if (b == 0xF7) { sysex.Add(b); Raise(new SysExEvent { Data = sysex.ToArray() }); continue; }
                        }
                        if (b >= 0x80)
                        {
                            // a channel message sets the running status; system common messages clear it
                            status = b < 0xF0 ? b : 0;
                            need = (b & 0xF0) == 0xC0 || (b & 0xF0) == 0xD0 ? 1 : 2;
                            have = 0;
                            continue;
                        }
                        if (status == 0) continue;
                        data[have++] = b;
                        if (have < need) continue;
                        have = 0;
                        byte ch = (byte)(status & 0x0F);
                        // Only control change, program change and note on raise events; note off,
                        // pitch bend and aftertouch are parsed and dropped, where DryWetMidi
                        // raises an event for each.
                        switch (status & 0xF0)
                        {
                            case 0xB0: Raise(new ControlChangeEvent { Channel = ch, ControlNumber = data[0], ControlValue = data[1] }); break;
                            case 0xC0: Raise(new ProgramChangeEvent { Channel = ch, ProgramNumber = data[0] }); break;
                            case 0x90: Raise(new NoteOnEvent { Channel = ch, NoteNumber = data[0], Velocity = data[1] }); break;
                        }
                    }
                }
            }
            catch (Exception) { }
            IsListeningForEvents = false;
        }

        void Raise(MidiEvent e) => EventReceived?.Invoke(this, new MidiEventReceivedEventArgs(e));
    }
}

/*
 * Starts AxeFxII.exe under mono in its own temporary port folder and points this test process at
 * that folder, so the MIDI device lookup finds the unit's ports. The constructor waits for the
 * port file to appear; Link or Attach then opens output before input and can connect, and Dispose
 * closes the device, stops the process and deletes the folder. Everything the process prints is
 * collected in Output for Saw and for failure messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MidiControl.Tests
{
    /// <summary>The Axe-Fx II stand-in (stubs/AxeFxII) running in its own port folder, which this process then uses.</summary>
    public sealed class StandIn : IDisposable
    {
        public readonly string Folder;
        /// <summary>
        /// A fresh GUID per instance keeps each unit's port files apart from every other run.
        /// </summary>
        static string NewFolder => Path.Combine(Path.GetTempPath(), "axe-ports-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Output = new List<string>();
        readonly Process process;

        public StandIn(string args = "", string portName = "AXE-FX II", string folder = null)
        {
            Folder = folder ?? NewFolder;
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "AxeFxII.exe") + "\" --ports \"" + Folder + "\" --presets \""
                + Path.Combine(dir, "presets.txt") + "\" " + args)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            process = Process.Start(info);
            // Output lines arrive on another thread, so every read and write of Output takes its
            // lock.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
            process.BeginOutputReadLine();
            // The variable is set for the whole test process, so the most recently started unit
            // decides which folder later port lookups use.
            Environment.SetEnvironmentVariable("MIDI_PORTS_DIR", Folder);
            // The file named after the port only appears once the process has opened it; if it is
            // missing after ten seconds the constructor fails.
            Assert.True(Wait(() => File.Exists(Path.Combine(Folder, portName)), 10000), "the stand-in didn't start");
        }

        public void Command(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

        public bool Saw(string text) { lock (Output) return Output.Any(l => l.Contains(text)); }

        public static bool Wait(Func<bool> done, int ms = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            // Polls every 20 ms and returns false as soon as the deadline passes without done
            // turning true.
            while (!done()) { if (DateTime.Now > until) return false; Thread.Sleep(20); }
            return true;
        }

        /// <summary>A new AxeFxLink on the stand-in's ports.</summary>
        public AxeFxLink Link(bool connect = true)
        {
            var link = new AxeFxLink();
            // A plain SynchronizationContext posts callbacks to the thread pool, so the link's
            // events are raised on pool threads.
            link.AttachUi(new SynchronizationContext());
            Attach(link, connect);
            return link;
        }

        /// <summary>Opens the stand-in's ports on the link the way the main window opens them.</summary>
        public void Attach(AxeFxLink link, bool connect = true)
        {
            var ins = new ArrayList();
            var outs = new ArrayList();
            // Input ports are listed by name and output ports as MidiOutDevice objects.
            MidiDeviceAbstract.ConfigMidiDevices(ins, outs);
            Assert.Contains("AXE-FX II", ins.Cast<string>());
            device = outs.Cast<MidiOutDevice>().First(d => d.deviceName == "AXE-FX II");
            Assert.True(device.MidiOutOpen());
            link.SetOutput(device);
            Assert.Null(link.OpenInput("AXE-FX II"));
            if (connect)
            {
                string error = link.Connect();
                // On failure the unit's collected output is appended to the link's error text.
                lock (Output) Assert.True(error == null, error + "\n" + string.Join("\n", Output));
            }
        }

        /// <summary>
        /// Kept only so Dispose can close it; a second Attach replaces the earlier device.
        /// </summary>
        MidiOutDevice device;

        public void Dispose()
        {
            device?.MidiOutClose();
            // Writing may throw if the process has already exited, which is ignored.
            try { Command("quit"); } catch (Exception) { }
            // The process gets three seconds to quit on its own before it is killed.
            if (!process.WaitForExit(3000)) process.Kill();
            try { Directory.Delete(Folder, true); } catch (Exception) { }
        }
    }
}

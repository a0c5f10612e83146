using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace MidiControl.Tests
{
    /// <summary>One long-lived UI thread for every test that builds windows (Mono's WinForms wants one).</summary>
    public static class UiThread
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static UiThread()
        {
            // A single consumer thread, so queued tests run one at a time in order on the same STA
            // thread that owns every window they build.
            var t = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void Run(Action test)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                // Run blocks until the action is done, so calling Run again from inside a test
                // would wait forever on this one thread.
                work.Add(() => { try { test(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            // Rethrown on the caller's thread with its original stack trace, so the test fails
            // there.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Runs the message loop until the condition holds (true) or the time is up (false).</summary>
        public static bool Pump(Func<bool> until, int ms = 8000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (true)
            {
                // Messages are pumped before the check, so events posted to the window count
                // toward the condition.
                Application.DoEvents();
                if (until()) return true;
                if (DateTime.Now > end) return false;
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>The Workbench's main window as the host, on the Axe-Fx II stand-in, with clean files beside the exe.</summary>
    public sealed class Bench : IDisposable
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public readonly StandIn Unit;
        public readonly FormAxeFxMain Main;

        public Bench(string unitArgs = "", bool connect = true, params string[] settings)
        {
            Clean();
            Unit = new StandIn(unitArgs);
            // Written before the window is made, because the window reads its settings only at
            // start.
            if (settings.Length > 0) Configure(settings);
            Main = new FormAxeFxMain();
            IntPtr handle = Main.Handle;      // the window exists (it is not shown)
            if (connect) Unit.Attach(Main.Link);
        }

        public FootController Foot => FootOf(Main);

        /// <summary>The main window's own foot controller.</summary>
        public static FootController FootOf(FormAxeFxMain main) => (FootController)typeof(FormAxeFxMain).GetField("foot", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);

        /// <summary>Writes key=value pairs into the settings file the main window reads at start.</summary>
        public static void Configure(params string[] settings)
        {
            string path = Path.Combine(Folder, "AxeFXIIControlSettings.config");
            if (!File.Exists(path)) File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n  <appSettings>\n  </appSettings>\n</configuration>\n");
            var config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(
                new System.Configuration.ExeConfigurationFileMap { ExeConfigFilename = path }, System.Configuration.ConfigurationUserLevel.None);
            foreach (string kv in settings)
            {
                // The count of 2 keeps any later '=' in the value; a pair without '=' throws here.
                string[] p = kv.Split(new[] { '=' }, 2);
                // Removing first leaves one entry for the key, holding only the new value.
                config.AppSettings.Settings.Remove(p[0]);
                config.AppSettings.Settings.Add(p[0], p[1]);
            }
            config.Save();
        }

        public static void Clean()
        {
            foreach (string f in new[] { "AxeFXIIControlSettings.config", SetlistLibrary.FileName, SetlistNotes.FileName, FootController.FileName })
                File.Delete(Path.Combine(Folder, f));
        }

        /// <summary>Waits until the link's background work is done and its posted events have run.</summary>
        public void Settle(int ms = 300)
        {
            // The result is ignored: after the 8 s default the test goes on even if the link is
            // still busy.
            UiThread.Pump(() => !Main.Link.Busy);
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // A fixed extra wait, so events posted as the work ended still run.
            UiThread.Pump(() => DateTime.Now > end);
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                // Depth-first, in Controls order: the first match wins, and null comes back when
                // none matches.
                if (c is T t && match(t)) return t;
                T inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        public void Dispose()
        {
            if (Main.Visible) Main.Close();
            Main.Link.Dispose();
            Main.Dispose();
            Unit.Dispose();
            Clean();
        }
    }
}

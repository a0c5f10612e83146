using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace MidiControl
{
    /// <summary>One pass of a song: which scene the Axe is put in, and which preset to select for it.</summary>
    public class SongSection
    {
        public string Name = "Main";
        public int Scene = 1;
        /// <summary>-1 = use the song's preset.</summary>
        public int Preset = -1;

        public string Describe()
        {
            // Preset 5, Scene 2 gives "Preset 5 / Scene 2". Preset -1, Scene 2 gives "Scene 2".
            return (Preset >= 0 ? "Preset " + Preset + " / " : "") + "Scene " + Scene;
        }
    }

    public class Song
    {
        public string Name = "New Song";
        /// <summary>Preset used when a section doesn't name one of its own.</summary>
        public int Preset = 0;
        public int Tempo = 0;
        public string Notes = "";
        public string Banner = "";
        public List<SongSection> Sections = new List<SongSection>();

        public Song Clone()
        {
            // Sections are copied one by one, so editing the clone's sections leaves the original
            // untouched.
            return new Song
            {
                Name = Name, Preset = Preset, Tempo = Tempo, Notes = Notes, Banner = Banner,
                Sections = Sections.ConvertAll(s => new SongSection { Name = s.Name, Scene = s.Scene, Preset = s.Preset })
            };
        }

        /// <summary>The scene the song starts in (its first section's scene).</summary>
        public int StartScene { get { return Sections.Count > 0 ? Sections[0].Scene : 1; } }

        public int PresetOf(int section)
        {
            // An out-of-range index or a negative section preset falls back to the song's preset.
            // With song preset 10, a section with Preset -1 gives 10.
            return section >= 0 && section < Sections.Count && Sections[section].Preset >= 0
                ? Sections[section].Preset : Preset;
        }

        /// <summary>One-line summary for the editor's song list.</summary>
        public string SectionSummary()
        {
            if (Sections.Count == 0) return "";
            // For example "Verse=S1, Solo=P12/S3".
            return string.Join(", ", Sections.ConvertAll(s => s.Name + "=" + (s.Preset >= 0 ? "P" + s.Preset + "/" : "") + "S" + s.Scene));
        }
    }

    public class Setlist
    {
        public string Name = "New Setlist";
        public List<Song> Songs = new List<Song>();
    }

    /// <summary>
    /// The root element name is fixed here; renaming it stops existing files from loading.
    /// </summary>
    [XmlRoot("AxeFXIIControlSetlists")]
    public class SetlistLibrary
    {
        public List<Setlist> Setlists = new List<Setlist>();
        public int ActiveSetlist = 0;

        public const string FileName = "AxeFXIIControlSetlists.xml";

        public static SetlistLibrary Load(string folder)
        {
            string path = Path.Combine(folder, FileName);
            try
            {
                if (File.Exists(path))
                {
                    using (FileStream fs = File.OpenRead(path))
                    {
                        // A document that parses but has no Setlists falls through to an empty
                        // library.
                        SetlistLibrary lib = (SetlistLibrary)new XmlSerializer(typeof(SetlistLibrary)).Deserialize(fs);
                        if (lib != null && lib.Setlists != null) return lib;
                    }
                }
            }
            catch (Exception) { try { File.Copy(path, path + ".bad", true); } catch (Exception) { } }
            return new SetlistLibrary();
        }

        /// <summary>Saves atomically (so a crash can't corrupt the file); returns the error, or null.</summary>
        public string Save(string folder)
        {
            string path = Path.Combine(folder, FileName);
            try
            {
                string tmp = path + ".tmp";
                using (FileStream fs = File.Create(tmp))
                {
                    new XmlSerializer(typeof(SetlistLibrary)).Serialize(fs, this);
                }
                // File.Move won't replace an existing file, so the old one is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return null;
            }
            catch (Exception ex)
            {
                return "Could not save the setlists: " + ex.Message;
            }
        }
    }

    /// <summary>A preset as read off the amp, cached so that anything searchable can be done offline.</summary>
    public class CachedPreset
    {
        public int Number;
        public string Name = "";
        public string Amp1 = "";
        public string Amp2 = "";
        public string Cab1 = "";
        public string Drive1 = "";
        public string Blocks = "";        // codes of the blocks that are switched IN
        public DateTime Scanned;

        /// <summary>Everything worth searching, lower-cased.</summary>
        public string SearchText()
        {
            return (Number + " " + Name + " " + Amp1 + " " + Amp2 + " " + Cab1 + " " + Drive1 + " " + Blocks).ToLowerInvariant();
        }

        /// <summary>
        /// '|' separates the packed fields, so any '|' in a value becomes '/'.
        /// </summary>
        static string Clean(string v) { return (v ?? "").Replace("|", "/"); }

        /// <summary>Packed for storage in appSettings: name|amp1|amp2|cab1|drive1|blocks|yyyyMMddHHmmss (or "factory").</summary>
        public string ToSettingValue()
        {
            return string.Join("|", new string[]
            {
                Clean(Name), Clean(Amp1), Clean(Amp2), Clean(Cab1), Clean(Drive1), Clean(Blocks),
                Scanned > DateTime.MinValue ? Scanned.ToString("yyyyMMddHHmmss") : "factory"
            });
        }

        public static CachedPreset FromSettingValue(int number, string v)
        {
            if (v == null) return null;
            string[] p = v.Split(new char[] { '|' });
            // Six fields are required. The seventh, the scan time, is optional (14 digits, year to
            // second).
            if (p.Length < 6) return null;
            CachedPreset c = new CachedPreset { Number = number, Name = p[0], Amp1 = p[1], Amp2 = p[2], Cab1 = p[3], Drive1 = p[4], Blocks = p[5] };
            DateTime d;
            if (p.Length > 6 && DateTime.TryParseExact(p[6], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) c.Scanned = d;
            return c;
        }
    }

    /// <summary>
    /// The preset cache: which presets exist, what they are called, and (for the ones that have been read) what
    /// amps, cab and drive they use. Kept in the app's appSettings.
    /// </summary>
    public class PresetCache
    {
        // Presets live in the app's own .config; the old .xml file is still recognised so it imports once.
        public const string KeyPrefix = "preset.";
        public const string FactoryModel = "Factory default presets";
        /// <summary>Tab-separated table of the default presets, used to fill the cache without an amp.</summary>
        public const string FactoryFileName = "AxeFXIIFactoryPresets.txt";
        public const string OldFileName = "AxeFXIIPresetCache.xml";  // the older cache file

        public List<CachedPreset> Presets = new List<CachedPreset>();
        public string Model = "";

        public bool IsFactory { get { return Model == FactoryModel; } }

        /// <summary>Fills the cache from the bundled default-presets table. False if it isn't there or can't be read.</summary>
        public bool LoadFactory(string folder)
        {
            string path = Path.Combine(folder, FactoryFileName);
            if (!File.Exists(path)) return false;
            try
            {
                List<CachedPreset> list = new List<CachedPreset>();
                foreach (string line in File.ReadAllLines(path))
                {
                    // Empty lines and lines starting with "#" are skipped. A line needs an integer
                    // first column; missing later columns become "".
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    string[] f = line.Split(new char[] { '\t' });
                    int n;
                    if (f.Length < 2 || !int.TryParse(f[0], out n)) continue;
                    Func<int, string> c = i => i < f.Length ? f[i].Trim() : "";
                    list.Add(new CachedPreset { Number = n, Name = c(1), Amp1 = c(2), Amp2 = c(3), Cab1 = c(4), Drive1 = c(5), Blocks = c(6), Scanned = DateTime.MinValue });
                }
                // A table with no usable rows leaves the current cache as it was.
                if (list.Count == 0) return false;
                Presets = list.OrderBy(x => x.Number).ToList();
                Model = FactoryModel;
                return true;
            }
            catch (Exception) { return false; }
        }

        public CachedPreset Find(int number)
        {
            return Presets.FirstOrDefault(p => p.Number == number);
        }

        public void Put(CachedPreset p)
        {
            // At most one entry per number, and the list stays sorted by number.
            Presets.RemoveAll(x => x.Number == p.Number);
            Presets.Add(p);
            Presets.Sort(delegate(CachedPreset a, CachedPreset b) { return a.Number.CompareTo(b.Number); });
        }

        /// <summary>Adds a whole batch of freshly-read presets, replacing any that are already there.</summary>
        public void Merge(IEnumerable<CachedPreset> read)
        {
            // Sorted once after the batch rather than after each entry.
            foreach (CachedPreset p in read)
            {
                Presets.RemoveAll(x => x.Number == p.Number);
                Presets.Add(p);
            }
            Presets.Sort(delegate(CachedPreset a, CachedPreset b) { return a.Number.CompareTo(b.Number); });
        }

        public void Load(AppSettingsSection section)
        {
            Presets.Clear();
            foreach (string k in section.Settings.AllKeys)
            {
                // Keys look like "preset.007". Keys with a non-numeric suffix, and values that
                // fail to unpack, are skipped.
                if (!k.StartsWith(KeyPrefix)) continue;
                int n;
                if (!int.TryParse(k.Substring(KeyPrefix.Length), out n)) continue;
                CachedPreset p = CachedPreset.FromSettingValue(n, section.Settings[k].Value);
                if (p != null) Presets.Add(p);
            }
            Presets.Sort(delegate(CachedPreset a, CachedPreset b) { return a.Number.CompareTo(b.Number); });
            KeyValueConfigurationElement m = section.Settings["presetCacheModel"];
            // A missing model entry reads as "".
            Model = m != null ? m.Value : "";
        }

        public void Save(AppSettingsSection section)
        {
            // Rewrite the preset entries wholesale (the count changes as presets are added).
            foreach (string k in new List<string>(section.Settings.AllKeys))
                if (k.StartsWith(KeyPrefix)) section.Settings.Remove(k);
            foreach (CachedPreset p in Presets)
                section.Settings.Add(KeyPrefix + p.Number.ToString("000"), p.ToSettingValue());
            // Removed first so the entry ends up holding just this value.
            section.Settings.Remove("presetCacheModel");
            section.Settings.Add("presetCacheModel", Model ?? "");
        }

        /// <summary>Imports the older cache file. One-shot: on success the old file is
        /// set aside rather than deleted, so nothing is lost if it turns out wrong.</summary>
        public bool ImportOldFile(string folder)
        {
            string path = Path.Combine(folder, OldFileName);
            if (!File.Exists(path)) return false;
            try
            {
                // A plain XmlDocument rather than a second set of serialisation attributes on CachedPreset.
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // No DTDs or external entities are fetched while loading.
                doc.XmlResolver = null;
                doc.Load(path);
                foreach (System.Xml.XmlNode n in doc.GetElementsByTagName("CachedPreset"))
                {
                    Func<string, string> c = name => { System.Xml.XmlNode x = n[name]; return x != null ? x.InnerText : ""; };
                    int number;
                    if (!int.TryParse(c("Number"), out number)) continue;
                    DateTime d;
                    // An unparsable date leaves MinValue, which Save later writes as "factory".
                    // This TryParse uses the current culture.
                    DateTime.TryParse(c("Scanned"), out d);
                    Put(new CachedPreset { Number = number, Name = c("Name"), Amp1 = c("Amp1"), Amp2 = c("Amp2"), Cab1 = c("Cab1"), Drive1 = c("Drive1"), Blocks = c("Blocks"), Scanned = d });
                }
                // Renaming marks the import as done. If it throws, false is returned, but the
                // presets read so far are already in the cache.
                System.IO.File.Move(path, path + ".imported");
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>Shared colours, fonts and small control factories, so every window of every mode looks the same.</summary>
    public static class Ui
    {
        /// <summary>
        /// Every control shares these instances, so disposing one would break the others.
        /// </summary>
        public static readonly Font Normal = new Font("Microsoft Sans Serif", 8.25f);
        public static readonly Font Bold = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold);
        public static readonly Font Heading = new Font("Microsoft Sans Serif", 10f, FontStyle.Bold);
        public static readonly Font Big = new Font("Microsoft Sans Serif", 20f, FontStyle.Bold);
        public static readonly Font Huge = new Font("Microsoft Sans Serif", 30f, FontStyle.Bold);
        public static readonly Font Mono = new Font("Consolas", 9f);

        public static readonly Color Panel = Color.FromArgb(238, 240, 244);
        public static readonly Color Dark = Color.FromArgb(36, 40, 50);
        public static readonly Color DarkPanel = Color.FromArgb(48, 53, 66);
        public static readonly Color Accent = Color.FromArgb(44, 86, 160);
        public static readonly Color Amber = Color.FromArgb(255, 196, 0);
        public static readonly Color Message = Color.Maroon;

        public static Label Label(Control parent, string text, int x, int y, Font font = null, Color? color = null)
        {
            Label l = new Label { Text = text, Location = new Point(x, y), AutoSize = true, Font = font ?? Normal, BackColor = Color.Transparent };
            if (color.HasValue) l.ForeColor = color.Value;
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>A plain button.</summary>
        public static Button Button(Control parent, string text, int x, int y, int w, EventHandler click, int h = 24)
        {
            Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h) };
            if (click != null) b.Click += click;
            parent.Controls.Add(b);
            return b;
        }

        public static NumericUpDown Number(Control parent, int x, int y, int w, int min, int max, int value)
        {
            NumericUpDown n = new NumericUpDown { Location = new Point(x, y), Size = new Size(w, 21), Minimum = min, Maximum = max };
            // Setting Value outside Minimum..Maximum throws, so it is clamped first. With 1..8, a
            // value of 0 becomes 1.
            n.Value = Math.Max(min, Math.Min(max, value));
            parent.Controls.Add(n);
            return n;
        }

        public static GroupBox Group(Control parent, string text, int x, int y, int w, int h)
        {
            GroupBox g = new GroupBox { Text = text, Location = new Point(x, y), Size = new Size(w, h), Font = Bold };
            parent.Controls.Add(g);
            return g;
        }

        /// <summary>Gives all the small labels/inputs in a window the normal face (the LED buttons, group boxes and "bold"-tagged controls keep theirs).</summary>
        public static void NormalFonts(Control root)
        {
            foreach (Control c in root.Controls)
            {
                bool keep = c is LedButton || c is GroupBox || (c.Tag as string) == "bold";
                // Only bold text under 9pt is reset, so the 10pt Heading and larger fonts keep
                // their face. Containers are walked recursively.
                if (!keep && c.Font.Bold && c.Font.Size < 9f) c.Font = Normal;
                if (c.HasChildren) NormalFonts(c);
            }
        }

        /// <summary>One-line text prompt. Returns null on Cancel.</summary>
        public static string AskText(IWin32Window owner, string title, string prompt, string value)
        {
            using (Form f = new Form())
            {
                DialogDefaults(f, title, 380, 112, false);
                Label(f, prompt, 12, 12, null, null);
                TextBox t = new TextBox { Location = new Point(12, 34), Size = new Size(356, 21), Text = value ?? "" };
                f.Controls.Add(t);
                Button ok = Button(f, "OK", 120, 72, 120, delegate { f.DialogResult = DialogResult.OK; f.Close(); }, 24);
                Button cancel = Button(f, "Cancel", 248, 72, 120, delegate { f.DialogResult = DialogResult.Cancel; f.Close(); }, 24);
                // Enter and Escape act as OK and Cancel.
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                ButtonStyler.ApplyToTextButtons(f);
                // OK with an empty box returns "", not null.
                return f.ShowDialog(owner) == DialogResult.OK ? t.Text.Trim() : null;
            }
        }

        public static void DialogDefaults(Form f, string title, int w, int h, bool sizable = false)
        {
            f.Text = title;
            f.FormBorderStyle = sizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
            // The minimize and maximize boxes are shown only on sizable windows.
            f.MaximizeBox = sizable; f.MinimizeBox = sizable;
            f.ShowIcon = false; f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(w, h);
            f.Font = Normal;
        }
    }

    /// <summary>
    /// Walks the preset list on the connected amp, remembers which blocks are IN and what
    /// amps / cab / drive each one uses, so the list can be searched without the amp.
    /// Restores the preset it started from - and its scene.
    /// </summary>
    public class PresetScanner
    {
        const int Amp1Block = 106;
        const int Amp2Block = 107;
        const int Cab1Block = 108;
        const int Drive1Block = 133;
        const int TypeParameter = 0;

        readonly AxeFxLink link;
        /// <summary>
        /// Volatile because the UI thread sets it while the scan loop reads it.
        /// </summary>
        public volatile bool Cancel;
        public bool Cancelled { get; private set; }
        public int Failed;
        public string Error;
        public readonly List<CachedPreset> Results = new List<CachedPreset>();
        public int ReturnedTo = -1;
        public bool ReadTypes = true;
        /// <summary>Mute the amp's Output 1 while presets are scanned (restored afterwards) - so the guitarist
        /// never hears the bank being walked.</summary>
        public bool MuteOutput = true;
        /// <summary>Output 1's level to put back when the scan finishes.</summary>
        public int RestoreVolume = 127;
        public int DelayMs = 450;

        /// <summary>A scan is already running somewhere (two at once would corrupt each other's results).</summary>
        static int running;
        public static bool Running { get { return running == 1; } }
        /// <summary>
        /// Atomically claims the single scan slot. Call it before Run; Run always frees the slot in
        /// its finally.
        /// </summary>
        public static bool TryStart() { return Interlocked.CompareExchange(ref running, 1, 0) == 0; }

        public PresetScanner(AxeFxLink link) { this.link = link; }

        public void Run(int from, int to, Action<int, int, int, string> progress)
        {
            List<int> all = new List<int>();
            for (int i = from; i <= to; i++) all.Add(i);
            Run(all, progress);
        }

        /// <summary>Reads exactly the presets in the list.</summary>
        public void Run(IList<int> presets, Action<int, int, int, string> progress)
        {
            // Set before anything else so progress can report the total even if the scan stops at
            // once.
            Total = presets.Count;
            try
            {
                string err;
                // Read before muting or switching so both can be put back. A negative preset or a
                // scene of 0 or less means unknown and is not restored.
                int restore = link.GetPresetNumber(out err);
                int restoreScene = link.GetScene(out err);
                if (MuteOutput) link.SendFunction("out1Volume", 0);
                link.SuppressAutoRefresh = true;
                int done = 0, consecutiveFails = 0;
                try
                {
                    foreach (int n in presets)
                    {
                        if (Cancel) { Cancelled = true; break; }
                        string svErr;
                        if (!link.SelectPresetVerified(n, DelayMs, out svErr))
                        {
                            // The amp didn't switch: reading anyway would store whatever preset happened to be
                            // there. Report it and, if nothing has been read after two misses, stop.
                            Failed++; consecutiveFails++; done++;
                            if (progress != null) progress(done, Total, n, "(didn't load)");
                            // The walk stops on misses only while nothing has been read. After one
                            // success, misses are just counted.
                            if (Results.Count == 0 && consecutiveFails >= 2) { Error = svErr; break; }
                            continue;
                        }
                        CachedPreset p = ReadPreset(n);
                        // One retry after a pause. A second failure counts the preset as failed.
                        if (p == null) { Thread.Sleep(400); p = ReadPreset(n); }
                        if (p != null) Results.Add(p); else Failed++;
                        done++;
                        if (progress != null) progress(done, Total, n, p != null ? p.Name : "(no reply)");
                        // Three failures out of three stops the scan. After any success Failed
                        // stays below done, so this never triggers.
                        if (done >= 3 && Failed == done) { Error = "The Axe-Fx II stopped answering."; break; }
                    }
                }
                finally
                {
                    // Runs even on cancel, a break or an exception.
                    link.SuppressAutoRefresh = false;
                    if (restore >= 0) { string restoreErr; link.SelectPresetVerified(restore, DelayMs, out restoreErr); ReturnedTo = restore; }
                    // The scene goes after the preset so it applies to the restored preset. The
                    // volume comes back last, once that preset is loaded.
                    if (restoreScene > 0) link.SelectScene(restoreScene);
                    if (MuteOutput) link.SendFunction("out1Volume", RestoreVolume);
                }
            }
            catch (Exception ex) { Error = ex.Message; }
            finally { Interlocked.Exchange(ref running, 0); }
        }

        public int Total;

        CachedPreset ReadPreset(int n)
        {
            string err;
            string name = link.GetPresetName(out err);
            if (name == null) return null;
            List<AxeFxBlockState> blocks = link.GetBlocks(out err) ?? new List<AxeFxBlockState>();
            CachedPreset p = new CachedPreset { Number = n, Name = name, Scanned = DateTime.Now };
            // A known block gives its code plus the last digit of its name, e.g. code "AMP" with
            // name "Amp 2" gives "AMP2". An unknown block gives "#" and its id.
            p.Blocks = string.Join(" ", blocks.Select(b => b.Info != null ? b.Info.Code + Suffix(b.Info.Name) : "#" + b.Id).ToArray());
            if (ReadTypes)
            {
                // The amp, the cab and the drive(s) catch almost everything you'd search for.
                HashSet<int> have = new HashSet<int>(blocks.Select(b => b.Id));
                p.Amp1 = have.Contains(Amp1Block) ? TypeName(Amp1Block) : "";
                p.Amp2 = have.Contains(Amp2Block) ? TypeName(Amp2Block) : "";
                p.Cab1 = have.Contains(Cab1Block) ? TypeName(Cab1Block) : "";
                p.Drive1 = have.Contains(Drive1Block) ? TypeName(Drive1Block) : "";
            }
            return p;
        }

        internal static string Suffix(string name)
        {
            // An empty name falls back to a space, which isn't a digit, so "".
            char last = name.Length > 0 ? name[name.Length - 1] : ' ';
            return char.IsDigit(last) ? last.ToString() : "";
        }

        /// <summary>The name of a block's currently-selected type, from its Type parameter.</summary>
        string TypeName(int block)
        {
            string name, error;
            link.GetParameter(block, TypeParameter, out name, out error);
            return name ?? "";
        }

        /// <summary>A friendly note about the scan's duration.</summary>
        public static string FormatMinutes(TimeSpan t)
        {
            // 59 s gives "under a minute". 150 s is 2.5 minutes, and Math.Round rounds half to
            // even, so "2 min".
            if (t.TotalSeconds < 60) return "under a minute";
            return ((int)Math.Round(t.TotalMinutes)) + " min";
        }
    }

    /// <summary>
    /// Steps through the active setlist: each song/section selects a preset and a scene on the amp.
    ///
    /// It keeps a record of what has been played, so a song that was jumped past shows as SKIPPED —
    /// a reminder to go back and play it.
    /// </summary>
    public class SetlistPlayer
    {
        readonly IAxeFxHost host;
        public int SongIndex { get; private set; }
        public int SectionIndex { get; private set; }

        AxeFxLink Link { get { return host.Link; } }

        int lastSentPreset = -1;
        /// <summary>Song indexes that have actually been reached.</summary>
        public readonly HashSet<int> Played = new HashSet<int>();
        /// <summary>
        /// The furthest song that has been reached. Any song before it that hasn't been played has been SKIPPED
        /// and shows as a reminder to go back and play it.
        /// </summary>
        public int FurthestSong = -1;
        /// <summary>When the overview was last opened or its cursor last moved.</summary>
        public DateTime LastBrowse = DateTime.MinValue;
        int playedSetlist = -1;

        public event Action Changed;
        public event Action<string> Message;

        public SetlistPlayer(IAxeFxHost host)
        {
            this.host = host;
            // FollowUnit runs whenever the link reports a state change.
            host.Link.StateChanged += FollowUnit;
        }

        void Say(string s) { if (Message != null) Message(s); }

        public Setlist Setlist
        {
            get
            {
                SetlistLibrary lib = host.Setlists;
                int a = lib.ActiveSetlist;
                // An out-of-range ActiveSetlist means no setlist.
                return a >= 0 && a < lib.Setlists.Count ? lib.Setlists[a] : null;
            }
        }

        public Song Song
        {
            get { Setlist s = Setlist; return s != null && SongIndex >= 0 && SongIndex < s.Songs.Count ? s.Songs[SongIndex] : null; }
        }

        public void SelectSetlist(int index)
        {
            SetlistLibrary lib = host.Setlists;
            if (index < 0 || index >= lib.Setlists.Count) return;
            // Only a real change of setlist resets the position and the played record. Changed is
            // raised either way.
            if (lib.ActiveSetlist != index) { lib.ActiveSetlist = index; SongIndex = 0; SectionIndex = 0; ResetPlayed(); }
            if (Changed != null) Changed();
        }

        public void GoSong(int i)
        {
            Setlist s = Setlist;
            if (s == null) { Say("No setlist is selected - open Setlists and choose (or create) one."); return; }
            if (s.Songs.Count == 0) { Say("The setlist \"" + s.Name + "\" has no songs."); return; }
            // Out of range does nothing, so NextSong on the last song stays put.
            if (i < 0 || i >= s.Songs.Count) return;
            SongIndex = i;
            SectionIndex = 0;
            // The played record belongs to one setlist. If ActiveSetlist was changed elsewhere,
            // the record is cleared before counting this song.
            if (playedSetlist != host.Setlists.ActiveSetlist) { Played.Clear(); FurthestSong = -1; playedSetlist = host.Setlists.ActiveSetlist; }
            Played.Add(i);
            FurthestSong = Math.Max(FurthestSong, i);
            // Going to a song closes the overview.
            Browsing = false;
            Recall(s.Songs[i], 0, true);
            if (Changed != null) Changed();
            Say("Song " + (i + 1) + ": " + s.Songs[i].Name + SectionText());
        }

        public void GoSection(int i)
        {
            Song s = Song;
            if (s == null) { GoSong(0); return; }
            if (i < 0) return;
            // Going past the last section moves to the next song. At the end of the last song
            // nothing happens.
            if (i >= s.Sections.Count)
            {
                Setlist setlist = Setlist;
                if (setlist != null && SongIndex + 1 < setlist.Songs.Count) GoSong(SongIndex + 1);
                return;
            }
            SectionIndex = i;
            Recall(s, i, false);
            if (Changed != null) Changed();
            Say("Song " + (SongIndex + 1) + ": " + s.Name + SectionText());
        }

        public void ResetPlayed() { Played.Clear(); FurthestSong = -1; playedSetlist = host.Setlists.ActiveSetlist; if (Changed != null) Changed(); }

        /// <summary>A song before the furthest one reached that was never played itself - i.e. missed.</summary>
        public bool IsSkipped(int i) { return i < FurthestSong && !Played.Contains(i); }

        /// <summary>
        /// The overview of the setlist's songs: while it is up, Browse moves a cursor over them and nothing
        /// recalls until BrowseGo (or a song is chosen).
        /// </summary>
        public bool Browsing { get; private set; }
        /// <summary>The setlist view for the stage monitor; turning it on closes the overview.</summary>
        public bool SetlistView { get; private set; }
        /// <summary>The overview's cursor (index into the setlist's songs). Valid while Browsing.</summary>
        public int Cursor { get; private set; }

        public void ToggleSetlistView()
        {
            SetlistView = !SetlistView;
            if (SetlistView) Browsing = false;
            if (Changed != null) Changed();
            Say(SetlistView ? "Setlist view on (Stage Monitor)." : "Setlist view off.");
        }

        public void ToggleOverview() { ShowOverview(!Browsing); }

        /// <summary>Opens (or closes) the overview over the current setlist.</summary>
        public void ShowOverview(bool show)
        {
            Browsing = show && Setlist != null && Setlist.Songs.Count > 0;
            if (Browsing) SetlistView = false;
            // The cursor starts on the current song.
            Cursor = Math.Max(0, SongIndex);
            LastBrowse = DateTime.Now;
            if (Changed != null) Changed();
        }
        /// <summary>Up/Down: move the overview cursor, opening it if it isn't up yet.</summary>
        public void Browse(int delta)
        {
            Setlist s = Setlist;
            if (s == null || s.Songs.Count == 0) { Say("No setlist is selected."); return; }
            // The first press only opens the overview; the cursor doesn't move.
            if (!Browsing) { ShowOverview(true); return; }
            Cursor = Math.Max(0, Math.Min(s.Songs.Count - 1, Cursor + delta));
            LastBrowse = DateTime.Now;
            if (Changed != null) Changed();
        }
        /// <summary>Enter with the overview up: go to the chosen song.</summary>
        public void BrowseGo() { if (Browsing) GoSong(Cursor); }
        /// <summary>Keypad digits: go straight to a song by number (1-based).</summary>
        public void JumpToSong(int number1) { GoSong(number1 - 1); }

        public void NextSong() { GoSong(SongIndex + 1); }
        public void PreviousSong() { GoSong(SongIndex - 1); }
        public void NextSection() { GoSection(SectionIndex + 1); }
        public void PreviousSection() { GoSection(SectionIndex - 1); }

        /// <summary>
        /// Recalls the current song from its first section, preset included.
        /// </summary>
        public void Reload() { GoSong(SongIndex); }

        string SectionText()
        {
            Song s = Song;
            // Out-of-range sections add nothing.
            return s != null && SectionIndex < s.Sections.Count ? "  -  " + s.Sections[SectionIndex].Name : "";
        }

        void Recall(Song song, int section, bool withPreset)
        {
            if (!Link.IsOutputOpen) { Say("No MIDI Out device is open (main window)."); return; }
            if (PresetScanner.Running) { Say("Presets are being read - wait for it to finish (or Cancel it)."); return; }
            // A song with no sections uses scene 1 and the song's preset.
            int scene = song.Sections.Count > section ? song.Sections[section].Scene : song.StartScene;
            int preset = song.PresetOf(section);
            // Send the preset unless only the section changes and it is the one last sent;
            // always send it when the amp is known to be on a different preset.
            bool sendPreset = !(!withPreset && preset == lastSentPreset) || (Link.CurrentPreset >= 0 && Link.CurrentPreset != preset);
            int tempo = song.Tempo;
            string err = null;
            // Serial round-trips: keep them off the UI thread so a sluggish unit can't freeze the window.
            Link.RunBackground(delegate
            {
                if (sendPreset)
                {
                    err = Link.SelectPreset(preset);
                    if (err == null) lastSentPreset = preset;
                    // Let the new preset finish loading before it is told about scene/tempo.
                    Thread.Sleep(120);
                }
                if (err == null) err = Link.SelectScene(scene);
                // Tempo is sent only on a song change, and 0 means the song sets none.
                if (err == null && withPreset && tempo > 0 && Link.IsConnected) { Thread.Sleep(30); err = Link.SetTempo(tempo); }
            }, delegate
            {
                if (err != null) Say(err);
            });
        }

        /// <summary>When the amp is changed by hand, follow it so the app still knows what is playing.</summary>
        void FollowUnit()
        {
            Song s = Song;
            // A scene of 0 or less means the amp's scene is not known.
            if (s == null || Link.CurrentScene <= 0) return;
            // If the current section already matches the amp, nothing changes. Otherwise the first
            // matching section wins, and with no match the position stays.
            if (SectionIndex < s.Sections.Count && s.Sections[SectionIndex].Scene == Link.CurrentScene && s.PresetOf(SectionIndex) == Link.CurrentPreset) return;
            for (int i = 0; i < s.Sections.Count; i++)
            {
                if (s.Sections[i].Scene == Link.CurrentScene && s.PresetOf(i) == Link.CurrentPreset)
                {
                    SectionIndex = i;
                    if (Changed != null) Changed();
                    return;
                }
            }
        }

        public void Clamp()
        {
            Setlist setlist = Setlist;
            int count = setlist != null ? setlist.Songs.Count : 0;
            // An empty or missing setlist leaves index 0.
            if (SongIndex >= count) SongIndex = Math.Max(0, count - 1);
            Song x = Song;
            if (x == null || SectionIndex >= x.Sections.Count) SectionIndex = 0;
        }

        /// <summary>
        /// Moves to the given song and section without recalling anything, clamped to the active setlist.
        /// </summary>
        public void SetPosition(int song, int section)
        {
            SongIndex = Math.Max(0, song);
            SectionIndex = Math.Max(0, section);
            Clamp();
            if (Changed != null) Changed();
        }

        /// <summary>SetThreadExecutionState: keeps the machine and the display from sleeping while on.</summary>
        [DllImport("kernel32.dll")]
        static extern uint SetThreadExecutionState(uint esFlags);

        const uint ES_CONTINUOUS = 0x80000000;
        const uint ES_SYSTEM_REQUIRED = 0x00000001;
        const uint ES_DISPLAY_REQUIRED = 0x00000002;

        public static void KeepAwake(bool on)
        {
            // The flags stay in force until changed. ES_CONTINUOUS alone clears the earlier
            // request. Failures of the call are ignored.
            try { SetThreadExecutionState(on ? ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED : ES_CONTINUOUS); }
            catch (Exception) { }
        }
    }
}

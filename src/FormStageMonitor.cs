/*
 * Draws a full-screen stage display entirely in OnPaint, from state held by the host's player,
 * link, settings and monitor state. Events from those objects, plus a 250 ms timer, only
 * invalidate the window, and every paint rebuilds the whole picture from the current state.
 * OnPaint lays the screen out in one rectangle that shrinks as it goes: the header takes the top,
 * the tuner, message and block strips are cut from the bottom in that order, and whatever remains
 * goes to the song or the list. The constructor is private, so Open is the way to create the
 * window; it places the window before showing it. Closing the window stops the timer and removes
 * every handler the constructor added.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>
    /// The stage monitor: a big display for a second screen or TV, readable from about 10 feet - setlist, song,
    /// section (coloured by its kind), next song, preset and scene, the song's banner, notes, tuner, tempo light,
    /// block tiles, a message, the set timer and the clock; the setlist overview (browse, then Go) and the setlist view.
    /// Keys: L = setlist view, S = overview, Up / Down = cursor, Enter = Go, Esc = close.
    /// </summary>
    public class FormStageMonitor : Form
    {
        /// <summary>
        /// The settings, player and link are read through the host on every use (see S, Player,
        /// Link), so a replaced object is picked up on the next paint.
        /// </summary>
        readonly IAxeFxHost host;
        readonly Timer tick = new Timer { Interval = 250 };
        /// <summary>
        /// Both start at MinValue, so the tempo light starts dark and the tuner stays hidden until
        /// the first beat or tuner data arrives.
        /// </summary>
        DateTime beat = DateTime.MinValue, tunerSeen = DateTime.MinValue;
        /// <summary>
        /// Drawing treats 63 as no offset (off = tunerCents - 63), so before any data the tuner
        /// would read 0.
        /// </summary>
        int tunerNote, tunerString, tunerCents = 63;

        /// <summary>True when there is only one screen and the monitor is an ordinary window.</summary>
        public bool Preview { get; private set; }

        StageMonitorSettings S { get { return host.MonitorSettings; } }
        SetlistPlayer Player { get { return host.Player; } }
        AxeFxLink Link { get { return host.Link; } }

        /// <summary>
        /// Placement comes before Show so the window first appears with its final bounds and border
        /// style.
        /// </summary>
        public static FormStageMonitor Open(IAxeFxHost host, IWin32Window owner)
        {
            FormStageMonitor f = new FormStageMonitor(host);
            f.PlaceOnScreen();
            f.Show(owner);
            return f;
        }

        FormStageMonitor(IAxeFxHost host)
        {
            this.host = host;
            Text = "Stage Monitor";
            ShowInTaskbar = false;
            KeyPreview = true;
            // The whole client area is painted in OnPaint, double buffered to avoid flicker, and
            // ResizeRedraw is needed because every size is derived from the client size.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);

            // The handlers are held in locals so FormClosed removes exactly the delegates added
            // here; the anonymous tempo handler could not be removed any other way.
            Action redraw = Redraw;
            Action<int, int, int> tuner = OnTuner;
            Action tempo = delegate { beat = DateTime.Now; Redraw(); };
            Player.Changed += redraw;
            host.MonitorState.Changed += redraw;
            Link.StateChanged += redraw;
            Link.TunerData += tuner;
            Link.TempoBeat += tempo;
            tick.Tick += delegate
            {
                // The overview closes itself once no browse step has happened for OverviewSeconds.
                // The repaint on every tick keeps the clock, set timer and tempo light current,
                // and it hides the tuner 1.5 s after its last data.
                if (Player.Browsing && (DateTime.Now - Player.LastBrowse).TotalSeconds > S.OverviewSeconds) Player.ShowOverview(false);
                Invalidate();
            };
            tick.Start();
            // The host's objects outlive this window, so without these removals their events would
            // keep referencing the closed form.
            FormClosed += delegate
            {
                tick.Stop();
                Player.Changed -= redraw;
                host.MonitorState.Changed -= redraw;
                Link.StateChanged -= redraw;
                Link.TunerData -= tuner;
                Link.TempoBeat -= tempo;
            };
        }

        /// <summary>Full screen and borderless on the chosen screen, or an ordinary window when there is only one screen.</summary>
        public void PlaceOnScreen()
        {
            Screen screen = S.FindScreen();
            // The monitor falls back to a preview window when the configured screen is not found
            // or when only one screen exists.
            Preview = screen == null || Screen.AllScreens.Length < 2;
            WindowState = FormWindowState.Normal;
            StartPosition = FormStartPosition.Manual;
            if (Preview)
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                // For example, a 1366 x 728 working area gives a 1024 x 600 window at left + 171,
                // top + 64; a smaller area caps the window at its own size.
                Size = new Size(Math.Min(1024, area.Width), Math.Min(600, area.Height));
                Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
                TopMost = false;
            }
            else
            {
                FormBorderStyle = FormBorderStyle.None;
                // This covers the whole screen, taskbar area included, and TopMost keeps the
                // window above other windows.
                Bounds = screen.Bounds;
                TopMost = true;
            }
        }

        void Redraw()
        {
            // Events can still arrive from the host after disposal; invalidating a disposed form
            // would throw.
            if (!IsDisposed) Invalidate();
        }

        void OnTuner(int note, int str, int cents)
        {
            tunerNote = note; tunerString = str; tunerCents = cents;
            tunerSeen = DateTime.Now;
            Redraw();
        }

        /// <summary>
        /// keyData includes modifier keys, so only the plain keys match (Shift+L falls through to
        /// the base class). Returning true consumes the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.L: Player.ToggleSetlistView(); return true;
                case Keys.S: Player.ToggleOverview(); return true;
                case Keys.Up: Player.Browse(-1); return true;
                case Keys.Down: Player.Browse(1); return true;
                case Keys.Enter: Player.BrowseGo(); return true;
                case Keys.Escape: Close(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ------------------------------------------------------------------ drawing

        Color Back { get { return S.HighContrast ? Color.White : Color.FromArgb(12, 14, 20); } }
        /// <summary>
        /// With high contrast, dark text is drawn on a white background; otherwise light text on a
        /// near-black one.
        /// </summary>
        Color Fore { get { return S.HighContrast ? Color.Black : Color.FromArgb(235, 238, 245); } }
        Color Dim { get { return S.HighContrast ? Color.FromArgb(60, 60, 60) : Color.FromArgb(140, 148, 165); } }
        Color Accent { get { return S.HighContrast ? Color.FromArgb(0, 60, 170) : Ui.Amber; } }

        /// <summary>The colour of a section by its kind (the words of the song editor's section names).</summary>
        static Color SectionColor(string name)
        {
            // A null name is treated as empty and gets the grey fallback. The checks run in order,
            // so "Chorus solo" is red, and "Pre-chorus" also counts as chorus.
            string n = (name ?? "").ToLowerInvariant();
            if (n.Contains("chorus")) return Color.FromArgb(220, 60, 60);
            if (n.Contains("solo")) return Color.FromArgb(230, 140, 20);
            if (n.Contains("verse")) return Color.FromArgb(50, 150, 230);
            if (n.Contains("bridge")) return Color.FromArgb(160, 90, 220);
            if (n.Contains("intro") || n.Contains("outro")) return Color.FromArgb(40, 170, 110);
            return Color.FromArgb(120, 130, 150);
        }

        /// <summary>
        /// These formats are shared by every paint and are never changed after they are created.
        /// </summary>
        static readonly StringFormat OneLine = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        static readonly StringFormat Centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        static readonly StringFormat TopCenter = new StringFormat { Alignment = StringAlignment.Center };
        static readonly StringFormat TopLeft = new StringFormat();

        /// <summary>
        /// Each call creates a new font that the caller disposes. Sizes are in pixels, so they
        /// follow the text unit u directly, with a floor of 6 px.
        /// </summary>
        Font F(float size, FontStyle style = FontStyle.Bold)
        {
            return new Font("Microsoft Sans Serif", Math.Max(6f, size), style, GraphicsUnit.Pixel);
        }

        /// <summary>Writes one line of text at the top of the area and moves the area below it.</summary>
        void Line(Graphics g, ref RectangleF area, string text, float size, Color color, FontStyle style = FontStyle.Bold)
        {
            // Empty text or an exhausted area draws nothing and leaves the area unchanged. Each
            // row is 1.3 x size high, so a 20 px line moves the top down 26 px and cuts the height
            // by 26 px.
            if (string.IsNullOrEmpty(text) || area.Height <= 0) return;
            using (Font f = F(size, style))
            using (SolidBrush b = new SolidBrush(color))
                g.DrawString(text, f, b, new RectangleF(area.Left, area.Top, area.Width, size * 1.3f), OneLine);
            area = new RectangleF(area.Left, area.Top + size * 1.3f, area.Width, area.Height - size * 1.3f);
        }

        string PresetText(int preset)
        {
            CachedPreset c = host.Cache.Find(preset);
            // The name comes from the preset cache. Failing that, the live name is used, but only
            // when this is the preset currently loaded; otherwise just the number is shown.
            string name = c != null && c.Name.Length > 0 ? c.Name : preset == Link.CurrentPreset ? Link.CurrentPresetName : "";
            return "Preset " + preset + (string.IsNullOrEmpty(name) ? "" : "  " + name);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.Clear(Back);
            // SafeMargin is a percentage per side; at 5 on a 1920-wide screen, the area starts at
            // x = 96 and is 1728 wide.
            float margin = S.SafeMargin / 100f;
            RectangleF area = new RectangleF(ClientSize.Width * margin, ClientSize.Height * margin,
                ClientSize.Width * (1 - 2 * margin), ClientSize.Height * (1 - 2 * margin));
            if (S.BurnInShift)
            {
                // a slow walk around a small square, one step a minute, so nothing stays on the same pixels
                int step = (int)(DateTime.Now.Ticks / TimeSpan.TicksPerMinute % 8);
                int[] dx = { 0, 4, 8, 8, 8, 4, 0, 0 }, dy = { 0, 0, 0, 4, 8, 8, 8, 4 };
                area.Offset(dx[step] - 4, dy[step] - 4);
            }
            // A further 2 % inset on each side, applied after the burn-in shift.
            area.Inflate(-area.Width * 0.02f, -area.Height * 0.02f);
            // The text unit is 1/28 of the area height, scaled by TextScale clamped to 60-160.
            // With a 1000 px area and TextScale 100, u is about 35.7 px; TextScale 200 is clamped
            // to 160, giving about 57.1 px.
            float u = area.Height / 28f * Math.Max(60, Math.Min(160, S.TextScale)) / 100f;   // the text unit

            if (host.MonitorState.TestPattern) { DrawTestPattern(g, area, u); return; }
            // The tuner counts only for 1.5 s after the last TunerData call. Mode "full" replaces
            // everything else on the screen, and any other mode except "off" draws a strip at the
            // bottom.
            bool tuning = S.TunerMode != "off" && (DateTime.Now - tunerSeen).TotalMilliseconds < 1500;
            if (tuning && S.TunerMode == "full") { DrawTuner(g, area, u, true); return; }

            // The header must come first because it moves the top down by 2u. Each bottom strip is
            // drawn at the current area.Bottom and then subtracted, so the tuner, message and
            // blocks stack upward in that order.
            DrawTop(g, ref area, u);
            if (tuning) DrawTuner(g, new RectangleF(area.Left, area.Bottom - 3.2f * u, area.Width, 3.2f * u), u, false);
            if (tuning) area.Height -= 3.6f * u;
            if (!string.IsNullOrEmpty(host.MonitorState.Message))
            {
                using (Brush b = new SolidBrush(Color.FromArgb(200, 30, 30)))
                    g.FillRectangle(b, area.Left, area.Bottom - 3f * u, area.Width, 3f * u);
                RectangleF m = new RectangleF(area.Left + u, area.Bottom - 2.7f * u, area.Width - 2 * u, 2.6f * u);
                Line(g, ref m, host.MonitorState.Message, 2f * u, Color.White);
                // The height taken (3.4u) exceeds the 3u band, which leaves a 0.4u gap above the
                // message band.
                area.Height -= 3.4f * u;
            }
            if (S.ShowBlocks && Link.Blocks.Count > 0)
            {
                DrawBlocks(g, new RectangleF(area.Left, area.Bottom - 2.2f * u, area.Width, 2.2f * u), u);
                area.Height -= 2.6f * u;
            }
            // Browsing takes precedence, so the overview with its cursor shows even when the
            // setlist view is also on.
            if (Player.Browsing || Player.SetlistView) DrawList(g, area, u, Player.Browsing);
            else DrawSong(g, area, u);
        }

        void DrawTop(Graphics g, ref RectangleF area, float u)
        {
            Setlist setlist = Player.Setlist;
            string right = "";
            if (S.ShowTimer && host.MonitorState.SetStarted.HasValue)
            {
                TimeSpan t = DateTime.Now - host.MonitorState.SetStarted.Value;
                // TotalHours keeps counting past a day; for example, 1 h 5 min 9 s shows as "SET
                // 1:05:09".
                right += "SET " + (int)t.TotalHours + t.ToString(@"\:mm\:ss");
            }
            if (S.ShowClock) right += (right.Length > 0 ? "     " : "") + DateTime.Now.ToString("HH:mm");
            using (Font f = F(1.2f * u))
            using (SolidBrush b = new SolidBrush(Dim))
            {
                // The right-hand text is measured so it can be drawn flush right, and the setlist
                // name is clipped to the width that remains after that text and the tempo light.
                SizeF size = g.MeasureString(right, f);
                g.DrawString(right, f, b, area.Right - size.Width, area.Top);
                g.DrawString(setlist != null ? setlist.Name.ToUpperInvariant() : "NO SETLIST", f, b,
                    new RectangleF(area.Left + 1.6f * u, area.Top, area.Width - size.Width - 2.6f * u, 1.6f * u));
            }
            // the tempo light: lit for a moment on each beat from the unit
            Color light = (DateTime.Now - beat).TotalMilliseconds < 120 ? Color.FromArgb(255, 50, 30) : Color.FromArgb(70, 25, 25);
            using (SolidBrush b = new SolidBrush(light)) g.FillEllipse(b, area.Left, area.Top + 0.2f * u, 1.1f * u, 1.1f * u);
            // The header uses 2u of height, and the rest of the layout starts below it.
            area = new RectangleF(area.Left, area.Top + 2f * u, area.Width, area.Height - 2f * u);
        }

        void DrawSong(Graphics g, RectangleF area, float u)
        {
            Setlist setlist = Player.Setlist;
            Song song = Player.Song;
            if (song == null)
            {
                Line(g, ref area, setlist == null ? "No setlist selected" : "No songs in this setlist", 2.5f * u, Dim);
                // A negative current preset is shown as preset 0.
                Line(g, ref area, PresetText(Math.Max(0, Link.CurrentPreset)) + (Link.CurrentScene > 0 ? "   Scene " + Link.CurrentScene : ""), 1.6f * u, Accent);
                return;
            }
            if (!string.IsNullOrEmpty(song.Banner))
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(255, 196, 0))) g.FillRectangle(b, area.Left, area.Top, area.Width, 2.6f * u);
                RectangleF r = new RectangleF(area.Left + u, area.Top + 0.2f * u, area.Width - 2 * u, 2.4f * u);
                Line(g, ref r, song.Banner.ToUpperInvariant(), 1.9f * u, Color.Black);
                // The banner band is 2.6u high, and the song details start 3u below its top.
                area = new RectangleF(area.Left, area.Top + 3f * u, area.Width, area.Height - 3f * u);
            }
            int si = Player.SectionIndex;
            // The song position is shown 1-based; SongIndex 2 in a set of ten shows "3 / 10".
            Line(g, ref area, (Player.SongIndex + 1) + " / " + setlist.Songs.Count + (song.Tempo > 0 ? "      " + song.Tempo + " BPM" : ""), 1.2f * u, Dim);
            Line(g, ref area, song.Name, 3.4f * u, Fore);
            // A section index past the end, including for a song without sections, skips the
            // section line. The line also names the next section when there is one.
            if (si < song.Sections.Count)
            {
                SongSection section = song.Sections[si];
                Color c = SectionColor(section.Name);
                using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, area.Left, area.Top + 0.2f * u, 0.6f * u, 2.4f * u);
                RectangleF r = new RectangleF(area.Left + u, area.Top, area.Width - u, area.Height);
                Line(g, ref r, section.Name.ToUpperInvariant() + (si + 1 < song.Sections.Count ? "      then " + song.Sections[si + 1].Name : ""), 2.2f * u, c);
                // Only the vertical position is taken from the indented rectangle, so the
                // following lines start again at the full width.
                area = new RectangleF(area.Left, r.Top, area.Width, r.Height);
            }
            // The preset is the current section's (via PresetOf). The scene is the live scene when
            // the unit reports one above 0, and the song's start scene otherwise.
            Line(g, ref area, PresetText(song.PresetOf(si)) + "   Scene " + (Link.CurrentScene > 0 ? Link.CurrentScene : song.StartScene), 1.6f * u, Accent);
            string next = Player.SongIndex + 1 < setlist.Songs.Count ? "Next: " + setlist.Songs[Player.SongIndex + 1].Name : "Last song of the set";
            // Skipped songs are collected across the whole set, not just those before the current
            // song.
            var skipped = Enumerable.Range(0, setlist.Songs.Count).Where(Player.IsSkipped).ToList();
            Line(g, ref area, next, 1.6f * u, Dim);
            if (skipped.Count > 0)
                Line(g, ref area, "SKIPPED: " + string.Join(", ", skipped.Select(i => (i + 1) + ". " + setlist.Songs[i].Name)), 1.3f * u, Color.FromArgb(220, 40, 40));
            // Notes fill whatever height is left, in a regular font and wrapped, unlike the
            // single-line calls above.
            if (S.ShowNotes && !string.IsNullOrWhiteSpace(song.Notes))
            {
                area.Y += 0.4f * u; area.Height -= 0.4f * u;
                using (Font f = F(1.4f * u, FontStyle.Regular))
                using (SolidBrush b = new SolidBrush(Fore))
                    g.DrawString(song.Notes, f, b, area);
            }
        }

        /// <summary>The overview (with its cursor) or the setlist view: every song, played and skipped ones marked.</summary>
        void DrawList(Graphics g, RectangleF area, float u, bool overview)
        {
            Setlist setlist = Player.Setlist;
            if (setlist == null) return;
            Line(g, ref area, (overview ? "SETLIST - choose a song, then Go" : "SETLIST") + ":  " + setlist.Name, 1.8f * u, Accent);
            float row = 1.75f * u;
            // At least one row is always shown. The first row tries to centre the marked song,
            // clamped so the list end stays filled. With 30 songs, 10 rows and the mark at 27,
            // first = min(22, 20) = 20, which shows songs 21-30; with the mark at 3, first is 0.
            int rows = Math.Max(1, (int)(area.Height / row));
            int mark = overview ? Player.Cursor : Player.SongIndex;
            int first = Math.Max(0, Math.Min(mark - rows / 2, setlist.Songs.Count - rows));
            for (int i = first; i < setlist.Songs.Count && i < first + rows; i++)
            {
                Song s = setlist.Songs[i];
                RectangleF r = new RectangleF(area.Left, area.Top + (i - first) * row, area.Width, row);
                if (i == mark)
                    using (SolidBrush b = new SolidBrush(overview ? Color.FromArgb(40, 100, 200) : Color.FromArgb(60, 66, 80))) g.FillRectangle(b, r);
                // The state label follows a fixed priority: playing, then skipped, then played.
                string state = i == Player.SongIndex ? "  < playing" : Player.IsSkipped(i) ? "  SKIPPED" : Player.Played.Contains(i) ? "  played" : "";
                Color c = Player.IsSkipped(i) ? Color.FromArgb(230, 50, 50) : Player.Played.Contains(i) && i != Player.SongIndex ? Dim : i == mark ? Color.White : Fore;
                // The song's own preset comes first, followed by the section presets that are 0 or
                // above, with duplicates removed. A song on 5 with sections 5, -1 and 8 shows "(5
                // 8)".
                string presets = string.Join(" ", s.Sections.Select(x => x.Preset).Where(p => p >= 0).Prepend(s.Preset).Distinct());
                Line(g, ref r, (i + 1) + ".  " + s.Name + "    (" + presets + ")" + state, 1.35f * u, c);
            }
        }

        void DrawBlocks(Graphics g, RectangleF area, float u)
        {
            // Blocks whose info says they cannot be bypassed are hidden, and blocks without info
            // are kept.
            var shown = Link.Blocks.Where(b => b.Info == null || b.Info.CanBypass).ToList();
            // Tiles share the width equally up to 6u each, and each tile leaves a 0.3u gap.
            float w = Math.Min(6f * u, area.Width / Math.Max(1, shown.Count));
            using (Font f = F(0.9f * u))
                for (int i = 0; i < shown.Count; i++)
                {
                    AxeFxBlockState b = shown[i];
                    RectangleF r = new RectangleF(area.Left + i * w, area.Top, w - 0.3f * u, area.Height);
                    Color back = b.Engaged ? Color.FromArgb(30, 150, 60) : S.HighContrast ? Color.FromArgb(210, 210, 210) : Color.FromArgb(45, 50, 62);
                    using (SolidBrush br = new SolidBrush(back)) g.FillRectangle(br, r);
                    // The label is the block code plus the suffix from its name, or the raw name
                    // when there is no info; XY blocks add their current side.
                    string text = (b.Info != null ? b.Info.Code + PresetScanner.Suffix(b.Info.Name) : b.Name)
                        + (b.Info != null && b.Info.XY ? (b.IsX ? " X" : " Y") : "");
                    using (SolidBrush br = new SolidBrush(b.Engaged ? Color.White : Dim))
                        g.DrawString(text, f, br, r, Centered);
                }
        }

        void DrawTuner(Graphics g, RectangleF area, float u, bool full)
        {
            // For example, tunerCents 66 gives an offset of +3, which is more than 2, so the
            // display is orange and reads "+3".
            int off = tunerCents - 63;
            bool inTune = Math.Abs(off) <= 2;
            Color c = inTune ? Color.FromArgb(40, 200, 80) : Color.FromArgb(255, 140, 0);
            // The string number is clamped to 0-5 and shown as 1-6.
            string note = FormAxeFxMain.NoteName(tunerNote) + "   string " + (Math.Max(0, Math.Min(5, tunerString)) + 1) + "   " + (off > 0 ? "+" : "") + off;
            RectangleF text = full ? new RectangleF(area.Left, area.Top + area.Height * 0.2f, area.Width, area.Height * 0.4f) : area;
            using (Font f = F(full ? 5f * u : 1.5f * u))
            using (SolidBrush b = new SolidBrush(c))
                g.DrawString(note, f, b, text, full ? TopCenter : TopLeft);
            RectangleF bar = full ? new RectangleF(area.Left, area.Top + area.Height * 0.65f, area.Width, 2.5f * u)
                                  : new RectangleF(area.Left, area.Top + 1.8f * u, area.Width, area.Height - 1.8f * u);
            using (Pen p = new Pen(Dim, 2)) g.DrawRectangle(p, bar.X, bar.Y, bar.Width, bar.Height);
            using (Pen p = new Pen(Color.FromArgb(40, 200, 80), 3)) g.DrawLine(p, bar.Left + bar.Width / 2, bar.Top, bar.Left + bar.Width / 2, bar.Bottom);
            // The marker sits at tunerCents/127 of the bar width, so 63 falls just left of the
            // green centre line.
            float x = bar.Left + tunerCents / 127f * bar.Width;
            using (SolidBrush b = new SolidBrush(c)) g.FillRectangle(b, x - u * 0.4f, bar.Top, u * 0.8f, bar.Height);
        }

        void DrawTestPattern(Graphics g, RectangleF area, float u)
        {
            Color[] bars = { Color.White, Color.Yellow, Color.Cyan, Color.Lime, Color.Magenta, Color.Red, Color.Blue, Color.Black };
            // The pattern uses the full client size and ignores the margins; the red rectangle
            // drawn afterwards shows the area the other screens actually use.
            float w = ClientSize.Width / (float)bars.Length;
            for (int i = 0; i < bars.Length; i++)
                using (SolidBrush b = new SolidBrush(bars[i])) g.FillRectangle(b, i * w, 0, w + 1, ClientSize.Height / 3f);
            using (Pen p = new Pen(Color.Gray))
            {
                for (int x = 0; x < ClientSize.Width; x += 50) g.DrawLine(p, x, ClientSize.Height / 3, x, ClientSize.Height);
                for (int y = ClientSize.Height / 3; y < ClientSize.Height; y += 50) g.DrawLine(p, 0, y, ClientSize.Width, y);
            }
            using (Pen p = new Pen(Color.Red, 3)) g.DrawRectangle(p, area.X, area.Y, area.Width, area.Height);
            RectangleF r = new RectangleF(area.Left, ClientSize.Height / 2f, area.Width, 4 * u);
            Line(g, ref r, "TEST  " + ClientSize.Width + " x " + ClientSize.Height + "   text " + S.TextScale + "%   margin " + S.SafeMargin + "%", 2f * u, Fore);
        }
    }
}

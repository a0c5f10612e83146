/*
 * Drives the main window and its smaller windows end to end against the unit behind a Bench, then
 * checks the result through the link's read-back calls (preset, scene, parameters) or through the
 * unit's record of what it received. Each test runs inside UiThread.Run, and it waits with
 * UiThread.Pump until a condition holds or the time runs out, because connection, reading and MIDI
 * replies finish asynchronously. After each action, Settle is called before reading state back
 * from the unit, so the read does not race the change just sent. Files written by a test are
 * removed in finally blocks, so each run starts from the same files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MidiControl.Tests
{
    /// <summary>The jobs of shared/JOBS.md through FormAxeFxMain as the host, on the Axe-Fx II stand-in.</summary>
    public class JobTests
    {
        /// <summary>
        /// Returns the current preset and scene as one tuple so a single Assert.Equal can check
        /// both; the error outputs of the two reads are discarded.
        /// </summary>
        static (int preset, int scene) Where(Bench b) => (b.Main.Link.GetPresetNumber(out _), b.Main.Link.GetScene(out _));

        /// <summary>
        /// Checks that the window connects without a click, releases the output when the external
        /// editor button is pressed, and reconnects afterwards.
        /// </summary>
        [Fact]
        public void Start_connects_by_itself_and_hands_the_ports_to_axe_edit_and_back()
        {
            UiThread.Run(() =>
            {
                // The variable is set for the whole process and is never reset, so later tests in
                // the same process also see it.
                Environment.SetEnvironmentVariable("AXE_EDIT_SECONDS", "1");
                using (var bench = new Bench("", false, "showVersionHistoryOnStartup=false", "autoMidiTestDone=true", "showAxeEditInfo=false",
                                             "axeEditPath=" + Path.Combine(Bench.Folder, "Axe-Edit.exe")))
                {
                    bench.Main.Show();
                    Assert.True(UiThread.Pump(() => bench.Main.Link.IsConnected), "no connection at start");
                    ToolStrip toolbar = Bench.Find<ToolStrip>(bench.Main, t => true);
                    // Fourteen toolbar items are expected; adding or removing a toolbar button
                    // changes this count.
                    Assert.Equal(14, toolbar.Items.Count);
                    toolbar.Items.Cast<ToolStripItem>().First(i => i.Text == "Axe-Edit").PerformClick();
                    // The output is expected to be closed as soon as PerformClick returns, before
                    // any pumping, so the hand-over happens synchronously in the click handler.
                    Assert.False(bench.Main.Link.IsOutputOpen);
                    // The wait is 20 seconds, longer than the default used elsewhere, because
                    // reconnection only starts after the editor has closed.
                    Assert.True(UiThread.Pump(() => bench.Main.Link.IsConnected, 20000), "no reconnection after Axe-Edit closed");
                }
            });
        }

        /// <summary>
        /// Walks a two-song setlist. A section with its own Preset overrides the song's preset, and
        /// stepping past the last section moves on to the next song.
        /// </summary>
        [Fact]
        public void Setlist_player_steps_songs_and_sections_on_the_unit()
        {
            UiThread.Run(() =>
            {
                using (var bench = new Bench())
                {
                    // Section "Solo" sets Preset 5, so reaching it changes both preset and scene;
                    // "Verse" has none and keeps the song's preset 1.
                    var one = new Song { Name = "One", Preset = 1, Sections = { new SongSection { Name = "Verse", Scene = 2 }, new SongSection { Name = "Solo", Scene = 6, Preset = 5 } } };
                    var two = new Song { Name = "Two", Preset = 128, Tempo = 100, Sections = { new SongSection { Name = "Main", Scene = 3 } } };
                    bench.Main.Setlists.Setlists.Add(new Setlist { Name = "Gig", Songs = { one, two } });
                    SetlistPlayer player = bench.Main.Player;
                    player.SelectSetlist(0);
                    player.GoSong(0);
                    bench.Settle();
                    Assert.Equal((1, 2), Where(bench));
                    player.NextSection();
                    bench.Settle();
                    Assert.Equal((5, 6), Where(bench));
                    player.NextSection();                       // past the last section: the next song
                    bench.Settle();
                    Assert.Equal((128, 3), Where(bench));
                    // The song's Tempo of 100 is expected to read back from parameter 141, 32, the
                    // same parameter the function dialog test sets to 140.
                    Assert.Equal(100, bench.Main.Link.GetParameter(141, 32, out _, out _));
                    // Going back lands on the first section of song One again, not on its last
                    // section, hence (1, 2) and not (5, 6).
                    player.PreviousSong();
                    bench.Settle();
                    Assert.Equal((1, 2), Where(bench));
                }
            });
        }

        /// <summary>
        /// Scans presets 1 and 5 into a cache that already holds 1 and 2, then checks the merge and
        /// the settings file written by FinishScan.
        /// </summary>
        [Fact]
        public void A_preset_read_is_merged_and_saved_by_the_main_window()
        {
            UiThread.Run(() =>
            {
                using (var bench = new Bench())
                {
                    bench.Main.Cache.Put(new CachedPreset { Number = 1, Name = "old name" });
                    bench.Main.Cache.Put(new CachedPreset { Number = 2, Name = "kept" });
                    // TryStart is expected to succeed before a scanner is built; it is asserted so
                    // that a scan still marked as running fails here and not later.
                    Assert.True(PresetScanner.TryStart());
                    var scanner = new PresetScanner(bench.Main.Link) { DelayMs = 200 };
                    scanner.Run(new[] { 1, 5 }, null);
                    Assert.Equal(0, scanner.ReturnedTo);
                    // FinishScan reports two presets read. The merged cache keeps entry 2, which
                    // the scan did not touch, replaces entry 1's "old name" with the name read
                    // from the unit, and adds entry 5, giving 1, 2, 5.
                    Assert.Contains("Read 2 presets", bench.Main.FinishScan(scanner, bench.Main));
                    Assert.Equal(new[] { 1, 2, 5 }, bench.Main.Cache.Presets.Select(p => p.Number));
                    Assert.Equal("Recto2 Red Modern", bench.Main.Cache.Find(1).Amp1);
                    Assert.Contains("twin", bench.Main.Cache.Find(5).SearchText());
                    // A fresh PresetCache loaded from the mapped config file proves the merge was
                    // written to disk, not only kept in memory.
                    var saved = new PresetCache();
                    saved.Load(System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(new System.Configuration.ExeConfigurationFileMap
                        { ExeConfigFilename = Path.Combine(Bench.Folder, "AxeFXIIControlSettings.config") }, System.Configuration.ConfigurationUserLevel.None).AppSettings);
                    Assert.Equal("Recto Lead", saved.Find(1).Name);
                    Assert.Equal("Axe-Fx II XL+", saved.Model);
                }
            });
        }

        /// <summary>
        /// ProcessCmdKey is protected, so reflection is used to call it with an empty Message. The
        /// assert requires the form to report the key as handled.
        /// </summary>
        static void Key(Form f, Keys key)
        {
            var args = new object[] { new Message(), key };
            Assert.True((bool)f.GetType().GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, args));
        }

        /// <summary>
        /// Exercises the stage monitor's keys: the overview opens and closes on its own, browsing
        /// moves only a cursor, Enter commits the song, and Escape closes the monitor.
        /// </summary>
        [Fact]
        public void Stage_monitor_overview_opens_moves_and_goes_and_closes_by_itself()
        {
            UiThread.Run(() =>
            {
                using (var bench = new Bench())
                {
                    bench.Main.Setlists.Setlists.Add(new Setlist { Name = "Gig", Songs = { new Song { Name = "A", Preset = 0 }, new Song { Name = "B", Preset = 1 }, new Song { Name = "C", Preset = 2 } } });
                    SetlistPlayer player = bench.Main.Player;
                    player.SelectSetlist(0);
                    player.GoSong(0);
                    // Three seconds to close; the pump below allows six, twice that, before
                    // failing.
                    bench.Main.MonitorSettings.OverviewSeconds = 3;
                    FormStageMonitor monitor = FormStageMonitor.Open(bench.Main, bench.Main);
                    Assert.True(monitor.Preview);                   // one screen here
                    Key(monitor, Keys.S);
                    Assert.True(player.Browsing);
                    Assert.True(UiThread.Pump(() => !player.Browsing, 6000), "the overview stayed open");
                    // With the overview closed, the first Down only reopens it with the cursor on
                    // song 0, so two more presses are needed to reach cursor 2.
                    Key(monitor, Keys.Down);                        // opens it again
                    Key(monitor, Keys.Down);
                    Key(monitor, Keys.Down);
                    Assert.Equal(2, player.Cursor);
                    Assert.Equal(0, player.SongIndex);              // browsing doesn't change the sound
                    Key(monitor, Keys.Enter);
                    Assert.False(player.Browsing);
                    Assert.Equal(2, player.SongIndex);
                    // Jumping from song 0 to song 2 marks the song passed over, index 1, as
                    // skipped.
                    Assert.True(player.IsSkipped(1));
                    bench.Settle();
                    // Song C has Preset 2, so the committed jump shows up on the unit as preset 2.
                    Assert.Equal(2, bench.Main.Link.GetPresetNumber(out _));
                    Key(monitor, Keys.L);
                    Assert.True(player.SetlistView);
                    Key(monitor, Keys.Escape);
                    // Escape closes the monitor, and the test waits until it is disposed.
                    Assert.True(UiThread.Pump(() => monitor.IsDisposed));
                }
            });
        }

        /// <summary>
        /// Reads all scenes into the grid, then clicks one cell to turn a block off in that scene
        /// only.
        /// </summary>
        [Fact]
        public void Scene_matrix_reads_eight_scenes_and_bypasses_a_block_in_one()
        {
            UiThread.Run(() =>
            {
                using (var bench = new Bench())
                using (var matrix = new FormSceneMatrix(bench.Main))
                {
                    matrix.Show();
                    DataGridView grid = Bench.Find<DataGridView>(matrix, g => true);
                    // Rows appear before reading ends, so the wait also requires the link to be
                    // idle; 15 seconds allows for reading every scene.
                    Assert.True(UiThread.Pump(() => grid.Rows.Count > 0 && !bench.Main.Link.Busy, 15000), "no scenes read");
                    int drive = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "Drive 1").Index;
                    // Column 0 holds the block name, so column n is scene n and cell(6) is scene
                    // 6.
                    Func<int, string> cell = scene => (string)grid.Rows[drive].Cells[scene].Value;
                    Assert.StartsWith("off", cell(1));
                    Assert.StartsWith("ON", cell(6));
                    // The click handler is private and is called through reflection with a left
                    // click on column 6 of the Drive 1 row.
                    typeof(FormSceneMatrix).GetMethod("Grid_CellMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(matrix,
                        new object[] { grid, new DataGridViewCellMouseEventArgs(6, drive, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)) });
                    Assert.True(UiThread.Pump(() => !bench.Main.Link.Busy && cell(6).StartsWith("off")), "the block stayed on");
                    // Toggling a block in a scene leaves the unit on that scene, and scene 7 keeps
                    // its own ON state.
                    Assert.Equal(6, bench.Main.Link.GetScene(out _));
                    Assert.StartsWith("ON", cell(7));
                }
            });
        }

        /// <summary>
        /// Sets up foot bindings on a second MIDI device and checks trigger priority, the scaling
        /// of continuous controllers, short and long presses, and pass-through of unbound messages.
        /// </summary>
        [Fact]
        public void Foot_control_rules_on_a_pedal()
        {
            UiThread.Run(() =>
            {
                using (var bench = new Bench())
                using (var pedal = new StandIn("--pedal FCB1010", "FCB1010", bench.Unit.Folder))
                {
                    FootController foot = bench.Foot;
                    var activity = new List<string>();
                    foot.Activity += activity.Add;
                    // Sends one command from the pedal, waits for a matching activity line (the
                    // failure message lists all of them), then settles 100 ms.
                    Action<string, string> step = (command, expected) =>
                    {
                        pedal.Command(command);
                        Assert.True(UiThread.Pump(() => activity.Any(a => a.Contains(expected))), command + ": " + string.Join(" | ", activity));
                        bench.Settle(100);
                    };
                    FootSettings s = foot.Settings;
                    s.Devices.Add("FCB1010");
                    s.PassThrough = true;
                    s.Get(FootAction.Scene, 2).T1 = new FootTriggerSpec { Type = FootTrigger.ProgramChange, Number = 6 };
                    // This binding uses the same program number 6 as Scene 2 but also requires
                    // bank 0 on device "FCB1010", channel 1.
                    s.Get(FootAction.Scene, 7).T1 = new FootTriggerSpec { Type = FootTrigger.BankProgram, Number = 6, Bank = 0, Device = "FCB1010", Channel = 1 };
                    FootBinding wah = s.Get(FootAction.ExtController, 1);
                    wah.T1 = new FootTriggerSpec { Type = FootTrigger.ControlChange, Number = 27, Mode = CcMode.Continuous };
                    // The value is scaled from the range 20 to 120 and then inverted: input 70
                    // gives (70-20)*127/100 = 63, and inverting gives 127-63 = 64.
                    wah.Min = 20; wah.Max = 120; wah.Invert = true;
                    FootBinding sw = s.Get(FootAction.SceneUp, 0);
                    sw.T1 = new FootTriggerSpec { Type = FootTrigger.ControlChange, Number = 80, Mode = CcMode.Momentary };
                    // A momentary switch carries two actions: SceneUp on a short press and the
                    // tuner toggle on a long press.
                    sw.LongAction = FootAction.TunerToggle;
                    // No conflicts may be reported for the Scene 2 trigger, and Apply must return
                    // null, meaning no error, before any pedal input is sent.
                    Assert.Empty(foot.Conflicts(s.Find(FootAction.Scene, 2), s.Find(FootAction.Scene, 2).T1));
                    Assert.Null(foot.Apply());

                    step("pc 6", "PC 6 ch1  ->  Scene 2");              // no Bank Select yet: the plain trigger
                    Assert.Equal(2, bench.Main.Link.GetScene(out _));
                    // Control change 0 with value 0 is the bank select that lets the next program
                    // change match the bank-qualified binding.
                    pedal.Command("cc 0 0");
                    step("pc 6", "Bank 0 + PC 6 ch1  ->  Scene 7");     // the bank-qualified one outranks it
                    Assert.Equal(7, bench.Main.Link.GetScene(out _));
                    step("cc 27 70", "External Controller 1 (pedal) = 64");   // (70-20)*127/100 = 63, inverted
                    Assert.True(UiThread.Pump(() => bench.Unit.Saw("IN  CC 16 = 64")));
                    // Press and release are sent back to back, so the release arrives before the
                    // long-press time and the short action fires, taking scene 7 to 8.
                    pedal.Command("cc 80 127");
                    step("cc 80 0", "Scene up");                        // released at once: the short action
                    Assert.Equal(8, bench.Main.Link.GetScene(out _));
                    pedal.Command("cc 80 127");                          // held: the long one
                    Assert.True(UiThread.Pump(() => activity.Any(a => a.StartsWith("Long press") && a.Contains("Tuner"))));
                    Assert.True(UiThread.Pump(() => bench.Unit.Saw("tuner on")));
                    // Program 9 has no binding, and with PassThrough on it reaches the unit
                    // unchanged.
                    step("pc 9", "passed through");
                    Assert.Equal(9, bench.Main.Link.GetPresetNumber(out _));
                }
            });
        }

        /// <summary>
        /// Loads an old profile written as Mappings, saves it as bindings, reloads it, and checks
        /// that a file which is not a profile loads as null.
        /// </summary>
        [Fact]
        public void Foot_profiles_save_and_load_and_older_mappings_migrate()
        {
            UiThread.Run(() =>
            {
                // A unique temp file name keeps parallel or repeated runs apart.
                string path = Path.Combine(Path.GetTempPath(), "foot-" + Guid.NewGuid().ToString("N") + ".xml");
                try
                {
                    File.WriteAllText(path, "<FootSettings><Mappings><FootMapping><Action>NextSong</Action><Trigger><Type>ProgramChange</Type><Number>3</Number></Trigger></FootMapping>"
                        + "<FootMapping><Action>NextSong</Action><Trigger><Type>Note</Type><Number>60</Number></Trigger></FootMapping></Mappings></FootSettings>");
                    FootSettings old = FootController.LoadFile(path);
                    // After migration Mappings is empty. Both old mappings for NextSong become one
                    // binding, the first trigger in T1 and the second in T2.
                    Assert.Empty(old.Mappings);
                    FootBinding next = old.Find(FootAction.NextSong, 0);
                    Assert.Equal("PC 3", next.T1.Describe());
                    Assert.Equal("Note 60", next.T2.Describe());
                    using (var main = new FormAxeFxMain())
                    {
                        FootController foot = Bench.FootOf(main);
                        foot.Settings = old;
                        // Get creates a binding with no trigger; saving skips it, so only the
                        // NextSong binding is read back.
                        old.Get(FootAction.TapTempo, 0);                  // never assigned: not saved
                        Assert.Null(foot.SaveFile(path));
                    }
                    FootSettings back = FootController.LoadFile(path);
                    Assert.Equal(FootAction.NextSong, Assert.Single(back.Bindings).Action);
                    Assert.Equal(60, back.Bindings[0].T2.Number);
                    File.WriteAllText(path, "not a profile");
                    Assert.Null(FootController.LoadFile(path));
                }
                finally { File.Delete(path); }
            });
        }

        /// <summary>
        /// Writes settings, setlists, notes and foot setup from one window, then checks that a
        /// second window reads them all back at start.
        /// </summary>
        [Fact]
        public void Settings_setlists_notes_and_foot_setup_are_kept_across_runs()
        {
            UiThread.Run(() =>
            {
                // Clean runs before and after the test so that files left by earlier runs cannot
                // satisfy these asserts.
                Bench.Clean();
                try
                {
                    using (var first = new FormAxeFxMain())
                    {
                        first.Link.Map.Set("tuner", 60);
                        first.MonitorSettings.TextScale = 140;
                        first.MonitorSettings.TunerMode = "full";
                        first.Setlists.Setlists.Add(new Setlist { Name = "Gig", Songs = { new Song { Name = "A" } } });
                        Assert.Null(first.Notes.Set("Gig", "Doors 8pm"));
                        FootController foot = Bench.FootOf(first);
                        foot.Settings.Get(FootAction.NextSong, 0).T1 = new FootTriggerSpec { Type = FootTrigger.ProgramChange, Number = 4 };
                        Assert.Null(foot.Save());
                        first.SaveSettings();
                        Assert.Null(first.SaveSetlists());
                    }
                    // The second window is configured not to connect on its own, so Show only
                    // loads the saved files.
                    Bench.Configure("showVersionHistoryOnStartup=false", "autoConnect=false");
                    using (var second = new FormAxeFxMain())
                    {
                        second.Show();                                   // reads the files at start
                        Assert.Equal(60, second.Link.Map.Get("tuner"));
                        Assert.Equal(140, second.MonitorSettings.TextScale);
                        Assert.Equal("full", second.MonitorSettings.TunerMode);
                        Assert.Equal("A", second.Setlists.Setlists.Single().Songs.Single().Name);
                        Assert.Equal("Doors 8pm", second.Notes.Get("Gig"));
                        FootController foot = Bench.FootOf(second);
                        Assert.Equal(4, foot.Settings.Find(FootAction.NextSong, 0).T1.Number);
                        second.Close();
                    }
                }
                finally { Bench.Clean(); }
            });
        }
    }

    /// <summary>The smaller windows, each doing its job on the unit.</summary>
    public class WindowJobTests
    {
        /// <summary>
        /// Moves one of the twelve faders and checks the control change the unit received.
        /// </summary>
        [Fact]
        public void External_controller_faders_send_their_cc()
        {
            UiThread.Run(() =>
            {
                using (var bench = new Bench())
                using (var faders = new FormExtControllers(bench.Main.Link))
                {
                    var bars = new List<TrackBar>();
                    // Only direct children are searched, so every fader must sit on the form
                    // itself, not inside a panel.
                    foreach (Control c in faders.Controls) if (c is TrackBar t) bars.Add(t);
                    Assert.Equal(12, bars.Count);
                    // Fader index 2 is expected to send CC 18 carrying the fader's value.
                    bars[2].Value = 99;
                    Assert.True(UiThread.Pump(() => bench.Unit.Saw("IN  CC 18 = 99")));
                }
            });
        }

        /// <summary>
        /// Opens the dialog for the search result whose action is Tempo, sets 140 and checks the
        /// tempo parameter on the unit.
        /// </summary>
        [Fact]
        public void A_function_dialog_does_its_midi_action()
        {
            UiThread.Run(() =>
            {
                using (var bench = new Bench())
                using (var dialog = new FormFunctionDialog(bench.Main, AxeFxFunctions.Search("tap tempo set", null).First(f => f.Action == FnAction.Tempo)))
                {
                    dialog.Show(bench.Main);
                    Bench.Find<NumericUpDown>(dialog, n => true).Value = 140;
                    Bench.Find<Button>(dialog, b => b.Text == "Set Tempo").PerformClick();
                    Assert.Equal(140, bench.Main.Link.GetParameter(141, 32, out _, out _));
                }
            });
        }

        /// <summary>
        /// After sorting by column 1 descending, selecting the top row must show a label built from
        /// cells 0, 1 and 3 in the exact format below.
        /// </summary>
        [Fact]
        public void Settings_sorted_by_a_column_previews_the_function_of_the_selected_row()
        {
            UiThread.Run(() =>
            {
                using (var main = new FormAxeFxMain())
                using (var settings = new FormSettings(main))
                {
                    settings.Show(main);
                    DataGridView grid = Bench.Find<DataGridView>(settings, g => true);
                    grid.Sort(grid.Columns[1], System.ComponentModel.ListSortDirection.Descending);
                    DataGridViewRow top = grid.Rows[0];
                    grid.CurrentCell = top.Cells[0];
                    string title = top.Cells[0].Value + ".  " + top.Cells[1].Value + "     (" + top.Cells[3].Value + ")";
                    Assert.NotNull(Bench.Find<Label>(settings, l => l.Text == title));
                }
            });
        }

        /// <summary>
        /// Reading block CCs from the unit fills the map and writes it to the settings file under a
        /// "cc." prefix.
        /// </summary>
        [Fact]
        public void Cc_map_reads_the_block_ccs_of_the_unit_and_saves_them()
        {
            UiThread.Run(() =>
            {
                using (var bench = new Bench())
                {
                    // The unit is put on preset 5 first and checked, with up to 300 ms allowed;
                    // the map value 5 asserted below matches it.
                    Assert.True(bench.Main.Link.SelectPresetVerified(5, 300, out string error), error);
                    using (var map = new FormCcMap(bench.Main))
                    {
                        map.Show(bench.Main);
                        Bench.Find<Button>(map, b => b.Text == "Read Block CCs From Unit").PerformClick();
                        Assert.True(UiThread.Pump(() => bench.Main.Link.Map.Get("byp.124") == 5));
                        Assert.Contains("cc.byp.124\" value=\"5\"", File.ReadAllText(Path.Combine(Bench.Folder, "AxeFXIIControlSettings.config")));
                    }
                }
            });
        }

        /// <summary>
        /// One sent CC and one CPU query are made; the log must show the outgoing line and the
        /// start of the incoming reply.
        /// </summary>
        [Fact]
        public void Midi_log_shows_what_is_sent_and_received()
        {
            UiThread.Run(() =>
            {
                using (var bench = new Bench())
                using (var log = new FormMidiLog(bench.Main.Link))
                {
                    TextBox text = Bench.Find<TextBox>(log, t => true);
                    bench.Main.Link.SendCC(14, 127);
                    bench.Main.Link.GetCpu(out _);
                    Assert.True(UiThread.Pump(() => text.Text.Contains("OUT  CC 14 = 127") && text.Text.Contains("IN   F0 00 01 74 07 13")), text.Text);
                }
            });
        }

        /// <summary>
        /// Switches the link to control changes and sets the program offset to 2, so preset 7 goes
        /// out as PC 5.
        /// </summary>
        [Fact]
        public void Options_set_the_link_and_the_pc_offset_moves_program_changes()
        {
            UiThread.Run(() =>
            {
                using (var bench = new Bench())
                using (var options = new FormOptions(bench.Main.Link, true, true, "", true))
                {
                    options.Show(bench.Main);
                    Bench.Find<RadioButton>(options, r => r.Text.StartsWith("Always MIDI CC")).Checked = true;
                    // The offset field is found as the only number box whose Maximum is 255.
                    Bench.Find<NumericUpDown>(options, n => n.Maximum == 255).Value = 2;
                    Bench.Find<Button>(options, b => b.Text == "OK").PerformClick();
                    Assert.Equal(DialogResult.OK, options.DialogResult);
                    Assert.False(bench.Main.Link.PreferSysEx);
                    Assert.Null(bench.Main.Link.SelectPreset(7));
                    Assert.True(UiThread.Pump(() => bench.Unit.Saw("IN  PC 5")));
                    // With offset 2, preset 1 would need PC -1, so SelectPreset returns an error
                    // message instead of null.
                    Assert.NotNull(bench.Main.Link.SelectPreset(1));    // below the offset
                }
            });
        }

        /// <summary>
        /// Checks the About texts, the history callback, the history text and that the help file is
        /// a PDF.
        /// </summary>
        [Fact]
        public void About_names_the_program_and_opens_the_version_history()
        {
            UiThread.Run(() =>
            {
                using (var main = new FormAxeFxMain())
                using (var about = new FormAbout())
                {
                    bool asked = false;
                    // Replacing the callback records the click without opening a history window.
                    about.ShowVersionHistory = () => asked = true;
                    about.Show(main);
                    Assert.NotNull(Bench.Find<Label>(about, l => l.Text == "Axe-Fx II Workbench (AxeFXIIControl)"));
                    Assert.NotNull(Bench.Find<Label>(about, l => l.Text == "V1.0,  October 2026"));
                    Bench.Find<Button>(about, b => b.Text == "Version History...").PerformClick();
                    Assert.True(asked);
                    using (var history = new FormVersionHistory(main.ProgramFolder, true))
                        Assert.Contains("V1.0  -  October 2026", Bench.Find<TextBox>(history, t => true).Text);
                    // The file is only checked for the "%PDF" signature at its start.
                    Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(main.ProgramFolder, "AxeFXIIControlHelp.pdf")));
                }
            });
        }
    }
}

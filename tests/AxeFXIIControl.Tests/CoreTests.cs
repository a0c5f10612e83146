/*
 * Unit tests for the SysEx coding, the CC map, function search, the preset cache, setlists,
 * setlist notes and the stage monitor settings, mostly as round trips through the classes' own
 * save and load. The tests that touch files each work in a fresh temp folder and delete it in a
 * finally block, and all tests in the assembly run one at a time.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MidiControl.Tests
{
    public class SysExTests
    {
        [Fact]
        public void Frame_carries_model_function_body_and_xor_checksum()
        {
            var sx = new AxeFxSysEx { Model = AxeFxSysEx.ModelAxeFxIIXL };
            byte[] m = sx.Build(0x14, 0x01, 0x02);
            // Index 4 holds the model value the test sets, index 5 the function, and the body
            // bytes follow. The checksum is the XOR of every byte before it, masked to 7 bits, and
            // it sits just before the closing F7.
            Assert.Equal(new byte[] { 0xF0, 0x00, 0x01, 0x74, 0x06, 0x14, 0x01, 0x02 }, m.Take(8).ToArray());
            int x = 0;
            for (int i = 0; i < m.Length - 2; i++) x ^= m[i];
            Assert.Equal((byte)(x & 0x7F), m[m.Length - 2]);
            Assert.Equal(0xF7, m[m.Length - 1]);
        }

        [Fact]
        public void Parameter_message_spells_ids_lsb_first_and_the_set_flag()
        {
            byte[] m = new AxeFxSysEx().BuildParameter(141, 32, 20000, true);
            // From index 6 on: 141 gives 0x0D, 0x01 (141 & 0x7F, then 141 >> 7), and 32 gives
            // 0x20, 0x00. 20000 gives three groups: 20000 & 0x7F = 0x20, (20000 >> 7) & 0x7F =
            // 0x1C, and 20000 >> 14 = 1. The trailing 0x01 is the set flag.
            Assert.Equal(new byte[] { 0x0D, 0x01, 0x20, 0x00, 0x20, 0x1C, 0x01, 0x01 }, m.Skip(6).Take(8).ToArray());
        }

        [Fact]
        public void Seven_bit_codings_round_trip_and_mask()
        {
            Assert.Equal(new byte[] { 0x7F, 0x7F }, AxeFxSysEx.Enc14(16383));
            Assert.Equal(300, AxeFxSysEx.Dec14(AxeFxSysEx.Enc14(300)[0], AxeFxSysEx.Enc14(300)[1]));
            byte[] e = AxeFxSysEx.Enc16(65535);
            // 65535 splits into 7-bit groups, low first: 0x7F, 0x7F, then 65535 >> 14 = 3.
            Assert.Equal(new byte[] { 0x7F, 0x7F, 0x03 }, e);
            Assert.Equal(65535, AxeFxSysEx.Dec16(e[0], e[1], e[2]));
        }

        [Fact]
        public void Hex_text_parses_with_separators_and_rejects_bad_tokens()
        {
            Assert.Equal(new byte[] { 0xF0, 0x00, 0x01, 0x74 }, AxeFxSysEx.ParseHex("F0, 0x00 01\t74"));
            Assert.Equal(new byte[] { 0x08, 0x0F }, AxeFxSysEx.ParseHex("080F"));
            // A token with an odd number of digits or a non-hex character makes the whole parse
            // return null. Commas, spaces, tabs and 0x prefixes all count as separators.
            Assert.Null(AxeFxSysEx.ParseHex("F0 0"));
            Assert.Null(AxeFxSysEx.ParseHex("GG"));
            Assert.Equal("F0 7F", AxeFxSysEx.ToHex(new byte[] { 0xF0, 0x7F }));
        }

        [Fact]
        public void Inbound_message_parses_header_payload_and_strings()
        {
            var sx = new AxeFxSysEx();
            // No model is set, so the parsed model shows that the builder's default is the XL+.
            // StringAt reads up to the zero byte, which leaves the "x" outside the string.
            byte[] raw = sx.Build(0x0F, (byte)'C', (byte)'l', (byte)'e', (byte)'a', (byte)'n', 0, (byte)'x');
            AxeFxMessage m = AxeFxMessage.Parse(raw);
            Assert.Equal(0x0F, m.Function);
            Assert.Equal(AxeFxSysEx.ModelAxeFxIIXLPlus, m.Model);
            Assert.Equal(8, m.Data.Length);                 // payload and checksum
            Assert.Equal("Clean", m.StringAt(0));
            // A frame with a different third header byte, or a frame too short to hold a header,
            // parses to null.
            Assert.Null(AxeFxMessage.Parse(new byte[] { 0xF0, 0x00, 0x01, 0x75, 7, 8, 0, 0xF7 }));
            Assert.Null(AxeFxMessage.Parse(new byte[] { 0xF0, 0xF7 }));
        }

        [Fact]
        public void Block_status_parsing_reads_bits_ccs_and_skips_unknown_ids()
        {
            // Splits a 32-bit status into five 7-bit groups, low first, which is how the tests
            // feed each block entry.
            Func<uint, byte[]> pack = s => new[] { (byte)(s & 0x7F), (byte)((s >> 7) & 0x7F), (byte)((s >> 14) & 0x7F), (byte)((s >> 21) & 0x7F), (byte)((s >> 28) & 0x7F) };
            uint amp = 1u | (37u << 8) | (100u << 16) | (106u << 24);          // engaged, Y
            uint delay = 2u | (47u << 8) | (106u << 16) | (112u << 24);        // bypassed, X
            uint bogus = 1u | (20u << 24);
            // The entry with unknown id 20 is skipped, and the single trailing byte is too short
            // to form an entry, so only two blocks come back.
            var list = AxeFxLink.ParseBlocks(pack(amp).Concat(pack(bogus)).Concat(pack(delay)).Concat(new byte[] { 0x11 }).ToArray());
            Assert.Equal(2, list.Count);
            Assert.True(list[0].Engaged); Assert.False(list[0].IsX);
            Assert.Equal(106, list[0].Id); Assert.Equal(37, list[0].BypassCC); Assert.Equal(100, list[0].XyCC);
            Assert.False(list[1].Engaged); Assert.True(list[1].IsX);
            // The delay's id is its top byte, 112, which the parser names "Delay 1". Its XY CC is
            // 106.
            Assert.Equal("Delay 1", list[1].Name);
        }
    }

    public class CcMapTests
    {
        [Fact]
        public void Defaults_conflicts_and_range()
        {
            var map = new CcMap();
            Assert.Equal(34, map.Get("sceneSelect"));
            Assert.Equal(-1, map.Get("byp.137"));      // Mixer 1 can't be bypassed
            Assert.Equal(-1, map.Get("nope"));
            Assert.Empty(map.Conflicts("tuner"));
            map.Set("tuner", 14);
            // 14 is tempo's default CC, as the load test below shows, so giving the tuner 14 makes
            // tempo its one conflict.
            Assert.Equal(new[] { "tempo" }, map.Conflicts("tuner").Select(f => f.Key));
            map.Set("tuner", 200);
            // An out-of-range CC unassigns the function (-1) instead of being clamped, which also
            // clears the conflict.
            Assert.Equal(-1, map.Get("tuner"));
            Assert.Empty(map.Conflicts("tuner"));
        }

        [Fact]
        public void Load_and_save_through_app_settings()
        {
            var map = new CcMap();
            map.Set("ext1", 60);
            map.Set("tuner", -1);
            var section = new AppSettingsSection();
            section.Settings.Add("cc.ext1", "1");
            map.Save(section);
            // Save overwrites a key that is already in the section instead of adding a second one.
            Assert.Equal("60", section.Settings["cc.ext1"].Value);
            section.Settings.Remove("cc.tempo");
            section.Settings.Add("cc.tempo", "junk");
            var again = new CcMap();
            again.Load(section);
            Assert.Equal(60, again.Get("ext1"));
            // An unassigned function saves as -1 and loads back as -1, not as its default.
            Assert.Equal(-1, again.Get("tuner"));
            Assert.Equal(14, again.Get("tempo"));     // unreadable value keeps the default
        }
    }

    public class FunctionSearchTests
    {
        [Fact]
        public void Search_needs_every_word_and_a_number_matches_the_function_number()
        {
            // Functions are numbered 1 to Count in list order, with no gaps.
            Assert.Equal(Enumerable.Range(1, AxeFxFunctions.All.Count), AxeFxFunctions.All.Select(f => f.Number));
            var tuner = AxeFxFunctions.Search("tuner calibrate", null);
            Assert.NotEmpty(tuner);
            // Every word of the query must match, so "tuner zzzz" finds nothing. A bare number
            // also matches by function number, and empty text with a category lists that whole
            // category.
            Assert.All(tuner, f => Assert.Contains("calibrate", f.SearchText()));
            Assert.Contains(AxeFxFunctions.Search("2", null), f => f.Number == 2);
            Assert.All(AxeFxFunctions.Search("", AxeFxFunctions.CatLooper), f => Assert.Equal(AxeFxFunctions.CatLooper, f.Category));
            Assert.Empty(AxeFxFunctions.Search("tuner zzzz", null));
        }
    }

    public class PresetCacheTests
    {
        [Fact]
        public void Setting_value_round_trips_and_cleans_separators()
        {
            var p = new CachedPreset { Number = 5, Name = "A|B", Amp1 = "Plexi", Blocks = "AMP1 DLY1", Scanned = new DateTime(2026, 10, 1, 12, 30, 0) };
            var back = CachedPreset.FromSettingValue(5, p.ToSettingValue());
            // The pipe is the field separator of the setting value, so a pipe in a name is stored
            // as a slash.
            Assert.Equal("A/B", back.Name);
            Assert.Equal("Plexi", back.Amp1);
            Assert.Equal(p.Scanned, back.Scanned);
            // A preset that was never scanned round-trips as DateTime.MinValue. A value with too
            // few fields gives null.
            Assert.Equal(DateTime.MinValue, CachedPreset.FromSettingValue(1, new CachedPreset().ToSettingValue()).Scanned);
            Assert.Null(CachedPreset.FromSettingValue(1, "a|b"));
        }

        [Fact]
        public void Merge_replaces_by_number_keeps_order_and_saves_to_settings()
        {
            var c = new PresetCache();
            c.Put(new CachedPreset { Number = 9, Name = "nine" });
            c.Put(new CachedPreset { Number = 2, Name = "two" });
            c.Merge(new[] { new CachedPreset { Number = 9, Name = "NINE" }, new CachedPreset { Number = 4, Name = "four" } });
            // Merge replaces entries with the same number and keeps the list sorted by number,
            // whatever the order of Put and Merge.
            Assert.Equal(new[] { 2, 4, 9 }, c.Presets.Select(p => p.Number));
            Assert.Equal("NINE", c.Find(9).Name);
            c.Model = "Axe-Fx II XL+";
            var s = new AppSettingsSection();
            s.Settings.Add("preset.777", "stale|||||");
            c.Save(s);
            var again = new PresetCache();
            again.Load(s);
            // The stale preset.777 key is gone after Save, so Save drops cached entries that are
            // no longer in the cache.
            Assert.Equal(new[] { 2, 4, 9 }, again.Presets.Select(p => p.Number));
            Assert.Equal("Axe-Fx II XL+", again.Model);
        }
    }

    public class SetlistTests
    {
        [Fact]
        public void Library_saves_and_loads_and_survives_a_bad_file()
        {
            string dir = Path.Combine(Path.GetTempPath(), "axe-setlists-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var lib = new SetlistLibrary { ActiveSetlist = 1 };
                lib.Setlists.Add(new Setlist { Name = "A" });
                var song = new Song { Name = "Song", Preset = 12, Tempo = 128, Banner = "DROP D" };
                song.Sections.Add(new SongSection { Name = "Solo", Scene = 4, Preset = 40 });
                lib.Setlists.Add(new Setlist { Name = "B", Songs = { song } });
                Assert.Null(lib.Save(dir));
                var back = SetlistLibrary.Load(dir);
                Assert.Equal(1, back.ActiveSetlist);
                Song s = back.Setlists[1].Songs[0];
                Assert.Equal("DROP D", s.Banner);
                // Nested songs and sections, the banner and a section's own preset survive the XML
                // round trip.
                Assert.Equal(40, s.Sections[0].Preset);
                File.WriteAllText(Path.Combine(dir, SetlistLibrary.FileName), "<broken");
                // An unreadable file loads as an empty library instead of throwing.
                Assert.Empty(SetlistLibrary.Load(dir).Setlists);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void Song_helpers_pick_presets_scenes_and_copy_deeply()
        {
            var song = new Song { Preset = 7 };
            // With no sections, the start scene is 1. Otherwise it is the first section's scene.
            Assert.Equal(1, song.StartScene);
            Assert.Equal("", song.SectionSummary());
            song.Sections.Add(new SongSection { Name = "Verse", Scene = 2 });
            song.Sections.Add(new SongSection { Name = "Solo", Scene = 5, Preset = 30 });
            Assert.Equal(2, song.StartScene);
            Assert.Equal(7, song.PresetOf(0));
            Assert.Equal(30, song.PresetOf(1));
            // A section without its own preset, or an index past the last section, falls back to
            // the song's preset 7.
            Assert.Equal(7, song.PresetOf(9));
            Assert.Equal("Verse=S2, Solo=P30/S5", song.SectionSummary());
            Assert.Equal("Preset 30 / Scene 5", song.Sections[1].Describe());
            var copy = song.Clone();
            copy.Sections[0].Scene = 8;
            // Changing the clone's section leaves the original untouched, so Clone copies the
            // sections deeply.
            Assert.Equal(2, song.Sections[0].Scene);
        }
    }

    public class SetlistNotesTests
    {
        [Fact]
        public void Notes_live_in_blocks_a_text_editor_can_change_and_follow_renames_copies_and_deletes()
        {
            string dir = Path.Combine(Path.GetTempPath(), "axe-notes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                var notes = new SetlistNotes(dir);
                Assert.Equal("", notes.Get("Friday"));
                Assert.Null(notes.Set("Friday", "Doors 8pm\r\nDrop D for song 3"));
                Assert.Null(notes.Set("Saturday", "Acoustic set"));
                string file = Path.Combine(dir, SetlistNotes.FileName);
                // Each block is its header, its lines and one blank line, and the file ends
                // without a trailing empty line.
                Assert.Equal(new[] { "[[Friday]]", "Doors 8pm", "Drop D for song 3", "", "[[Saturday]]", "Acoustic set" }, File.ReadAllLines(file));
                File.WriteAllText(file, File.ReadAllText(file).Replace("Acoustic set", "Acoustic set\nbring capo"));
                // A line break typed as a lone \n in an editor comes back joined with CRLF.
                Assert.Equal("Acoustic set\r\nbring capo", notes.Get("Saturday"));
                Assert.Null(notes.Rename("Friday", "Fri"));
                Assert.Equal("", notes.Get("Friday"));
                Assert.Null(notes.Copy("Fri", "Fri (copy)"));
                Assert.Equal(notes.Get("Fri"), notes.Get("Fri (copy)"));
                Assert.Null(notes.Remove("Fri"));
                Assert.Equal("", notes.Get("Fri"));
                Assert.StartsWith("Doors 8pm", notes.Get("Fri (copy)"));
                Assert.Null(notes.Set("Saturday", ""));
                // Setting empty text deletes the block from the file.
                Assert.DoesNotContain("[[Saturday]]", File.ReadAllText(file));
            }
            finally { Directory.Delete(dir, true); }
        }
    }

    public class StageMonitorSettingsTests
    {
        [Fact]
        public void Settings_round_trip_clamp_and_choose_a_screen()
        {
            var s = new StageMonitorSettings { ScreenName = "HDMI-2", TextScale = 150, HighContrast = true, SafeMargin = 3, BurnInShift = true,
                                               TunerMode = "full", ShowClock = false, OverviewSeconds = 20 };
            var section = new AppSettingsSection();
            s.Save(section);
            var back = new StageMonitorSettings();
            back.Load(section);
            // ShowNotes was left at its default, true, to show that untouched flags keep their
            // default on load.
            Assert.Equal(("HDMI-2", 150, true, 3, true, "full", false, true, 20),
                (back.ScreenName, back.TextScale, back.HighContrast, back.SafeMargin, back.BurnInShift, back.TunerMode, back.ShowClock, back.ShowNotes, back.OverviewSeconds));
            section.Settings["stageMonitor.textScale"].Value = "400";
            section.Settings["stageMonitor.tuner"].Value = "sideways";
            section.Settings["stageMonitor.overviewSeconds"].Value = "x";
            back.Load(section);
            // 400 clamps to 160, an unknown tuner mode falls back to "strip", and an unreadable
            // seconds value keeps the default 8.
            Assert.Equal((160, "strip", 8), (back.TextScale, back.TunerMode, back.OverviewSeconds));

            back.ScreenName = System.Windows.Forms.Screen.PrimaryScreen.DeviceName;
            Assert.Equal(System.Windows.Forms.Screen.PrimaryScreen.DeviceName, back.FindScreen().DeviceName);
            back.ScreenName = "not connected";
            // The expected null assumes a machine with only the primary screen, so there is no
            // non-primary screen to fall back to.
            Assert.Null(back.FindScreen());               // one screen here: no other than the main one
        }
    }
}

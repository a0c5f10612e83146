/*
 * Runs an AxeFxLink against a live AxeFxII.exe process started by StandIn, checking each result
 * the link reports against what the unit holds. Each test opens a fresh unit and link in nested
 * using blocks, so the ports and process are torn down even when an assertion fails. Link methods
 * that return a string follow one rule: null means success and any other value is the error text.
 * Changes made on the unit side arrive asynchronously, so those checks poll with StandIn.Wait or
 * sleep briefly before reading back.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace MidiControl.Tests
{
    /// <summary>AxeFxLink, AxeFxSysEx and MidiOutDevice against the Axe-Fx II stand-in.</summary>
    public class LinkTests
    {
        [Fact]
        public void Connect_detects_the_model_and_refresh_reads_the_loaded_preset()
        {
            using (var unit = new StandIn("--model 6"))
            using (var link = unit.Link(connect: false))
            {
                Assert.NotNull(link.Connect());                  // the XL+ model byte gets no answer
                Assert.Equal(AxeFxSysEx.ModelAxeFxIIXL, link.DetectModel());
                // The detected model is written into SysEx by hand so that the second Connect uses
                // the model the unit answers to.
                link.SysEx.Model = AxeFxSysEx.ModelAxeFxIIXL;
                Assert.Null(link.Connect());
                Assert.Equal("20.02", link.FirmwareText);
                link.RefreshNow();
                Assert.Equal(0, link.CurrentPreset);
                Assert.Equal("Clean Plexi", link.CurrentPresetName);
                Assert.Equal(1, link.CurrentScene);
                Assert.Equal(new[] { 106, 108, 100, 133, 112, 110 }, link.Blocks.Select(b => b.Id));
                Assert.False(link.Blocks.First(b => b.Id == 133).Engaged);
                Assert.False(link.Edited);
            }
        }

        [Fact]
        public void Presets_load_by_program_change_across_banks()
        {
            using (var unit = new StandIn())
            using (var link = unit.Link())
            {
                // Program change numbers stop at 127, so preset 128 can only be reached with a
                // bank change first.
                Assert.True(link.SelectPresetVerified(128, 300, out string error), error);
                Assert.Equal("Bank B Crunch", link.GetPresetName(out _));
                Assert.True(link.SelectPresetVerified(5, 300, out error), error);
                Assert.Equal(5, link.GetPresetNumber(out _));
                // A non-null return is an error message, so the test expects preset 768 to be
                // refused.
                Assert.NotNull(link.SelectPreset(768));
            }
        }

        [Fact]
        public void A_unit_on_another_channel_gets_presets_by_sysex_and_test_midi_finds_its_channel()
        {
            using (var unit = new StandIn("--channel 3"))
            using (var link = unit.Link())
            {
                Assert.True(link.SelectPresetVerified(2, 300, out string error), error);
                Assert.Equal("Ambient Swells", link.GetPresetName(out _));
                // The unit logs that a message was ignored, yet the preset still changed, which is
                // the sysex path the test name describes.
                Assert.True(unit.Saw("ignored"));
                // Besides finding channel 3, the probe stores it in MidiChannel and leaves the
                // unit on the preset it had before, which the following lines check.
                Assert.Equal(3, link.TestMidiChannel(null, out string report));
                Assert.Contains("channel 3", report);
                Assert.Equal(3, link.MidiChannel);
                Assert.Equal(0, link.UnitChannelBase);
                Assert.Equal(3, link.ReadUnitChannel(out int raw));
                Assert.Equal(2, link.GetPresetNumber(out _));     // the original preset again
            }
        }

        [Fact]
        public void Scenes_blocks_xy_and_tempo_by_sysex_and_by_cc()
        {
            using (var unit = new StandIn())
            using (var link = unit.Link())
            {
                Assert.Null(link.SelectScene(5));
                Assert.Equal(5, link.GetScene(out _));
                Assert.True(link.GetBlocks(out _).First(b => b.Id == 133).Engaged);   // the drive is on in scenes 5-8
                Assert.Null(link.SetBypass(133, true));
                Assert.Null(link.SetXY(106, true));
                // The bypass and XY changes are given time to take effect before they are read
                // back.
                Thread.Sleep(200);
                var blocks = link.GetBlocks(out _);
                Assert.False(blocks.First(b => b.Id == 133).Engaged);
                Assert.False(blocks.First(b => b.Id == 106).IsX);
                Assert.Equal(1, link.GetEdited(out _));
                // The test expects 250 back from this parameter after asking for 300.
                Assert.Null(link.SetTempo(300));
                Assert.Equal(250, link.GetParameter(141, 32, out string label, out _));
                // The ternary makes the assertion fail both on a negative result and on a wrong
                // label.
                Assert.Equal("Plexi 100W High", link.GetParameter(106, 0, out label, out _) >= 0 ? label : null);

                link.PreferSysEx = false;                        // the CC map instead
                Assert.Null(link.SelectScene(2));
                Assert.Null(link.SetBypass(110, true));
                Thread.Sleep(200);
                Assert.Equal(2, link.GetScene(out _));
                Assert.False(link.GetBlocks(out _).First(b => b.Id == 110).Engaged);
            }
        }

        [Fact]
        public void The_link_follows_the_unit_and_hears_its_tempo_tuner_and_looper()
        {
            using (var unit = new StandIn())
            using (var link = unit.Link())
            {
                // These locals are written by the event handlers and then polled, because the
                // events are raised off the test thread.
                int beats = 0, note = -1, looper = 0;
                link.TempoBeat += () => beats++;
                link.TunerData += (n, s, c) => note = n;
                link.LooperStatus += (bits, pos) => looper = bits;
                // Front-panel changes arrive unasked, so the link's cached preset and scene are
                // polled instead of read once.
                unit.Command("preset 5");                        // changed on the unit's front panel
                Assert.True(StandIn.Wait(() => link.CurrentPreset == 5 && link.CurrentPresetName == "Funk Wah"));
                unit.Command("scene 4");
                Assert.True(StandIn.Wait(() => link.CurrentScene == 4));
                Assert.True(StandIn.Wait(() => beats > 0));
                // Two taps 400 ms apart give 60000 / 400 = 150 BPM, hence the 130 to 170 range
                // read back below.
                Assert.Null(link.TapTempo());
                Thread.Sleep(400);
                Assert.Null(link.TapTempo());
                Assert.InRange(link.GetParameter(141, 32, out _, out _), 130, 170);
                // The first number of the tune command is the note that the TunerData handler
                // should see.
                unit.Command("tune 7 6 -5");
                Assert.Null(link.SetTuner(true));
                Assert.True(StandIn.Wait(() => note == 7));
                Assert.Null(link.SendFunction("looperRecord", 127));
                Assert.True(StandIn.Wait(() => looper == 1));
                // Looper status bits equal to 1 are shown as REC.
                Assert.Equal("REC", FormAxeFxMain.LooperText(looper));
            }
        }
    }
}

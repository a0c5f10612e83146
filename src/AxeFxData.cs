/*
 * Holds the static tables for the unit: the processing blocks with their bypass and X/Y flags and
 * default CCs, and the list of CC-controllable functions, part of which is derived from those
 * blocks. Blocks is filled first and BuildCcFunctions then reads it. It adds fixed system
 * functions, twelve external controllers, one bypass toggle per bypassable block except the
 * looper, and one X/Y toggle per block with a positive XyCC. Lookup helpers find a block by Id or
 * a function by key. Small arithmetic helpers turn a zero-based preset number into a bank and
 * program, and a CC value into a scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MidiControl
{
    /// <summary>
    /// Axe-Fx II data tables: blocks, the System/global CCs, presets and scenes.
    /// </summary>
    public static class AxeFxData
    {
        /// <summary>
        /// Preset counts for the two model lines. With banks of 128 (see BankOf), 768 covers banks
        /// A to F and 384 covers banks A to C.
        /// </summary>
        public const int PresetsXL = 768;
        public const int PresetsII = 384;

        /// <summary>
        /// Each row is B(id, name, code, bypassable, X/Y-capable, bypass CC, X/Y CC). An X/Y CC of
        /// 0 means no X/Y function is generated, and a bypass CC of 0 occurs only on rows whose
        /// bypass flag is false. Id must be unique because Block builds a dictionary keyed on it.
        /// For example, the Amp 1 row gives Id 106, BypassCC 37 and XyCC 100, which become the
        /// functions byp.106 on CC 37 and xy.106 on CC 100.
        /// </summary>
        public static readonly List<AxeFxBlockInfo> Blocks = new List<AxeFxBlockInfo>
        {
            B(106, "Amp 1",            "AMP", true,  true,  37, 100),
            B(107, "Amp 2",            "AMP", true,  true,  38, 101),
            B(108, "Cab 1",            "CAB", true,  true,  39, 102),
            B(109, "Cab 2",            "CAB", true,  true,  40, 103),
            B(116, "Chorus 1",         "CHO", true,  true,  41, 104),
            B(117, "Chorus 2",         "CHO", true,  true,  42, 105),
            B(100, "Compressor 1",     "CPR", true,  true,  43,   0),
            B(101, "Compressor 2",     "CPR", true,  true,  44,   0),
            B(148, "Crossover 1",      "XVR", true,  false, 45,   0),
            B(149, "Crossover 2",      "XVR", true,  false, 46,   0),
            B(112, "Delay 1",          "DLY", true,  true,  47, 106),
            B(113, "Delay 2",          "DLY", true,  true,  48, 107),
            B(133, "Drive 1",          "DRV", true,  true,  49, 108),
            B(134, "Drive 2",          "DRV", true,  true,  50, 109),
            B(135, "Enhancer",         "ENH", true,  false, 51,   0),
            B(131, "Filter 1",         "FIL", true,  false, 52,   0),
            B(132, "Filter 2",         "FIL", true,  false, 53,   0),
            B(164, "Filter 3",         "FIL", true,  false, 54,   0),
            B(165, "Filter 4",         "FIL", true,  false, 55,   0),
            B(118, "Flanger 1",        "FLG", true,  true,  56, 110),
            B(119, "Flanger 2",        "FLG", true,  true,  57, 111),
            B(126, "Formant",          "FRM", true,  false, 58,   0),
            B(136, "FX Loop",          "FXL", true,  false, 59,   0),
            B(150, "Gate/Expander 1",  "GTE", true,  true,  60,   0),
            B(151, "Gate/Expander 2",  "GTE", true,  true,  61,   0),
            B(102, "Graphic EQ 1",     "GEQ", true,  true,  62,   0),
            B(103, "Graphic EQ 2",     "GEQ", true,  true,  63,   0),
            B(160, "Graphic EQ 3",     "GEQ", true,  true,  64,   0),
            B(161, "Graphic EQ 4",     "GEQ", true,  true,  65,   0),
            B(169, "Looper",           "LPR", true,  false, 33,   0),
            B(147, "Megatap Delay",    "MGT", true,  false, 66,   0),
            B(137, "Mixer 1",          "MIX", false, false,  0,   0),
            B(138, "Mixer 2",          "MIX", false, true,   0,   0),
            B(154, "Multiband Comp 1", "MBC", true,  false, 67,   0),
            B(155, "Multiband Comp 2", "MBC", true,  false, 68,   0),
            B(114, "Multi Delay 1",    "MTD", true,  true,  69,   0),
            B(115, "Multi Delay 2",    "MTD", true,  true,  70,   0),
            B(104, "Parametric EQ 1",  "PEQ", true,  true,  71,   0),
            B(105, "Parametric EQ 2",  "PEQ", true,  true,  72,   0),
            B(162, "Parametric EQ 3",  "PEQ", true,  true,  73,   0),
            B(163, "Parametric EQ 4",  "PEQ", true,  true,  74,   0),
            B(122, "Phaser 1",         "PHA", true,  true,  75, 112),
            B(123, "Phaser 2",         "PHA", true,  true,  76, 113),
            B(130, "Pitch 1",          "PIT", true,  true,  77, 114),
            B(153, "Pitch 2",          "PIT", true,  true,  78, 115),
            B(156, "Quad Chorus 1",    "QCH", true,  false, 79,   0),
            B(157, "Quad Chorus 2",    "QCH", true,  false, 80,   0),
            B(158, "Resonator 1",      "RES", true,  false, 81,   0),
            B(159, "Resonator 2",      "RES", true,  false, 82,   0),
            B(110, "Reverb 1",         "REV", true,  true,  83, 116),
            B(111, "Reverb 2",         "REV", true,  true,  84, 117),
            B(152, "Ring Modulator",   "RNG", true,  false, 85,   0),
            B(120, "Rotary 1",         "ROT", true,  true,  86,   0),
            B(121, "Rotary 2",         "ROT", true,  true,  87,   0),
            B(144, "Synth 1",          "SYN", true,  false, 88,   0),
            B(145, "Synth 2",          "SYN", true,  false, 89,   0),
            B(170, "Tone Match",       "TMA", true,  false, 99,   0),
            B(128, "Tremolo/Panner 1", "PAN", true,  true,  90,   0),
            B(129, "Tremolo/Panner 2", "PAN", true,  true,  91,   0),
            B(146, "Vocoder",          "VOC", true,  false, 92,   0),
            B(127, "Volume/Pan 1",     "VOL", true,  false, 93,   0),
            B(166, "Volume/Pan 2",     "VOL", true,  false, 94,   0),
            B(167, "Volume/Pan 3",     "VOL", true,  false, 95,   0),
            B(168, "Volume/Pan 4",     "VOL", true,  false, 96,   0),
            B(124, "Wahwah 1",         "WAH", true,  true,  97, 118),
            B(125, "Wahwah 2",         "WAH", true,  true,  98, 119),
            // not bypassable
            B(141, "Controllers",      "CTRL", false, false, 0, 0),
            B(139, "Input / Noise Gate", "IN", false, false, 0, 0),
            B(140, "Output Mixer",     "OUT", false, false, 0, 0),
            B(142, "Feedback Send",    "SND", false, false, 0, 0),
            B(143, "Feedback Return",  "RTN", false, false, 0, 0),
        };

        /// <summary>
        /// Row helper so each table entry fits on one line. It copies its seven arguments into the
        /// matching properties and does nothing else.
        /// </summary>
        static AxeFxBlockInfo B(int id, string name, string code, bool bypass, bool xy, int bypassCC, int xyCC)
        {
            return new AxeFxBlockInfo { Id = id, Name = name, Code = code,
                CanBypass = bypass, XY = xy, BypassCC = bypassCC, XyCC = xyCC };
        }

        /// <summary>
        /// Lazily built index from Id to block, created on the first Block call from whatever
        /// Blocks holds at that moment; blocks added to Blocks later are not in it.
        /// </summary>
        static Dictionary<int, AxeFxBlockInfo> byId;
        public static AxeFxBlockInfo Block(int id)
        {
            // ToDictionary throws on a duplicate key, so a repeated Id in the table surfaces at
            // the first lookup rather than at startup.
            if (byId == null) byId = Blocks.ToDictionary(b => b.Id);
            AxeFxBlockInfo b;
            // An unknown Id returns null instead of throwing, so callers must handle null.
            return byId.TryGetValue(id, out b) ? b : null;
        }
        /// <summary>
        /// Builds a new list on each call, filtered on CanBypass and sorted by display name, so
        /// Compressor 1 precedes Crossover 1 whatever their Ids. The Looper is included here even
        /// though no byp. function is generated for it.
        /// </summary>
        public static List<AxeFxBlockInfo> BypassBlocks()
        { return Blocks.Where(b => b.CanBypass).OrderBy(b => b.Name).ToList(); }
        /// <summary>
        /// Filters on the XY flag, not on XyCC, so Mixer 2 (XY true, XyCC 0) is listed here
        /// although no xy. function exists for it.
        /// </summary>
        public static List<AxeFxBlockInfo> XYBlocks()
        { return Blocks.Where(b => b.XY).OrderBy(b => b.Name).ToList(); }

        /// <summary>
        /// Static field initializers run in textual order, so Blocks above is already filled when
        /// BuildCcFunctions runs. Moving this field above Blocks would make both block loops read a
        /// null list and fail during type initialization.
        /// </summary>
        public static readonly List<CcFunction> CcFunctions = BuildCcFunctions();

        static List<CcFunction> BuildCcFunctions()
        {
            // Functions are added in this order: system functions, external controllers, block
            // bypasses in Blocks order, then block X/Y toggles in Blocks order. Function and CcMap
            // look entries up by key, so the order only affects code that lists the functions.
            var l = new List<CcFunction>();
            // --- system / global ---
            l.Add(F("inputVolume",  "Input Volume",              10, CcKind.Continuous, "Global"));
            l.Add(F("out1Volume",   "Output 1 Volume",           11, CcKind.Continuous, "Global"));
            l.Add(F("out2Volume",   "Output 2 Volume",           12, CcKind.Continuous, "Global"));
            l.Add(F("bypass",       "Global Bypass",             13, CcKind.Toggle,     "Global"));
            // Tap tempo is a Trigger, while Global Bypass and Tuner are Toggles and the volumes
            // are Continuous. The kind is stored with each function for later use and is not acted
            // on here.
            l.Add(F("tempo",        "Tap Tempo",                 14, CcKind.Trigger,    "Global"));
            l.Add(F("tuner",        "Tuner",                     15, CcKind.Toggle,     "Global"));
            // Scene Select is Continuous on CC 34. SceneFromCcValue below turns a value sent on it
            // into a scene number from 1 to 8.
            l.Add(F("sceneSelect",  "Scene Select",              34, CcKind.Continuous, "Scenes"));
            l.Add(F("sceneIncr",    "Scene Increment",          123, CcKind.Trigger,    "Scenes"));
            l.Add(F("sceneDecr",    "Scene Decrement",          124, CcKind.Trigger,    "Scenes"));
            // The increment and decrement functions keep their warning in the display name, so any
            // list showing these names shows the warning too.
            l.Add(F("volumeIncr",   "Volume Increment (saves preset!)", 35, CcKind.Trigger, "Global"));
            l.Add(F("volumeDecr",   "Volume Decrement (saves preset!)", 36, CcKind.Trigger, "Global"));
            l.Add(F("looperRecord", "Looper Record",             28, CcKind.Trigger,    "Looper"));
            l.Add(F("looperPlay",   "Looper Play",               29, CcKind.Trigger,    "Looper"));
            l.Add(F("looperOnce",   "Looper Once",               30, CcKind.Trigger,    "Looper"));
            l.Add(F("looperDub",    "Looper Dub (Stack)",        31, CcKind.Trigger,    "Looper"));
            l.Add(F("looperRev",    "Looper Reverse",            32, CcKind.Trigger,    "Looper"));
            // Looper Bypass uses CC 33, the same number as the Looper block's BypassCC. The bypass
            // loop below skips block Id 169, so by default only this key holds 33.
            l.Add(F("looperBypass", "Looper Bypass",             33, CcKind.Toggle,     "Looper"));
            l.Add(F("looperHalf",   "Looper Half Speed",        120, CcKind.Trigger,    "Looper"));
            l.Add(F("looperUndo",   "Looper Undo",              121, CcKind.Trigger,    "Looper"));
            l.Add(F("metronome",    "Metronome",                122, CcKind.Toggle,     "Global"));
            // --- external controllers 1-12 ---
            for (int i = 1; i <= 12; i++)
                l.Add(F("ext" + i, "External Control " + i, 15 + i, CcKind.Continuous, "External Controllers"));
            // --- block bypasses ---
            foreach (var b in Blocks)
                if (b.CanBypass && b.Id != 169) // looper bypass handled above
                    l.Add(F("byp." + b.Id, b.Name + " Bypass", b.BypassCC, CcKind.Toggle, "Block Bypass"));
            // --- block X/Y ---
            foreach (var b in Blocks)
                if (b.XyCC > 0)
                    l.Add(F("xy." + b.Id, b.Name + " X/Y", b.XyCC, CcKind.Toggle, "Block X/Y"));
            // Block keys are built as byp.<Id> and xy.<Id>, using the block's Id and not its
            // position. For example, Reverb 1 (Id 110) yields byp.110 on CC 83 and xy.110 on CC
            // 116. These keys are what CcMap stores and saves.
            return l;
        }

        /// <summary>
        /// Helper that fills a CcFunction from its arguments. The cc argument becomes DefaultCC,
        /// which CcMap uses when resetting.
        /// </summary>
        static CcFunction F(string key, string name, int cc, CcKind kind, string group)
        {
            return new CcFunction { Key = key, Name = name, DefaultCC = cc, Kind = kind, Group = group };
        }

        /// <summary>
        /// Linear search over CcFunctions. It returns null for an unknown key, and would return the
        /// first match if a key were ever duplicated.
        /// </summary>
        public static CcFunction Function(string key)
        { return CcFunctions.FirstOrDefault(x => x.Key == key); }

        /// <summary>Preset number (0-based) -> bank letter/preset display.</summary>
        public static int BankOf(int preset) { return preset / 128; }
        /// <summary>
        /// Example: preset 300 gives ProgramOf 44 (300 % 128) and BankOf 2 (integer division by
        /// 128), and BankLetter adds 2 to 'A' to get C. Inputs are not range-checked: preset 768
        /// gives bank 6 and letter G.
        /// </summary>
        public static int ProgramOf(int preset) { return preset % 128; }
        public static string BankLetter(int preset) { return ((char)('A' + BankOf(preset))).ToString(); }

        /// <summary>
        /// Wraps any CC value onto scenes 1 to 8 in steps of eight: 0 gives 1, 7 gives 8, 8 gives 1
        /// again, and 34 gives 3.
        /// </summary>
        public static int SceneFromCcValue(int value) { return (value % 8) + 1; }
    }
}

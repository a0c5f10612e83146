/*
 * Holds a fixed catalogue of front-panel and app functions, each with a category, a menu location,
 * numbered steps, an app action with an optional argument, and reference numbers. The catalogue is
 * built once when the class is first used. Build adds entries through a local helper that numbers
 * them by position, and the Menu and S helpers produce their step arrays. Search filters that same
 * list by exact category and by lowercase substring matching over each entry's SearchText. What is
 * written in titles, locations, descriptions, keywords, notes and steps therefore decides which
 * entries a user finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MidiControl
{
    /// <summary>
    /// The Axe-Fx II front-panel "manual": every function of the unit, with where to find it,
    /// numbered steps and (where one exists) what the app can do about it, plus the manual
    /// section numbers it refers to.
    /// </summary>
    public static class AxeFxFunctions
    {
        /// <summary>
        /// Category labels. An entry's Category must equal one of these strings exactly, because
        /// Search compares with ==; a misspelt label hides the entry from that category filter.
        /// </summary>
        public const string CatPerformance = "Performance";
        public const string CatPresets = "Presets & Scenes";
        public const string CatEditing = "Editing & Grid";
        public const string CatMidi = "MIDI & Remote Control";
        public const string CatIO = "Inputs & Outputs";
        public const string CatGlobal = "Global Settings";
        public const string CatTuner = "Tuner & Tempo";
        public const string CatLooper = "Looper";
        public const string CatUtility = "Utilities & Maintenance";
        public const string CatTrouble = "Troubleshooting";

        /// <summary>
        /// Closing step added by Menu when store is false, and also placed by hand into some
        /// S-built entries. It is just one more element of Steps, so it is displayed and searched
        /// like any other step.
        /// </summary>
        private const string NoStore = "The change takes effect immediately - no STORE needed (I/O and GLOBAL settings are system settings). Press RECALL to return to the main screen.";
        /// <summary>
        /// Closing step for edits that live in the preset. Menu adds it only when store is true;
        /// the other entries include it directly as their last element.
        /// </summary>
        private const string StorePreset = "Press STORE, then ENTER and ENTER again to save the preset (\"STORED!\" is shown).";

        /// <summary>"Press BUTTON > PAGE to the tab > use the NAV UP/DOWN buttons to select X > how > STORE (or no STORE needed)"</summary>
        private static string[] Menu(string button, string page, string param, string how, bool store = false)
        {
            // Steps are built in a fixed order: button, then optional page, optional parameter,
            // optional how-to, then exactly one store line. A null or empty page, param or how is
            // skipped, so the array has from two to five elements. For example, Menu("UTILITY",
            // "LCD", null, how) yields four.
            var s = new List<string> { "Press " + button + "." };
            // The page text is inserted verbatim into a fixed sentence, so it should be the tab
            // name as it appears on the display.
            if (!string.IsNullOrEmpty(page)) s.Add("Press PAGE > (or PAGE <) until the " + page + " tab is highlighted at the top of the display.");
            if (!string.IsNullOrEmpty(param)) s.Add("Use the NAV UP/DOWN buttons to select " + param + ".");
            if (!string.IsNullOrEmpty(how)) s.Add(how);
            // store defaults to false, and no Menu call in Build passes true, so every Menu-built
            // entry ends with NoStore.
            s.Add(store ? StorePreset : NoStore);
            return s.ToArray();
        }

        /// <summary>
        /// Returns the params array itself. It exists only so that inline step lists read as a
        /// call, next to Menu.
        /// </summary>
        private static string[] S(params string[] steps) { return steps; }

        /// <summary>
        /// Display order of the category filter. It is kept separately from the entries, so a new
        /// category must be added here as well as to its entries.
        /// </summary>
        public static readonly string[] Categories = {
            CatPerformance, CatPresets, CatEditing, CatMidi, CatIO, CatGlobal,
            CatTuner, CatLooper, CatUtility, CatTrouble };

        /// <summary>
        /// Returns the single list built at type initialization, not a copy.
        /// </summary>
        public static List<AxeFxFunction> All { get { return list; } }

        /// <summary>
        /// Assigned by the static initializer on first use of the class. Build only reads the const
        /// fields, which are compile-time values, so declaration order does not affect it.
        /// </summary>
        private static readonly List<AxeFxFunction> list = Build();

        /// <summary>Case-insensitive search; all words must appear in the function's search text. A single number also matches the function number.</summary>
        public static List<AxeFxFunction> Search(string text, string category)
        {
            // A null or empty category means no category filter. Otherwise the match is exact and
            // case-sensitive, unlike the text match below.
            IEnumerable<AxeFxFunction> q = list;
            if (!string.IsNullOrEmpty(category))
                q = q.Where(x => x.Category == category);
            // Only spaces split the query, and empty pieces are dropped, so several spaces still
            // give separate words, while tabs stay inside a word. A null text is treated as empty.
            string[] words = (text ?? "").ToLowerInvariant().Split(
                new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // With no words, the result is the whole list, or the whole category when a category
            // is given.
            if (words.Length > 0)
            {
                int n;
                // A single numeric word matches either the entry number or any text containing
                // those digits. For example, 15 finds entry 15, the tuner entry whose Note
                // mentions CC #15, and the looper entry whose description mentions 15-60 s. The
                // category filter has already been applied to q at this point.
                if (words.Length == 1 && int.TryParse(words[0], out n))
                    return q.Where(x => x.Number == n || x.SearchText().Contains(words[0])).ToList();
                // Every word must appear somewhere, in any order and as a substring. For example,
                // the query cab model matches an entry that mentions cabinet modeling.
                q = q.Where(x =>
                {
                    // SearchText is rebuilt for each entry on every query; nothing is cached.
                    string st = x.SearchText();
                    return words.All(w => st.Contains(w));
                });
            }
            // ToList evaluates the deferred Where filters once and returns a new list, so later
            // changes to the catalogue do not alter results already returned.
            return q.ToList();
        }

        private static List<AxeFxFunction> Build()
        {
            // The add helper sets Number to f.Count + 1 before appending, so numbers run 1, 2, 3
            // and so on in source order. Inserting or moving an entry renumbers every entry after
            // it, which changes what a numeric search finds.
            var f = new List<AxeFxFunction>();
            // Keep the function numbers in step with the list (used for searching).
            Action<AxeFxFunction> add = x => { x.Number = f.Count + 1; f.Add(x); };

            // Entry 1. Its bank ranges agree with BankOf and BankLetter: preset 300 lies in
            // 256-383, and 300 / 128 = 2 gives C with program 44. Action Preset leaves Arg at its
            // default empty string.
            add(new AxeFxFunction {
                Title = "Load (recall) a preset",
                Category = CatPresets,
                Location = "RECALL > PRESET",
                Description =
                    "Choose one of the 768 presets (XL/XL+; 384 on the Mark II). Presets are in banks of 128: "
                    + "A = 0-127, B = 128-255, C = 256-383, D = 384-511, E = 512-639, F = 640-767. Over MIDI the "
                    + "app sends Bank Select (CC#0 = bank) then Program Change (0-127).",
                Steps = S("Press RECALL (the unit starts in RECALL mode).",
                          "Turn the VALUE wheel to step through presets, or press NAV UP/DOWN for +1/-1, NAV LEFT/RIGHT for +10/-10.",
                          "Or press PAGE > to the DIR tab (list by number) or the A-Z tab (list by name), turn VALUE to the preset and press ENTER."),
                Action = FnAction.Preset,
                Keywords = "program change bank select patch recall load select dir a-z",
                ManualRef = "4.1, 16.18"
            });
            // Entry 2. Its Note restates the sceneSelect default of 34 and the SceneFromCcValue
            // formula: a value of 10 gives 10 % 8 + 1 = scene 3. If either the default or the
            // formula changes, this text must be edited by hand.
            add(new AxeFxFunction {
                Title = "Select a scene (1-8)",
                Category = CatPresets,
                Location = "RECALL (Quick Control A)",
                Description =
                    "Every preset has eight scenes. A scene stores the bypass state of every block, the X/Y state "
                    + "of X/Y blocks, the preset's MAIN output level and the FX Loop main level. Scene changes are "
                    + "seamless with spillover.",
                Steps = S("In the main RECALL screen turn Quick Control knob A to choose the scene (the scene number is shown next to the preset number).",
                          "The scene is also shown on every page of the LAYOUT menu."),
                Action = FnAction.Scene,
                Keywords = "scene select switcher channel snapshot",
                ManualRef = "16.15",
                Note = "Over MIDI the factory CC is #34 (scene = value mod 8 + 1). With SysEx the app selects the scene directly."
            });
            // Entry 3. Action None makes HasMidi false, which matches its Note that no store
            // command exists. The steps are written with S because the STORE screen has no tab or
            // parameter for Menu to select.
            add(new AxeFxFunction {
                Title = "Save (store) the current preset",
                Category = CatPresets,
                Location = "STORE",
                Description =
                    "Saves every change (blocks, parameters, scenes, X/Y states, modifiers) to the preset's memory. "
                    + "Changes made over MIDI - scene setups, bypass states, names - are also only kept after STORE.",
                Steps = S("Press STORE to show the STORE screen.",
                          "Press ENTER to start, then ENTER again to confirm.",
                          "\"STORED!\" is displayed when it is done."),
                Action = FnAction.None,
                Keywords = "save write store commit",
                ManualRef = "4.7",
                Note = "There is no documented MIDI command to store a preset - use the front panel (or Axe-Edit)."
            });
            // Entry 4. Its last step copies the StorePreset wording inline and adds a condition,
            // so edits to the StorePreset constant do not reach it. Action BlockBypass has no Arg;
            // which block is meant is not recorded in the entry.
            add(new AxeFxFunction {
                Title = "Engage / bypass a block",
                Category = CatPerformance,
                Location = "LAYOUT > EDIT (grid) + FX BYP",
                Description =
                    "Turns any block (stompbox, delay, reverb ...) on or off. A bypassed block is shown with "
                    + "a dotted outline. Every scene stores the bypass state of every block.",
                Steps = S("Press LAYOUT; press PAGE < to the EDIT tab if the grid isn't shown.",
                          "Use the NAV buttons to select the block (or open the block's EDIT menu).",
                          "Press FX BYP to engage or bypass it.",
                          "Careful: double-tapping or holding FX BYP opens the Global Blocks menu instead - press EXIT and try again.",
                          "Press STORE, then ENTER and ENTER again to save the preset (\"STORED!\" is shown). (if you want the preset to load this way)"),
                Action = FnAction.BlockBypass,
                Keywords = "bypass engage stomp on off effect block",
                ManualRef = "4.5"
            });
            // Entry 5. The Note's CC range 100-119 is the span of XyCC values in the Blocks table,
            // each of which produces an xy.<Id> Toggle in CcFunctions. Mixer 2 is X/Y-capable
            // there but has XyCC 0, so it gets no CC function and falls outside this range.
            add(new AxeFxFunction {
                Title = "Switch a block between X and Y",
                Category = CatPerformance,
                Location = "Block EDIT menu + X / Y buttons",
                Description =
                    "X/Y blocks hold two complete sets of settings. XL/XL+: Amp, Cab, Chorus, Delay, Drive, Flanger, "
                    + "Pitch, Phaser, Reverb, Wah, Compressor, Gate, Graphic EQ, PEQ, Trem/Pan and Mixer. The Amp "
                    + "block needs a moment to reload. Modifiers are shared by X and Y.",
                Steps = S("Press LAYOUT, select the block with NAV and press EDIT.",
                          "Press X or Y to switch the block to that state (the title shows e.g. \"AMP 1:X\").",
                          "Dial in the settings for each state.",
                          StorePreset),
                Action = FnAction.BlockXY,
                Keywords = "x y channel switching amp channel",
                ManualRef = "4.4",
                Note = "Over CC: values 64-127 select X, 0-63 select Y (factory CCs 100-119)."
            });
            // Entry 6. Arg tuner is the key of the Tuner Toggle in CcFunctions, whose default of
            // 15 is the number in the Note. A CcMap lookup with this Arg returns whatever CC the
            // user has mapped to it.
            add(new AxeFxFunction {
                Title = "Tuner on / off",
                Category = CatTuner,
                Location = "TUNER",
                Description = "Shows the built-in tuner. While the app is connected it shows the unit's tuner readout on the main screen.",
                Steps = S("Press TUNER.", "Press EXIT or RECALL to close the tuner."),
                Action = FnAction.Tuner, Arg = "tuner",
                Keywords = "tune tuner",
                ManualRef = "11",
                Note = "Factory CC #15 (127 = on, 0 = off)."
            });
            // Entry 7. Action Tempo has no Arg. The Note's CC 14 is the default of the tempo
            // function, which is a Trigger in CcFunctions, matching the Note that any value counts
            // as a tap.
            add(new AxeFxFunction {
                Title = "Tap tempo / set the tempo",
                Category = CatTuner,
                Location = "TEMPO",
                Description =
                    "The Global Tempo (30-250 BPM) drives every tempo-synced delay time and modulation rate. The "
                    + "TEMPO button LED flashes in time. The tempo follows incoming MIDI Beat Clock automatically.",
                Steps = S("Tap the TEMPO button two or more times in time (averages over 10 taps by default).",
                          "Or press TEMPO once to open the TEMPO menu and turn the VALUE wheel to set the BPM."),
                Action = FnAction.Tempo,
                Keywords = "tap tempo bpm clock beat",
                ManualRef = "12.1",
                Note = "Tap tempo CC #14: ANY value counts as a tap - don't use a switch that sends 127 then 0 or you'll get double time."
            });
            // Entry 8. CcToggle with Arg bypass refers to the Global Bypass Toggle (default CC 13,
            // as the Note says). An Arg that is not a CcFunction key would make Function return
            // null and CcMap.Get return -1.
            add(new AxeFxFunction {
                Title = "Global bypass (the whole unit)",
                Category = CatPerformance,
                Location = "BYPASS button",
                Description = "Routes the A/D straight to the D/A, defeating all processing (the BYPASS LED lights). Press again to un-bypass.",
                Steps = S("Press BYPASS. Press it again to return to normal."),
                Action = FnAction.CcToggle, Arg = "bypass",
                Keywords = "global bypass mute",
                ManualRef = "2.1",
                Note = "Factory CC #13."
            });
            // Entry 9. Arg out1Volume names the Output 1 Volume Continuous function (default CC
            // 11). The steps describe the hardware knobs, which are a separate control from the
            // MIDI function named in Arg.
            add(new AxeFxFunction {
                Title = "Output volume levels (front panel knobs)",
                Category = CatIO,
                Location = "OUTPUT LEVEL 1 / 2 knobs",
                Description =
                    "The OUTPUT LEVEL knobs set Output 1 (also XLR and headphones) and Output 2. Set to "
                    + "maximum for unity gain. Over MIDI the global OUT 1 / OUT 2 VOLUME functions act after the output mixer.",
                Steps = S("Turn OUTPUT LEVEL 1 (Output 1, XLR + headphones) or OUTPUT LEVEL 2.",
                          "A slight clicking while turning them is normal (digital potentiometers)."),
                Action = FnAction.CcValue, Arg = "out1Volume",
                Keywords = "volume level output master headphone",
                ManualRef = "3.1, 9.4"
            });
            // Entry 10, the first built with Menu: button I/O, page INPUT, a parameter and a
            // how-to step. With store left false, the array ends with NoStore, giving five steps.
            add(new AxeFxFunction {
                Title = "Set input levels",
                Category = CatIO,
                Location = "I/O > INPUT",
                Description =
                    "INSTR IN, INPUT 1 and INPUT 2 trims set the level into the A/D converters. Adjust until hot "
                    + "signals just tickle the red INPUT LEDs (-6 dB). Inputs are compensated: changing a trim "
                    + "does NOT change what you hear or the amount of distortion.",
                Steps = Menu("I/O", "INPUT",
                    "INSTR IN, INPUT 1 or INPUT 2",
                    "Turn the VALUE wheel (0-100%) while playing hard until the red INPUT LED just flickers."),
                Action = FnAction.None,
                Keywords = "input trim gain level clipping instr",
                ManualRef = "3.1, 9.1"
            });
            // Entry 11. StorePreset is placed last directly; it is the same text Menu would add
            // with store set to true, so the save advice reads the same as in Menu-built entries.
            add(new AxeFxFunction {
                Title = "Edit a block's parameters",
                Category = CatEditing,
                Location = "LAYOUT > EDIT, then EDIT",
                Description =
                    "Opens a block's EDIT menu. NAV selects parameters, VALUE changes them, PAGE moves between "
                    + "tabs, Quick Control A-D are mapped to four on-screen parameters.",
                Steps = S("Press LAYOUT (PAGE < to the EDIT tab if needed).",
                          "Select the block with the NAV buttons.",
                          "Press EDIT.",
                          "NAV selects a parameter, the VALUE wheel changes it; PAGE </> change pages.",
                          "Press EDIT again to jump to the next block's EDIT menu; LAYOUT returns to the grid, RECALL to play mode.",
                          StorePreset),
                Action = FnAction.None,
                Keywords = "edit parameter knob page quick control",
                ManualRef = "4.3"
            });
            // Entry 12. OpenScreen with Arg axeedit. The Arg is a plain string the compiler cannot
            // check, so a renamed or misspelt value only shows up at run time. ManualRef keeps two
            // section numbers in one comma-separated string.
            add(new AxeFxFunction {
                Title = "Edit presets in Axe-Edit",
                Category = CatEditing,
                Location = "(computer) Axe-Edit",
                Description =
                    "Axe-Edit, Fractal Audio's free editor, shows the whole grid and every parameter on the "
                    + "computer screen. Only one program can use the Axe-Fx II's USB MIDI ports at a time, so "
                    + "the Workbench hands the ports to Axe-Edit and takes them back (reconnecting) when "
                    + "Axe-Edit closes.",
                Steps = S("Press the Axe-Edit button on the Workbench toolbar (or the button below).",
                          "The Workbench disconnects and frees its MIDI ports; Axe-Edit starts and connects.",
                          "Edit, and save with Axe-Edit's Save / Store (or STORE, ENTER, ENTER on the unit).",
                          "Close Axe-Edit - the Workbench reconnects and re-reads the current preset."),
                Action = FnAction.OpenScreen, Arg = "axeedit",
                Keywords = "axe-edit axe edit editor computer grid fractal",
                ManualRef = "2.3.4"
            });
            // Entry 13. Entries 13 and 14 both use OpenScreen with Arg foot, so they lead to the
            // same screen. A search for the controller's name finds both, because it appears in
            // their titles and keywords.
            add(new AxeFxFunction {
                Title = "Control songs, scenes and pedals with a Behringer FCB1010 (or MFC-101)",
                Category = CatMidi,
                Location = "(AxeFXIIControl) Foot Control",
                Description =
                    "Connect the FCB1010's MIDI OUT to a USB-MIDI interface on the computer and map its "
                    + "footswitches and expression pedals in the Foot Controller window: next / previous song "
                    + "or section, section 1-8, scenes, presets, tap tempo, tuner, block bypass, X/Y, "
                    + "External Controllers, volume, looper. An MFC-101 on the Axe-Fx II can be used too "
                    + "(USB ADAPTER MODE = ON, CC only).",
                Steps = S("Nothing to do on the unit for an FCB1010 connected to the computer.",
                          "For an MFC-101 or a pedal plugged into the Axe-Fx II: I/O > MIDI > USB ADAPTER MODE = ON, and use CC numbers the unit doesn't use itself."),
                Action = FnAction.OpenScreen, Arg = "foot",
                Keywords = "fcb1010 behringer foot controller pedal board mfc-101 footswitch expression learn",
                ManualRef = "9.3"
            });
            // Entry 14. Its third step quotes CCs 34, 14, 15, 16 and 11, the defaults of
            // sceneSelect, tempo, tuner, ext1 and out1Volume. They are literals, so they do not
            // follow any change the user makes in the CC map.
            add(new AxeFxFunction {
                Title = "Wire an FCB1010 straight to the Axe-Fx II (backup, no computer)",
                Category = CatMidi,
                Location = "MIDI IN + I/O > MIDI / CTRL",
                Description =
                    "FCB1010 MIDI OUT -> Axe-Fx II MIDI IN. The FCB1010 then sends Program Changes (presets "
                    + "0-127) and CCs (scenes, tap tempo, tuner, block bypass, expression pedals) straight to the "
                    + "unit. Setlist stepping needs the computer, everything else keeps working. The Foot "
                    + "Controller window has a guide with your CC numbers.",
                Steps = S("Connect FCB1010 MIDI OUT to the Axe-Fx II MIDI IN with a 5-pin MIDI cable.",
                          "I/O > MIDI: set MIDI CHANNEL to the FCB1010's channel (or OMNI), PROG CHANGE = ON.",
                          "Program the FCB1010's presets (Behringer manual, Programming mode): PC = Axe preset; CC 34 values 0-7 = scenes 1-8; CC 14 = tap tempo; CC 15 = tuner; expression pedals to CC 16 (EXT CTRL 1) and CC 11 (OUT 1 VOLUME).",
                          "In each preset attach modifiers to EXTRN 1 (e.g. the wah's CONTROL) and STORE."),
                Action = FnAction.OpenScreen, Arg = "foot",
                Keywords = "fcb1010 behringer direct wiring backup midi cable program change",
                ManualRef = "9.3, 9.4"
            });
            // Entry 15. ManualRef is empty for features that belong to the app. ManualRef is not
            // part of SearchText, so section numbers never make an entry match a search.
            add(new AxeFxFunction {
                Title = "Stage Monitor - big display on a second screen or TV",
                Category = CatPerformance,
                Location = "(AxeFXIIControl) Stage Monitor",
                Description =
                    "A full-screen display readable from about 10 feet: setlist, song, section (coloured by "
                    + "type), next, preset and scene, stage banner (DROP D, CAPO 2), notes, tuner strip, tempo "
                    + "light and block tiles. A setlist overview lets you browse songs from the pedalboard "
                    + "without changing your sound, then Go. Played and skipped songs are marked.",
                Steps = S("Connect the second monitor or TV and set Windows to Extend (Win+P).",
                          "Press Stage Monitor in the menu, pick the screen (Identify Screens helps) and press Open.",
                          "For a TV use its PC or Game mode, and turn off its eco auto power-off.",
                          "Map Foot Control switches to Show / hide setlist, Setlist cursor up / down and Go."),
                Action = FnAction.OpenScreen, Arg = "stage",
                Keywords = "stage monitor display tv second screen big teleprompter lyrics setlist overview tuner",
                ManualRef = ""
            });
            // Entry 16. Arg setlists. Like entry 15, its Location is a parenthesised app name and
            // its ManualRef is empty, which is the marking used for app-side features throughout
            // the list.
            add(new AxeFxFunction {
                Title = "Show / load presets from the app's Setlists",
                Category = CatPerformance,
                Location = "(AxeFXIIControl)",
                Description =
                    "The Axe-Fx II has no setlists (Fractal added them only to the Axe-Fx III, firmware 19.06+, with "
                    + "an FC controller). AxeFXIIControl's Setlists window builds songs (preset + named sections, "
                    + "each a scene and optionally its own preset, + tempo + notes) and plays them in order with "
                    + "big buttons and keyboard shortcuts. Press Guide... in the Setlists window for a full "
                    + "walk-through and an Axe-Fx II vs III comparison.",
                Steps = S("This is an AxeFXIIControl feature - nothing to do on the unit.",
                          "Leave I/O > MIDI > MAPPING MODE at NONE (the app sends Bank Select + Program Change + scene directly).",
                          "Optional: TEMPO menu > TEMPO TO USE = GLOBAL if songs set their own tempo."),
                Action = FnAction.OpenScreen, Arg = "setlists",
                Keywords = "setlist song section gig live",
                ManualRef = ""
            });
            // Entry 17. Action Query with Arg channel. Query entries carry a lowercase word naming
            // what to read (channel, blocks, presetname, edited, firmware and cpu appear in this
            // list), and blocks and firmware are each used by two entries.
            add(new AxeFxFunction {
                Title = "Set the MIDI channel",
                Category = CatMidi,
                Location = "I/O > MIDI > MIDI CHANNEL",
                Description = "The channel the Axe-Fx II receives on (1-16 or OMNI). The app's Channel setting must match it for CC and Program Change messages.",
                Steps = Menu("I/O", "MIDI", "MIDI CHANNEL",
                    "Turn the VALUE wheel to choose 1-16 or OMNI (responds on any channel)."),
                Action = FnAction.Query, Arg = "channel",
                Keywords = "midi channel omni receive",
                ManualRef = "9.3"
            });
            // Entry 18. NoStore sits in the middle here, followed by a step about the app's CC
            // Map, so the store advice is not always the last step. OpenScreen with Arg ccmap is
            // shared with entry 99.
            add(new AxeFxFunction {
                Title = "Assign a MIDI CC (or pedal) to a function - with LEARN",
                Category = CatMidi,
                Location = "I/O > CTRL",
                Description =
                    "Over 100 global functions can be remote-controlled: input/output volume, bypass, tap "
                    + "tempo, tuner, External Controllers 1-12, scenes, looper, every block's bypass and X/Y. "
                    + "Unless noted, values 0-63 = OFF and 64-127 = ON.",
                Steps = S("Press I/O.",
                          "Press PAGE > until the CTRL tab is highlighted.",
                          "Use NAV UP/DOWN to select the function.",
                          "Turn the VALUE wheel to the CC number (or PEDAL 1 / PEDAL 2, or NONE to disable).",
                          "LEARN: instead, press ENTER and then move the pedal / press the switch / send the CC - the Axe-Fx learns it.",
                          NoStore,
                          "Then update the app's CC Map so it sends the same numbers."),
                Action = FnAction.OpenScreen, Arg = "ccmap",
                Keywords = "cc control change learn assign remote ctrl",
                ManualRef = "9.4"
            });
            // Entry 19. Built with Menu and store false: Press I/O, the MIDI tab step, the PROG
            // CHANGE selection, the how-to, then NoStore, five steps in all.
            add(new AxeFxFunction {
                Title = "Program change on / off",
                Category = CatMidi,
                Location = "I/O > MIDI > PROG CHANGE",
                Description = "Whether the Axe-Fx II responds to incoming Program Change messages. Must be ON for the app to change presets.",
                Steps = Menu("I/O", "MIDI", "PROG CHANGE", "Turn the VALUE wheel to ON (or OFF to ignore program changes)."),
                Action = FnAction.None,
                Keywords = "program change receive pc",
                ManualRef = "9.3"
            });
            // Entry 20. Several fields share one line; layout does not matter to an object
            // initializer. Action None makes this a reference-only entry with HasMidi false.
            add(new AxeFxFunction {
                Title = "Ignore redundant program change",
                Category = CatMidi,
                Location = "I/O > MIDI > IGNORE REDUNDANT PC",
                Description =
                    "OFF (default): re-sending the current preset's PC reloads it and discards changes (handy to "
                    + "\"reset\" a song). ON: a PC for the preset already loaded is ignored - required for seamless scene "
                    + "changes via program-change mapping.",
                Steps = Menu("I/O", "MIDI", "IGNORE REDUNDANT PC", "Turn the VALUE wheel to ON or OFF."),
                Action = FnAction.None, Keywords = "redundant pc reload", ManualRef = "9.3"
            });
            // Entry 21. The Note is included in SearchText, so words that appear only in the Note,
            // such as wrong or one, also find this entry.
            add(new AxeFxFunction {
                Title = "Scene revert (MIDI scene behavior)",
                Category = CatMidi,
                Location = "I/O > MIDI > SCENE REVERT",
                Description =
                    "OFF (default): edits to a scene are kept across scene changes until a new preset is "
                    + "loaded. ON: unsaved scene edits are lost when you change scene (scene changes feel like "
                    + "preset changes).",
                Steps = Menu("I/O", "MIDI", "SCENE REVERT", "Turn the VALUE wheel to ON or OFF."),
                Action = FnAction.None, Keywords = "scene revert",
                ManualRef = "9.3, 16.15.5",
                Note = "With OFF it's easy to save a preset while the wrong scene is loaded - set up and save each scene one by one."
            });
            // Entry 22. Action ProgramChange without Arg. The six steps are written with S because
            // they cover several parameters on one page, which Menu's single parameter slot cannot
            // express.
            add(new AxeFxFunction {
                Title = "Custom program change mapping (PC -> preset + scene)",
                Category = CatMidi,
                Location = "I/O > MIDI > MAPPING MODE / MAP FROM / MAP TO",
                Description =
                    "With MAPPING MODE = CUSTOM each incoming PC (0-127) can load any preset AND scene. "
                    + "Incompatible with Axe-Edit, MFC TotalSync and bank dumps - set it back to NONE for those. "
                    + "(AxeFXIIControl's Setlists do the same job without mapping.)",
                Steps = S("Press I/O, then PAGE > to the MIDI tab.",
                          "Select MAPPING MODE and turn VALUE to CUSTOM.",
                          "Select MAP FROM PRESET and choose the incoming program number.",
                          "Select MAP TO PRESET and MAP TO SCENE and choose the target.",
                          "Repeat for each program number. The map is dynamic - no need to save.",
                          "Set IGNORE REDUNDANT PC to ON for seamless scene changes via PC."),
                Action = FnAction.ProgramChange,
                Keywords = "mapping map from to custom program change scene",
                ManualRef = "9.3, 16.15.5"
            });
            // Entry 23. Reference-only. The 0-255 range in its text is display data; nothing in
            // these tables limits an offset, unlike CcMap.Set, which limits CCs to 0-127.
            add(new AxeFxFunction {
                Title = "MIDI PC offset",
                Category = CatMidi,
                Location = "I/O > MIDI > MIDI PC OFFSET",
                Description =
                    "Adds 0-255 to every incoming program change, so the same foot-controller programs reach "
                    + "presets 0-127 for one gig and 128-255 for another. If you use it, set the same offset "
                    + "in AxeFXIIControl's settings.",
                Steps = Menu("I/O", "MIDI", "MIDI PC OFFSET", "Turn the VALUE wheel to the offset (0-255)."),
                Action = FnAction.None, Keywords = "offset program change pc", ManualRef = "9.3"
            });
            // Entry 24. Built with Menu; the how-to text explains both values, so Menu receives a
            // non-empty how and places it after the parameter step.
            add(new AxeFxFunction {
                Title = "Display offset (number presets from 001)",
                Category = CatMidi,
                Location = "I/O > MIDI > DISPLAY OFFSET",
                Description =
                    "Makes presets appear numbered from 001 instead of 000. It does not change which preset a "
                    + "program change recalls. An MFC-101 needs the matching setting.",
                Steps = Menu("I/O", "MIDI", "DISPLAY OFFSET", "Turn the VALUE wheel to 1 (from 001) or 0 (from 000)."),
                Action = FnAction.None, Keywords = "display offset numbering 000 001", ManualRef = "9.3"
            });
            // Entry 25. Reference-only. Because SearchText is lowercased and the query is
            // lowercased too, REALTIME, Realtime and realtime all find it.
            add(new AxeFxFunction {
                Title = "Send realtime SysEx (tuner / tempo to controllers)",
                Category = CatMidi,
                Location = "I/O > MIDI > SEND REALTIME SYSEX",
                Description =
                    "NONE / ALL / TUNER / TEMPO: which realtime SysEx messages appear at MIDI OUT. ALL (default) lets an "
                    + "MFC-101 (and this app) show the tuner and flash the tempo LED.",
                Steps = Menu("I/O", "MIDI", "SEND REALTIME SYSEX", "Turn the VALUE wheel to ALL."),
                Action = FnAction.None, Keywords = "realtime sysex tuner tempo send", ManualRef = "9.3"
            });
            // Entry 26. ExtController, the same action as entries 29, 30 and 76. Menu's parameter
            // here is the text EXT CTRL 1-12 INIT VAL, inserted into the fixed sentence that asks
            // the user to select it with NAV UP/DOWN.
            add(new AxeFxFunction {
                Title = "External controller initial values",
                Category = CatMidi,
                Location = "I/O > MIDI > EXT CTRL # INIT VAL",
                Description =
                    "The value (0% or 100%) each of the 12 External Controllers uses until a pedal/CC is "
                    + "received - e.g. 100% so a preset with a volume pedal isn't silent when the pedal is missing.",
                Steps = Menu("I/O", "MIDI", "EXT CTRL 1-12 INIT VAL", "Turn the VALUE wheel to 0% or 100%."),
                Action = FnAction.ExtController,
                Keywords = "external controller initial value pedal silent", ManualRef = "9.3"
            });
            // Entry 27. Reference-only and built with Menu; store false gives the NoStore ending,
            // which fits a setting under I/O.
            add(new AxeFxFunction {
                Title = "USB adapter mode (MIDI through to the computer)",
                Category = CatMidi,
                Location = "I/O > MIDI > USB ADAPTER MODE",
                Description =
                    "ON: MIDI received at MIDI IN / MFC ports is also forwarded to the computer over USB, "
                    + "and MIDI from the computer is forwarded out of MIDI OUT / MFC. Use it to record an MFC "
                    + "pedal in a DAW or to use the Axe as a USB-MIDI interface.",
                Steps = Menu("I/O", "MIDI", "USB ADAPTER MODE", "Turn the VALUE wheel to ON or OFF."),
                Action = FnAction.None, Keywords = "usb adapter interface daw keyboard", ManualRef = "9.3"
            });
            // Entry 28. Built with S but ends with NoStore placed by hand, the same ending Menu
            // would add. Its hardware warning in Note is searchable like the rest of the text.
            add(new AxeFxFunction {
                Title = "MFC-101 port and MIDI echo",
                Category = CatMidi,
                Location = "I/O > MIDI > MFC PORT / MFC ECHO TO MIDI OUT",
                Description =
                    "XL/XL+: choose FASLINK or ETHERCON for the MFC-101. MIDI from the MFC is never passed to "
                    + "MIDI THRU (it is hard-wired to MIDI IN) - turn MFC ECHO TO MIDI OUT on to make MIDI OUT a soft thru.",
                Steps = S("Press I/O, PAGE > to the MIDI tab.",
                          "Select MFC PORT and turn VALUE to FASLINK or ETHERCON (DISABLED if none).",
                          "Select MFC ECHO TO MIDI OUT and set ON to forward MFC MIDI to MIDI OUT.",
                          NoStore),
                Action = FnAction.None,
                Keywords = "mfc faslink ethercon echo thru",
                ManualRef = "9.3, 2.2",
                Note = "Power the unit OFF before plugging or unplugging Ethernet/EtherCON cables. Never connect the MFC jack to a computer, hub or router."
            });
            // Entry 29. Its factory range 16-27 comes from the external-controller loop in
            // BuildCcFunctions, where External Control i gets 15 + i: ext1 is 16 and ext12 is 27.
            add(new AxeFxFunction {
                Title = "Use External Controllers (pedal / CC modifiers)",
                Category = CatMidi,
                Location = "I/O > CTRL > EXT CTRL 1-12",
                Description =
                    "External Controllers 1-12 are the bridge between a pedal or MIDI CC and any modifier. "
                    + "Factory CCs 16-27. Each one can modify several parameters per preset.",
                Steps = S("Press I/O, PAGE > to the CTRL tab.",
                          "Select EXT CTRL 1 (to 12).",
                          "Turn VALUE to the CC number or PEDAL 1/2 (or press ENTER and move the controller to LEARN).",
                          "Then attach a modifier with that External Controller as its SOURCE (see \"Create a modifier\")."),
                Action = FnAction.ExtController,
                Keywords = "external controller ext ctrl expression modifier",
                ManualRef = "7.3.8"
            });
            // Entry 30. It ends with StorePreset because modifiers are stored with the preset.
            // Action ExtController has no Arg, so which of the twelve controllers is meant is not
            // recorded.
            add(new AxeFxFunction {
                Title = "Create a modifier (pedal, LFO, envelope ...)",
                Category = CatEditing,
                Location = "Block EDIT menu > parameter + ENTER",
                Description =
                    "Modifiers remote-control or automate parameters. Controllable parameters show a modifier "
                    + "symbol; a line through it means one is attached. Sources include External Controllers, "
                    + "LFOs, ADSRs, Envelope, Sequencer, Manual knobs and Scene controllers.",
                Steps = S("Open the block's EDIT menu (LAYOUT, select the block, EDIT).",
                          "Select a controllable parameter and press ENTER to open the MODIFIER screen.",
                          "Choose a SOURCE (e.g. EXTRN 1) - choose NONE to remove it.",
                          "Set MIN/MAX or START/MID/END for the range; AUTO-ENGAGE bypasses the block with the pedal position.",
                          "Press EXIT to return.",
                          StorePreset),
                Action = FnAction.ExtController,
                Keywords = "modifier source lfo envelope expression auto engage",
                ManualRef = "7.2"
            });
            // Entry 31. Query with Arg blocks, the same Arg as entry 92, so a change to that Arg
            // has to be made in both entries.
            add(new AxeFxFunction {
                Title = "Insert, change or remove a block",
                Category = CatEditing,
                Location = "LAYOUT > EDIT (grid)",
                Description =
                    "The grid is 12 x 4. Blocks are inserted at the grid cursor. Only the next instance of a type "
                    + "is offered (AMP 2 appears after AMP 1 is placed). CPU must stay under about 94%.",
                Steps = S("Press LAYOUT; PAGE < to the EDIT tab if needed.",
                          "Select a grid location with the NAV buttons.",
                          "Turn the VALUE wheel - block names are shown alphabetically and the location flashes.",
                          "Press ENTER to insert/change, or EXIT to cancel.",
                          "To remove: select the block, turn VALUE until NONE is shown and press ENTER.",
                          StorePreset),
                Action = FnAction.Query, Arg = "blocks",
                Keywords = "insert block grid add remove change cpu",
                ManualRef = "4.2.1"
            });
            // Entry 32. Reference-only. Its long single-sentence steps are ordinary array
            // elements; SearchText joins all steps with spaces, so every word in them is
            // searchable.
            add(new AxeFxFunction {
                Title = "Insert shunts and connector cables",
                Category = CatEditing,
                Location = "LAYOUT > EDIT (grid)",
                Description =
                    "Signal only flows if INPUT is connected to OUTPUT. Shunts carry signal through empty spaces; "
                    + "cables connect a block to blocks in the NEXT column only. Split/merge up to four ways.",
                Steps = S("Shunt: select an empty location, turn VALUE once to the right (SHUNT) and press ENTER.",
                          "Cable: select the block where the cable starts, press ENTER, use NAV UP/DOWN to pick the destination in the next column, press ENTER (doing it again on an existing cable removes it).",
                          "Shortcut: select a block followed by empty spaces and PRESS AND HOLD ENTER to fill them with shunts and cables (existing cables along the way are removed).",
                          "Convert a block to a shunt: select it, press EXIT then ENTER. A shunt to an empty space: EXIT then ENTER again.",
                          StorePreset),
                Action = FnAction.None,
                Keywords = "shunt cable connect route split merge silent",
                ManualRef = "4.2.2, 4.2.3, 16.4"
            });
            // Entry 33. Reference-only, with five steps ending in StorePreset, because moved
            // blocks belong to the preset.
            add(new AxeFxFunction {
                Title = "Move blocks, rows or columns",
                Category = CatEditing,
                Location = "LAYOUT > MOVE",
                Description =
                    "Moves a block, a whole row or a column up/down/left/right; the moved item swaps places with "
                    + "what's there. Some cables may change - check the grid afterwards.",
                Steps = S("Press LAYOUT and PAGE > to the MOVE tab.",
                          "Turn VALUE to choose EFFECT LEFT/RIGHT/UP/DOWN, COLUMN LEFT/RIGHT or ROW UP/DOWN.",
                          "Use NAV to select the target (solid squares).",
                          "Press ENTER to move; press again to move further.",
                          StorePreset),
                Action = FnAction.None,
                Keywords = "move swap row column",
                ManualRef = "4.2.4"
            });
            // Entry 34. Action PresetName without Arg. The Note's command name is display text
            // only and is not read by any code in these classes.
            add(new AxeFxFunction {
                Title = "Rename the current preset",
                Category = CatPresets,
                Location = "STORE > NAME",
                Description =
                    "Preset names can be up to 23 characters. The app can also send the name over SysEx "
                    + "(then STORE on the unit to keep it).",
                Steps = S("Press STORE and use NAV to go down to NAME.",
                          "Turn VALUE to choose characters; Quick Control A = upper case, B = lower case, C = numbers, D (or NAV LEFT/RIGHT) moves the cursor.",
                          "X inserts a character, Y deletes one.",
                          "Press ENTER to store, then ENTER again to confirm."),
                Action = FnAction.PresetName,
                Keywords = "rename name title",
                ManualRef = "4.7",
                Note = "SET_PRESET_NAME (SysEx 0x09) is community-documented. The name is not kept until you STORE the preset."
            });
            // Entry 35. Reference-only. The memory locations it mentions are not checked against
            // PresetsXL or PresetsII anywhere in this catalogue.
            add(new AxeFxFunction {
                Title = "Save a preset to a new location",
                Category = CatPresets,
                Location = "STORE > LOCATION",
                Description = "Any preset can be stored to any of the numbered locations.",
                Steps = S("Press STORE.",
                          "With LOCATION selected, turn VALUE to choose the memory location (NAV LEFT/RIGHT skip by 10).",
                          "Optionally go down to NAME and edit it.",
                          "Press ENTER to store, then ENTER again to confirm."),
                Action = FnAction.None,
                Keywords = "save as copy location",
                ManualRef = "4.7"
            });
            // Entry 36. Reference-only, three hand-written steps, and no store line, because the
            // swap itself is confirmed on the unit.
            add(new AxeFxFunction {
                Title = "Swap two presets",
                Category = CatPresets,
                Location = "STORE > SWAP",
                Description = "Exchanges the locations of two saved presets - re-order without overwriting anything.",
                Steps = S("Press STORE, then PAGE > to the SWAP page.",
                          "Use NAV and the VALUE wheel to select the two presets.",
                          "Press ENTER, then ENTER again to confirm (\"SWAPPED!\")."),
                Action = FnAction.None,
                Keywords = "swap reorder move preset",
                ManualRef = "4.7.1"
            });
            // Entry 37. OpenScreen with Arg matrix. The last element is StorePreset, since scene
            // settings are saved with the preset.
            add(new AxeFxFunction {
                Title = "Set up a scene (bypass, X/Y, level)",
                Category = CatPresets,
                Location = "LAYOUT (Quick Control A) + FX BYP / X / Y",
                Description = "All blocks are engaged by default in scenes 2-8. The app's Scene Matrix window reads and edits all eight scenes on one screen.",
                Steps = S("Press LAYOUT to show the grid.",
                          "Turn Quick Control knob A to choose the scene.",
                          "Use NAV and FX BYP to engage/bypass blocks for that scene.",
                          "For X/Y: open the block's EDIT menu and press X or Y.",
                          "For the scene's level: LAYOUT, PAGE > to the OUT page, set the MAIN fader.",
                          StorePreset),
                Action = FnAction.OpenScreen, Arg = "matrix",
                Keywords = "scene setup matrix bypass level",
                ManualRef = "16.15.2"
            });
            // Entry 38. Action VolumeStep. The Note's CCs 35 and 36 are the defaults of volumeIncr
            // and volumeDecr, whose CcFunction names carry the same saving warning, so the warning
            // lives in two places.
            add(new AxeFxFunction {
                Title = "Output mixer and preset level",
                Category = CatEditing,
                Location = "LAYOUT > OUT (or the OUTPUT column)",
                Description =
                    "Every preset has an output mixer: LEVEL and BAL for each grid row plus MAIN (the preset's overall "
                    + "level, stored per scene). Use MAIN to balance presets; reduce it if the OUT CLIP LEDs light.",
                Steps = S("Press LAYOUT and PAGE > to the OUT page (or navigate to the OUTPUT column at the right of the grid and press EDIT).",
                          "Select LEVEL 1-4, BAL 1-4 or MAIN and turn the VALUE wheel.",
                          StorePreset),
                Action = FnAction.VolumeStep,
                Keywords = "output mixer main level balance preset volume clip",
                ManualRef = "5.36",
                Note = "VOLUME INCR / DECR (CC 35/36) change MAIN by 1 dB AND SAVE THE PRESET (including any other unsaved changes)."
            });
            // Entry 39. Two hand-written steps plus StorePreset on one line; reference-only.
            add(new AxeFxFunction {
                Title = "Input noise gate",
                Category = CatEditing,
                Location = "LAYOUT > IN/GATE column",
                Description = "Every preset has an input noise gate (downward expander). TYPE Classic or Intelligent; turn THRESH fully counter-clockwise to defeat it. GLOBAL > CONFIG > NOISEGATE OFFSET shifts all presets.",
                Steps = S("Press LAYOUT and navigate all the way LEFT to the IN/GATE column, then press EDIT.", "Set TYPE, THRESH, RATIO, ATTACK, RELEASE.", StorePreset),
                Action = FnAction.None, Keywords = "noise gate threshold hum hiss", ManualRef = "5.35"
            });
            // Entry 40. The same pattern as entry 39: two steps and StorePreset, with Action None.
            add(new AxeFxFunction {
                Title = "Input impedance",
                Category = CatEditing,
                Location = "LAYOUT > IN/GATE > INPUT Z",
                Description = "Emulates the input impedance of the first pedal/amp: AUTO, 1M, 230K, 90K, 70K, 32K, 22K (each with or without CAP).",
                Steps = S("Press LAYOUT, navigate LEFT to the IN/GATE column and press EDIT.", "Select INPUT Z and turn the VALUE wheel.", StorePreset),
                Action = FnAction.None, Keywords = "input impedance z fuzz", ManualRef = "5.35.1"
            });
            // Entry 41. Reference-only with no store line, unlike entry 42 below, which ends with
            // StorePreset.
            add(new AxeFxFunction {
                Title = "Copy X to Y (or Y to X)",
                Category = CatEditing,
                Location = "Block EDIT menu, double-tap X or Y",
                Description = "Copies all settings from one state to the other.",
                Steps = S("Open the block's EDIT menu.", "Double-tap the button you want to copy TO (double-tap Y to copy X to Y).", "Press ENTER to confirm (EXIT cancels)."),
                Action = FnAction.None, Keywords = "copy x y duplicate", ManualRef = "4.4"
            });
            // Entry 42. Three steps, the last being StorePreset, because a reset changes the
            // preset in memory.
            add(new AxeFxFunction {
                Title = "Reset a block to its defaults",
                Category = CatEditing,
                Location = "Block EDIT menu, double-tap BYPASS",
                Description = "Returns the current block to default settings. Also works for the input gate, output mixer, the internal controllers and both global graphic EQs.",
                Steps = S("Open the block's EDIT menu.", "Double-tap the BYPASS button.", StorePreset),
                Action = FnAction.None, Keywords = "initialize default reset block", ManualRef = "16.4"
            });
            // Entry 43. Reference-only. The quoted display messages inside the third step are
            // plain text and are searchable.
            add(new AxeFxFunction {
                Title = "Recall an effect from another preset",
                Category = CatEditing,
                Location = "RECALL > EFFECT",
                Description = "Loads a block's complete settings (X and Y, modifiers) from another preset into the current one. Also works for NOISE GATE, MAIN OUT and CONTROLLER settings.",
                Steps = S("Press RECALL, then PAGE > to the EFFECT tab.", "Select the source preset and block.", "Press ENTER (\"EFFECT RETRIEVED!\"; \"EFFECT NOT FOUND\" if the preset doesn't have it).", StorePreset),
                Action = FnAction.None, Keywords = "recall effect copy block import", ManualRef = "4.6"
            });
            // Entry 44. The last step gives its own store warning instead of the StorePreset
            // constant, so it is unaffected by edits to that constant.
            add(new AxeFxFunction {
                Title = "Save / load / link a Global Block",
                Category = CatEditing,
                Location = "Block EDIT menu, double-tap FX BYP",
                Description =
                    "10 global memories per block instance (Amp 1, Amp 2, Cab 1 ...). Linked blocks update from "
                    + "their global master whenever the preset loads. Modifiers aren't saved in Global Blocks.",
                Steps = S("Open the block's EDIT menu.",
                          "Double-tap (or hold) FX BYP to open SAVE/LOAD GLOBAL BLOCK.",
                          "Turn VALUE to the global number.",
                          "Choose SAVE TO & LINK WITH GLOBAL (or a LOAD option) and press ENTER.",
                          "IMPORTANT: also STORE the preset or the link/changes are lost when another preset loads."),
                Action = FnAction.None, Keywords = "global block link save load share", ManualRef = "6.2"
            });
            // Entry 45. A single-step entry; a one-element Steps array is valid and is joined like
            // any other.
            add(new AxeFxFunction {
                Title = "Quick Control knobs A-D",
                Category = CatEditing,
                Location = "QUICK CONTROL A, B, C, D",
                Description =
                    "RECALL screen: A selects scenes. EDIT menus: A-D are mapped to the four parameters marked A-D. "
                    + "Amp TYPE: A/B/C = DRIVE, MASTER, LEVEL. CONTROL > MANUAL: A-D are Manual modifier sources. "
                    + "STORE: text entry shortcuts.",
                Steps = S("Look for the small A, B, C or D next to on-screen parameters - that knob controls it."),
                Action = FnAction.None,
                Keywords = "quick control knob a b c d",
                ManualRef = "4.3.1"
            });
            // Entry 46. The page text X/Y (Quick-Jump) is inserted verbatim into Menu's page
            // sentence, and the parameter slot holds two alternatives joined by or.
            add(new AxeFxFunction {
                Title = "X / Y Quick-Jump keys",
                Category = CatEditing,
                Location = "I/O > X/Y (QUICK-JUMP)",
                Description = "X and Y jump straight to the EDIT menus of two favourite blocks from almost any screen (not from an EDIT or STORE menu). Default: both AMP 1.",
                Steps = Menu("I/O", "X/Y (Quick-Jump)", "X QUICK-JUMP ASSIGN or Y QUICK-JUMP ASSIGN", "Turn the VALUE wheel to choose the block."),
                Action = FnAction.None, Keywords = "quick jump x y shortcut", ManualRef = "9.6"
            });
            // Entry 47. Reference-only, two steps, no store line.
            add(new AxeFxFunction {
                Title = "Amp block shortcuts (CUT, FAT, BRIGHT, reset EQ)",
                Category = CatEditing,
                Location = "AMP EDIT menu",
                Description = "With BASS selected, ENTER toggles CUT; with MID selected, ENTER toggles FAT; with TREBLE selected, ENTER toggles BRIGHT. ENTER on the amp's graphic EQ resets it.",
                Steps = S("Open the AMP block's EDIT menu.", "Select BASS, MID or TREBLE and press ENTER to toggle CUT, FAT or BRIGHT."),
                Action = FnAction.None, Keywords = "amp cut fat bright shortcut", ManualRef = "16.4"
            });
            // Entry 48. Query with Arg presetname; a single step is enough because the entry only
            // points to the display.
            add(new AxeFxFunction {
                Title = "Read the current preset name / number / scene",
                Category = CatPresets,
                Location = "RECALL",
                Description = "The RECALL screen shows the preset number, name, scene and the amps in use. The app reads the same over SysEx.",
                Steps = S("Press RECALL."),
                Action = FnAction.Query, Arg = "presetname",
                Keywords = "name number current", ManualRef = "4.1"
            });
            // Entry 49, the last before the inputs and outputs group, whose first entry becomes
            // number 50.
            add(new AxeFxFunction {
                Title = "Edited (unsaved changes) LED",
                Category = CatPresets,
                Location = "STATUS LEDs > EDITED",
                Description = "The EDITED LED lights when the current preset has unsaved changes.",
                Steps = S("Look at the EDITED status LED next to the display.", "STORE the preset to clear it (or reload the preset to discard changes)."),
                Action = FnAction.Query, Arg = "edited",
                Keywords = "edited led unsaved", ManualRef = "2.1"
            });

            // ---------------- Inputs & Outputs (I/O > AUDIO) ----------------
            add(new AxeFxFunction {
                Title = "Output 1 / Output 2 mode (stereo / mono)",
                Category = CatIO,
                Location = "I/O > AUDIO > OUTPUT 1 MODE / OUTPUT 2 MODE",
                Description = "OUTPUT 1: STEREO, SUM L+R or COPY L>R. OUTPUT 2: STEREO, L+R SUM or LEFT ONLY. Use a mono option with a single speaker. Presets suddenly sounding hollow/phasey often means stereo summed to mono - check these.",
                Steps = Menu("I/O", "AUDIO", "OUTPUT 1 MODE (or OUTPUT 2 MODE)", "Turn the VALUE wheel to choose the mode."),
                Action = FnAction.None, Keywords = "mono stereo sum output mode phasey hollow", ManualRef = "9.2"
            });
            // Entry 51. Built with Menu and the AUDIO page. Entry 96 uses the same button, page
            // and parameter with a different how-to step.
            add(new AxeFxFunction {
                Title = "Main input source (analog / USB / digital)",
                Category = CatIO,
                Location = "I/O > AUDIO > MAIN INPUT SOURCE",
                Description = "ANALOG (IN 1) = front INSTR or rear INPUT 1 (see INPUT 1 LEFT SELECT). USB = process audio from the computer (re-amping). SPDIF/AES = digital input. If you can't hear your guitar while playing computer audio, set ANALOG (IN 1).",
                Steps = Menu("I/O", "AUDIO", "MAIN INPUT SOURCE", "Turn the VALUE wheel to ANALOG (IN 1), USB or SPDIF/AES."),
                Action = FnAction.None, Keywords = "input source usb reamp spdif aes analog", ManualRef = "9.2"
            });
            // Entry 52. Built with Menu. The quoted no sound inside the description is searchable,
            // and entry 92 covers the same symptom.
            add(new AxeFxFunction {
                Title = "Front or rear input (INPUT 1 LEFT SELECT)",
                Category = CatIO,
                Location = "I/O > AUDIO > INPUT 1 LEFT SELECT",
                Description = "FRONT = the INSTR jack, REAR = rear INPUT 1 L/MONO (line-level sources). The jack not selected is defeated - a common cause of \"no sound\".",
                Steps = Menu("I/O", "AUDIO", "INPUT 1 LEFT SELECT", "Turn the VALUE wheel to FRONT or REAR."),
                Action = FnAction.None, Keywords = "front rear instr input select no sound", ManualRef = "9.2"
            });
            // Entry 53. Built with Menu, with the parameter slot naming two alternatives in one
            // string.
            add(new AxeFxFunction {
                Title = "Input 1 / Input 2 mode",
                Category = CatIO,
                Location = "I/O > AUDIO > INPUT 1 MODE / INPUT 2 MODE",
                Description = "LEFT ONLY, L+R SUM or STEREO. For guitar in / stereo out use MAIN INPUT SOURCE = ANALOG (IN1), INPUT 1 LEFT SELECT = FRONT, INPUT 1 MODE = LEFT ONLY.",
                Steps = Menu("I/O", "AUDIO", "INPUT 1 MODE (or INPUT 2 MODE)", "Turn the VALUE wheel."),
                Action = FnAction.None, Keywords = "input mode stereo mono left", ManualRef = "9.2"
            });
            // Entry 54. Built with Menu; the how-to step repeats the advice given at the end of
            // the description.
            add(new AxeFxFunction {
                Title = "Output boost / pad (converter level)",
                Category = CatIO,
                Location = "I/O > AUDIO > OUTPUT 1/2 BOOST/PAD",
                Description = "0-18 dB. Runs the D/A converters near full scale while padding the analog output, lowering the noise floor. Not a performance boost. Raise until hard playing on a loud preset lights the OUT CLIP LED, then back off a few dB.",
                Steps = Menu("I/O", "AUDIO", "OUTPUT 1 BOOST/PAD (or OUTPUT 2 BOOST/PAD)", "Turn the VALUE wheel up until the OUT CLIP LED lights, then back off a few dB."),
                Action = FnAction.None, Keywords = "boost pad noise floor clip", ManualRef = "9.2"
            });
            // Entry 55. Built with Menu, reference-only, five steps ending in NoStore.
            add(new AxeFxFunction {
                Title = "Output phase invert",
                Category = CatIO,
                Location = "I/O > AUDIO > OUTPUT 1/2 PHASE",
                Description = "NORMAL or INVERT (both channels of the pair) to compensate for inversions elsewhere in the chain.",
                Steps = Menu("I/O", "AUDIO", "OUTPUT 1 PHASE (or OUTPUT 2 PHASE)", "Turn the VALUE wheel to NORMAL or INVERT."),
                Action = FnAction.None, Keywords = "phase polarity invert", ManualRef = "9.2"
            });
            // Entry 56. Built with Menu; the description's three option names are repeated in the
            // how-to step.
            add(new AxeFxFunction {
                Title = "Output 2 echo (copy Out 1 or dry input to Out 2)",
                Category = CatIO,
                Location = "I/O > AUDIO > OUTPUT 2 ECHO",
                Description = "NONE (default) = Output 2 is the FX Loop send. OUTPUT 1 = exact copy of Output 1 (e.g. FOH + monitors with separate knobs). INPUT 1 = dry input copy for re-amping. Doesn't work while an FX Loop block is in the preset.",
                Steps = Menu("I/O", "AUDIO", "OUTPUT 2 ECHO", "Turn the VALUE wheel to NONE, OUTPUT 1 or INPUT 1."),
                Action = FnAction.None, Keywords = "output 2 echo copy reamp dry monitor", ManualRef = "9.2"
            });
            // Entry 57. The parameter slot holds two parameters joined by then; Menu only inserts
            // it into its fixed sentence and does not split it.
            add(new AxeFxFunction {
                Title = "Digital I/O: S/PDIF or AES and its source",
                Category = CatIO,
                Location = "I/O > AUDIO > SPDIF/AES SELECT / SOURCE",
                Description = "Only one of S/PDIF or AES is active. SOURCE chooses OUTPUT 1, OUTPUT 2 or INPUT for the digital outs. Fixed 48 kHz.",
                Steps = Menu("I/O", "AUDIO", "SPDIF/AES SELECT, then SPDIF/AES SOURCE", "Turn the VALUE wheel."),
                Action = FnAction.None, Keywords = "spdif aes digital 48k", ManualRef = "9.2"
            });
            // Entry 58. Built with Menu, reference-only.
            add(new AxeFxFunction {
                Title = "Word clock",
                Category = CatIO,
                Location = "I/O > AUDIO > WORD CLOCK",
                Description = "AUTO: internal clock for analog/USB input, recovered clock for SPDIF/AES input. SPDIF/AES IN: always use the recovered clock (needs a valid 48 kHz stream or \"NO INPUT CLOCK!\" is shown).",
                Steps = Menu("I/O", "AUDIO", "WORD CLOCK", "Turn the VALUE wheel to AUTO or SPDIF-AES IN."),
                Action = FnAction.None, Keywords = "word clock sync digital", ManualRef = "9.2"
            });
            // Entry 59. The parameter slot lists three alternatives, and ManualRef holds two
            // section numbers.
            add(new AxeFxFunction {
                Title = "USB audio: output source, buffer, return level",
                Category = CatIO,
                Location = "I/O > AUDIO",
                Description = "USB/DIGI OUT SOURCE picks what USB channels 1-2 carry (OUTPUT 1, OUTPUT 2, MAIN INPUT); channels 3-4 are always the dry input for re-amping. USB BUFFER SIZE: lower = less latency, higher if audio distorts (stop streaming first). USB RETURN LEVEL lowers computer audio at the outputs.",
                Steps = Menu("I/O", "AUDIO", "USB/DIGI OUT SOURCE, USB BUFFER SIZE or USB RETURN LEVEL", "Turn the VALUE wheel."),
                Action = FnAction.None, Keywords = "usb audio buffer latency return level daw reamp", ManualRef = "9.2, 2.3"
            });
            // Entry 60. CcValue with Arg inputVolume (default CC 10). The text also covers
            // out1Volume and out2Volume (11 and 12), but Arg holds a single key, so only
            // inputVolume is linked.
            add(new AxeFxFunction {
                Title = "Global input / output volume over MIDI",
                Category = CatIO,
                Location = "I/O > CTRL > INPUT VOLUME / OUT 1 VOLUME / OUT 2 VOLUME",
                Description = "INPUT VOLUME acts like a volume pedal before the amp (changes distortion). OUT 1 / OUT 2 VOLUME act after the output mixer (no change in tone; tails follow).",
                Steps = S("Assign a CC or PEDAL on I/O > CTRL (factory CCs 10, 11, 12).", "Or use the OUTPUT LEVEL knobs on the front panel for the analog outputs."),
                Action = FnAction.CcValue, Arg = "inputVolume", Keywords = "input volume pedal out volume", ManualRef = "9.4"
            });

            // ---------------- Global Settings ----------------
            add(new AxeFxFunction {
                Title = "Power amp modeling on / off",
                Category = CatGlobal,
                Location = "GLOBAL > CONFIG > POWER AMP MODELING",
                Description = "Turn OFF when the Axe-Fx II feeds a tube / guitar-voiced power amp that colours the tone; ON for neutral solid-state power amps and FRFR. Preamp, EQ and mixer sections still work.",
                Steps = Menu("GLOBAL", "CONFIG", "POWER AMP MODELING", "Turn the VALUE wheel to ON or OFF."),
                Action = FnAction.None, Keywords = "power amp modeling tube guitar cab frfr", ManualRef = "8.1, 3.4.3"
            });
            // Entry 62. Built with Menu on the GLOBAL CONFIG page and ending with NoStore, so it
            // is treated as a system setting.
            add(new AxeFxFunction {
                Title = "Cabinet modeling on / off",
                Category = CatGlobal,
                Location = "GLOBAL > CONFIG > CABINET MODELING",
                Description = "BYPASSED makes every CAB block act like a shunt - use it with real guitar speaker cabinets, or the sound will be muffled and boomy. ACTIVE for FRFR / PA / headphones.",
                Steps = Menu("GLOBAL", "CONFIG", "CABINET MODELING", "Turn the VALUE wheel to ACTIVE or BYPASSED."),
                Action = FnAction.None, Keywords = "cab cabinet modeling speaker sim real cab", ManualRef = "8.1"
            });
            // Entry 63. Built with Menu; the four option words are in both the description and the
            // how-to step.
            add(new AxeFxFunction {
                Title = "Spillover (delay / reverb tails across presets)",
                Category = CatGlobal,
                Location = "GLOBAL > CONFIG > SPILLOVER",
                Description = "OFF / DELAY / REVERB / BOTH: which effect tails ring out across preset changes. Within a preset, scenes give perfect spillover.",
                Steps = Menu("GLOBAL", "CONFIG", "SPILLOVER", "Turn the VALUE wheel to OFF, DELAY, REVERB or BOTH."),
                Action = FnAction.None, Keywords = "spillover tails delay reverb preset change", ManualRef = "8.1, 16.13"
            });
            // Entry 64. The parameter slot names four parameters at once, and the how-to step
            // stays generic.
            add(new AxeFxFunction {
                Title = "Global amp gain, reverb mix, effects mix, gate offset",
                Category = CatGlobal,
                Location = "GLOBAL > CONFIG",
                Description = "AMP GAIN (+/-12 dB) compensates for different guitars; REVERB MIX (+/-50%) for room ambience; EFFECTS MIX for blocks with GLOBAL MIX on; NOISEGATE OFFSET (+/-40 dB) shifts every gate threshold.",
                Steps = Menu("GLOBAL", "CONFIG", "AMP GAIN, REVERB MIX, EFFECTS MIX or NOISEGATE OFFSET", "Turn the VALUE wheel."),
                Action = FnAction.None, Keywords = "amp gain reverb mix effects mix noise gate offset room guitar", ManualRef = "8.1"
            });
            // Entry 65. Page OUT1 (or OUT2) and parameter a band or GAIN read naturally only
            // because Menu places them inside fixed sentences.
            add(new AxeFxFunction {
                Title = "Global output EQ and gain (OUT1 / OUT2)",
                Category = CatGlobal,
                Location = "GLOBAL > OUT1 / OUT2",
                Description = "10-band graphic EQ (+/-12 dB) and a GAIN slider for each output, applied to all presets - for different rooms/speakers, or a quick fix when many presets clip.",
                Steps = Menu("GLOBAL", "OUT1 (or OUT2)", "a band or GAIN", "Turn the VALUE wheel. Double-tap BYPASS to reset the EQ."),
                Action = FnAction.None, Keywords = "global eq graphic output gain room", ManualRef = "8.2"
            });
            // Entry 66. Built with Menu, with two parameters in one slot.
            add(new AxeFxFunction {
                Title = "Default modeling version (XL/XL+)",
                Category = CatGlobal,
                Location = "GLOBAL > CONFIG > DEFAULT MODELING VERSION",
                Description = "Which amp modeling version new amp choices and older presets use. FORCE DEFAULT VERSION = ON overrides every preset's own setting.",
                Steps = Menu("GLOBAL", "CONFIG", "DEFAULT MODELING VERSION (and FORCE DEFAULT VERSION)", "Turn the VALUE wheel."),
                Action = FnAction.None, Keywords = "modeling version quantum force default", ManualRef = "8.1"
            });
            // Entry 67. The parameter slot reads the scale number, then each note, describing a
            // two-stage selection within one step.
            add(new AxeFxFunction {
                Title = "Custom scales (pitch shifter)",
                Category = CatGlobal,
                Location = "GLOBAL > SCALES",
                Description = "32 global custom scales for the Pitch block's Custom Shifter: each of the 12 input notes is shifted +/-24 semitones. Applied immediately.",
                Steps = Menu("GLOBAL", "SCALES", "the scale number, then each note", "Turn the VALUE wheel to set each shift."),
                Action = FnAction.None, Keywords = "scale custom shifter pitch harmony", ManualRef = "8.4"
            });

            // ---------------- Tuner & Tempo ----------------
            add(new AxeFxFunction {
                Title = "Tap tempo averaging (2 or 10 taps)",
                Category = CatTuner,
                Location = "GLOBAL > CONFIG > TAP TEMPO",
                Description = "By default the tempo is averaged over ten taps; it can be set to two.",
                Steps = Menu("GLOBAL", "CONFIG", "TAP TEMPO", "Turn the VALUE wheel."),
                Action = FnAction.None, Keywords = "tap tempo average", ManualRef = "12.1"
            });
            // Entry 69. Action Tempo, the same action as entry 7. It ends with StorePreset because
            // this choice is stored per preset.
            add(new AxeFxFunction {
                Title = "Tempo to use (preset or global)",
                Category = CatTuner,
                Location = "TEMPO menu > TEMPO TO USE",
                Description = "PRESET: loading the preset sets the global tempo to its saved BPM (factory presets: 120 BPM). GLOBAL: the preset uses the current tempo. Song tempos in AxeFXIIControl's Setlists work best with GLOBAL.",
                Steps = S("Press TEMPO once to open the TEMPO menu.", "Select TEMPO TO USE with NAV and turn VALUE to PRESET or GLOBAL.", StorePreset),
                Action = FnAction.Tempo, Keywords = "tempo to use preset global bpm", ManualRef = "12.3"
            });
            // Entry 70. Reference-only, two steps, no store line.
            add(new AxeFxFunction {
                Title = "Auto delay (tap engages delays)",
                Category = CatTuner,
                Location = "TEMPO menu > AUTO DELAY",
                Description = "ON: bypassed delay blocks become active whenever a tempo is tapped - set the tempo and turn the delay on with one footswitch.",
                Steps = S("Press TEMPO once to open the TEMPO menu.", "Select AUTO DELAY and turn VALUE to ON or OFF."),
                Action = FnAction.None, Keywords = "auto delay tap", ManualRef = "12.4"
            });
            // Entry 71. CcToggle with Arg metronome, the Toggle whose default is CC 122, as the
            // Note says.
            add(new AxeFxFunction {
                Title = "Metronome",
                Category = CatTuner,
                Location = "TEMPO menu > METRONOME / METRO LEVEL",
                Description = "A click mixed into Output 1 at the global tempo; METRO LEVEL +/-20 dB.",
                Steps = S("Press TEMPO once to open the TEMPO menu.", "Select METRONOME and turn VALUE to ON; adjust METRO LEVEL."),
                Action = FnAction.CcToggle, Arg = "metronome", Keywords = "metronome click", ManualRef = "12.5",
                Note = "Factory CC #122. The metronome level can't be changed over MIDI."
            });
            // Entry 72. Action Tuner with Arg tuner, the same pair as entry 6, so both entries
            // refer to the same CcFunction key.
            add(new AxeFxFunction {
                Title = "Tuner calibration, mute and offsets",
                Category = CatTuner,
                Location = "TUNER > CONFIG / OFFSET",
                Description = "CAL sets A4 (430-450 Hz). MUTE: OFF, INPUT or OUTPUT while tuning. USE OFFSETS applies per-string offsets (+/-12.7 Hz) on the OFFSET page.",
                Steps = S("Press TUNER.", "Press PAGE > to the CONFIG page (or OFFSET page).", "Select CAL, MUTE or USE OFFSETS with NAV and turn VALUE.", "Press EXIT or RECALL to leave the tuner."),
                Action = FnAction.Tuner, Arg = "tuner", Keywords = "tuner calibrate mute offset 440", ManualRef = "11"
            });

            // ---------------- Looper ----------------
            add(new AxeFxFunction {
                Title = "Looper: record, play, overdub",
                Category = CatLooper,
                Location = "Looper block / I/O > CTRL",
                Description = "RECORD starts recording; press again to stop and play instantly. PLAY stops recording and plays, or stops playback. DUB (STACK) overdubs. ONCE plays to the loop end and stops. UNDO removes the last overdub (UNDO modes only). REV reverses, HALF plays at half speed. One Looper per preset; 15-60 s depending on MODE.",
                Steps = S("Insert a LOOPER block (it needs a place in the signal chain).", "Open its EDIT menu to use the controls, or assign the looper functions to CCs / switches on I/O > CTRL (factory CCs 28-33 and 120-121)."),
                Action = FnAction.Looper, Keywords = "looper loop record play overdub stack undo reverse half", ManualRef = "5.16"
            });
            // Entry 74. Reference-only. The looper CCs are described in the previous entry; its
            // 28-33 and 120-121 are the looper function defaults in CcFunctions.
            add(new AxeFxFunction {
                Title = "Looper mode (mono / stereo / undo)",
                Category = CatLooper,
                Location = "Looper EDIT > MODE",
                Description = "MONO 60 s, STEREO 30 s, MONO UNDO 30 s, STEREO UNDO 15 s. Changing the mode clears the loop memory.",
                Steps = S("Open the LOOPER block's EDIT menu.", "Select MODE and turn VALUE.", StorePreset),
                Action = FnAction.None, Keywords = "looper mode length undo stereo", ManualRef = "5.16"
            });

            // ---------------- Foot controllers / pedals ----------------
            add(new AxeFxFunction {
                Title = "Set up and calibrate an expression pedal (PEDAL jack)",
                Category = CatMidi,
                Location = "I/O > PEDAL",
                Description = "XL/XL+ have two PEDAL jacks. Expression pedals: linear taper, 10k-100k, TRS cable. Switches: tip-to-sleeve.",
                Steps = S("Connect the pedal with a TRS cable.", "Press I/O, PAGE > to the PEDAL tab.",
                          "Set PEDAL 1 (or 2) TYPE to CONTINUOUS (pedal) or MOMENTARY/LATCHING (switch).",
                          "Select PEDAL 1 CAL, press ENTER, move the pedal through its full range several times, press ENTER again.",
                          "Assign it: I/O > CTRL, set an EXT CTRL (or any function) to PEDAL 1, then attach a modifier.",
                          NoStore),
                Action = FnAction.None, Keywords = "expression pedal calibrate wah volume switch jack", ManualRef = "9.5, 3.2"
            });
            // Entry 76. ExtController. The description's CC#16 is the ext1 default produced by 15
            // + 1 in the external-controller loop.
            add(new AxeFxFunction {
                Title = "Set up a wah pedal",
                Category = CatMidi,
                Location = "WAH block CONTROL + modifier",
                Description = "A wah needs a modifier on its CONTROL parameter. With an MFC-101, expression pedal 2 sends CC#16 = EXT CTRL 1 by default. With the onboard jack, set EXT CTRL 1 to PEDAL.",
                Steps = S("(Onboard jack) Calibrate the pedal on I/O > PEDAL and set EXT CTRL 1 to PEDAL on I/O > CTRL.",
                          "Insert or select a WAH block and press EDIT.", "Select the CONTROL knob and press ENTER for the MODIFIER screen.",
                          "Set SOURCE to EXTRN 1 - the wah follows the pedal (the dot on the graph moves).", "Optional: AUTO-ENGAGE so the wah turns on when you move the pedal.", StorePreset),
                Action = FnAction.ExtController, Keywords = "wah pedal control auto engage touch wah", ManualRef = "16.12"
            });
            // Entry 77. Action Preset, the same action as entry 1, built with Menu and three
            // parameters in one slot.
            add(new AxeFxFunction {
                Title = "Step through presets with a footswitch",
                Category = CatMidi,
                Location = "I/O > PEDAL > PRESET INCR",
                Description = "With PRESET INCR on, a switch on the PEDAL jack steps through a cycle of presets from PRESET START to PRESET END (first 128 presets only).",
                Steps = Menu("I/O", "PEDAL", "PRESET INCR, PRESET START and PRESET END", "Turn the VALUE wheel to set them."),
                Action = FnAction.Preset, Keywords = "preset increment footswitch cycle", ManualRef = "9.5"
            });

            // ---------------- Utilities & Maintenance ----------------
            add(new AxeFxFunction {
                Title = "Back up and restore the unit (Fractal-Bot)",
                Category = CatUtility,
                Location = "(computer) Fractal-Bot",
                Description = "The best way to back up presets, system settings and cabs is Fractal-Bot on a computer (manual dump/receive was removed from the front panel). Back up before experimenting with SysEx.",
                Steps = S("Install the Axe-Fx II USB driver and Fractal-Bot (fractalaudio.com).", "Connect USB, start Fractal-Bot, choose the RECEIVE tab and follow its steps.", "To restore, use the SEND tab."),
                Action = FnAction.None, Keywords = "backup restore fractal-bot dump save", ManualRef = "13, 2.3.4"
            });
            // Entry 79. Reference-only, three hand-written steps, with no store line.
            add(new AxeFxFunction {
                Title = "Onboard system backup / restore",
                Category = CatUtility,
                Location = "UTILITY > PRESET > BACKUP SYSTEM / RESTORE SYSTEM",
                Description = "Every model can back up the SYSTEM (global, I/O, tuner settings, Global Blocks) to onboard flash. Bank backups and factory fetch are Mark II only. Backup/restore can't be undone - never power off during it.",
                Steps = S("Press UTILITY and PAGE > to the PRESET page.", "Select BACKUP SYSTEM (or RESTORE SYSTEM).", "Press ENTER to execute."),
                Action = FnAction.None, Keywords = "backup system restore flash rom", ManualRef = "13.1"
            });
            // Entry 80. Query with Arg firmware, shared with entry 89. ManualRef lists two
            // sections.
            add(new AxeFxFunction {
                Title = "Firmware update",
                Category = CatUtility,
                Location = "UTILITY > FIRMWARE",
                Description = "Fractal-Bot is the recommended way (it enters UPDATE mode automatically). With another MIDI utility: UTILITY > FIRMWARE, press ENTER, then send the .syx file; \"GOOD CHECKSUM\" then erase/flash/reboot.",
                Steps = S("Start Fractal-Bot and follow its steps, or:", "Press UTILITY, PAGE > to the FIRMWARE page and press ENTER (update mode).",
                          "Send the firmware .syx file from the computer; wait several minutes.", "If it fails, reboot and try again with a slower MIDI transmit rate."),
                Action = FnAction.Query, Arg = "firmware", Keywords = "firmware update version quantum", ManualRef = "14, 10.7"
            });
            // Entry 81. Filed under CatTrouble although it sits among the utilities: Search and
            // the category filter use the Category field, not the position in Build.
            add(new AxeFxFunction {
                Title = "Failsafe firmware recovery (XL/XL+)",
                Category = CatTrouble,
                Location = "Power on holding both PAGE buttons",
                Description = "If a firmware update fails and the unit won't boot.",
                Steps = S("Hold BOTH PAGE buttons while switching the unit OFF and ON.", "Release them once it boots - a special UTILITY menu is shown.",
                          "Do NOT execute any ENTER functions on that page.", "Press PAGE < to the FIRMWARE page (\"Version 0.00\").", "Update with Fractal-Bot as usual."),
                Action = FnAction.None, Keywords = "failsafe recovery boot brick", ManualRef = "14.1.1"
            });
            // Entry 82. Query with Arg cpu, the only entry using that Arg.
            add(new AxeFxFunction {
                Title = "CPU usage / status meters",
                Category = CatUtility,
                Location = "UTILITY > STATUS",
                Description = "Shows input/output meters, the USB buffer (ideally ~50%) and CPU %. Total CPU must stay below 98%. \"EXCESS CPU UTILIZATION\": undo the last change, remove blocks, or set CAB mode to MONO LO-RES.",
                Steps = S("Press UTILITY and PAGE > to the STATUS page."),
                Action = FnAction.Query, Arg = "cpu", Keywords = "cpu usage status meter usb buffer", ManualRef = "10.3"
            });
            // Entry 83. Reference-only, ending with StorePreset, because the amp levels it adjusts
            // belong to the preset.
            add(new AxeFxFunction {
                Title = "VU meter / balance preset levels",
                Category = CatUtility,
                Location = "UTILITY > VU",
                Description = "Preset level meter (-20 to +10 dB). Quick Control A and B adjust the level of the amp blocks.",
                Steps = S("Press UTILITY and PAGE > to the VU page.", "Turn A (Amp 1) or B (Amp 2) to set levels.", StorePreset),
                Action = FnAction.None, Keywords = "vu meter level balance", ManualRef = "10.4"
            });
            // Entry 84. Menu with a null parameter skips the selection step, giving four steps:
            // Press UTILITY, the LCD page step, the how-to, then NoStore.
            add(new AxeFxFunction {
                Title = "LCD contrast",
                Category = CatUtility,
                Location = "UTILITY > LCD",
                Description = "Adjusts the display contrast.",
                Steps = Menu("UTILITY", "LCD", null, "Turn the VALUE wheel."),
                Action = FnAction.None, Keywords = "lcd contrast display screen", ManualRef = "10.1"
            });
            // Entry 85. Its Note adds a side effect that is searchable, for example by the word
            // channel.
            add(new AxeFxFunction {
                Title = "Reset system parameters to factory defaults",
                Category = CatUtility,
                Location = "UTILITY > RESET",
                Description = "Resets GLOBAL config, OUT1/OUT2, all I/O settings (MIDI, CTRL, pedal) and LCD contrast. Presets, user cabs, Global Blocks, scales and firmware are NOT affected. Afterwards reset the app's CC Map to defaults too.",
                Steps = S("Press UTILITY and PAGE > to the RESET page.", "Press ENTER; at \"RESET ALL?\" press ENTER again."),
                Action = FnAction.None, Keywords = "reset factory system default", ManualRef = "10.5",
                Note = "Your MIDI channel and CC assignments go back to the factory values."
            });
            // Entry 86. Reference-only; the Note adds a warning about actions that cannot be
            // undone.
            add(new AxeFxFunction {
                Title = "Preset utilities (strip globals, amp defaults, erase)",
                Category = CatUtility,
                Location = "UTILITY > PRESET",
                Description = "STRIP ALL GLOBAL DATA (remove Global Block links from the preset), SET AMP(S) TO DEFAULTS (advanced amp parameters), UPDATE AMPS ALL PRSTS, and on the XL: ERASE ALL PRESETS / ERASE ALL CABS.",
                Steps = S("Press UTILITY and PAGE > to the PRESET page.", "Select the function and press ENTER."),
                Action = FnAction.None, Keywords = "strip global amp defaults erase all presets cabs", ManualRef = "10.2",
                Note = "ERASE ALL PRESETS / CABS can't be undone - back up first."
            });
            // Entry 87. Action RawSysEx, shared with entry 90. The last step states that no STORE
            // is needed instead of using NoStore.
            add(new AxeFxFunction {
                Title = "Load user cab IRs",
                Category = CatUtility,
                Location = "CAB EDIT > CAB (user slot) + SysEx",
                Description = "XL/XL+ store up to 1024 user cabs. Use Axe-Edit (Axe-Manage), Cab-Lab or Fractal-Bot; or a SysEx librarian after selecting the slot.",
                Steps = S("Open a preset with CAB 1 and press EDIT on it; make sure MODE is not STEREO.", "Set CAB to the numbered USER slot to load into.", "Send the cab .syx file from the computer (the MIDI IN LED flashes). No STORE needed."),
                Action = FnAction.RawSysEx, Keywords = "user cab ir impulse response load", ManualRef = "16.3"
            });
            // Entry 88. Reference-only, two steps, ManualRef with two sections.
            add(new AxeFxFunction {
                Title = "IR capture / tone matching",
                Category = CatUtility,
                Location = "UTILITY > IR CAPTURE; TONE MATCH block",
                Description = "Capture your own cab IRs (see the IR CAPTURE GUIDE) or match a reference tone with the Tone Match block (see the Tone Match mini manual).",
                Steps = S("IR capture: press UTILITY and PAGE > to the IR CAPTURE page; follow the IR Capture Guide.", "Tone match: insert a TONE MATCH block and follow the Tone Match Mini Manual."),
                Action = FnAction.None, Keywords = "ir capture tone match", ManualRef = "10.6, 5.31"
            });
            // Entry 89. Query with Arg firmware, the same as entry 80, so both lead to the same
            // query.
            add(new AxeFxFunction {
                Title = "Read the unit's firmware version",
                Category = CatUtility,
                Location = "UTILITY > FIRMWARE",
                Description = "The FIRMWARE page shows the installed version.",
                Steps = S("Press UTILITY and PAGE > to the FIRMWARE page."),
                Action = FnAction.Query, Arg = "firmware", Keywords = "firmware version", ManualRef = "10.7"
            });
            // Entry 90. RawSysEx with an empty ManualRef, following the pattern for app-side
            // features.
            add(new AxeFxFunction {
                Title = "Send a raw SysEx message (advanced)",
                Category = CatUtility,
                Location = "(AxeFXIIControl)",
                Description = "Send any Fractal SysEx message and see the reply. The app can fill in the header and checksum for you.",
                Steps = S("Nothing to do on the unit."),
                Action = FnAction.RawSysEx, Keywords = "sysex raw hex advanced developer", ManualRef = "",
                Note = "Back up with Fractal-Bot before experimenting - an incorrect message can cause problems."
            });

            // ---------------- Troubleshooting ----------------
            add(new AxeFxFunction {
                Title = "Unit froze or behaves erratically (safe boot)",
                Category = CatTrouble,
                Location = "Power on holding RECALL",
                Description = "Loads an EMPTY preset without affecting saved settings - useful if a preset crashes the unit.",
                Steps = S("Try a simple reboot first.", "Disconnect MIDI, USB and MFC.", "Hold RECALL while you power the unit on."),
                Action = FnAction.None, Keywords = "frozen crash reboot safe empty preset", ManualRef = "15"
            });
            // Entry 92. Query with Arg blocks, shared with entry 31. Its five steps cover the same
            // causes listed in the description.
            add(new AxeFxFunction {
                Title = "A preset makes no sound",
                Category = CatTrouble,
                Location = "LAYOUT grid / I/O",
                Description = "Common causes: a cable/shunt missing between INPUT and OUTPUT, front INSTR jack with INPUT 1 LEFT SELECT on REAR (or the reverse), a volume modifier with no pedal (set EXT CTRL INIT VAL to 100%), a missing user cab, stray MIDI messages.",
                Steps = S("Check the cables and the grid path from INPUT to OUTPUT (LAYOUT).", "Check I/O > AUDIO > INPUT 1 LEFT SELECT.",
                          "Check I/O > MIDI > EXT CTRL INIT VAL for pedal-controlled volume.", "Change a missing USER cab to a factory cab.",
                          "Reboot with MIDI, MFC and USB disconnected to rule out stray MIDI."),
                Action = FnAction.Query, Arg = "blocks", Keywords = "no sound silent troubleshooting", ManualRef = "15"
            });
            // Entry 93. Reference-only, three steps, no store line.
            add(new AxeFxFunction {
                Title = "OUT CLIP LEDs light / distortion on clean presets",
                Category = CatTrouble,
                Location = "LAYOUT > OUT, GLOBAL > OUT1/OUT2, I/O > AUDIO",
                Description = "Clipping is level inside the preset, not the input trims: lower the AMP block LEVEL or the preset MAIN, lower BOOST/PAD, or temporarily the global GAIN. For clean presets also lower DRIVE or GLOBAL > CONFIG > AMP GAIN.",
                Steps = S("Lower the AMP (or last block's) LEVEL, or LAYOUT > OUT > MAIN.", "Lower I/O > AUDIO > OUTPUT BOOST/PAD.", "Temporary fix for all presets: GLOBAL > OUT1 GAIN."),
                Action = FnAction.None, Keywords = "clip clipping distortion level", ManualRef = "3.1, 15"
            });
            // Entry 94. Reference-only; the description and the steps name the same three checks.
            add(new AxeFxFunction {
                Title = "Presets suddenly sound harsh / bright",
                Category = CatTrouble,
                Location = "GLOBAL > CONFIG",
                Description = "Check that Power Amp and Cabinet Modeling haven't been turned off, that the preset's AMP SAG isn't fully down, and the Global EQ.",
                Steps = S("GLOBAL > CONFIG: check POWER AMP MODELING and CABINET MODELING.", "Check the AMP block SAG.", "Check GLOBAL > OUT1/OUT2 EQ."),
                Action = FnAction.None, Keywords = "harsh bright fizzy", ManualRef = "15"
            });
            // Entry 95. BlockBypass, the same action as entry 4, ending with StorePreset because
            // removing a modifier changes the preset.
            add(new AxeFxFunction {
                Title = "FX BYP doesn't toggle a block",
                Category = CatTrouble,
                Location = "Block EDIT > BYPASS MODE",
                Description = "A modifier attached to the block's BYPASS MODE has total control of its bypass switch - use the modifier, or remove it.",
                Steps = S("Open the block's EDIT menu and find BYPASS MODE (MIX page).", "If it has a modifier (crossed symbol), press ENTER and set SOURCE to NONE.", StorePreset),
                Action = FnAction.BlockBypass, Keywords = "fx byp bypass not working modifier", ManualRef = "15"
            });
            // Entry 96. Uses the same Menu arguments as entry 51 except the how-to step, so both
            // entries come up for a search on main input.
            add(new AxeFxFunction {
                Title = "Can't hear the guitar while playing computer audio",
                Category = CatTrouble,
                Location = "I/O > AUDIO > MAIN INPUT SOURCE",
                Description = "With MAIN INPUT SOURCE = USB the grid processes computer audio instead of the guitar. Set it to ANALOG (IN 1) to play along.",
                Steps = Menu("I/O", "AUDIO", "MAIN INPUT SOURCE", "Turn the VALUE wheel to ANALOG (IN 1)."),
                Action = FnAction.None, Keywords = "usb computer audio guitar not heard play along", ManualRef = "15"
            });
            // Entry 97. Reference-only with Location set to Rear panel, the only entry outside the
            // menus and the app.
            add(new AxeFxFunction {
                Title = "Ground hum",
                Category = CatTrouble,
                Location = "Rear panel",
                Description = "Use the XLR GROUND LIFT switch on the balanced Output 1 jacks, and Humbuster TRS-to-TS cables on the unbalanced 1/4\" outputs.",
                Steps = S("Flip the XLR GROUND LIFT switch next to the Output 1 XLR jacks.", "Use Humbuster cables on the 1/4\" outputs (fractalaudio.com/cables)."),
                Action = FnAction.None, Keywords = "hum ground lift humbuster noise", ManualRef = "2.2, 16.11"
            });

            // ---------------- App-only features ----------------
            add(new AxeFxFunction {
                Title = "The local preset list - find, load, resync (Presets)",
                Category = CatPresets,
                Location = "(AxeFXIIControl)",
                Description =
                    "The Presets button reads your presets once (15-25 minutes; name, amp/cab/drive types, "
                    + "blocks used) and stores them on this computer in AxeFXIIControlSettings.config, "
                    + "so they can be searched, loaded and dragged into setlists instantly. The list is "
                    + "separate from Axe-Edit and can get out of sync when presets are changed in Axe-Edit "
                    + "or on the front panel: use Resync All / Selected / Range. Presets the Workbench loads "
                    + "are updated automatically.",
                Steps = S("The unit itself only offers the numbered DIR list and the A-Z list (RECALL > DIR / A-Z).",
                          "In the Workbench press Presets on the toolbar."),
                Action = FnAction.OpenScreen, Arg = "presets",
                Keywords = "search find preset amp block library list resync sync",
                ManualRef = ""
            });
            // Entry 99, the last. OpenScreen with Arg ccmap, shared with entry 18, and a single
            // step on the unit side.
            add(new AxeFxFunction {
                Title = "Match the app's CC numbers to the unit (CC Map)",
                Category = CatMidi,
                Location = "I/O > CTRL / (AxeFXIIControl)",
                Description = "The app starts with the factory CC assignments. If you changed any on I/O > CTRL, change them in the CC Map too (block bypass / X/Y CCs can be read from the unit).",
                Steps = S("Press I/O, PAGE > to the CTRL tab and note the CC for each function you use."),
                Action = FnAction.OpenScreen, Arg = "ccmap", Keywords = "cc map assignments defaults", ManualRef = "16.19"
            });

            // Returns the list in insertion order, which is also Number order from 1 to 99, so All
            // lists the entries by number.
            return f;
        }
    }
}

using System.Collections.Generic;
using System.Linq;

namespace MidiControl
{
    /// <summary>The kind of message a footswitch or pedal sends.</summary>
    public enum FootTrigger
    {
        ProgramChange,
        ControlChange,
        Note,
        /// <summary>A Program Change that only counts after its Bank Select.</summary>
        BankProgram
    }

    /// <summary>How a Control Change trigger behaves.</summary>
    public enum CcMode
    {
        /// <summary>Pressing sends 64 or more, releasing less than 64.</summary>
        Momentary,
        Toggle,
        /// <summary>An expression pedal.</summary>
        Continuous
    }

    public enum FootAction
    {
        None,
        NextSong, PreviousSong, NextSection, PreviousSection, Section, ReloadSong, JumpToSong,
        ToggleSetlistView, ShowSetlist, BrowseUp, BrowseDown, BrowseGo,
        Scene, SceneUp, SceneDown, PresetUp, PresetDown, TapTempo, TunerToggle, GlobalBypassToggle,
        InputVolume, Out1Volume, Out2Volume, ExtController,
        LooperRecord, LooperPlay, LooperOnce, LooperDub, LooperReverse, LooperHalf, LooperUndo,
        BlockBypassToggle, BlockXYToggle,
        LoadPreset
    }

    /// <summary>One message that triggers a function.</summary>
    public class FootTriggerSpec
    {
        /// <summary>The input it comes from; "" = any input.</summary>
        public string Device = "";
        public FootTrigger Type;
        /// <summary>1-16; 0 = any channel.</summary>
        public int Channel;
        public int Number;
        /// <summary>The Bank Select of a BankProgram trigger; -1 = none.</summary>
        public int Bank = -1;
        public CcMode Mode;

        /// <summary>The short text the grids and the learn messages show, e.g. "PC 6 ch 1 - FCB1010".</summary>
        public string Describe()
        {
            string what = Type == FootTrigger.ProgramChange ? "PC " + Number
                        : Type == FootTrigger.BankProgram ? "Bank " + Bank + " PC " + Number
                        : Type == FootTrigger.Note ? "Note " + Number
                        : "CC " + Number + (Mode == CcMode.Toggle ? " toggle" : Mode == CcMode.Continuous ? " pedal" : "");
            return what + (Channel > 0 ? " ch " + Channel : "") + (string.IsNullOrEmpty(Device) ? "" : " - " + Device);
        }

        /// <summary>True when the same message would match both triggers.</summary>
        public bool SameAs(FootTriggerSpec other)
        {
            return other != null && other.Type == Type && other.Number == Number
                && (Type != FootTrigger.BankProgram || other.Bank == Bank)
                && (Channel == 0 || other.Channel == 0 || Channel == other.Channel)
                && (string.IsNullOrEmpty(Device) || string.IsNullOrEmpty(other.Device) || Device == other.Device);
        }
    }

    /// <summary>A function with up to two triggers, a long-press function and, for pedals, its range.</summary>
    public class FootBinding
    {
        public FootAction Action;
        public int Param;
        public FootTriggerSpec T1, T2;
        public FootAction LongAction = FootAction.None;
        public int Min = 0, Max = 127;
        public bool Invert;

        /// <summary>A trigger is set.</summary>
        public bool Assigned { get { return T1 != null || T2 != null; } }
    }

    /// <summary>A row of the foot-control grids.</summary>
    public class FootFunction
    {
        public FootAction Action;
        public int Param;
        public string Name;

        /// <summary>Driven by an expression pedal: the external controllers and the three volumes.</summary>
        public bool Continuous
        {
            get
            {
                return Action == FootAction.ExtController || Action == FootAction.InputVolume
                    || Action == FootAction.Out1Volume || Action == FootAction.Out2Volume;
            }
        }
    }

    /// <summary>One assignment of the older single-trigger form; FootSettings.Migrate turns them into bindings.</summary>
    public class FootMapping
    {
        public FootAction Action;
        public int Param;
        public FootTriggerSpec Trigger;

        /// <summary>The name the grids and messages show.</summary>
        public static string ActionName(FootAction a)
        {
            switch (a)
            {
                case FootAction.NextSong: return "Next song";
                case FootAction.PreviousSong: return "Previous song";
                case FootAction.NextSection: return "Next section";
                case FootAction.PreviousSection: return "Previous section";
                case FootAction.Section: return "Section";
                case FootAction.ReloadSong: return "Reload song";
                case FootAction.JumpToSong: return "Jump to song";
                case FootAction.ToggleSetlistView: return "Setlist view on / off";
                case FootAction.ShowSetlist: return "Show / hide setlist (overview with cursor)";
                case FootAction.BrowseUp: return "Setlist cursor up";
                case FootAction.BrowseDown: return "Setlist cursor down";
                case FootAction.BrowseGo: return "Go";
                case FootAction.Scene: return "Scene";
                case FootAction.SceneUp: return "Scene up";
                case FootAction.SceneDown: return "Scene down";
                case FootAction.PresetUp: return "Next preset";
                case FootAction.PresetDown: return "Previous preset";
                case FootAction.LoadPreset: return "Load preset";
                case FootAction.TapTempo: return "Tap tempo";
                case FootAction.TunerToggle: return "Tuner on / off";
                case FootAction.GlobalBypassToggle: return "Global bypass on / off";
                case FootAction.InputVolume: return "Input volume (pedal)";
                case FootAction.Out1Volume: return "Output 1 volume (pedal)";
                case FootAction.Out2Volume: return "Output 2 volume (pedal)";
                case FootAction.ExtController: return "External controller (pedal)";
                case FootAction.LooperRecord: return "Looper record";
                case FootAction.LooperPlay: return "Looper play";
                case FootAction.LooperOnce: return "Looper once";
                case FootAction.LooperDub: return "Looper dub";
                case FootAction.LooperReverse: return "Looper reverse";
                case FootAction.LooperHalf: return "Looper half speed";
                case FootAction.LooperUndo: return "Looper undo";
                case FootAction.BlockBypassToggle: return "Block engage / bypass";
                case FootAction.BlockXYToggle: return "Block X / Y";
                default: return "None";
            }
        }
    }

    /// <summary>The foot-control setup, saved with XmlSerializer (AxeFXIIControlFootController.xml and the profiles).</summary>
    public class FootSettings
    {
        public bool Enabled = true;
        /// <summary>Also take CCs from the Axe-Fx II's own MIDI In (an MFC-101 or a pedal on the unit).</summary>
        public bool ListenOnAxeInput;
        /// <summary>Forward unmatched Program and Control Changes to the Axe-Fx II.</summary>
        public bool PassThrough;
        /// <summary>The MIDI inputs the pedals are on.</summary>
        public List<string> Devices = new List<string>();
        public List<FootBinding> Bindings = new List<FootBinding>();
        /// <summary>Assignments in the older single-trigger form, kept until Migrate.</summary>
        public List<FootMapping> Mappings = new List<FootMapping>();

        public FootBinding Find(FootAction action, int param)
        {
            return Bindings.FirstOrDefault(b => b.Action == action && b.Param == param);
        }

        public FootBinding Get(FootAction action, int param)
        {
            FootBinding b = Find(action, param);
            if (b == null) Bindings.Add(b = new FootBinding { Action = action, Param = param });
            return b;
        }

        /// <summary>Moves the older mappings into bindings, as first or second trigger of their function.</summary>
        public void Migrate()
        {
            foreach (FootMapping m in Mappings)
            {
                if (m.Trigger == null) continue;
                FootBinding b = Get(m.Action, m.Param);
                if (b.T1 == null) b.T1 = m.Trigger;
                else if (b.T2 == null && !b.T1.SameAs(m.Trigger)) b.T2 = m.Trigger;
            }
            Mappings.Clear();
        }
    }
}

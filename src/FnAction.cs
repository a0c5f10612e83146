namespace MidiControl
{
    /// <summary>What the app can do over MIDI for a function of the unit (the function dialog's MIDI part).</summary>
    public enum FnAction
    {
        /// <summary>
        /// Values follow declaration order, so inserting a member renumbers every one after it.
        /// </summary>
        None, CcToggle, CcTrigger, CcValue, Preset, Scene, BlockBypass, BlockXY, Tempo, Tuner,
        ExtController, Looper, Query, PresetName, OpenScreen, RawSysEx, VolumeStep, ProgramChange
    }
}

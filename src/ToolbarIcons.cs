using System.Drawing;

namespace MidiControl
{
    /// <summary>The toolbar's pictures, 32 x 32. The art isn't in the sources yet: each is a blank placeholder.</summary>
    public static class ToolbarIcons
    {
        /// <summary>The colour of the Settings grid's MIDI column for functions the app can play over MIDI.</summary>
        public static readonly Color GridPlayColor = Color.FromArgb(20, 130, 40);

        static Image Blank() { return new Bitmap(32, 32); }

        public static Image Presets() { return Blank(); }
        public static Image Setlists() { return Blank(); }
        public static Image StageMonitor() { return Blank(); }
        public static Image SceneMatrix() { return Blank(); }
        public static Image FootController() { return Blank(); }
        public static Image Sliders() { return Blank(); }
        public static Image Settings() { return Blank(); }
        public static Image CcMap() { return Blank(); }
        public static Image AxeEdit() { return Blank(); }
        public static Image MidiLog() { return Blank(); }
        public static Image Options() { return Blank(); }
        public static Image Help() { return Blank(); }
        public static Image About() { return Blank(); }
        public static Image Coffee() { return Blank(); }
    }
}

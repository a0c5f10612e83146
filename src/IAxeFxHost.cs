using System.Windows.Forms;

namespace MidiControl
{
    /// <summary>The application as the windows and the setlist player reach it (FormAxeFxMain).</summary>
    public interface IAxeFxHost
    {
        AxeFxLink Link { get; }
        PresetCache Cache { get; }
        SetlistLibrary Setlists { get; }
        SetlistNotes Notes { get; }
        SetlistPlayer Player { get; }
        /// <summary>Where the exe and its files live.</summary>
        string ProgramFolder { get; }
        StageMonitorSettings MonitorSettings { get; }
        StageMonitorState MonitorState { get; }

        /// <summary>Opens or focuses a window by name: presets, setlists, stage, matrix, foot, sliders, settings, ccmap, axeedit, log.</summary>
        void OpenScreen(string name);
        /// <summary>A line in the main window's status.</summary>
        void ShowMessage(string text);
        void SaveSettings();
        /// <summary>The error, or null.</summary>
        string SaveSetlists();
        /// <summary>Pauses the live controls while presets are read.</summary>
        void SetBusy(bool busy);
        /// <summary>Merges a finished preset read into the saved list; the text for the status line.</summary>
        string FinishScan(PresetScanner scanner, IWin32Window owner);
    }
}
